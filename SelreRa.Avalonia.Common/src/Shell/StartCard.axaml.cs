using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// No package open: what this window is and the way to start. The recent list leads; standalone
/// entry content supplies its readout, source summary, and optional logo.
/// </summary>
public sealed class StartCard : UserControl
{
    public const int MaxRecent = 5;

    public event Action? OpenRequested;
    /// <summary>Fires with the path of a recent package chosen from the start card.</summary>
    public event Action<string>? RecentChosen;

    readonly Image _logo;
    readonly StackPanel _recent;
    readonly TextBlock _recentHead;
    readonly TextBlock _readout;
    readonly TextBlock _title;
    readonly TextBlock _hint;

    readonly Button _open;

    public StartCard()
    {
        _logo = new Image { Width = 64, Height = 64, IsVisible = false, HorizontalAlignment = HorizontalAlignment.Left };
        _title = Text("", "Raldenix.FontSizeTitle", "Raldenix.TextPrimaryBrush");
        _title.FontWeight = FontWeight.SemiBold;
        _hint = Text("", "Raldenix.FontSizeBody", "Raldenix.TextDimBrush");
        _hint.TextWrapping = TextWrapping.Wrap;
        _readout = Text("", "Raldenix.FontSizeSmall", "Raldenix.TextMutedBrush");
        _readout.IsVisible = false;
        // The recent list leads: its heading and rows sit above the primary button, and hide
        // together until SetRecent adds a row.
        _recentHead = Text("Recent", "Raldenix.FontSizeCaption", "Raldenix.TextMutedBrush");
        _recentHead.FontWeight = FontWeight.SemiBold;
        _recentHead.Margin = new Thickness(0, 12, 0, 0);
        _recentHead.IsVisible = false;
        _recent = new StackPanel { Spacing = 2, IsVisible = false };
        _open = new Button { Content = "Open…", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
        _open.Classes.Add("accent");
        _open.Click += OnOpenClick;
        AutomationProperties.SetName(_recent, "Recent packages");

        Content = new StackPanel
        {
            Spacing = 6, MaxWidth = 520, Margin = new Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Children = { _logo, _title, _hint, _readout, _recentHead, _recent, _open },
        };
    }

    public string Title { get => _title.Text ?? ""; set => _title.Text = value; }
    public string Hint { get => _hint.Text ?? ""; set => _hint.Text = value; }

    /// <summary>Text on the primary button.</summary>
    public string OpenText { get => _open.Content as string ?? ""; set => _open.Content = value; }
    /// <summary>Tooltip on the primary button.</summary>
    public string OpenTip { set => ToolTip.SetTip(_open, value); }
    /// <summary>Text on a recent row whose path has gone.</summary>
    public string? GoneText { get; set; }
    public string? GoneTip { get; set; }

    /// <summary>Summarizes a recent package path for its row; when unset, the package's own summary is used.</summary>
    public Func<string, RecentRowSummary>? Summarize { get; set; }

    public IImage? Logo
    {
        get => _logo.Source;
        set { _logo.Source = value; _logo.IsVisible = value is not null; }
    }

    /// <summary>Project readout, shown only when not empty.</summary>
    public string Readout
    {
        get => _readout.Text ?? "";
        set { _readout.Text = value; _readout.IsVisible = !string.IsNullOrEmpty(value); }
    }

    public void SetRecent(IReadOnlyList<RecentPackage> items)
    {
        _recent.Children.Clear();
        int shown = 0;
        foreach (var it in items)
        {
            // The post-increment counts before the check, so at most MaxRecent rows are built; a
            // shorter list shows all of it, and an empty one leaves no rows.
            if (shown++ >= MaxRecent) break;
            _recent.Children.Add(Row(it));
        }
        // Heading and list hide together when no row was added, so an empty recent list leaves no
        // orphaned heading.
        _recentHead.IsVisible = _recent.IsVisible = _recent.Children.Count > 0;
        // Rows set while the card is hidden are measured again when it shows (the Open button sat on the last row).
        (Content as Layoutable)?.InvalidateMeasure();
    }

    void OnOpenClick(object? sender, RoutedEventArgs e) => OpenRequested?.Invoke();

    Control Row(RecentPackage it)
    {
        // Only an explicit false marks the row gone; a null Available is treated as present.
        bool gone = it.Available == false;
        // A supplied Summarize replaces the package's own summary entirely; it is called once per
        // row.
        var s = Summarize?.Invoke(it.Path) ?? FromDcp(it.Path);

        // Type chip: the code carries the meaning; the colour only repeats it.
        var chip = new Border
        {
            Width = 40, Height = Tok.Double("Raldenix.Height.Tag", 16), CornerRadius = Tok.Radius("Raldenix.RadiusSm"),
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = s.TypeCode is not null,
            Child = new TextBlock
            {
                Text = s.TypeCode ?? "", FontSize = Tok.Size("Raldenix.FontSizeCaption"),
                FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center,
            },
        };
        // Tok.Brush may return null, so the chip keeps its default background rather than being
        // set to null.
        var chipBg = Tok.Brush(gone ? "Raldenix.BgTertiaryBrush" : "Raldenix.ChipPackageBgBrush");
        if (chipBg is not null) chip.Background = chipBg;
        if (chip.Child is TextBlock ct)
        {
            var chipFg = Tok.Brush(gone ? "Raldenix.TextMutedBrush" : "Raldenix.ChipPackageFgBrush");
            if (chipFg is not null) ct.Foreground = chipFg;
        }

        var title = Text(s.Title, "Raldenix.FontSizeBody", gone ? "Raldenix.TextMutedBrush" : "Raldenix.TextPrimaryBrush");
        title.FontWeight = FontWeight.SemiBold; title.TextTrimming = TextTrimming.CharacterEllipsis;
        // Title line: type name, then a quiet tag (a version, or that the file is not usable).
        var titleLine = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        // The title is capped so a long name leaves room for the tag beside it in the Auto column.
        title.MaxWidth = 250;
        // Without a tag the title sits alone in column zero and the star column stays empty.
        if (s.Tag is { } tag)
        {
            var tagPill = new Border
            {
                Padding = new Thickness(4, 0), Margin = new Thickness(8, 0, 0, 0),
                CornerRadius = Tok.Radius("Raldenix.RadiusSm"), VerticalAlignment = VerticalAlignment.Center,
                Child = Text(tag, "Raldenix.FontSizeCaption", gone ? "Raldenix.TextMutedBrush" : "Raldenix.WarnBrush"),
            };
            tagPill.BorderThickness = new Thickness(1);
            var border = Tok.Brush(gone ? "Raldenix.BorderBrush" : "Raldenix.WarnBrush");
            if (border is not null) tagPill.BorderBrush = border;
            tagPill.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetColumn(tagPill, 1);
            titleLine.Children.Add(tagPill);
        }
        // The title is added after the tag pill; the two sit in different columns, so the order
        // does not change where either is placed.
        titleLine.Children.Add(title);

        // The gist of the package (found, what it holds) or, when the file is gone, where it was.
        var sub = Text(gone ? GoneText! : s.Facts, "Raldenix.FontSizeSmall", "Raldenix.TextMutedBrush");
        sub.TextTrimming = TextTrimming.CharacterEllipsis;
        var info = new StackPanel { Spacing = 0, VerticalAlignment = VerticalAlignment.Center, Children = { titleLine, sub } };

        var place = Text(s.Place, "Raldenix.FontSizeCaption", "Raldenix.TextMutedBrush");
        place.VerticalAlignment = VerticalAlignment.Center; place.MaxWidth = 110;
        place.TextTrimming = TextTrimming.CharacterEllipsis;

        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("40,*,Auto"), ColumnSpacing = 12,
            Children = { chip, info, place },
        };

        Grid.SetColumn(chip, 0);
        Grid.SetColumn(info, 1);
        Grid.SetColumn(place, 2);

        var row = new Button { Content = content, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch, IsEnabled = !gone,
            Padding = new Thickness(8, 4) };
        row.Classes.Add("toolbtn");
        // Trailing slashes are trimmed first so a folder path still yields its last name rather
        // than an empty one; for "a/b/" the name is "Open b".
        AutomationProperties.SetName(row, "Open " + System.IO.Path.GetFileName(it.Path.TrimEnd('/')));
        // Gone rows show the full path followed by GoneTip, so the user can still see where the
        // file was.
        ToolTip.SetTip(row, gone ? it.Path + " -- " + GoneTip : it.Path);
        // The click handler is wired on every row; a gone row is disabled, so it cannot raise
        // RecentChosen by clicking.
        row.Click += (_, __) => RecentChosen?.Invoke(it.Path);
        return row;
    }

    /// <summary>
    /// Copies the package's own summary into the row record so both sources share one shape.
    /// </summary>
    static RecentRowSummary FromDcp(string path)
    {
        var s = Core.DCP.RecentPackageSummary.From(path);
        return new RecentRowSummary(s.TypeCode, s.Title, s.Tag, s.Facts, s.Place);
    }

    /// <summary>
    /// Builds a text block whose foreground is left at the default when the brush key does not
    /// resolve.
    /// </summary>
    static TextBlock Text(string text, string sizeKey, string brushKey)
    {
        var t = new TextBlock { Text = text, FontSize = Tok.Size(sizeKey) };
        var color = Tok.Brush(brushKey);
        if (color is not null) t.Foreground = color;
        return t;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace SelreRa.Avalonia.Common.Manual;


public class ManualDrawer : UserControl
{
    public event EventHandler? CloseRequested;

    private ManualModel _model;

    /// <summary>
    /// Passed to ManualModel.Load on each load; changing it only affects manuals loaded afterwards.
    /// </summary>
    public static bool AgentText { get; set; } = true;

    /// <summary>The packaged manual's avares URI — setting it loads that manual into the drawer.</summary>
    public string? ManualUri
    {
        get => GetValue(ManualUriProperty);
        set => SetValue(ManualUriProperty, value);
    }

    public static readonly StyledProperty<string?> ManualUriProperty =
        AvaloniaProperty.Register<ManualDrawer, string?>(nameof(ManualUri), null);

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == ManualUriProperty) LoadModel(ManualUri);
    }

    private void LoadModel(string? avaresUri)
    {
        // Runs on every ManualUri change, including the first set; null or empty yields an empty
        // model rather than a load attempt.
        _model = string.IsNullOrEmpty(avaresUri) ? ManualModel.Empty : ManualModel.Load(avaresUri, AgentText);
        // Exclude topics the host cannot actually do; both the contents list and the body use this one filtered view.
        if (LeaveOut is { } leaveOut) _model = _model.Without(leaveOut);
        // Bare ![](image.png) markdown resolves against the manual's own avares folder (assets bundle alongside it).
        MiniMarkdown.ImageBase = string.IsNullOrEmpty(avaresUri) ? null : avaresUri.Substring(0, avaresUri.LastIndexOf('/') + 1);
        _toc.ItemsSource = _model.Sections;
        ApplyFilter(_search.Text);
        // Null falls through to the model's first section; when the model is empty, OpenTopic
        // returns without touching the list or body.
        OpenTopic(null); // back to the manual's own first topic
    }

    /// <summary>Exclude topics this host cannot actually do. Assigned by a host's wrapper at the Window layer.</summary>
    public static Func<ManualSection, bool>? LeaveOut { get; set; }

    private readonly ListBox _toc;
    private readonly StackPanel _body;
    private readonly ScrollViewer _scroll;
    private readonly TextBox _search;
    private readonly TextBlock _count;
    private readonly Button _pdfBtn;
    // PDF button in the drawer header; hidden until the caller wires it.
    private const string PdfIconData = "M14 2H6c-1.1 0-1.99.9-1.99 2L4 20c0 1.1.89 2 2 2h12c1.1 0 2-.9 2-2V8l-6-6zm2 16H8v-2h8v2zm0-4H8v-2h8v2zm-3-5V3.5L18.5 9H13z";
    public event EventHandler<double>? ResizeRequested; bool _resizing; double _lastX;

    /// <summary>Wire the drawer's PDF button. It becomes visible once wired.</summary>
    public void EnablePdf(Action open)
    {
        _pdfBtn.Content = new PathIcon { Width = 14, Height = 14, Data = Geometry.Parse(PdfIconData) };
        _pdfBtn.IsVisible = true;
        // Each call adds another Click handler, so calling this twice opens the PDF twice per
        // click.
        _pdfBtn.Click += (_, _) => open();
    }

    /// <summary>The matching section's heading text for a topic key (caller's stored key), or null.</summary>
    public string? SectionTitle(string key) => _model.TitleFor(key);

    /// <summary>Focus the filter box and select its text, replacing any prior search.</summary>
    public void FocusSearch() { _search.Focus(); _search.SelectAll(); }

    /// <summary>Set the filter box's text.</summary>
    public void Search(string q) => _search.Text = q;

    /// <summary>Jump to a context topic key — a section whose heading slug matches, or the first section when
    /// null/not found — and select it in the contents list. Also used internally on load to show the first section.</summary>
    public void OpenTopic(string? slug)
    {
        // An unknown or null slug is not an error; it quietly opens the first section.
        var target = _model.FindBySlug(slug) ?? _model.First;
        if (target == null) return;
        // Clearing the text raises TextChanged, which re-runs the filter and restores the full
        // list before the target is selected below; otherwise the target might not be in the
        // filtered ItemsSource.
        if (!string.IsNullOrEmpty(_search.Text)) _search.Text = "";   // a topic request always leaves search — never open onto a stale filter
        _toc.SelectedItem = target;
        _toc.ScrollIntoView(target);
        ShowSection(target);
    }

    public ManualDrawer()
    {
        _model = ManualModel.Empty;
        _toc = new ListBox { Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        _body = new StackPanel { Spacing = 12 };

        _search = new TextBox { Watermark = "search the manual…", FontSize = Tok.Size("Raldenix.FontSizeBody") };
        AutomationProperties.SetName(_search, "Search the manual"); // a programmatic name so the Agent reads the filter box
        _count = new TextBlock { FontSize = Tok.Size("Raldenix.FontSizeSmall"), Opacity = 0.5, Margin = new Thickness(16, 0, 12, 8) };
        _pdfBtn = new Button {
            IsVisible = false, Padding = new Thickness(8, 0, 8, 0),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            [ToolTip.TipProperty] = "Open the printable PDF manual",
            [AutomationProperties.NameProperty] = "Printable PDF manual",
            // Content is set in EnablePdf.
        };

        _scroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _body };
        Content = BuildLayout();

        _body.Margin = new Thickness(16, 12, 16, 24);
        _body.HorizontalAlignment = HorizontalAlignment.Stretch;

        // Contents list: level-styled headings, so nested sub-topics read as structure.
        _toc.ItemTemplate = new FuncDataTemplate<ManualSection>((s, _) => TocItem(s!));
        _toc.SelectionChanged += (_, _) => { if (_toc.SelectedItem is ManualSection s) ShowSection(s); };

        // Search: type to filter the left list to matching sections.
        _search.TextChanged += (_, _) =>
        {
            ApplyFilter(_search.Text);
            // Deferred so the ListBox has applied the new ItemsSource and dropped a selection that
            // no longer matches before this reads SelectedItem. Only a non-blank search
            // auto-selects the first hit; clearing the box leaves the reader as is.
            Dispatcher.UIThread.Post(() =>
            {
                // keep the reader on the selected section if it still matches (else jump to the first match)
                if (_toc.SelectedItem is ManualSection keep) ShowSection(keep);
                else if (!string.IsNullOrWhiteSpace(_search.Text) && _toc.ItemsSource is IEnumerable<ManualSection> fr
                    && fr.FirstOrDefault() is { } first) _toc.SelectedItem = first;
            });
        };

        ToolTip.SetTip(_search, "Filter the manual: type to show only sections whose heading or text matches; clear to restore the full contents. Cmd+F focuses here.");
        // Esc = Close; Cmd+F = focus Search.
        AddHandler(InputElement.KeyDownEvent, (s, e) =>
        {
            if (e.Key == Key.Escape) { CloseRequested?.Invoke(this, EventArgs.Empty); e.Handled = true; }
            else if (e.Key == Key.F && e.KeyModifiers.HasFlag(KeyModifiers.Meta))
            { _search.Focus(); e.Handled = true; }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    private Control BuildLayout()
    {
        var line = Tok.Brush("Raldenix.BorderBrush") ?? Brushes.Transparent;

        // Header: title → search field → PDF → close.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"), Margin = new Thickness(16, 12, 12, 8) };
        var title = new TextBlock { Text = "Manual", FontSize = Tok.Size("Raldenix.FontSizeSection"), FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(title, 0);
        _search.Margin = new Thickness(8, 0, 8, 0);
        _search.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_search, 1);
        _pdfBtn.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_pdfBtn, 2);
        var closeBtn = new Button {
            Content = "✕", Padding = new Thickness(8, 4, 8, 4),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            [ToolTip.TipProperty] = "Close (Esc)",
        };
        closeBtn.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
        Grid.SetColumn(closeBtn, 3);
        header.Children.Add(title); header.Children.Add(_search); header.Children.Add(_pdfBtn); header.Children.Add(closeBtn);

        // Left list: contents with the section count docked below.
        var left = new Grid { ColumnDefinitions = new ColumnDefinitions("190,*") };
        var leftStack = new DockPanel { Margin = new Thickness(12, 4, 0, 8) };
        DockPanel.SetDock(_count, Dock.Bottom);
        _toc.Padding = new Thickness(4);
        leftStack.Children.Add(_count); leftStack.Children.Add(new ScrollViewer { Content = _toc, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        Grid.SetColumn(leftStack, 0);
        var divider = new Border { Width = 1, Background = line, HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(divider, 0);
        Grid.SetColumn(_scroll, 1);
        left.Children.Add(leftStack); left.Children.Add(divider); left.Children.Add(_scroll);

        var root = new DockPanel();
        var rule = new Border { Height = 1, Background = line };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(rule, Dock.Top);
        root.Children.Add(header); root.Children.Add(rule); root.Children.Add(left);
        // Resize grip on the drawer's leading edge.
        var gripLine = new Border { Width = 1, Background = line, HorizontalAlignment = HorizontalAlignment.Left };
        var grip = new Border { Width = 8, Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.SizeWestEast), [ToolTip.TipProperty] = "Drag to resize", Child = gripLine };
        grip.PointerEntered += (_, _) => gripLine.Background = Tok.Brush("Raldenix.AccentBrush") ?? Brushes.Transparent;
        // While dragging, the accent stays lit even after the pointer leaves the strip; nothing
        // here resets it on release.
        grip.PointerExited += (_, _) => { if (!_resizing) gripLine.Background = line; };
        grip.PointerPressed += OnGripPressed;
        grip.PointerMoved += OnGripMoved;
        grip.PointerReleased += OnGripReleased;
        var frame = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(grip, 0);
        Grid.SetColumn(root, 1);
        // The root is added before the grip so that the grip is drawn on top and receives pointer
        // input at the edge.
        frame.Children.Add(root);
        frame.Children.Add(grip);

        return new Border { Background = Tok.Brush("Raldenix.BgSecondaryBrush") ?? Brushes.Transparent, Child = frame };
    }

    private void OnGripPressed(object? sender, PointerPressedEventArgs e)
    {
        var tl = TopLevel.GetTopLevel(this);
        if (tl == null) return;
        _resizing = true;
        // Positions are taken relative to the TopLevel, not the grip, because the grip itself
        // moves as the pane resizes; grip-relative deltas would oscillate.
        _lastX = e.GetPosition(tl).X;
        // Capture keeps PointerMoved and PointerReleased arriving at the grip when the pointer
        // outruns the 8 px strip during a drag.
        e.Pointer.Capture(sender as IInputElement);
        e.Handled = true;
    }

    private void OnGripMoved(object? sender, PointerEventArgs e)
    {
        if (!_resizing) return;
        var tl = TopLevel.GetTopLevel(this);
        if (tl == null) return;
        double x = e.GetPosition(tl).X;
        double dx = x - _lastX;
        _lastX = x;
        // The delta is negated because the grip sits on the leading (left) edge: moving the
        // pointer 30 px left gives dx = -30 and asks the host for +30 px of width. Zero deltas are
        // dropped so the host is not asked for no-op resizes.
        if (dx != 0) ResizeRequested?.Invoke(this, -dx); // dragging left widens the pane (it grows from the trailing edge)
    }

    private void OnGripReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_resizing) return;
        _resizing = false;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    private void ShowSection(ManualSection s)
    {
        // A clicked topic replaces the reading column.
        //     # / ### / ## by nesting level.
        string prefix = s.Level == 1 ? "# " : s.Level == 3 ? "### " : "## ";
        _body.Children.Clear();
        // The search text is passed through so the renderer can mark matches; out "first" is the
        // first match control, or null when there is none.
        _body.Children.Add(MiniMarkdown.Render(prefix + s.HeadingRaw + "\n\n" + s.Body, _search.Text, out var first));
        // Reset to the top, then bring the first match into view once layout has run.
        _scroll.Offset = new Vector(0, 0);
        if (first != null) Dispatcher.UIThread.Post(() => first.BringIntoView(), DispatcherPriority.Background);
    }

    private void ApplyFilter(string? q)
    {
        if (string.IsNullOrWhiteSpace(q))
        {
            _toc.ItemsSource = _model.Sections;
            // Level-1 entries are group labels, so only level 2 and deeper count as sections; the
            // filtered count below includes every hit regardless of level.
            _count.Text = $"{_model.Sections.Count(x => x.Level >= 2)} sections";
            return;
        }
        // Trimmed so stray spaces do not defeat a match; the comparison ignores case for both
        // heading and body.
        string needle = q.Trim();
        var hits = _model.Sections.Where(s =>
            s.HeadingRaw.Contains(needle, StringComparison.OrdinalIgnoreCase) ||
            s.Body.Contains(needle, StringComparison.OrdinalIgnoreCase)).ToList();
        _toc.ItemsSource = hits;
        _count.Text = hits.Count == 1 ? "1 match" : $"{hits.Count} matches";
    }

    private static Control TocItem(ManualSection s)
    {
        // The template is typed nullable, so a null item gets an empty row instead of throwing.
        if (s == null) return new TextBlock();
        bool lvl1 = s.Level == 1;
        var row = new TextBlock
        {
            Text = lvl1 ? s.HeadingRaw.ToUpperInvariant() : s.HeadingRaw,
            TextWrapping = TextWrapping.Wrap,
            FontSize = Tok.Size("Raldenix.FontSizeSmall"),
            FontWeight = lvl1 ? FontWeight.SemiBold : FontWeight.Regular,
            Opacity = lvl1 ? 0.55 : 0.95,                    // two-tone: group labels recede
            LetterSpacing = lvl1 ? 0.6 : 0,
            Margin = new Thickness(s.Level >= 3 ? 16 : s.Level == 2 ? 8 : 0, lvl1 ? 12 : 0, 4, 0),
        };
        return row;
    }
}

/// <summary>A section of the loaded markdown document, with a slug for the caller's navigation.</summary>
public sealed class ManualSection
{
    public int Level;
    public string Number = "";
    public string Title = "";
    public string HeadingRaw = "";
    public string Slug = "";         // caller's stored key
    public string Body = "";
    public string TocLabel => (Level >= 3 ? "    " : Level == 2 ? "  " : "") + HeadingRaw; // plain text
    public override string ToString() => TocLabel;
}

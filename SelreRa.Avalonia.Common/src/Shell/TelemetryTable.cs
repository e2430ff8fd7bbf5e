using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SelreRa.Core.Telemetry;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// The shared telemetry readout behind the Source / Output / Actions panels:
/// grouped rows of identical structure (status led · label · value) so scanning
/// down never realigns. Rows are built once from the provider's labels and
/// repainted by index on each new reading; a row's hint becomes a native ToolTip.
/// A row with an empty label is a bare value row. An Action row shows its value
/// in the accent colour with a hand cursor and no led, and fires
/// <see cref="ActionInvoked"/> with the label on a left click. In
/// <see cref="Dense"/> mode plain rows pack two-to-a-line, wrapping rows get a
/// line of their own, and a footnote row shares the line of the row above it.
/// Groups whose labels changed are rebuilt; unchanged labels repaint in place.
/// </summary>
public sealed class TelemetryTable : UserControl
{
    private sealed class RowView
    {
        public Grid Host = null!;
        public Ellipse Led = null!;
        public TextBlock Label = null!;
        public TextBlock Value = null!;
        /// <summary>
        /// Holds the largest laid-out height seen so far; Paint raises MinHeight to it and the
        /// width handler resets it to 0.
        /// </summary>
        public double Tallest; // per-pair grow-only min height, reset on a width change
    }

    private static readonly FontFeatureCollection Tabular = [FontFeature.Parse("tnum")];

    private Panel _root = new StackPanel { Orientation = Orientation.Vertical };
    /// <summary>
    /// Each inner list has one RowView for each row of the matching group, in order; Paint relies
    /// on this to index rows.
    /// </summary>
    private readonly List<List<RowView>> _views = []; // parallel to _groups, then _rows
    private readonly List<TextBlock> _titles = [];
    private IReadOnlyList<TelemetryGroup> _groups = [];
    private string _signature = "";
    private bool _across;
    private double _lastWidth; // width at the last min-height reset
    private bool _dense;
    private const double DenseLine = 14; // line height of dense rows

    public TelemetryTable()
    {
        Content = _root;
        // Width changes under 24 pixels keep the accumulated min heights, so minor resizes do not
        // cause rows to collapse and regrow; e.g. going from 300 to 320 keeps them, 300 to 330
        // resets them.
        SizeChanged += (_, e) =>
        {
            // Pair min heights are width-derived and grow-only; reset them on a
            // relevant width change so each takes a fresh max at the NEW width.
            if (Math.Abs(e.NewSize.Width - _lastWidth) < 24) return;
            _lastWidth = e.NewSize.Width;
            foreach (var g in _views)
                foreach (var v in g) { v.Tallest = 0; v.Host.MinHeight = 0; }
        };
        ActualThemeVariantChanged += (_, _) => Paint();
        AttachedToVisualTree += (_, _) => Paint();
    }

    /// <summary>
    /// Lays groups out as fixed-width units that wrap across the available width.
    /// For the Actions panel, whose many groups read side by side.
    /// </summary>
    public bool GroupsAcross
    {
        get => _across;
        set
        {
            if (_across == value) return;
            _across = value;
            // Switching layout replaces the root panel, so every row view is recreated by the
            // rebuild that follows.
            _root = value ? new WrapPanel { Orientation = Orientation.Horizontal } : new StackPanel();
            Content = _root;
            // Clearing the signature makes the next SetGroups rebuild as well, even if its labels
            // have not changed.
            _signature = ""; // force rebuild into the new layout
            Rebuild();
            Paint();
        }
    }

    /// <summary>
    /// Source-panel only: plain rows pack two-to-a-line, wrapping rows get a line
    /// of their own, and a footnote row shares the line of the row above it.
    /// Unused by the wide Output / Actions tables.
    /// </summary>
    public bool Dense
    {
        get => _dense;
        set
        {
            if (_dense == value) return;
            _dense = value;
            _signature = ""; // rebuild in the new layout
            // With no groups yet there is nothing to rebuild; the cleared signature makes the
            // first SetGroups build in the new layout.
            if (_groups.Count > 0)
            {
                Rebuild();
                Paint();
            }
        }
    }

    /// <summary>An Action row was left-clicked; payload is the label.</summary>
    public event Action<string>? ActionInvoked;

    public void SetGroups(IReadOnlyList<TelemetryGroup> groups)
    {
        // The signature joins titles and labels with control separators that ordinary text will
        // not contain, so a change in any title, label or row count forces a rebuild, while value
        // or variant changes only repaint.
        var sig = string.Join("\u001F", groups.Select(g => g.Title + "\u001E" + string.Join("\u001D", g.Rows.Select(r => r.Label))));
        _groups = groups;
        if (sig != _signature)
        {
            _signature = sig;
            Rebuild();
        }
        Paint();
    }

    private IBrush Brush(string key, string fallbackKey = "Raldenix.TextPrimaryBrush") =>
        this.TryFindResource(key, ActualThemeVariant, out var v) && v is IBrush b ? b
        : Tok.Brush(key) ?? Tok.Brush(fallbackKey) ?? Brushes.Transparent;

    /// <summary>
    /// In across mode each group is a fixed-width unit in the wrapping root;
    /// otherwise the groups stack one under another.
    /// </summary>
    private void Rebuild()
    {
        _root.Children.Clear();
        _views.Clear();
        _titles.Clear();
        var gap = Tok.Double("Raldenix.Space.Related", 8);
        for (var i = 0; i < _groups.Count; i++)
        {
            var g = _groups[i];
            var target = _across
                ? new StackPanel { Width = 232, Margin = new Thickness(0, 0, gap, gap) }
                : (Panel)_root;
            if (_across) _root.Children.Add(target);

            var title = new TextBlock
            {
                Text = g.Title.ToUpperInvariant(), FontSize = Tok.Size("Raldenix.FontSizeTiny"),
                LetterSpacing = 0.6, Margin = new Thickness(0, i == 0 || _across ? 0 : gap, 0, Tok.Double("Raldenix.Space.Hair", 4)),
            };
            _titles.Add(title);
            target.Children.Add(title);

            var rows = new List<RowView>();
            if (_dense)
            {
                BuildDenseRows(g, target, rows);
                _views.Add(rows);
                continue;
            }

            foreach (var r in g.Rows)
            {
                var v = new RowView
                {
                    Host = new Grid { ColumnDefinitions = new ColumnDefinitions("14,104,*"), Margin = new Thickness(0, 1) },
                    Led = new Ellipse { Width = 6, Height = 6, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left },
                    Label = new TextBlock { FontSize = Tok.Size("Raldenix.FontSizeCaption"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis },
                    Value = new TextBlock { FontSize = Tok.Size("Raldenix.FontSizeCaption"), VerticalAlignment = VerticalAlignment.Center, FontFeatures = Tabular, TextWrapping = TextWrapping.Wrap },
                };
                Grid.SetColumn(v.Led, 0);
                Grid.SetColumn(v.Label, 1);
                Grid.SetColumn(v.Value, 2);
                v.Host.Children.Add(v.Led);
                v.Host.Children.Add(v.Label);
                v.Host.Children.Add(v.Value);
                rows.Add(v);
                target.Children.Add(v.Host);
            }
            _views.Add(rows);
        }

        for (var gi = 0; gi < _views.Count; gi++)
            for (var ri = 0; ri < _views[gi].Count; ri++)
            {
                // Copies of the loop indices are taken so each handler keeps its own row, rather
                // than sharing the loop variables.
                var g = gi; var r = ri; // capture
                _views[g][r].Host.PointerPressed += (_, e) =>
                {
                    // The bounds check uses the current _groups, since SetGroups can swap in a
                    // same-signature list whose rows are then read here; the kind is checked at
                    // click time so a row that becomes an Action without a label change still
                    // responds.
                    if (g < _groups.Count && r < _groups[g].Rows.Count && _groups[g].Rows[r].Kind == TelemetryKind.Action
                        && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                    {
                        ActionInvoked?.Invoke(_groups[g].Rows[r].Label);
                        e.Handled = true;
                    }
                };
            }
    }

    /// <summary>
    /// Dense mode (the Source panel): plain rows pack two-to-a-line; a wrapping or
    /// footnote row opens a line of its own, and the first footnote after it joins
    /// that line on the right, clamping the opener to a single line.
    /// </summary>
    private void BuildDenseRows(TelemetryGroup g, Panel target, List<RowView> rows)
    {
        var line = Tok.Size("Raldenix.FontSizeCaption");
        Grid? run = null;          // line opened by a wrapping or footnote row
        var footed = false;        // run already carries its footnote
        RowView? priorBody = null; // the row that opened run
        Grid? pairLine = null;     // dense pair line: two ROWS packed two-per-line
        var pairCells = 0;

        foreach (var r in g.Rows)
        {
            var row = new RowView();
            var footnote = r.Kind is TelemetryKind.Continuation or TelemetryKind.Action;
            var wraps = r.Kind == TelemetryKind.Normal; // these can break onto two lines
            row.Led = new Ellipse { Width = 6, Height = 6, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
            row.Label = new TextBlock { FontSize = line, LineHeight = DenseLine, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            row.Value = new TextBlock { FontSize = line, LineHeight = DenseLine, VerticalAlignment = VerticalAlignment.Center, FontFeatures = Tabular, TextTrimming = TextTrimming.CharacterEllipsis };
            if (wraps)
            {
                row.Value.TextWrapping = TextWrapping.Wrap;
                row.Value.MaxLines = 2;
            }
            if (wraps || footnote)
            {
                // A row that can break anchors its led, label and value to the top.
                row.Led.VerticalAlignment = VerticalAlignment.Top;
                row.Led.Margin = new Thickness(0, 4, 0, 0);
                row.Label.VerticalAlignment = VerticalAlignment.Top;
                row.Value.VerticalAlignment = VerticalAlignment.Top;
            }

            // Only the first footnote after an opener joins its line; a later footnote, or one
            // with no open line, falls to the branch below and opens a line of its own.
            if (footnote && run is not null && !footed)
            {
                // Footnote: joins the open line as its second column, led and value only.
                row.Host = new Grid { ColumnDefinitions = new ColumnDefinitions("12,Auto"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0) };
                Grid.SetColumn(row.Led, 0);
                Grid.SetColumn(row.Value, 1);
                row.Host.Children.Add(row.Led);
                row.Host.Children.Add(row.Value);
                Grid.SetColumn(row.Host, 1);
                run.Children.Add(row.Host);
                footed = true;
                var shared = run;
                // The handler is attached once per run, since footed blocks a second footnote from
                // joining the same line.
                shared.SizeChanged += (_, e) =>
                {
                    // The footnote column takes at least its share of the line and
                    // at most two thirds of it.
                    var share = Math.Max(64, (e.NewSize.Width - Tok.Double("Raldenix.Space.Related", 8)) / 2 - 60);
                    if (shared.ColumnDefinitions.Count > 1)
                    {
                        var col = shared.ColumnDefinitions[1];
                        col.Width = GridLength.Auto;
                        col.MinWidth = share;
                        col.MaxWidth = Math.Max(share, e.NewSize.Width * 2 / 3);
                    }
                };
                if (priorBody is not null)
                {
                    // The row that opened the line now keeps to a single line.
                    priorBody.Host.MinHeight = 0;
                    priorBody.Value.MaxLines = 1;
                    priorBody.Tallest = 0;
                }
                rows.Add(row);
            }
            else
            {
                if (wraps || footnote)
                {
                    // A bare value row (empty label) drops its led and label columns.
                    var bare = wraps && r.Label.Length == 0;
                    // Zero-width led and label columns let a bare value row use the full line
                    // width.
                    row.Host = new Grid { ColumnDefinitions = new ColumnDefinitions(bare ? "0,0,*" : "10,46,*") };
                    if (bare)
                    {
                        row.Led.IsVisible = false;
                        row.Label.IsVisible = false;
                    }
                    run = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0) };
                    Grid.SetColumn(row.Host, 0);
                    run.Children.Add(row.Host);
                    target.Children.Add(run);
                    footed = false;
                    priorBody = row;
                    // A wrapping or footnote row ends any pair line, so the next plain row starts
                    // a fresh pair beneath it.
                    pairLine = null;
                    pairCells = 0;
                }
                else
                {
                    if (pairLine is null || pairCells == 2)
                    {
                        pairLine = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = Tok.Double("Raldenix.Space.Related", 8), Margin = new Thickness(0) };
                        target.Children.Add(pairLine);
                        pairCells = 0;
                    }
                    row.Host = new Grid { ColumnDefinitions = new ColumnDefinitions("8,52,*") };
                    Grid.SetColumn(row.Host, pairCells);
                    pairLine.Children.Add(row.Host);
                    pairCells++;
                    // A plain row closes any open run, so a footnote that follows it starts its
                    // own line rather than joining an earlier one.
                    run = null;
                    priorBody = null;
                }
                Grid.SetColumn(row.Led, 0);
                Grid.SetColumn(row.Label, 1);
                Grid.SetColumn(row.Value, 2);
                row.Host.Children.Add(row.Led);
                row.Host.Children.Add(row.Label);
                row.Host.Children.Add(row.Value);
                rows.Add(row);
            }
        }
    }

    private void Paint()
    {
        // Defensive: a theme or attach event can land before the rows are built.
        if (_views.Count != _groups.Count) return;
        var muted = Brush("Raldenix.TextDimBrush", "Raldenix.TextPrimaryBrush");
        var primary = Brush("Raldenix.TextPrimaryBrush");
        var ok = Brush("Raldenix.OkBrush");
        var warn = Brush("Raldenix.WarnBrush");
        var err = Brush("Raldenix.ErrorBrush");
        var hairline = Brush("Raldenix.BorderBrush"); // ink, not shadow — a near-void "off" led vanishes in the dark readout
        var mono = this.TryFindResource("Raldenix.FontMono", ActualThemeVariant, out var m) && m is FontFamily f ? f : FontFamily.Default;
        for (var gi = 0; gi < _groups.Count; gi++)
        {
            _titles[gi].Foreground = muted;
            for (var ri = 0; ri < _groups[gi].Rows.Count; ri++)
            {
                var row = _groups[gi].Rows[ri];
                var v = _views[gi][ri];
                var fill = row.Variant switch { TelemetryVariant.Ok => ok, TelemetryVariant.Warn => warn, TelemetryVariant.Error => err, _ => primary };
                v.Label.Text = row.Label;
                v.Label.Foreground = muted;
                v.Value.Text = row.Value;
                v.Value.Foreground = row.Variant == TelemetryVariant.Normal ? primary : fill;
                v.Value.FontFamily = row.Kind is TelemetryKind.Mono or TelemetryKind.ContinuationMono ? mono : FontFamily.Default;
                v.Value.FontWeight = row.Kind is TelemetryKind.Continuation or TelemetryKind.Action
                    ? FontWeight.SemiBold : FontWeight.Regular;
                if (row.Kind == TelemetryKind.Action)
                {
                    v.Value.Foreground = Brush("Raldenix.AccentBrush");
                    v.Host.Cursor = new Cursor(StandardCursorType.Hand);
                }
                else v.Host.Cursor = null;
                // Normal rows use the border brush rather than a shadow tone, so the led remains
                // visible against a dark readout.
                v.Led.Fill = row.Variant == TelemetryVariant.Normal ? hairline : fill;
                // A bare Normal row with no label keeps whatever visibility Rebuild gave its led,
                // which hides it for dense bare rows.
                if (row.Label.Length > 0 || row.Kind != TelemetryKind.Normal)
                    v.Led.IsVisible = row.Kind != TelemetryKind.Action; // action rows carry no led
                ToolTip.SetTip(v.Host, row.Hint);
                // Equal-height rows: once laid out, bring the row up to the tallest
                // height seen; grow-only, so it converges within a frame or two.
                var rv = v;
                // Posted at Loaded priority so Bounds reflects the layout of the new text; reading
                // it synchronously would see the previous frame's height.
                Dispatcher.UIThread.Post(() =>
                {
                    var h = rv.Host.Bounds.Height;
                    // The half-pixel slack stops rounding jitter from repeatedly bumping
                    // MinHeight; because it only grows, a row never shrinks until the width reset
                    // in the constructor clears it.
                    if (h > rv.Tallest + 0.5) { rv.Tallest = h; rv.Host.MinHeight = h; }
                }, DispatcherPriority.Loaded);
            }
        }
    }
}

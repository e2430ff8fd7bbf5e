using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using SelreRa.Avalonia.Common.Interaction;
using SelreRa.Core.Library.Viz;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// The match plot: time on both axes. One plot-based edit is one diagonal mark over
/// the source and destination intervals it copies.
///
/// Zoom is pan-and-zoom over the drawing only. It never raises a server request and
/// leaves the table filter, table sort, and row selection alone.
/// </summary>
public sealed class MatchPlot : Control
{
    private IReadOnlyList<PlotBlock> _blocks = Array.Empty<PlotBlock>();
    private IReadOnlyList<PlotMark> _marks = Array.Empty<PlotMark>();
    private IReadOnlyList<PlotMark> _detail = Array.Empty<PlotMark>();
    private double _total = 1;
    private long _selected = -1;
    private long _hover = -1;
    private long _keyboardPair = -1;

    private PlotView? _view;
    private Point? _dragFrom;
    private Point? _dragTo;
    private bool _dragging;

    private const double Margin = 4;
    private Size? _paintSize;

    /// <summary>Single click selects; empty space clears; right click resets the view.</summary>
    public event Action<long>? MarkClicked;

    public event Action<long>? MarkDoubleClicked;
    public event Action<long>? MarkFocused;
    public event Action<PlotView?>? ViewChanged;

    /// <summary>Tooltip text per pair id. The shell supplies it from the cached rows.</summary>
    public Func<long, string?>? TipFor { get; set; }

    public double Total
    {
        get => _total;
        set
        {
            // Zero or negative totals become 1 so view spans and mappings never divide by zero.
            _total = value > 0 ? value : 1;
            InvalidateVisual();
        }
    }

    public IReadOnlyList<PlotBlock> Blocks
    {
        get => _blocks;
        set { _blocks = value; InvalidateVisual(); }
    }

    public IReadOnlyList<PlotMark> Marks
    {
        get => _marks;
        set { _marks = value; InvalidateVisual(); }
    }

    public IReadOnlyList<PlotMark> Detail
    {
        get => _detail;
        set { _detail = value; InvalidateVisual(); }
    }

    public long SelectedPair
    {
        get => _selected;
        set { _selected = value; InvalidateVisual(); }
    }

    /// <summary>
    /// With no zoom the view is the full square 0.._total on both axes.
    /// </summary>
    public PlotView CurrentView => _view ?? new PlotView(0, _total, 0, _total);
    public bool IsZoomed => _view is not null;

    public void ResetView()
    {
        // Resetting an unzoomed view raises no ViewChanged.
        if (_view is null) return;
        _view = null;
        InvalidateVisual();
        ViewChanged?.Invoke(null);
    }

    public MatchPlot()
    {
        ClipToBounds = true;
        Focusable = true;
        MinHeight = 200;
    }

    // --- helpers ---------------------------------------------------------

    private IBrush Res(string key, IBrush fallback)
    {
        return this.TryFindResource(key, ActualThemeVariant, out var v) && v is IBrush b ? b : fallback;
    }

    /// <summary>
    /// PaintTo sets _paintSize for the length of one paint so P maps onto the export size rather
    /// than the on-screen bounds.
    /// </summary>
    private Size Sz => _paintSize ?? Bounds.Size;

    private Point P(double t, double other)
    {
        var v = CurrentView;
        // Spans are held at 1e-9 or more so a collapsed view cannot divide by zero inside the
        // mapping.
        return ReorderMapPainter.Map(Sz.Width, Sz.Height,
            Math.Max(1e-9, v.X1 - v.X0), Math.Max(1e-9, v.Y1 - v.Y0), t - v.X0, other - v.Y0);
    }

    /// <summary>Screen point back to (source, destination) times under the current view.</summary>
    private (double T, double Other) Unmap(Point p)
    {
        var v = CurrentView;
        var w = Bounds.Width;
        var h = Bounds.Height;
        // Inverse of the margin-inset mapping; the divisor is held at 1 or more so a control
        // narrower than its margins cannot divide by zero. For a 208-wide control and a 0..100
        // view, x = 104 maps to 50.
        var t = v.X0 + ((p.X - Margin) / Math.Max(1, w - Math.Max(1, Margin * 2))) * (v.X1 - v.X0);
        // Screen y grows downward while destination time grows upward, hence h - Margin - p.Y.
        var other = v.Y0 + ((h - Margin - p.Y) / Math.Max(1, h - Math.Max(1, Margin * 2))) * (v.Y1 - v.Y0);
        return (t, other);
    }

    private IEnumerable<PlotMark> Visible()
    {
        // The deeper view replaces the overview for the range it covers, so the same
        // pair never draws twice.
        var withDetail = new HashSet<long>(_detail.Select(m => m.PairId));
        foreach (var m in _marks) if (!withDetail.Contains(m.PairId)) yield return m;
        foreach (var m in _detail) yield return m;
    }

    private IBrush KindBrush(PlotMark m, IBrush accent, IBrush moved, IBrush muted)
    {
        // trim_recut is checked first and draws in the moved colour; any kind outside the named
        // set falls back to muted.
        return m.Kind == "trim_recut" ? moved
            : m.Kind is "byte_copy" or "same_picture" or "re_encode" ? accent
            : muted;
    }

    // --- painting --------------------------------------------------------

    public override void Render(DrawingContext ctx)
    {
        Paint(ctx, Bounds.Size, false);
    }

    /// <summary>
    /// Draw into a caller-owned context at a caller-owned size, without the selection,
    /// hover, keyboard, and drag decorations.
    /// </summary>
    public void PaintTo(DrawingContext ctx, Size size)
    {
        // Reset in finally so a throwing paint cannot leave later renders and hit tests mapping at
        // the export size.
        _paintSize = size;
        try { Paint(ctx, size, true); }
        finally { _paintSize = null; }
    }

    private void Paint(DrawingContext ctx, Size size, bool forExport)
    {
        var w = size.Width;
        var h = size.Height;
        // Colour value 0 gives a fully transparent brush, the last fallback when theme resources
        // are missing.
        var none = new SolidColorBrush(0);
        var ink = Res("Raldenix.TextPrimaryBrush", none);
        var rule = Res("Raldenix.TextDimBrush", ink);
        var frame = Res("Raldenix.BorderBrush", rule);
        var surface = Res("Raldenix.BgSecondaryBrush", none);

        var accent = Res("Raldenix.AccentBrush", ink);
        var moved = Res("Raldenix.Diff.MovedBrush", ink);
        var muted = Res("Raldenix.TextMutedBrush", rule);

        ReorderMapPainter.DrawBackground(ctx, w, h, surface, frame);

        var hc = ContrastPreference.High;
        var v = CurrentView;

        using (ctx.PushClip(new Rect(1, 1, w - 2, h - 2)))
        {
            // Source blocks as a void mask: tint plus a hairline rule, alternating so that
            // directly adjacent regions stay distinguishable without them reading as data.
            for (var i = 0; i < _blocks.Count; i++)
            {
                var b = _blocks[i];
                // A block spans its own range on both axes, giving a square on the
                // source-against-destination diagonal.
                var a = P(b.Start, b.End);
                var c = P(b.End, b.Start);
                // Rectangles keep at least half a pixel on each side so very short blocks still
                // draw a hairline.
                var rect = new Rect(a.X, a.Y, Math.Max(0.5, c.X - a.X), Math.Max(0.5, c.Y - a.Y));
                if (i % 2 == 0)
                    using (ctx.PushOpacity(0.10))
                        ctx.DrawRectangle(accent, null, rect);
                ctx.DrawRectangle(null, new Pen(hc ? ink : frame, hc ? 1.5 : 1), rect);
                // The label is drawn only where a box has room for it, at least 70 by 22 pixels.
                if (rect.Width > 70 && rect.Height > 22 && !string.IsNullOrEmpty(b.Label))
                {
                    ctx.DrawText(new FormattedText(b.Label, CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight, new Typeface("Inter"), 11, rule)
                    { MaxTextWidth = rect.Width - 8, MaxTextHeight = 14, Trimming = TextTrimming.CharacterEllipsis },
                        new Point(rect.X + 4, rect.Y + 2));
                }
            }

            // Identity diagonal: where source and destination are the same moment.
            var lo = Math.Max(v.X0, v.Y0);
            var hi = Math.Min(v.X1, v.Y1);
            if (hi > lo)
                ctx.DrawLine(new Pen(hc ? ink : frame, 1, dashStyle: new DashStyle([3, 3], 0)), P(lo, lo), P(hi, hi));

            // Pass 0 is the points, pass 1 the segments.
            for (var pass = 0; pass < 2; pass++)
            {
                foreach (var m in Visible())
                {
                    // trim_recut marks count as segments for pass ordering even when their shape
                    // is a point, so they draw over the points.
                    var line = m.Shape == PlotMarkShape.Line || m.Kind == "trim_recut";
                    // Points draw in pass 0 and lines in pass 1, so segments always sit on top of
                    // the point marks.
                    if ((pass == 1) != line) continue;
                    var br = KindBrush(m, accent, moved, muted);
                    var a = P(m.X0, m.Y0);
                    switch (m.Shape)
                    {
                        case PlotMarkShape.Line:
                            if (hc) ctx.DrawLine(new Pen(ink, 5), a, P(m.X1, m.Y1));
                            ctx.DrawLine(new Pen(br, 3), a, P(m.X1, m.Y1));
                            break;
                        case PlotMarkShape.Cross:
                            ctx.DrawLine(new Pen(muted, 1.5), new Point(a.X - 3.5, a.Y - 3.5), new Point(a.X + 3.5, a.Y + 3.5));
                            ctx.DrawLine(new Pen(muted, 1.5), new Point(a.X - 3.5, a.Y + 3.5), new Point(a.X + 3.5, a.Y - 3.5));
                            break;
                        // In high contrast rings use the ink colour so they don't depend on the
                        // kind colour.
                        case PlotMarkShape.Ring:
                            ctx.DrawEllipse(null, new Pen(hc ? ink : br, hc ? 2 : 1.5), a, hc ? 4 : 3.2, hc ? 4 : 3.2);
                            break;
                        default:
                            ctx.DrawEllipse(br, hc ? new Pen(ink) : null, a, hc ? 4 : 3, hc ? 4 : 3);
                            break;
                    }
                    if (m.Call is not null)
                        ctx.DrawEllipse(null, new Pen(ink), a, 6.5, 6.5);
                    // The mark the table or editor is looking at; pointer hover is secondary,
                    // and neither may move the window or the table around.
                    if (!forExport && m.PairId == _selected)
                        ctx.DrawEllipse(null, new Pen(ink, 2), a, 8.5, 8.5);
                    // Keyboard position.
                    if (!forExport && m.PairId == _keyboardPair && IsKeyboardFocusWithin)
                        ctx.DrawEllipse(null, new Pen(ink, 2, dashStyle: new DashStyle([2, 2], 0)), a, 12, 12);
                    if (!forExport && m.PairId == _hover && m.PairId != _selected)
                        ctx.DrawEllipse(null, new Pen(accent, 1.5), a, 8, 8);
                }
            }

            // Rubber-band for drag zoom.
            if (!forExport && _dragging && _dragFrom is { } f0 && _dragTo is { } f1)
            {
                var band = new Rect(Math.Min(f0.X, f1.X), Math.Min(f0.Y, f1.Y),
                    Math.Abs(f0.X - f1.X), Math.Abs(f0.Y - f1.Y));
                using (ctx.PushOpacity(0.18))
                    ctx.DrawRectangle(accent, null, band);
                // Square corners on a dashed selection rectangle.
                ctx.DrawRectangle(null, new Pen(accent, 1, dashStyle: new DashStyle( [3, 2], 0)), band);
            }
        }

        if (_marks.Count == 0 && _detail.Count == 0)
        {
            ctx.DrawText(new FormattedText("No related files found at the sampled points yet",
                CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Inter"), 12, rule),
                new Point(14, 14));
        }
    }

    // --- input -----------------------------------------------------------

    /// <summary>The nearest mark within the radius, in pixels, or -1.</summary>
    private long Hit(Point p, double radius)
    {
        long best = -1;
        var bestD = radius * radius;
        foreach (var m in Visible())
        {
            var pt = P(m.X0, m.Y0);
            // Point marks become a zero-length segment, which DistToSegment treats as plain point
            // distance.
            var other = m.Shape == PlotMarkShape.Line ? P(m.X1, m.Y1) : pt;
            var d = DistToSegment(p, pt, other);
            d *= d;
            // Ties go to the lower pair id.
            if (d < bestD || (best >= 0 && Math.Abs(d - bestD) < 1e-9 && m.PairId < best))
            {
                best = m.PairId;
                bestD = d;
            }
        }
        return best;
    }

    private static double DistToSegment(Point p, Point a, Point b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var len2 = dx * dx + dy * dy;
        // A degenerate segment would divide by zero below, so the distance to the single point is
        // used.
        if (len2 < 1e-9) return Math.Sqrt((p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y));
        // t is the projection onto the segment clamped to its ends, e.g. a point past b gives t =
        // 1 and measures to b.
        var t = Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0, 1);
        var cx = a.X + t * dx;
        var cy = a.Y + t * dy;
        return Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy));
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var p = e.GetPosition(this);
        if (_dragFrom is { } df)
        {
            _dragTo = p;
            // A 6-pixel dead zone keeps a plain click on empty space from turning into a drag.
            if (!_dragging && (Math.Abs(p.X - df.X) > 6 || Math.Abs(p.Y - df.Y) > 6))
                _dragging = true;
            if (_dragging) InvalidateVisual();
            return;
        }
        var h = Hit(p, 8);
        if (h != _hover)
        {
            _hover = h;
            InvalidateVisual();
            ToolTip.SetTip(this, h < 0 ? null : TipFor?.Invoke(h));
        }
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        if (_hover >= 0) { _hover = -1; InvalidateVisual(); }
        ToolTip.SetTip(this, null);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var props = e.GetCurrentPoint(this);
        if (props.Properties.IsRightButtonPressed)
        {
            ResetView();
            return;
        }
        if (!props.Properties.IsLeftButtonPressed) return;
        Focus();
        // The click radius is one pixel wider than the 8-pixel hover radius.
        var hit = Hit(props.Position, 9);
        if (hit >= 0)
        {
            _selected = hit;
            InvalidateVisual();
            // On a double click the second press raises only MarkDoubleClicked; the first press
            // already raised MarkClicked.
            if (e.ClickCount >= 2) MarkDoubleClicked?.Invoke(hit);
            else MarkClicked?.Invoke(hit);
        }
        else
        {
            _dragFrom = props.Position;
            _dragTo = props.Position;
            _dragging = false;
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_dragFrom is { } f && _dragTo is { } t)
        {
            // A zoom needs more than 8 pixels on both axes, so a thin band on one axis is dropped
            // instead of producing a near-empty view.
            if (_dragging && Math.Abs(t.X - f.X) > 8 && Math.Abs(t.Y - f.Y) > 8)
            {
                var (ax, ay) = Unmap(f);
                var (bx, by) = Unmap(t);
                // The new view is clamped to 0.._total on both axes, since the band may reach past
                // the drawn data.
                _view = new PlotView(
                    Math.Max(0, Math.Min(ax, bx)), Math.Min(_total, Math.Max(ax, bx)),
                    Math.Max(0, Math.Min(ay, by)), Math.Min(_total, Math.Max(ay, by)));
                ViewChanged?.Invoke(_view);
            }
            else if (!_dragging)
            {
                _selected = -1;
                MarkClicked?.Invoke(-1);
            }
        }
        _dragFrom = _dragTo = null;
        _dragging = false;
        InvalidateVisual();
    }

    // --- keyboard --------------------------------------------------------

    /// <summary>The pair the keyboard is sitting on, or -1.</summary>
    public long KeyboardPair => _keyboardPair;

    /// <summary>
    /// Visible pairs in a stable order the keyboard can walk. Source-start then
    /// destination-start, with pair id as the tie-breaker, so repainting the same
    /// view never reorders what Down and Up move between.
    /// </summary>
    public IReadOnlyList<long> PairsInOrder() =>
        Visible().GroupBy(m => m.PairId).Select(g => g.OrderBy(m => m.X0).ThenBy(m => m.Y0).First())
            .OrderBy(m => m.X0).ThenBy(m => m.Y0).ThenBy(m => m.PairId)
            .Select(m => m.PairId).ToList();

    private void MoveKb(long id)
    {
        // A negative id or the current pair is ignored, so a pair is never reported as focused
        // twice.
        if (id < 0 || id == _keyboardPair) return;
        _keyboardPair = id;
        BringIntoView(id);
        InvalidateVisual();
        // The shell uses this to show the table's own focus rectangle on the same row.
        MarkFocused?.Invoke(id);
    }

    /// <summary>
    /// Keep the focused mark on screen. The view only moves when the mark has actually
    /// left it, so ordinary movement inside the view does not draw the user around.
    /// Keyboard movement must never refit the view any other way.
    /// </summary>
    private void BringIntoView(long id)
    {
        if (_view is not { } v) return;
        var m = Visible().FirstOrDefault(x => x.PairId == id);
        if (m is null) return;
        // Only the start point is tested; a mark still inside the view never moves it.
        if (m.X0 >= v.X0 && m.X0 <= v.X1 && m.Y0 >= v.Y0 && m.Y0 <= v.Y1) return;
        var w = v.X1 - v.X0;
        var h = v.Y1 - v.Y0;
        // Recentres on the mark while keeping the view's width and clamping it inside 0.._total.
        var x = Math.Clamp(m.X0 - w / 2, 0, Math.Max(0, _total - w));
        var y = Math.Clamp(m.Y0 - h / 2, 0, Math.Max(0, _total - h));
        _view = new PlotView(x, x + w, y, y + h);
        ViewChanged?.Invoke(_view);
    }

    protected override void OnGotFocus(GotFocusEventArgs e)
    {
        base.OnGotFocus(e);
        // Land on the selected or first visible mark rather than remembering a pair the
        // current view may not contain.
        var order = PairsInOrder();
        // A remembered position the current view no longer contains is dropped in favour of the
        // selection, then the first pair.
        if (_keyboardPair < 0 || !order.Contains(_keyboardPair))
            MoveKb(_selected >= 0 && order.Contains(_selected) ? _selected
                : order.Count > 0 ? order[0] : -1);
        else
        {
            // Focus returning to a pair still visible keeps it and repaints the dashed ring that
            // only shows while focus is within.
            InvalidateVisual();
            MarkFocused?.Invoke(_keyboardPair);
        }
    }

    protected override void OnLostFocus(global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLostFocus(e);
        InvalidateVisual();
        // The rectangle follows the keyboard everywhere it moves, so when focus leaves
        // this control it must leave with it.
        MarkFocused?.Invoke(-1);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        var order = PairsInOrder();
        // PairsInOrder already returns a fresh list, so the copy only serves IndexOf; idx is -1
        // when the keyboard sits on no visible pair.
        var idx = order.ToList().IndexOf(_keyboardPair);
        switch (e.Key)
        {
            case Key.Escape:
                ResetView();
                e.Handled = true;
                break;
            case Key.Right or Key.Up:
                // Movement stops at either end rather than wrapping; with idx -1 this lands on the
                // first pair.
                if (order.Count > 0) MoveKb(order[Math.Min(order.Count - 1, idx + 1)]);
                e.Handled = true;
                break;
            case Key.Left or Key.Down:
                // With no keyboard position, Left and Down land on the first pair instead of
                // wrapping or doing nothing.
                if (order.Count > 0) MoveKb(order[Math.Max(0, idx < 0 ? 0 : idx - 1)]);
                e.Handled = true;
                break;
            case Key.PageDown:
                // A missing position counts as index 0, so PageDown from nowhere jumps ten pairs
                // in, capped at the last.
                if (order.Count > 0) MoveKb(order[Math.Min(order.Count - 1, Math.Max(0, idx) + 10)]);
                e.Handled = true;
                break;
            case Key.PageUp:
                if (order.Count > 0) MoveKb(order[Math.Max(0, Math.Max(0, idx) - 10)]);
                e.Handled = true;
                break;
            case Key.Home:
                if (order.Count > 0) MoveKb(order[0]);
                e.Handled = true;
                break;
            case Key.End:
                if (order.Count > 0) MoveKb(order[^1]);
                e.Handled = true;
                break;
            case Key.Space or Key.Enter:
                if (_keyboardPair >= 0)
                {
                    _selected = _keyboardPair;
                    InvalidateVisual();
                    if (e.Key == Key.Enter && e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                        MarkDoubleClicked?.Invoke(_keyboardPair);
                    else MarkClicked?.Invoke(_keyboardPair);
                }
                e.Handled = true;
                break;
            case Key.Add or Key.OemPlus:
                ZoomToKeyboard();
                e.Handled = true;
                break;
            // The minus family convention is zoom out to everything.
            case Key.Subtract or Key.OemMinus:
                ResetView();
                e.Handled = true;
                break;
        }
    }

    /// <summary>Narrow the view around the focused mark, keeping it centred.</summary>
    private void ZoomToKeyboard()
    {
        var m = Visible().FirstOrDefault(x => x.PairId == _keyboardPair);
        if (m is null) return;
        var v = CurrentView;
        // Each zoom takes a third of the span but never below _total / 64, e.g. 640 seconds in
        // total stops at a 10-second window.
        var w = Math.Max(_total / 64, (v.X1 - v.X0) / 3);
        var h = Math.Max(_total / 64, (v.Y1 - v.Y0) / 3);
        var x = Math.Clamp(m.X0 - w / 2, 0, Math.Max(0, _total - w));
        var y = Math.Clamp(m.Y0 - h / 2, 0, Math.Max(0, _total - h));
        // The Min keeps the view inside _total when w or h exceeds what is left after x or y.
        _view = new PlotView(x, Math.Min(_total, x + w), y, Math.Min(_total, y + h));
        ViewChanged?.Invoke(_view);
        InvalidateVisual();
    }
}

using SelreRa.Avalonia.Common.Interaction;
using SelreRa.Core.Library.Viz;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// The pool map: every membership at once as area. One cell per weight (largest
/// first), its height a stack of fill bands in one stable order, so the band line
/// means one thing. Pool movement eases within its bands. Colour names the kind
/// only where a band style maps an ink. Cells that fall below a readable area fold
/// into one "small folders" remainder.
/// </summary>
public sealed class PoolMap : Control
{
    /// <summary>
    /// _items is never null, so Items can compare against it without a null check.
    /// </summary>
    private IReadOnlyList<PoolMapItem> _items = [];
    private IReadOnlyList<PoolCell> _cells = [];
    private Size _laidOutFor;
    private long _version = 0;
    /// <summary>
    /// The initial -1 differs from the starting _version of 0, which forces the first Lay to
    /// compute the cells.
    /// </summary>
    private long _laidVersion = -1;
    private string? _selected;
    private string? _hover;
    private double _minCellArea = 400;
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    private Dictionary<(string, PoolBandStyle), double> _from = [];
    private double _animStart, _animEnd;
    private DispatcherTimer? _timer;
    private bool _reduce;
    private IReadOnlySet<string> _active = new HashSet<string>();
    private string? _keyboardKey; // keyboard focus: the cell traversal is sitting on (§15)

    public event Action<string>? CellClicked;    // Hotspot.Drill target (§6)
    public event Action<string>? CellDoubleClicked;
    public event Action<string?>? CellHovered;   // Hotspot.Hover target (§6)
    public event Action<string?>? CellFocused;   // the cell traversal sits on, none-able (§5.2)

    /// <summary>Per-cell label for the plain-words tooltip; null = no tooltip.</summary>
    public Func<string, string>? TipFor { get; set; }

    public PoolMap()
    {
        ClipToBounds = true;
        // Focusable so the keyboard walk (§14.2) has somewhere to land.
        Focusable = true;
        MinHeight = 160;
    }

    public IReadOnlyList<PoolMapItem> Items
    {
        get => _items;
        set
        {
            // §9.3 tween, recomputed on every Items assignment.
            _reduce = PoolMotion.Reduce;
            // A tween length of zero, as under reduced motion, forces sameSet to false below, so
            // every change snaps.
            double d = PoolMotion.TweenSeconds(_reduce), now = _clock.Elapsed.TotalSeconds;
            // A measure CHANGE (same keys, new bands) eases every band; a key-set
            // change snaps, so a cell vanishing under the pointer never slides away
            // (§9.13). Paint computes Shown(old → new) on every frame until done.
            bool sameSet = _items.Count > 0 && _items.Count == value.Count
                && _items.Select(i => i.Key).SequenceEqual(value.Select(i => i.Key)) && d > 0;
            if (sameSet)
            {
                var from = new Dictionary<(string, PoolBandStyle), double>();
                foreach (var item in _items) foreach (var b in item.Bands)
                            from[(item.Key, b.Style)] = Shown(item.Key, b, now); // §20.5 a mid-sweep change starts from the value on screen
                _from = from;
                _animStart = now; _animEnd = now + d;
            }
            else { _from = []; _animEnd = 0; }
            _items = value; _version++; InvalidateVisual(); KeepClock();
        }
    }

    // The ticks singing interactive-class observations (§9.3): a slow pulse over
    // each cell that currently holds an active id.
    public IReadOnlySet<string> ActiveKeys
    {
        get => _active;
        set { _active = value; InvalidateVisual(); KeepClock(); }
    }

    private double Shown(string key, PoolBand b, double now)
    {
        // Until the tween ends, a band with a recorded start value is drawn at the eased point
        // between that value and its target. A band with no start value, for example a style the
        // old item lacked, jumps straight to its target. The Math.Max guard keeps a zero-length
        // tween from dividing by zero.
        if (_animEnd <= now || !_from.TryGetValue((key, b.Style), out var from)) return b.Fraction;
        return from + (b.Fraction - from) * PoolMotion.Ease((now - _animStart) / Math.Max(1e-6, _animEnd - _animStart));
    }

    // Ease every changed band; a value that arrives mid-sweep retargets from the value
    // on screen (§20.5). The clock runs only while something moves or sings.
    private void KeepClock()
    {
        // The timer keeps running while a tween is unfinished, or while any key is active and
        // motion isn't reduced. Each tick re-checks this condition, so the timer stops itself as
        // soon as both are false.
        bool need = _animEnd > _clock.Elapsed.TotalSeconds
            || (_active.Count > 0 && !_reduce);   // §9.3 reduced motion: no singing ticks
        if (need && _timer is null)
        {
            // 33 ms gives roughly 30 repaints per second for the tween and the pulse.
            _timer = new() { Interval = TimeSpan.FromMilliseconds(33) };
            _timer.Tick += (_, _) => { InvalidateVisual(); KeepClock(); };
            _timer.Start();
        }
        else if (!need && _timer is not null) { _timer.Stop(); _timer = null; }
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Stopping the timer here keeps a detached control from repainting on every tick. Setting
        // Items or ActiveKeys later restarts it through KeepClock.
        _timer?.Stop(); _timer = null;
    }

    // The committed member, ring-bordered: the view draws this same key's Selected
    // role on the Landing relations surface (§6.1).
    public string? Selected { get => _selected; set { _selected = value; InvalidateVisual(); } }

    // The members the remainder cell stands for (empty when nothing folded) — the
    // Files view lists them under the "Small folders" header on selection.
    public IReadOnlyList<string> RemainderMembers =>
        _cells.FirstOrDefault(c => c.IsRemainder)?.Members ?? [];

    /// <summary>The laid-out cells this instant (fresh, not <see cref="Render"/>'s
    /// coalesced layout) — for callers that place their own overlay card over a
    /// cell edge, e.g. the Files view's member list.</summary>
    public IReadOnlyList<PoolCell> Cells { get { Lay(); return _cells; } }

    private IBrush Res(string key, IBrush fallback) =>
        this.TryFindResource(key, ActualThemeVariant, out var o) && o is IBrush b ? b : fallback;

    private void Lay() => Lay(Bounds.Size);

    // An explicit size rather than Bounds: a PDF export, and §20.2's scaled-page
    // check, need the same cells at a size the control hasn't measured.
    private void Lay(Size sz)
    {
        // The cells are cached on the pair (item version, size). Items bumps _version and PaintTo
        // resets _laidVersion to -1, so a new size or a new item set always triggers a fresh
        // layout.
        if (_laidVersion == _version && _laidOutFor == sz) return;
        _laidVersion = _version; _laidOutFor = sz;
        // Negative sizes are clamped to zero so the layout never receives a negative extent. Cells
        // below _minCellArea fold into the remainder.
        _cells = PoolTreemap.Layout(_items.Select(i => (i.Key, i.Value)).ToList(),
            Math.Max(0, sz.Width), Math.Max(0, sz.Height), _minCellArea);
    }

    /// <summary>
    /// The remainder cell counts as active when any of the members folded into it is active.
    /// </summary>
    private bool IsActive(PoolCell c) => c.IsRemainder
        ? c.Members.Any(_active.Contains) : _active.Contains(c.Key);

    private PoolMapItem? ItemOf(string key) => _items.FirstOrDefault(i => i.Key == key);

    // The bands a cell paints: its own item's, or the remainder's weight-weighted
    // mix — one fraction per style.
    private IReadOnlyList<PoolBand> BandsOf(PoolCell c)
    {
        double now = _clock.Elapsed.TotalSeconds;
        if (!c.IsRemainder)
        {
            var one = ItemOf(c.Key);
            return one is null ? [] : [.. one.Bands
                .Select(b => new PoolBand(b.Style, Shown(one.Key, b, now)))];
        }
        var by = new Dictionary<PoolBandStyle, double>();
        double total = 0;
        foreach (var k in c.Members)
        {
            var it = ItemOf(k);
            if (it is null) continue;
            total += it.Value;
            foreach (var b in it.Bands)
                by[b.Style] = (by.TryGetValue(b.Style, out var v) ? v : 0) + Shown(it.Key, b, now) * it.Value;
        }
        // The remainder's bands are weighted by value. For example, members of value 30 and 10
        // with one style at 0.5 and 0.1 give (0.5·30 + 0.1·10) / 40 = 0.4. If no member resolves,
        // total stays 0 and the cell paints no bands, so nothing is divided by zero.
        return total > 0 ? [.. by.Select(kv => new PoolBand(kv.Key, kv.Value / total))] : [];
    }

    public override void Render(DrawingContext ctx) => Paint(ctx, Bounds.Size, false);

    /// <summary>Paint the exact spatial list this control would show, at
    /// <paramref name="size"/>'s aspect (§20.2: a PDF page is wider than the live
    /// control, not a scaled copy of it). Leaves the control's own coalesced layout
    /// cache invalidated — the next render (and tooltip hit-test) re-lays at the
    /// size actually on screen.</summary>
    public void PaintTo(DrawingContext ctx, Size size)
    {
        // The finally block runs even if painting throws. It makes sure the export-sized layout is
        // never reused as the on-screen layout by the next Render or hit-test.
        try { Paint(ctx, size, true); }
        finally { _laidVersion = -1; }
    }

    /// <param name="forExport">true: the active pulse, the selection and hover rings
    /// and the keyboard ring are session state (§20.2 — a PDF page takes no
    /// hover/keyboard/committed-mark), so they are omitted.</param>
    private void Paint(DrawingContext ctx, Size size, bool forExport)
    {
        IBrush none = new SolidColorBrush(0u);
        var cardBg = Res("Raldenix.BgSecondaryBrush", none);
        var border = Res("Raldenix.BorderBrush", none);
        var ink = Res("Raldenix.TextPrimaryBrush", none);
        var dim = Res("Raldenix.TextDimBrush", ink);
        var accent = Res("Raldenix.AccentBrush", ink);
        var halo = Res("Raldenix.BgPrimaryBrush", none);
        // §15.1 contrast: opaque fills and hard ink lines.
        var contrast = ContrastPreference.High;
        if (_items.Count == 0)
        {
            Text(ctx, "Nothing to draw here", 14, 14, dim, 12);
            return;
        }
        Lay(size);
        var sans = new Typeface("Inter");
        foreach (var cell in _cells)
        {
            var item = cell.IsRemainder ? null : ItemOf(cell.Key);
            // The card is inset by 1 on each side to leave a 2-pixel gap between neighbours. A
            // card narrower or shorter than 2 after the inset is skipped entirely.
            var card = new Rect(cell.X + 1, cell.Y + 1, Math.Max(0, cell.W - 2), Math.Max(0, cell.H - 2));
            if (card.Width < 2 || card.Height < 2) continue;
            // §9.10 Ungrouped (Files pool): an OUTLINED cell, no fill.
            bool ungrouped = item?.Ghost ?? false;
            if (ungrouped)
            {
                ctx.DrawRectangle(null, new Pen(border, 1.5) { DashStyle = new DashStyle([4, 3], 0) }, card, 3, 3);
            }
            else
            {
                ctx.DrawRectangle(cardBg, null, card, 3, 3);
                // The bands, stacked bottom-up in one stable order, so the line
                // always means one thing (§9.1's stability rule).
                double y = card.Bottom;
                // Clipping to the card keeps the stack from spilling above the card when the
                // fractions add up to more than 1.
                using (ctx.PushClip(card))
                foreach (var band in BandsOf(cell))
                {
                    // Bands with a negative fraction are clamped to zero. Bands under half a pixel
                    // are skipped, and a skipped band doesn't advance y, so the next band starts
                    // where it would have.
                    double fill = Math.Max(0, band.Fraction) * card.Height;
                    if (fill < 0.5) continue;
                    var r = new Rect(card.X, y - fill, card.Width, fill);
                    y -= fill;
                    // Naming: a mapped style's ink; the text ink where it has none.
                    var ink2 = Res(band.Style.InkKey, ink);
                    if (band.Style.FillOpacity > 0)
                        using (ctx.PushOpacity(contrast ? Math.Max(0.5, band.Style.FillOpacity) : band.Style.FillOpacity))
                            ctx.DrawRectangle(ink2, null, r);
                    // High contrast: the pattern in ink plus a hard line in ink (§15.1).
                    LanePatterns.Draw(ctx, r, band.Style.Pattern, contrast ? ink : ink2);
                    if (contrast) ctx.DrawLine(new Pen(ink, 1), new Point(r.X, r.Y), new Point(r.Right, r.Y));
                }
                ctx.DrawRectangle(null, new Pen(contrast ? ink : border, contrast ? 1.5 : 1), card, 3, 3);
            }
            // The singing ring (§9.3): the active items, a slow pulse.
            // Never on an outlined Ungrouped cell.
            if (!forExport && !ungrouped && IsActive(cell))
                using (ctx.PushOpacity(0.25 + 0.55 * PoolMotion.Pulse(_clock.Elapsed.TotalSeconds, _reduce)))
                    ctx.DrawRectangle(null, new Pen(accent, 2), card.Deflate(1.5), 3, 3);
            // Two cell states: the committed Selected and the Hover that is merely
            // transient preview. Plus the keyboard focus ring. All only off a live surface.
            bool isSel = !forExport && cell.Key == _selected, isHover = !forExport && cell.Key == _hover;
            if (isSel || isHover)
                ctx.DrawRectangle(null, new Pen(isSel ? ink : accent, isSel ? 2.5 : 2), card.Deflate(1), 3, 3);
            if (!forExport && cell.Key == _keyboardKey && IsKeyboardFocusWithin)
                ctx.DrawRectangle(null, new Pen(ink, 2) { DashStyle = new DashStyle([3, 2], 0) }, card.Deflate(3.5), 2, 2);
            // Remainder: its member count + "small folders" — directly legible (§9.11).
            string label = cell.IsRemainder
                ? $"{cell.Members.Count:N0} small folders"
                : (item?.Label ?? cell.Key), sub = cell.IsRemainder ? "" : (item?.Sub ?? "");
            // name + sub on two lines; the halo grows to cover the block, capped to
            // the cell.
            if (card.Width < 84 || card.Height < 30) continue; // too small: the bands alone
            var tn = new FormattedText(label, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Inter", weight: FontWeight.SemiBold), 12, ink)
            { MaxTextWidth = card.Width - 14, MaxTextHeight = 16, Trimming = TextTrimming.CharacterEllipsis };
            var ts = sub.Length > 0
                ? new FormattedText(sub, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, sans, 11, dim)
                { MaxTextWidth = card.Width - 14, MaxTextHeight = 14, Trimming = TextTrimming.CharacterEllipsis }
                : null;
            // The halo is sized as the wider of the two text lines plus 10, and as tall as both
            // lines plus 6. It is then capped to the card inset by 4 on each side.
            double hw = Math.Max(tn.Width, ts?.Width ?? 0) + 10, hh = 6 + tn.Height + (ts?.Height ?? 0);
            using (ctx.PushOpacity(contrast ? 1 : 0.86)) // halo: a backdrop only — opaque under §15.1
                ctx.DrawRectangle(halo, contrast ? new Pen(ink, 1) : null,
                    new Rect(card.X + 4, card.Y + 4, Math.Min(hw, card.Width - 8), Math.Min(hh, card.Height - 8)), 3, 3);
            ctx.DrawText(tn, new Point(card.X + 9, card.Y + 6));
            if (ts is not null) ctx.DrawText(ts, new Point(card.X + 9, card.Y + 6 + tn.Height));
        }
    }

    private static void Text(DrawingContext ctx, string s, double x, double y, IBrush b, double size) =>
        ctx.DrawText(new FormattedText(s, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Inter"), size, b), new Point(x, y));

    public string? KeyboardKey => _keyboardKey;

    private void MoveKb(string? key)
    {
        if (key == _keyboardKey) return;
        _keyboardKey = key; InvalidateVisual(); CellFocused?.Invoke(key);
    }

    protected override void OnGotFocus(GotFocusEventArgs e)
    {
        base.OnGotFocus(e);
        Lay();
        // When the focus key is missing or no longer matches a cell, for example after Items
        // changed, focus falls back to the first cell. An empty map gives a null focus.
        if (_keyboardKey is null || !_cells.Any(c => c.Key == _keyboardKey))
            MoveKb(_cells.FirstOrDefault()?.Key);
        else { InvalidateVisual(); CellFocused?.Invoke(_keyboardKey); }
    }

    protected override void OnLostFocus(RoutedEventArgs e)
    {
        base.OnLostFocus(e);
        InvalidateVisual(); CellFocused?.Invoke(null);
    }

    // The §14.2 walk: the arrows hop to the nearest cell in that direction (geometric,
    // over the cells themselves), Home/End take the first/last.
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        Lay();
        if (_cells.Count == 0) return;
        // Without a live focus key, the walk starts from the first cell.
        var cur = _cells.FirstOrDefault(c => c.Key == _keyboardKey) ?? _cells[0];
        switch (e.Key)
        {
            case Key.Left: case Key.Right: case Key.Up: case Key.Down:
                // When no cell lies in the pressed direction, focus stays on the current cell.
                MoveKb(Neighbour(cur, e.Key)?.Key ?? cur.Key);
                e.Handled = true; break;
            case Key.Home: MoveKb(_cells[0].Key); e.Handled = true; break;
            case Key.End: MoveKb(_cells[^1].Key); e.Handled = true; break;
            case Key.Space: // §14.2: Space selects, Enter opens
                if (cur != null) CellClicked?.Invoke(cur.Key);
                e.Handled = true; break;
            case Key.Enter:
                if (cur != null) CellDoubleClicked?.Invoke(cur.Key);
                e.Handled = true; break;
        }
    }

    private PoolCell? Neighbour(PoolCell from, Key dir)
    {
        double fx = from.X + from.W / 2, fy = from.Y + from.H / 2;
        PoolCell? best = null;
        double bestD = double.MaxValue;
        foreach (var candidate in _cells)
        {
            if (candidate == from) continue;
            double dx = (candidate.X + candidate.W / 2) - fx, dy = (candidate.Y + candidate.H / 2) - fy;
            // A candidate only counts if its centre is more than half a pixel off in the pressed
            // direction. This keeps cells on the same row or column from counting as moves along
            // that axis.
            bool ok = dir == Key.Left ? dx < -0.5 : dir == Key.Right ? dx > 0.5 :
                      dir == Key.Up ? dy < -0.5 : dy > 0.5;
            if (!ok) continue;
            // Drift off the axis costs twice as much as distance along it. So a cell straight
            // ahead at 100 beats one at 60 along and 30 across, which scores 60 + 60 = 120.
            double d = ((dir == Key.Left || dir == Key.Right)
                ? Math.Abs(dx) + 2 * Math.Abs(dy) : Math.Abs(dy) + 2 * Math.Abs(dx));
            if (d < bestD) { bestD = d; best = candidate; }
        }
        return best;
    }
    private PoolCell? CellAt(Point p)
    {
        Lay();
        // The bounds test is half-open, so a point on a shared edge belongs to exactly one cell.
        return _cells.FirstOrDefault(c => p.X >= c.X && p.X < c.X + c.W && p.Y >= c.Y && p.Y < c.Y + c.H);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var cell = CellAt(e.GetPosition(this));
        string? key = cell?.Key;
        // Hover, the event and the tooltip only change when the pointer crosses into a different
        // cell, or off all cells.
        if (key == _hover) return;
        _hover = key; InvalidateVisual(); CellHovered?.Invoke(key);
        // One tooltip for every cell (including the remainder's) from TipFor; no
        // callback = no tooltip.
        ToolTip.SetTip(this, key is null ? null : cell!.IsRemainder ? TipFor?.Invoke(key) : TipFor?.Invoke(key));
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        if (_hover is not null) { _hover = null; InvalidateVisual(); CellHovered?.Invoke(null); }
        ToolTip.SetTip(this, null);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only the left button focuses, selects or opens. Other buttons are ignored.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        Focus(); // the keyboard walk continues from the clicked map (§14.3)
        var c = CellAt(e.GetPosition(this));
        if (c == null) return;
        // A second click both raises CellClicked, from the first press, and then
        // CellDoubleClicked.
        if (e.ClickCount >= 2) CellDoubleClicked?.Invoke(c.Key);
        else CellClicked?.Invoke(c.Key);
    }
}

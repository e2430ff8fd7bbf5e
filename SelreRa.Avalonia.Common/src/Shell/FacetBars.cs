/*
 * Draws facet counts as columns of horizontal bars straight onto the drawing context, with no
 * child controls. Assigning Columns replaces the data and schedules a new layout and repaint, and
 * the measured height follows the longest column. The At hit test turns pointer positions into
 * (column, band) pairs, which drive the hover outline, the TipFor tooltip and BandClicked on a
 * left press. Keyboard focus is a separate roving (column, band) that MoveKb clamps and announces
 * through BandFocused, and Enter or Space report it through BandClicked.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// Kind is handed back with the band Value in every event; Title is drawn above the column's bars.
/// </summary>
public sealed record FacetColumn(string Kind, string Title, IReadOnlyList<FacetBand> Bands);
/// <summary>
/// Count sets the bar length relative to the column's largest Count; Selected gives a stronger bar,
/// an ink outline and a bold label.
/// </summary>
public sealed record FacetBand(string Value, long Count, bool Selected);

/// <summary>
/// Column-of-bars rendering of facet counts (Apple screentime-app idiom): one
/// column per facet, bar = count relative to that column's maximum, value and
/// count on the bar. Tokens: AccentBrush at type-appropriate opacity for bars,
/// TextPrimaryBrush for labels, Tooltip§7 via per-band ToolTip. Render-only —
/// the PVM decides what columns say and where clicks go.
/// </summary>
public sealed class FacetBars : Control
{
    /// <summary>Band clicked: kind, value.</summary>
    public event Action<string, string>? BandClicked;
    /// <summary>
    /// Called only when the hovered band changes; a null result or a missing callback leaves no
    /// tooltip.
    /// </summary>
    public Func<string, string, string?>? TipFor { get; set; }  // (kind, value) → tooltip
    /// <summary>Keyboard focus moved onto a band (or focus left): kind and value of the band now keyboard-focused, both null when focus left — drives announcements without the caller faking focus.</summary>
    public event Action<string?, string?>? BandFocused;

    /// <summary>
    /// Both measure and visual are invalidated because the desired height depends on how many bands
    /// the longest column has.
    /// </summary>
    public IReadOnlyList<FacetColumn> Columns
    {
        get => _columns;
        set
        {
            _columns = value;
            InvalidateMeasure();
            InvalidateVisual();
        }
    }
    private IReadOnlyList<FacetColumn> _columns = Array.Empty<FacetColumn>();

    /// <summary>
    /// Pointer hover and keyboard focus are kept apart, so both can be drawn at once on different
    /// bands.
    /// </summary>
    private (int Col, int Band)? _hover;
    private (int Col, int Band)? _kb;   // keyboard focus on a band (§5: roving focus)
    /// <summary>
    /// Every band takes Row pixels under a Head strip for titles, and columns are separated by Gap
    /// pixels.
    /// </summary>
    private const double Row = 20;
    private const double Head = 22;
    private const double Gap = 14;

    public FacetBars() => Focusable = true;

    /// <summary>
    /// Width falls back to 600 when unbounded; e.g. a longest column of 5 bands gives a height of
    /// 22 + 5 × 20 + 4 = 126.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
        => new(
            double.IsInfinity(availableSize.Width) ? 600 : availableSize.Width,
            Head + (_columns.Count == 0 ? 0 : _columns.Max(c => c.Bands.Count)) * Row + 4);

    /// <summary>
    /// A missing resource or one that is not a brush yields the fallback.
    /// </summary>
    private IBrush Res(string key, IBrush fallback)
        => this.TryFindResource(key, ActualThemeVariant, out var v) && v is IBrush b ? b : fallback;

    /// <summary>
    /// Columns share the width left after the gaps, e.g. 600 wide with 3 columns gives (600 − 28) /
    /// 3 ≈ 190.7 each.
    /// </summary>
    private double ColW() => _columns.Count == 0 ? 0 : (Bounds.Width - Gap * (_columns.Count - 1)) / _columns.Count;

    public override void Render(DrawingContext ctx)
    {
        // Transparent fallback; dim and accent fall back to ink instead.
        var fallback = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
        var ink = Res("Raldenix.TextPrimaryBrush", fallback);
        var dim = Res("Raldenix.TextDimBrush", ink);
        var accent = Res("Raldenix.AccentBrush", ink);
        var track = Res("Raldenix.BgSecondaryBrush", fallback);
        var cw = ColW();
        if (cw <= 0) return;

        for (int c = 0; c < _columns.Count; c++)
        {
            var col = _columns[c];
            double x = c * (cw + Gap);
            // Floored at 1 so the bar division below never divides by zero when a column is empty
            // or all its counts are zero.
            long max = Math.Max(1, col.Bands.Count == 0 ? 0 : col.Bands.Max(b => b.Count));
            // column title
            ctx.DrawText(new FormattedText(col.Title,
                System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Inter", FontStyle.Normal, FontWeight.SemiBold, FontStretch.Normal), 12, ink), new Point(x, 2));
            for (int r = 0; r < col.Bands.Count; r++)
            {
                var band = col.Bands[r];
                double y = Head + r * Row;
                var track_r = new Rect(x, y + 1, cw, Row - 3);
                ctx.DrawRectangle(track, null, track_r, 3, 3);
                // Bar length is cw × Count / max with a 2-pixel minimum, e.g. cw 190, Count 30,
                // max 120 gives 47.5.
                if (band.Count > 0)
                    using (ctx.PushOpacity(band.Selected ? 0.55 : 0.28)) // §4.1: per-element opacity, no shader fx
                        ctx.DrawRectangle(accent, null,
                            new Rect(x, y + 1, Math.Max(2, cw * band.Count / max), Row - 3), 3, 3);
                bool hov = _hover == (c, r);
                if (band.Selected)
                    ctx.DrawRectangle(null, new Pen(ink, 1.5), track_r, 3, 3);
                else if (hov)
                    ctx.DrawRectangle(null, new Pen(accent, 1), track_r, 3, 3);
                // Keyboard focus ring: the third visual language, not another accent (operability plan M5).
                bool kfocus = _kb == (c, r) && IsKeyboardFocusWithin;
                // Drawn only while this control holds keyboard focus, so a remembered band shows
                // no ring after focus leaves.
                if (kfocus)
                    ctx.DrawRectangle(null, new Pen(ink, 2) { DashStyle = new DashStyle(new[] { 3.0, 2.0 }, 0) }, track_r.Deflate(2.5), 2, 2);
                var fg = band.Count == 0 && !band.Selected ? dim : ink;
                var label = new FormattedText(band.Value,
                    System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface("Inter", default,
                        band.Selected ? FontWeight.SemiBold : FontWeight.Normal), 11, fg)
                { MaxTextWidth = Math.Max(10, cw - 52), MaxTextHeight = Gap, Trimming = TextTrimming.CharacterEllipsis };
                ctx.DrawText(label, new Point(x + 6, y + 2.5));
                var cnt = new FormattedText(band.Count.ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
                    System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface("Inter"), 11, fg);
                ctx.DrawText(cnt, new Point(x + cw - cnt.Width - 6, y + 2.5));
            }
        }
    }

    /// <summary>
    /// Moves to a column outside the range or to an empty column are ignored; the band is clamped,
    /// so End's int.MaxValue lands on the last band, and stepping into a shorter column lands on
    /// its last band. BandFocused fires only on a real change.
    /// </summary>
    private void MoveKb((int Col, int Band) to)
    {
        if (_columns.Count == 0 || to.Col < 0 || to.Col >= _columns.Count || _columns[to.Col].Bands.Count == 0) return;
        to.Band = Math.Clamp(to.Band, 0, _columns[to.Col].Bands.Count - 1);
        if (_kb == to) return;
        _kb = to;
        InvalidateVisual();
        BandFocused?.Invoke(_columns[to.Col].Kind, _columns[to.Col].Bands[to.Band].Value);
    }

    protected override void OnGotFocus(GotFocusEventArgs e)
    {
        base.OnGotFocus(e);
        // Focus coming back restores the remembered band if it still exists after Columns changed.
        if (_kb is { } k && k.Col < _columns.Count && k.Band < _columns[k.Col].Bands.Count)
        {
            InvalidateVisual();
            BandFocused?.Invoke(_columns[k.Col].Kind, _columns[k.Col].Bands[k.Band].Value);
        }
        else // land on the first band of the first column
        {
            // Cleared first so MoveKb's equality check cannot swallow the event; if the first
            // column is empty, nothing is focused.
            _kb = null;
            MoveKb((0, 0));
        }
    }

    protected override void OnLostFocus(RoutedEventArgs e)
    {
        base.OnLostFocus(e);
        InvalidateVisual();
        // _kb is kept so the same band is restored on the next focus.
        BandFocused?.Invoke(null, null);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (_columns.Count == 0) return;
        // With no band focused yet, keys act as if (0,0) were focused, e.g. Down goes to (0,1).
        var f = _kb ?? (0, 0);
        switch (e.Key)
        {
            case Key.Down:  MoveKb((f.Col, f.Band + 1)); e.Handled = true; break;
            case Key.Up:    MoveKb((f.Col, f.Band - 1)); e.Handled = true; break;
            case Key.Right: MoveKb((f.Col + 1, f.Band)); e.Handled = true; break;
            case Key.Left:  MoveKb((f.Col - 1, f.Band)); e.Handled = true; break;
            case Key.Home:  MoveKb((f.Col, 0)); e.Handled = true; break;
            case Key.End:   MoveKb((f.Col, int.MaxValue)); e.Handled = true; break;
            case Key.Enter: case Key.Space:
                if (_kb is { } k && k.Col < _columns.Count && k.Band < _columns[k.Col].Bands.Count)
                    BandClicked?.Invoke(_columns[k.Col].Kind, _columns[k.Col].Bands[k.Band].Value);
                e.Handled = true;
                break;
        }
    }

    private (int Col, int Band)? At(Point p)
    {
        double cw = ColW();
        if (cw <= 0) return null;
        // A point in the gap past a column's width is rejected, e.g. cw 190: X = 200 gives column
        // 0 at offset 200 > 190.
        int c = (int)(p.X / (cw + Gap));
        if (c < 0 || c >= _columns.Count || p.X - c * (cw + Gap) > cw) return null;
        int r = (int)((p.Y - Head) / Row);
        // The explicit p.Y < Head check is needed because the int cast truncates toward zero, so a
        // point just above Head would otherwise give row 0.
        if (p.Y < Head || r < 0 || r >= _columns[c].Bands.Count) return null;
        return (c, r);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var h = At(e.GetPosition(this));
        // Repaint and tooltip are updated only when the hovered band changes, not on every move.
        if (h != _hover)
        {
            _hover = h;
            InvalidateVisual();
            ToolTip.SetTip(this, h is null ? null
                : TipFor?.Invoke(_columns[h.Value.Col].Kind, _columns[h.Value.Col].Bands[h.Value.Band].Value));
        }
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        if (_hover is not null) { _hover = null; InvalidateVisual(); }
        ToolTip.SetTip(this, null);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only the left button counts; Focus runs before the hit test, so OnGotFocus may announce
        // a keyboard band first, and the click does not move _kb.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        Focus();
        var h = At(e.GetPosition(this));
        if (h is { } p)
            BandClicked?.Invoke(_columns[p.Col].Kind, _columns[p.Col].Bands[p.Band].Value);
    }
}

/*
 * Draws the hue wheel as a flat strip, with a histogram over it and the chosen band marked, and
 * turns pointer input into a HueRange. Render paints one column per pixel, then the histogram,
 * then shade and edges for any band narrower than the whole wheel. Every pointer handler goes
 * through Choose, which stores the range and so redraws, then reports it through RangeChanged.
 * Setting Range directly only redraws. A press captures the pointer and starts a drag, which lasts
 * until release.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using SelreRa.Avalonia.Common.Controls;
using SelreRa.Core.Scopes;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// The hue qualifier's strip: the wheel laid flat with the picture's hue histogram over it and the chosen band
/// marked. A press centres the band where it lands and a drag moves it; the wheel widens or narrows it; a
/// double-click takes the whole wheel again.
/// </summary>
public sealed class HueBar : Control
{
    private const double DefaultWidth = 36;
    private HueRange _range = HueRange.All;
    private uint[]? _histogram;
    private bool _dragging;

    public HueRange Range
    {
        get => _range;
        set { _range = value; InvalidateVisual(); }
    }

    /// <summary>The band the reader chose.</summary>
    public Action<HueRange>? RangeChanged { get; set; }

    public HueBar()
    {
        Width = 240;
        Height = 18;
        Cursor = new Cursor(StandardCursorType.Hand);
        ToolTip.SetTip(this, "Click or drag to choose the hues to look at; scroll to widen or narrow the band; double-click for every hue.");
    }

    /// <summary>Counts per degree of hue (360 bins); null clears the histogram.</summary>
    public void SetHistogram(uint[]? histogram)
    {
        _histogram = histogram;
        InvalidateVisual();
    }

    public override void Render(DrawingContext ctx)
    {
        double W = Bounds.Width, H = Bounds.Height;
        if (W <= 0 || H <= 0) return;
        // At least one column, so a strip under a pixel wide still draws. With W 240, column x
        // shows hue 360·x/240, which is 1.5° per pixel.
        int cols = (int)Math.Max(1, W);
        for (int x = 0; x < cols; x++)
        {
            var c = ColourMath.ToRgb(new Hsv(360.0 * x / cols, 0.8, 0.55));
            ctx.DrawRectangle(new SolidColorBrush(Color.FromRgb(c.R, c.G, c.B)), null, new Rect(x, 0, 1, H));
        }
        if (_histogram is { Length: > 0 } hist)
        {
            // Starting at 1 keeps an all-zero histogram from dividing by zero.
            uint max = 1;
            foreach (var v in hist) if (v > max) max = v;
            var ink = new SolidColorBrush(Colors.White, 0.75);
            for (int x = 0; x < cols; x++)
            {
                // Maps a column to its bin: with 360 bins over 240 columns, x 100 reads bin 150.
                // The clamp keeps the index inside the array.
                int bin = Math.Clamp(x * hist.Length / cols, 0, hist.Length - 1);
                // The square root lifts small counts: a bin at a quarter of the maximum draws half
                // the height. H−2 leaves two pixels of headroom, and bars under half a pixel are
                // skipped.
                double h = Math.Sqrt(hist[bin] / (double)max) * (H - 2);
                if (h >= 0.5) ctx.DrawRectangle(ink, null, new Rect(x, H - h, 1, h));
            }
        }
        if (!_range.IsAll)
        {
            var shade = new SolidColorBrush(Colors.Black, 0.55);
            double lo = _range.Low / 360 * W, hi = _range.High / 360 * W;
            // lo > hi means the band wraps through 0°, so only the gap between hi and lo is
            // shaded. With Low 340 and High 20 on a 360-pixel strip, pixels 20 to 340 go dark.
            if (lo <= hi)
            {
                ctx.DrawRectangle(shade, null, new Rect(0, 0, lo, H));
                ctx.DrawRectangle(shade, null, new Rect(hi, 0, W - hi, H));
            }
            else ctx.DrawRectangle(shade, null, new Rect(hi, 0, lo - hi, H));
            var edge = new Pen(Brushes.White, 1);
            ctx.DrawLine(edge, new Point(lo, 0), new Point(lo, H));
            ctx.DrawLine(edge, new Point(hi, 0), new Point(hi, H));
        }
    }

    /// <summary>
    /// Positions past either end give 0 or 360. Max(1, …) avoids dividing by a zero width.
    /// </summary>
    private double HueAt(double x) => Math.Clamp(x / Math.Max(1, Bounds.Width), 0, 1) * 360;

    private void Choose(HueRange r)
    {
        Range = r;
        RangeChanged?.Invoke(r);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // The first press of a double-click has already moved the band; the second press restores
        // the whole wheel.
        if (e.ClickCount == 2) { Choose(HueRange.All); e.Handled = true; return; }
        // Starting from the whole wheel, a press makes a 36° band at the pointer. Otherwise the
        // band keeps its width and At places it at the pointer's hue.
        double width = _range.IsAll ? DefaultWidth : _range.Width;
        Choose(_range.IsAll ? new HueRange(HueAt(e.GetPosition(this).X), width) : _range.At(HueAt(e.GetPosition(this).X)));
        _dragging = true;
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragging) Choose(_range.At(HueAt(e.GetPosition(this).X)));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // A release with no drag, such as after a double-click, does nothing.
        if (!_dragging) return;
        _dragging = false;
        e.Pointer.Capture(null);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (_range.IsAll || e.Delta.Y == 0) return;
        // Each notch scales the width by 1.2, up to widen and down to narrow, held to 4..360°: 36
        // becomes 43.2, then 51.84. The wheel is ignored while every hue is chosen.
        double w = Math.Clamp(_range.Width * (e.Delta.Y > 0 ? 1.2 : 1 / 1.2), 4, 360);
        Choose(_range with { Width = w });
        e.Handled = true;
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace SelreRa.Avalonia.Common.Video;

/// <param name="X">0–1 across the picture.</param>
/// <param name="Y">0–1 down the picture.</param>
/// <param name="Emphasis">The markup being reviewed, drawn larger so it reads as the subject.</param>
public sealed record PinMark(double X, double Y, string? Label, bool Emphasis = false);

/// <summary>
/// Marks annotated pins on the picture. An emphasized pin is drawn with a larger ring than
/// the others.
///
/// OUTPUT MUTATIONS: none. Draws over the playback surface and is not hit-testable, so pointer
/// input reaches whatever lies beneath.
///
/// Rings, ticks and labels are drawn as vectors over the picture. The ring and ticks are
/// two-tone, <see cref="GuideDark"/> under <see cref="GuideLight"/>, so they stay visible on
/// both light and dark picture content.
/// </summary>
public sealed class ReviewPinOverlay : Control
{
    private Rect _frame;

    /// <summary>Ring radius of an ordinary pin; an emphasized pin uses a larger ring.</summary>
    public const double Radius = 18;

    /// <summary>Brush colors are the caller's — no hardcoded colors in renderers.</summary>
    public IBrush? GuideLight { get; set; }

    /// <summary>Dark half of the two-tone ring; see <see cref="GuideLight"/>.</summary>
    public IBrush? GuideDark { get; set; }

    /// <summary>Fill for the pin's label; falls back to <see cref="GuideLight"/>.</summary>
    public IBrush? LabelBrush { get; set; }

    public FontFamily? LabelFont { get; set; }

    private IReadOnlyList<PinMark> _pins = Array.Empty<PinMark>();

    public double LabelSize { get; set; } = 13;

    public ReviewPinOverlay()
    {
        IsHitTestVisible = false;
        ClipToBounds = true;
    }

    /// <summary>Shows <paramref name="pins"/> positioned inside <paramref name="frame"/>.</summary>
    public void Show(IReadOnlyList<PinMark> pins, Rect frame)
    {
        // Same list instance and frame means nothing changed, so the redraw is skipped; a list
        // mutated in place is not detected.
        if (ReferenceEquals(_pins, pins) && _frame == frame)
        {
            return;
        }

        _pins = pins;
        _frame = frame;
        InvalidateVisual();
    }

    public void Clear()
    {
        if (_pins.Count == 0 && _frame == default)
        {
            return;
        }

        _pins = Array.Empty<PinMark>();
        _frame = default;
        InvalidateVisual();
    }

    /// <summary>The 0–1 position of <paramref name="p"/> within <paramref name="frame"/>, or
    /// null when the point lies outside it or the frame is empty.</summary>
    public static (double X, double Y)? FractionOf(Point p, Rect frame)
    {
        // An empty frame would divide by zero, so it returns null along with points outside.
        if (frame.Width <= 0 || frame.Height <= 0 || !frame.Contains(p))
        {
            return null;
        }

        return ((p.X - frame.X) / frame.Width, (p.Y - frame.Y) / frame.Height);
    }

    public override void Render(DrawingContext ctx)
    {
        if (_pins.Count == 0 || _frame.Width <= 0 || _frame.Height <= 0)
        {
            return;
        }

        // Clipping to the frame keeps rings and labels near an edge off the letterbox area.
        using (ctx.PushClip(_frame))
        {
            foreach (var pin in _pins)
            {
                // Pin positions are clamped to 0–1 so out-of-range marks stay on the frame edge.
                var center = new Point(
                    _frame.X + Math.Clamp(pin.X, 0, 1) * _frame.Width,
                    _frame.Y + Math.Clamp(pin.Y, 0, 1) * _frame.Height);
                // An emphasized pin uses a 21-unit ring, 3 more than Radius, so it reads as the
                // subject among ordinary pins.
                var radius = pin.Emphasis ? 21 : Radius;

                DrawRing(ctx, center, radius);
                DrawTicks(ctx, center, radius);
                if (!string.IsNullOrEmpty(pin.Label))
                {
                    DrawLabel(ctx, pin.Label, center, radius);
                }
            }
        }
    }

    private void DrawRing(DrawingContext ctx, Point center, double radius)
    {
        // Both pens dash 2.5 on, 2.5 off; the dark one is offset by one dash length, so the two
        // tones alternate around the ring instead of overlapping.
        var lightDash = new DashStyle(new[] { 2.5, 2.5 }, 0);
        var darkDash = new DashStyle(new[] { 2.5, 2.5 }, 2.5);

        if (GuideDark is { } dark)
        {
            // Dark is drawn first so the light dashes sit on top; with either brush null only the
            // other half is drawn.
            ctx.DrawEllipse(null, new Pen(dark, 2.5, darkDash), center, radius, radius);
        }

        if (GuideLight is { } light)
        {
            ctx.DrawEllipse(null, new Pen(light, 2.5, lightDash), center, radius, radius);
        }
    }

    private void DrawTicks(DrawingContext ctx, Point center, double radius)
    {
        // Ticks start 3 units outside the ring and end at 12, so with radius 18 each runs from 21
        // to 30 out from the center.
        var inner = radius + 3;
        var outer = radius + 12;

        foreach (var (dx, dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
        {
            var from = new Point(center.X + dx * inner, center.Y + dy * inner);
            var to = new Point(center.X + dx * outer, center.Y + dy * outer);

            if (GuideDark is { } dark)
            {
                // The dark line is 4 wide under a 2-wide light line, leaving a 1-unit dark edge on
                // each side.
                ctx.DrawLine(new Pen(dark, 4), from, to);
            }

            if (GuideLight is { } light)
            {
                ctx.DrawLine(new Pen(light, 2), from, to);
            }
        }
    }

    private void DrawLabel(DrawingContext ctx, string text, Point center, double radius)
    {
        var typeface = new Typeface(LabelFont ?? FontFamily.Default, FontStyle.Normal, FontWeight.SemiBold);

        // The label sits right of the ring's tick and one text size above center; e.g. radius 18
        // at x 100 starts it at x 130.
        var origin = new Point(center.X + radius + 12, center.Y - LabelSize);
        // When a 56-unit label width would pass the frame's right edge, it flips to the left side,
        // ending 12 units beyond the ring.
        if (origin.X + 56 > _frame.Right)
        {
            origin = new Point(center.X - radius - 12 - 44, origin.Y);
        }

        if (GuideDark is { } dark)
        {
            // A dark copy offset by one unit down and right acts as a drop shadow behind the light
            // text.
            ctx.DrawText(
                new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, LabelSize, dark),
                new Point(origin.X + 1, origin.Y + 1));
        }

        ctx.DrawText(
            new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, LabelSize, LabelBrush ?? GuideLight),
            origin);
    }
}

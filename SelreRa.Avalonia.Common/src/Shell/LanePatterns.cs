/*
 * Paints a pattern overlay onto a rectangle and supplies outline pens for lane swatches and
 * blocks. Draw clips to the rectangle, pushes an opacity that follows the high-contrast
 * preference, and strokes one of six patterns with a 1px pen. OutlinePen gives a dashed or dotted
 * 1.5px pen, or null.
 */
using Av = Avalonia;
using Avalonia.Media;
using SelreRa.Avalonia.Common.Interaction;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>Pattern ink for swatches/blocks.</summary>
public static class LanePatterns
{
    public static double InkOpacity => ContrastPreference.High ? .85 : .42;

    public static void Draw(DrawingContext ctx, Av.Rect r, LanePattern p, IBrush ink)
    {
        // Solid means fill only; rectangles under 4px in width or height get no pattern.
        if (p == LanePattern.Solid || r.Width < 4 || r.Height < 4)
        {
            return;
        }
        var pen = new Pen(ink, 1);
        // The clip keeps diagonal and offset strokes inside r; both pushes are undone when the
        // using blocks end.
        using (ctx.PushClip(r))
        using (ctx.PushOpacity(InkOpacity))
        {
            switch (p)
            {
                case LanePattern.Hatch:
                    // Each line rises r.Height over a run of r.Height, so it slopes at 45°;
                    // starting at Left - Height lets lines that begin left of r cross its
                    // lower-left corner. With Left 0, Height 20 and Right 100 this draws 18 lines.
                    for (double x = r.Left - r.Height; x < r.Right; x += 7)
                        ctx.DrawLine(pen, new(x, r.Bottom), new(x + r.Height, r.Top));
                    break;
                case LanePattern.Cross:
                    for (double x = r.Left - r.Height; x < r.Right; x += 7)
                    {
                        ctx.DrawLine(pen, new(x, r.Bottom), new(x + r.Height, r.Top));
                        ctx.DrawLine(pen, new(x, r.Top), new(x + r.Height, r.Bottom));
                    }
                    break;
                case LanePattern.Stripes:
                    for (double x = r.Left + 3; x < r.Right; x += 6)
                        ctx.DrawLine(pen, new(x, r.Top), new(x, r.Bottom));
                    break;
                case LanePattern.Dots:
                    for (double y = r.Top + 4; y < r.Bottom; y += 6)
                        for (double x = r.Left + 3 + ((int)((y - r.Top) / 6) % 2 == 0 ? 0 : 3); x < r.Right; x += 6)
                            ctx.DrawEllipse(ink, null, new(x, y), 1.1, 1.1);
                    break;
                case LanePattern.Dashes:
                    {
                        double y = r.Top + r.Height / 2;
                        // One centred row of 5px dashes with 6px gaps; the test keeps each dash's
                        // end inside r. A width of 30 gives dashes at x 4 and 15.
                        for (double x = r.Left + 4; x + 5 < r.Right; x += 11)
                            ctx.DrawLine(pen, new(x, y), new(x + 5, y));
                        break;
                    }
                case LanePattern.Chevrons:
                    {
                        // › at the left edge, ‹ at the right edge.
                        double mid = r.Top + r.Height / 2, a = Math.Min(7, r.Height / 2 - 2);
                        // The arm length a is capped at 7 and shrinks for short rects, so a height
                        // of 10 gives a = 3. RegionLane repeats this a and the 16px test to move
                        // labels past the left chevron.
                        if (r.Width > 16)
                        {
                            ctx.DrawLine(pen, new(r.Left + 3, mid - a), new(r.Left + 3 + a, mid));
                            ctx.DrawLine(pen, new(r.Left + 3 + a, mid), new(r.Left + 3, mid + a));
                            ctx.DrawLine(pen, new(r.Right - 3, mid - a), new(r.Right - 3 - a, mid));
                            ctx.DrawLine(pen, new(r.Right - 3 - a, mid), new(r.Right - 3, mid + a));
                        }
                        break;
                    }
            }
        }
    }

    /// <summary>Edge treatment over a filled block (dashed/dotted, 1.5px).</summary>
    public static Pen? OutlinePen(LaneOutline o, IBrush ink) => o switch
    {
        LaneOutline.Dashed => new Pen(ink, 1.5) { DashStyle = new DashStyle(new[] { 3.0, 2 }, 0) },
        LaneOutline.Dotted => new Pen(ink, 1.5) { DashStyle = new DashStyle(new[] { 1.0, 2 }, 0) },
        _ => null,
    };
}

using Av = Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using InspectDot = SelreRa.Core.Library.Viz.InspectDot;
using ReorderPoint = SelreRa.Core.Decut.ReorderPoint;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>Reorder map: A on X, B on Y; the dashed diagonal is identity.
/// Moved stretches are drawn thick over matched ones; the selected one is
/// ringed. Optional inspector dots (loose = open circle, tight = filled) over
/// the stretches.</summary>
public sealed class ReorderMap : Control
{
    private IReadOnlyList<ReorderPoint> _points = [];
    private double _durA = 1, _durB = 1;
    private IReadOnlyList<InspectDot> _dots = [];
    private int _selected;
    public IReadOnlyList<ReorderPoint> Points { get => _points; set { _points = value; InvalidateVisual(); } }
    /// <summary>
    /// Zero or negative durations fall back to 1, so the mapping never divides by zero.
    /// </summary>
    public double DurationA { get => _durA; set { _durA = value > 0 ? value : 1; InvalidateVisual(); } }
    public double DurationB { get => _durB; set { _durB = value > 0 ? value : 1; InvalidateVisual(); } }
    public IReadOnlyList<InspectDot> Dots { get => _dots; set { _dots = value; InvalidateVisual(); } }
    public int Selected { get => _selected; set { _selected = value; InvalidateVisual(); } }
    /// <summary>
    /// Fixed 140px square. The clip keeps thick strokes and rings near the edge inside the control.
    /// </summary>
    public ReorderMap() { Width = 140; Height = 140; ClipToBounds = true; }

    private IBrush Res(string key, IBrush fallback) =>
        this.TryFindResource(key, ActualThemeVariant, out var v) && v is IBrush b ? b : fallback;

    public override void Render(DrawingContext ctx)
    {
        double W = Bounds.Width, H = Bounds.Height;
        var prim = Res("Raldenix.TextPrimaryBrush", new SolidColorBrush());
        ReorderMapPainter.DrawFrame(ctx, W, H, Res("Raldenix.BgSecondaryBrush", new SolidColorBrush()),
            Res("Raldenix.BorderBrush", prim));
        ReorderMapPainter.DrawStretches(ctx, W, H, _points, _durA, _durB, _selected,
            Res("Raldenix.Diff.MatchBrush", prim), Res("Raldenix.Diff.MovedBrush", prim), prim);
        // Dots are painted last, so they sit above the stretches.
        if (_dots.Count > 0)
        {
            ReorderMapPainter.DrawDots(ctx, W, H, _dots, _durA, _durB, Res("Raldenix.AccentBrush", prim));
        }
    }
}

/// <summary>Drawing core of <see cref="ReorderMap"/>. X is track A, Y is
/// track B, Y axis inverted so identity runs at 45°.</summary>
public static class ReorderMapPainter
{
    /// <summary>Plot margin (px).</summary>
    public const double Margin = 4;

    /// <summary>Backdrop: fill + outlined rounded rect.</summary>
    public static void DrawBackground(DrawingContext ctx, double W, double H,
        IBrush fill, IBrush border) =>
        ctx.DrawRectangle(fill, new Pen(border), new(0.5, 0.5, W - 1, H - 1), 3, 3);

    /// <summary>Backdrop + the dashed diagonal identity guide.</summary>
    public static void DrawFrame(DrawingContext ctx, double W, double H, IBrush fill, IBrush border)
    {
        DrawBackground(ctx, W, H, fill, border);
        var diag = new Pen(border) { DashStyle = new DashStyle(new double[] { 3, 3 }, 0) };
        // The guide runs from corner to corner inset 2px and doesn't depend on the durations.
        ctx.DrawLine(diag, new(2, H - 2), new(W - 2, 2));
    }

    /// <summary>Maps (A seconds, B seconds) to pixels inside the margin.</summary>
    public static Av.Point Map(double W, double H, double durA, double durB,
        double a, double b) =>
        new(Margin + a / durA * (W - 2 * Margin), H - Margin - b / durB * (H - 2 * Margin));

    /// <summary>Stretches: matched ones first (2px), moved ones over them
    /// (3px); the selected stretch is ringed.</summary>
    public static void DrawStretches(DrawingContext ctx, double W, double H,
        IReadOnlyList<ReorderPoint> points, double durA, double durB, int selected,
        IBrush match, IBrush moved, IBrush ring)
    {
        // These locals use the same formulas as Map, split per axis.
        double X(double s) => Margin + s / durA * (W - 2 * Margin);
        double Y(double s) => H - Margin - s / durB * (H - 2 * Margin);
        // Pass 0 draws only Identity stretches and pass 1 draws all other kinds, so moved
        // stretches paint over matched ones.
        foreach (int pass in new[] { 0, 1 })         // matched under moved
        {
            foreach (var p in points)
            {
                bool isMoved = p.Kind != SelreRa.Core.Decut.DecutStretchKind.Match;
                if ((pass == 1) != isMoved)
                {
                    continue;
                }
                var pen = new Pen(isMoved ? moved : match, isMoved ? 3 : 2);
                // At least 1.5px long so a zero-length stretch still shows.
                ctx.DrawLine(pen, new(X(p.X0), Y(p.Y0)), new(System.Math.Max(X(p.X1), X(p.X0) + 1.5), Y(p.Y1)));
                // Selection matches on Number, not list index. The ring is drawn within each
                // stretch's pass, so a later moved stretch can cover a matched stretch's ring.
                if (p.Number == selected)
                {
                    ctx.DrawEllipse(null, new Pen(ring, 1.5),
                        new((X(p.X0) + X(p.X1)) / 2, (Y(p.Y0) + Y(p.Y1)) / 2), 6, 6);
                }
            }
        }
    }

    /// <summary>Inspector dots: tight = filled dot, loose = open circle.</summary>
    public static void DrawDots(DrawingContext ctx, double W, double H,
        IReadOnlyList<InspectDot> dots, double durA, double durB, IBrush ink)
    {
        foreach (var d in dots)
        {
            var c = Map(W, H, durA, durB, d.X, d.Y);
            // The filled dot has radius 3 and the open circle 3.2 with a 1.5px stroke, so both
            // look about the same size.
            if (d.Tight)
            {
                ctx.DrawEllipse(ink, null, c, 3, 3);
            }
            else
            {
                ctx.DrawEllipse(null, new Pen(ink, 1.5), c, 3.2, 3.2);
            }
        }
    }
}

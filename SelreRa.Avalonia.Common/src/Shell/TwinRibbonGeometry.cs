using System;
using System.Collections.Generic;
using Avalonia;

namespace SelreRa.Avalonia.Common.Shell;
// ── the twin wire ribbon ────────────────────────────────────────────────────
// One connected figure between the clips' adjacent edges: two cubic rails
// with their handles at height/2, stems at both ends once the row is tall
// enough, and ends that never narrow below a minimum width. The model is
// pure math.

/// <summary>One step of a ribbon outline; the controls are used by cubic steps only.</summary>
public readonly record struct RibbonSegment(
    RibbonSegmentKind Kind,
    Point To,
    Point Control1 = default,
    Point Control2 = default);

/// <summary>
/// One connected twin-ribbon figure as canvas coordinates — two wire rails with
/// handles at <c>height/2</c> and columns at both ends (each end keeps a 1.5px
/// minimum width). <see cref="Stem"/> is the per-row nib height — asking it for
/// the row's height IS the column-height decision.
/// </summary>
public readonly record struct RibbonShape(double A0, double A1, double B0, double B1, double Height)
{
    public double Stem => TwinRibbonGeometry.Stem(Height);

    public double MidLeft => (A0 + B0) / 2;

    public double MidRight => (A1 + B1) / 2;

    /// <summary>
    /// This is the width at mid height. For example, A=0..20 and B=40..100 give MidLeft 20,
    /// MidRight 60 and MidWidth 40, which is enough for a number.
    /// </summary>
    public double MidWidth => MidRight - MidLeft;

    public Point Centre => new((MidLeft + MidRight) / 2, Height / 2);

    /// <summary>
    /// The traversed outline. Points are canvas coordinates, top-left origin.
    /// </summary>
    public IReadOnlyList<RibbonSegment> Outline()
    {
        double height = Height;
        double mid = height / 2;
        double stem = Stem;
        var segments = new List<RibbonSegment>(8)
        {
            new(RibbonSegmentKind.Start, new Point(A0, 0)),
        };
        if (stem > 0)
            segments.Add(new(RibbonSegmentKind.Line, new Point(A0, stem)));
        // The left rail drops from the top stem to the bottom stem. Both handles sit at mid
        // height, so it leaves the top and reaches the bottom vertically.
        segments.Add(new(RibbonSegmentKind.Cubic, new Point(B0, height - stem), new Point(A0, mid), new Point(B0, mid)));
        if (stem > 0)
            segments.Add(new(RibbonSegmentKind.Line, new Point(B0, height)));
        segments.Add(new(RibbonSegmentKind.Line, new Point(B1, height)));
        if (stem > 0)
            segments.Add(new(RibbonSegmentKind.Line, new Point(B1, height - stem)));
        // The right rail mirrors the left one and climbs back to the top. The path then closes at
        // A1, so A0..A1 is the top edge.
        segments.Add(new(RibbonSegmentKind.Cubic, new Point(A1, stem), new Point(B1, mid), new Point(A1, mid)));
        if (stem > 0)
            segments.Add(new(RibbonSegmentKind.Line, new Point(A1, 0)));
        return segments;
    }
}

/// <summary>The shared twin-ribbon constants (canvas pixels).</summary>
public static class TwinRibbonGeometry
{
    public const double StemsFrom = 40;
    public const double NumbersFrom = 56;
    public const double StemLength = 4;
    public const double NumberMinWidth = 28;
    public const double MinEndWidth = 1.5;

    /// <summary>
    /// Rows under 40px get no stems, so the rails meet the edges directly. Outline then skips every
    /// stem line.
    /// </summary>
    public static double Stem(double height) => height >= StemsFrom ? StemLength : 0;

    /// <summary>
    /// This uses the same threshold as Stem, so edge matching starts exactly when stems appear.
    /// </summary>
    public static bool MatchEdge(double height) => height >= StemsFrom;

    public static RibbonShape? Build(double xa0, double xa1, double xb0, double xb1, double width, double height)
    {
        // Cull only when the whole figure lies off one side: both right edges left of zero, or
        // both left edges past the width. A figure that is partly visible is still built.
        if (Math.Max(xa1, xb1) < 0 || Math.Min(xa0, xb0) > width)
            return null;
        return new RibbonShape(
            xa0,
            Math.Max(xa1, xa0 + MinEndWidth),
            xb0,
            Math.Max(xb1, xb0 + MinEndWidth),
            height);
    }

    /// <summary>
    /// Whether the figure offers its number: only when moved or selected, and only
    /// when the row is tall enough and the middle of the figure wide enough.
    /// </summary>
    public static bool NumberOffered(RibbonShape shape, bool movedOrSelected) =>
        movedOrSelected && shape.Height >= NumbersFrom && shape.MidWidth >= NumberMinWidth;
}

/// <summary>
/// One ribbon item — edit id, its two ranges and whether it moved.
/// </summary>
public sealed record RibbonItem(int Id, double AStart, double AEnd, double BStart, double BEnd, bool Moved);

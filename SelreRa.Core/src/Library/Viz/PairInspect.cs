namespace SelreRa.Core.Library.Viz;

/// <summary>
/// One span of a comparison, <b>based on the two files' own timebases</b>: the RUN's
/// microseconds on A, the DECUT's on B, exactly as every ordering in the app lines
/// them up. File B on hardware that was running behind lands in fewer seconds, and
/// re-basing onto B's clock would show that drift as a fake discovery. The reviewer's
/// scrub bar grid is re-based onto the decut, but that is timeline display, not
/// comparison - so these are computed at the source in <see cref="DecutOrder.Inspect"/>
/// and are what must be drawn, tooltipped and exported.
/// </summary>
public sealed record InspectRegion(string Op, long A0, long A1, long B0, long B1);

/// <summary>One pair-analyser sample, dotted at its own clock on each WHOLE-file axis.</summary>
public sealed record InspectDot(double X, double Y, bool Tight);

/// <summary>
/// Microsecond spans become seconds in each file's own timebase, so 2_500_000 µs becomes 2.5.
/// </summary>
public static class PairInspect
{
    /// <summary>
    /// The regions as timeline bars: A's runtime on the row, the DECUT's on the lane.
    /// A span with nothing on one side - an Insert, whose other side is empty - is
    /// drawn as its own size over no time, which makes inserting a three-second caption
    /// look like inserting an hour of programme. The zero-length guard lives here, in
    /// one place, so the timeline and the timestamps exporter agree on which rows exist.
    /// </summary>
    public static IReadOnlyList<SelreRa.Core.Decut.ReorderPoint> Stretches(
        IEnumerable<InspectRegion> regions)
    {
        var stretches = new List<SelreRa.Core.Decut.ReorderPoint>();
        // Numbers count only the stretches that are kept, so they stay 1, 2, 3 with no gaps where
        // skipped ops were.
        int n = 0;
        foreach (var r in regions)
        {
            // Ops other than Match, Move and Replace, including Insert, map to null and give no
            // stretch.
            var kind = r.Op switch
            {
                "Match"   => SelreRa.Core.Decut.DecutStretchKind.Match,
                "Move"    => SelreRa.Core.Decut.DecutStretchKind.Moved,
                "Replace" => SelreRa.Core.Decut.DecutStretchKind.Replaced,
                _         => (SelreRa.Core.Decut.DecutStretchKind?)null,
            };
            if (kind is null) continue;
            stretches.Add(new SelreRa.Core.Decut.ReorderPoint(
                ++n, kind.Value, r.A0 / 1e6, r.A1 / 1e6, r.B0 / 1e6, r.B1 / 1e6));
        }
        return stretches;
    }

    /// <summary>
    /// The pair-analyser dots on their two whole-file clocks. Both axes are built from
    /// the two files' own durations, NOT from the union of the decut's bases, which on
    /// a reordered file both understate the true length AND overstate it where a body
    /// base overlaps a decut base.
    /// </summary>
    public static IReadOnlyList<InspectDot> Dots(IEnumerable<(long TAUs, long TBUs, bool Tight)> samples)
        => samples.Select(s => new InspectDot(s.TAUs / 1e6, s.TBUs / 1e6, s.Tight)).ToList();

    /// <summary>
    /// Each axis is at least 1 second, so a zero or unknown duration still gives an axis with
    /// nonzero length, e.g. 400_000 µs becomes 1.
    /// </summary>
    public static (double AxisA, double AxisB) Axes(long durAUs, long durBUs)
        => (Math.Max(1, durAUs / 1e6), Math.Max(1, durBUs / 1e6));
}

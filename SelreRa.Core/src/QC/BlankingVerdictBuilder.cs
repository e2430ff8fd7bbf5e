/*
 * Grades measured picture blanking against an expected margin on each of four edges. For each
 * edge, Dominant reduces its histogram of per-frame extents to one dominant extent, that extent's
 * share of frames, and the range seen. Edge grades that extent against two pixel tolerances, and
 * Build keeps the worst edge state. Without a declared picture area the result is only a Reading.
 * With one, an edge that passes but held its extent on too few frames lowers an overall pass to a
 * warning.
 */
using System;
using System.Collections.Generic;

namespace SelreRa.Core.QC;

public static class BlankingVerdictBuilder
{
    /// <summary>
    /// Share of frames below which a passing edge counts as unsteady. 0.90 itself is steady.
    /// </summary>
    public const double MinSteadyShare = 0.90;

    public static BlankingVerdict Build(BlankingProgramHistograms h, EdgeMargins expected, int tolerancePx, int errorTolerancePx, bool expectedIsDeclared)
    {
        string rule = (expectedIsDeclared
            ? "Measured against the declared picture area"
            : "No picture area declared: measured against a full frame (no bars)")
          + $"; within {tolerancePx} px passes, within {errorTolerancePx} px warns, more fails.";

        // Returns NotChecked with no edges and no measured margins, so there is no histogram to
        // read.
        if (h is null || h.Frames == 0)
        {
            return new BlankingVerdict(
                BlankingVerdictState.NotChecked,
                Array.Empty<EdgeVerdict>(),
                null,
                expected,
                0,
                rule,
                "Blanking was not checked: no frame was measured (the check was off, or every frame was black).");
        }

        // Top and left read extents from the start of the dimension. Bottom and right read them
        // from its far end.
        var (topMeasured, topShare, topMin, topMax) = Dominant(h.Top, fromStart: true, h.Height);
        var (bottomMeasured, bottomShare, bottomMin, bottomMax) = Dominant(h.Bottom, fromStart: false, h.Height);
        var (leftMeasured, leftShare, leftMin, leftMax) = Dominant(h.Left, fromStart: true, h.Width);
        var (rightMeasured, rightShare, rightMin, rightMax) = Dominant(h.Right, fromStart: false, h.Width);

        var measured = new EdgeMargins(leftMeasured, topMeasured, rightMeasured, bottomMeasured);

        var edges = new List<EdgeVerdict>
        {
            Edge("Left", (leftMeasured, leftShare, leftMin, leftMax), expected.Left, tolerancePx, errorTolerancePx),
            Edge("Top", (topMeasured, topShare, topMin, topMax), expected.Top, tolerancePx, errorTolerancePx),
            Edge("Right", (rightMeasured, rightShare, rightMin, rightMax), expected.Right, tolerancePx, errorTolerancePx),
            Edge("Bottom", (bottomMeasured, bottomShare, bottomMin, bottomMax), expected.Bottom, tolerancePx, errorTolerancePx)
        };

        // Starts from Pass and keeps the edge state with the greatest enum value.
        var state = BlankingVerdictState.Pass;
        foreach (var e in edges)
        {
            if (e.State > state)
                state = e.State;
        }

        if (!expectedIsDeclared)
        {
            // Lists only edges with bars. For example, top 140 px held on 80% of frames, ranging
            // 138 to 142, gives "Top 140 px in 80% of frames (range 138 to 142 px)".
            string bars = string.Join(", ", edges.FindAll(e => e.Measured > 0).ConvertAll(e => $"{e.Edge} {e.Measured} px{Spread(e)}"));
            string headline = bars.Length == 0 ? "The picture reaches every edge" : "Bars measured: " + bars;
            return new BlankingVerdict(
                BlankingVerdictState.Reading,
                edges,
                measured,
                expected,
                h.Frames,
                rule,
                $"{headline} ({h.Frames:N0} frames). No picture area is declared, so this is a measurement, not a pass or fail.");
        }

        // Only passing edges can be unsteady, so this can lift Pass to Warn but never reach Fail.
        var unsteady = edges.FindAll(e => e.State == BlankingVerdictState.Pass && e.Share < MinSteadyShare);
        if (state == BlankingVerdictState.Pass && unsteady.Count > 0)
            state = BlankingVerdictState.Warn;

        string sentence;
        if (state == BlankingVerdictState.Pass)
        {
            sentence = $"The picture sits where it should on every edge ({h.Frames:N0} frames measured).";
        }
        else if (unsteady.Count > 0 && edges.TrueForAll(e => e.State == BlankingVerdictState.Pass || unsteady.Contains(e)))
        {
            // Reached only when every edge passes on its dominant extent, so unsteadiness alone
            // caused the warning.
            sentence = "On the expected area for most frames, but the picture area varies: "
                + string.Join(", ", unsteady.ConvertAll(e => e.Edge + Spread(e)))
                + $" ({h.Frames:N0} frames measured).";
        }
        else
        {
            // Reports signed offsets: measured 142 against expected 140 reads "+2 px".
            var off = edges.FindAll(e => e.State != BlankingVerdictState.Pass);
            sentence = "Off the expected area: "
                + string.Join(", ", off.ConvertAll(e => $"{e.Edge} {Signed(e.Measured - e.Expected)} px"))
                + $" ({h.Frames:N0} frames measured).";
        }

        return new BlankingVerdict(state, edges, measured, expected, h.Frames, rule, sentence);
    }

    /// How unsteady an edge was, for the verdict: blank when one extent held on almost every frame.
    static string Spread(EdgeVerdict e) =>
        e.Share < MinSteadyShare
            ? $" in {e.Share:P0} of frames (range {e.Min} to {e.Max} px)"
            : "";

    /// <summary>
    /// Positive values get a plus sign, negatives keep their own minus, and zero prints as "0".
    /// </summary>
    static string Signed(int v) => v > 0 ? "+" + v : v.ToString();

    static EdgeVerdict Edge(string name, (int Measured, double Share, int Min, int Max) d, int expected, int tol, int errTol)
    {
        // Limits are inclusive. With tol 2 and errTol 4, expected 140 and measured 143 give delta
        // 3, which is Warn.
        int delta = Math.Abs(d.Measured - expected);
        var s = delta <= tol ? BlankingVerdictState.Pass : delta <= errTol ? BlankingVerdictState.Warn : BlankingVerdictState.Fail;
        return new EdgeVerdict(name, d.Measured, expected, delta, d.Share, d.Min, d.Max, s);
    }

    /// The most frequent extent of one edge's histogram, its share of all counted frames, and the smallest and largest extent seen.
    /// On a tie the smallest extent wins.
    public static (int Measured, double Share, int Min, int Max) Dominant(int[] hist, bool fromStart, int dim)
    {
        long total = 0;
        // Starts at -1 so the first nonzero bin always becomes best.
        long best = -1;
        int bestIndex = 0;
        int min = int.MaxValue;
        int max = -1;

        for (int i = 0; i < hist.Length; i++)
        {
            int count = hist[i];
            if (count > 0)
            {
                total += count;
                if (count > best)
                {
                    best = count;
                    bestIndex = i;
                }

                // Maps a far-end index to its extent: with dim 1080, index 1079 is 0 px.
                int extent = fromStart ? i : dim - 1 - i;
                if (extent < min)
                    min = extent;
                if (extent > max)
                    max = extent;
            }
        }

        // An empty histogram yields share 0. In Build, if that edge passes, it then counts as
        // unsteady.
        if (total == 0)
            return (0, 0, 0, 0);

        int measured = fromStart ? bestIndex : dim - 1 - bestIndex;
        // A second pass is needed because the strict comparison above keeps the lowest index. For
        // far-end edges that is the largest extent. With dim 1080 and equal counts at 1075 and
        // 1079, the first pass picks extent 4 and this pass lowers it to 0.
        for (int i = 0; i < hist.Length; i++)
        {
            if (hist[i] == best)
            {
                int extent = fromStart ? i : dim - 1 - i;
                if (extent < measured)
                    measured = extent;
            }
        }

        // Share is the winning count over all counted frames: 900 of 1000 gives 0.9.
        return (measured, (double)best / total, min, max);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.Library.Viz;

/// <summary>
/// Turns stored pairs into marks on the tape. A whole pair, a sampled instant and a matched region
/// are all placed on one axis in the same orientation. Also picks and box-selects marks for the view.
/// A refuted pair is drawn as a cross, a sampled pair as a hollow dot, any other pair as a dot.
/// </summary>
public static class PlotMarks
{
    /// <summary>
    /// The orientation every mark is drawn in: the file that starts earlier on the tape comes first.
    /// NULL when either file has no place on the tape.
    /// </summary>
    public static (long Earlier, long Later)? Orient(PlotTape tape, PlotPair p)
    {
        if (!tape.Has(p.FileA) || !tape.Has(p.FileB))
        {
            return null;
        }
        // Equal starts keep FileA first, so a pair whose files start together always gets the same
        // orientation.
        return tape.Position[p.FileA].Start <= tape.Position[p.FileB].Start ? (p.FileA, p.FileB) : (p.FileB, p.FileA);
    }

    /// <summary>The whole-pair mark, placed at the midpoints of both files.</summary>
    public static PlotMark PoolMark(PlotTape tape, PlotPair p)
    {
        var o = Orient(tape, p);
        if (o == null)
        {
            return null;
        }
        double early = tape.Mid(o.Value.Earlier), late = tape.Mid(o.Value.Later);
        var shape = p.Evidence == PlotEvidence.Refuted ? PlotMarkShape.Cross
            : p.Evidence == PlotEvidence.Sampled ? PlotMarkShape.HollowDot
            : PlotMarkShape.Dot;
        // A point mark repeats each coordinate for both ends of its box, so picking and box-select
        // can treat it exactly like a segment.
        return new PlotMark(p.PairId, shape, early, early, late, late, p.Evidence, p.Kind, p.Call);
    }

    /// <summary>
    /// One mark per sample. Each sample's two instants are measured in microseconds from the start of
    /// its own file, so they are laid onto the tape in the orientation above.
    /// </summary>
    public static IReadOnlyList<PlotMark> Instants(PlotTape tape, PlotPair p, IEnumerable<(long AUs, long BUs, bool Redraw)> samples)
    {
        var o = Orient(tape, p);
        if (o == null)
        {
            return Array.Empty<PlotMark>();
        }
        // Samples are stored as A and B. When B starts earlier on the tape, each pair of values is
        // swapped so that every mark keeps the earlier file first.
        bool swapped = o.Value.Earlier != p.FileA;
        var list = new List<PlotMark>();
        foreach (var (a, b, redraw) in samples)
        {
            // Sample offsets are microseconds while tape positions are hours, so dividing by 3.6e9
            // converts them; for example, 1,800,000,000 µs adds 0.5 to the file's start.
            double ea = tape.Position[p.FileA].Start + a / 3.6e9;
            double eb = tape.Position[p.FileB].Start + b / 3.6e9;
            double early = swapped ? eb : ea, late = swapped ? ea : eb;
            list.Add(new PlotMark(p.PairId, redraw ? PlotMarkShape.HollowDot : PlotMarkShape.Dot,
                early, early, late, late, p.Evidence, p.Kind, p.Call));
        }
        return list;
    }

    /// <summary>One segment per matched region.</summary>
    public static IReadOnlyList<PlotMark> Segments(PlotTape tape, PlotPair p, IEnumerable<(long AStart, long AEnd, long BStart, long BEnd)> regions)
    {
        var o = Orient(tape, p);
        if (o == null)
        {
            return Array.Empty<PlotMark>();
        }
        bool swapped = o.Value.Earlier != p.FileA;
        var list = new List<PlotMark>();
        foreach (var (aStart, aEnd, bStart, bEnd) in regions)
        {
            double aS = tape.Position[p.FileA].Start + aStart / 3.6e9;
            double aE = tape.Position[p.FileA].Start + aEnd / 3.6e9;
            double bS = tape.Position[p.FileB].Start + bStart / 3.6e9;
            double bE = tape.Position[p.FileB].Start + bEnd / 3.6e9;
            // When swapped, file B is the earlier file, so its extent goes on the first lane.
            list.Add(swapped
                ? new PlotMark(p.PairId, PlotMarkShape.Segment, bS, bE, aS, aE, p.Evidence, p.Kind, p.Call)
                : new PlotMark(p.PairId, PlotMarkShape.Segment, aS, aE, bS, bE, p.Evidence, p.Kind, p.Call));
        }
        return list;
    }

    /// <summary>Every mark whose box meets the screen rectangle (lanes absolute, inclusive).</summary>
    public static IReadOnlyList<PlotMark> InRect(IEnumerable<PlotMark> marks,
        double x0, double x1, double y0, double y1)
    {
        // The rectangle corners are normalised first, so a drag in any direction selects the same
        // set.
        double lx = Math.Min(x0, x1), hx = Math.Max(x0, x1), ly = Math.Min(y0, y1), hy = Math.Max(y0, y1);
        // An overlap test on each axis means that a segment only partly inside the rectangle is
        // still selected.
        return marks.Where(m => Math.Max(m.X0, m.X1) >= lx && Math.Min(m.X0, m.X1) <= hx
            && Math.Max(m.Y0, m.Y1) >= ly && Math.Min(m.Y0, m.Y1) <= hy).ToList();
    }

    /// <summary>
    /// The mark nearest a point, within <paramref name="radius"/>; any tie breaks on the smaller
    /// pair id so the same click names the same record every time.
    /// </summary>
    public static PlotMark? Nearest(IEnumerable<PlotMark> marks, double x, double y, double radius)
    {
        PlotMark? best = null;
        // Starting at the radius means that a mark at exactly the radius distance is not picked,
        // since the first test is strict.
        double bestDistance = radius;
        foreach (var m in marks)
        {
            // Distance to the mark's box — a point mark's box is a point; a segment's is a range on each lane
            double dx = x < Math.Min(m.X0, m.X1) ? Math.Min(m.X0, m.X1) - x
                : x > Math.Max(m.X0, m.X1) ? x - Math.Max(m.X0, m.X1) : 0;
            double dy = y < Math.Min(m.Y0, m.Y1) ? Math.Min(m.Y0, m.Y1) - y
                : y > Math.Max(m.Y0, m.Y1) ? y - Math.Max(m.Y0, m.Y1) : 0;
            double d = Math.Sqrt(dx * dx + dy * dy);
            // The epsilon test only applies once a mark has been chosen. Near-equal distances then
            // go to the smaller pair id instead of depending on enumeration order.
            if (d < bestDistance || (best != null && Math.Abs(d - bestDistance) < 1e-12 && m.PairId < best.PairId))
            {
                best = m;
                bestDistance = d;
            }
        }
        return best;
    }
}

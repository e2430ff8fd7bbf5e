using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.Library.Viz;

public sealed record PoolCell(string Key, double X, double Y, double W, double H, double Value,
    bool IsRemainder = false, IReadOnlyList<string>? Members = null)
{
    public double Area => W * H;
}

public static class PoolTreemap
{
    public const string RemainderKey = "…small";

    /// <summary>
    /// Squarified layout (Bruls, Huizing &amp; van Wijk 2000): at each step, lay out a
    /// strip along the shorter side, greedily adding items while the strip's
    /// worst-case aspect ratio improves.
    ///
    /// Items are scaled so their areas fill width × height. The tail of smallest
    /// items whose scaled area is under minCellArea folds into a single remainder
    /// tile when it holds at least two items; a lone small item keeps its own cell.
    /// </summary>
    public static IReadOnlyList<PoolCell> Layout(
        IEnumerable<(string key, double bytes)> items, double width, double height,
        double minCellArea = 400)
    {
        // Zero, negative, NaN and infinite sizes are dropped. Ties are ordered by key, so equal
        // inputs always lay out the same way.
        var bs = items.Where(i => i.bytes > 0 && !double.IsNaN(i.bytes) && !double.IsInfinity(i.bytes))
                      .OrderByDescending(i => i.bytes).ThenBy(i => i.key, StringComparer.Ordinal).ToList();
        if (bs.Count == 0 || width <= 0 || height <= 0) return Array.Empty<PoolCell>();

        var total = bs.Sum(i => i.bytes);
        // Scale turns bytes into area units: 1000 bytes in total on a 100×50 map gives 5 area per
        // byte.
        var scale = width * height / total;

        // Fold the tail: the suffix of smallest items whose scaled area
        // is under minCellArea becomes a single hatched remainder tile.
        int keepCount = bs.Count;
        double restBytes = 0;
        // The tail scan stops at the first item large enough to keep. Because items are sorted
        // descending, only a contiguous run of the smallest items folds.
        for (int i = bs.Count - 1; i >= 0 && bs[i].bytes * scale < minCellArea; i--)
        {
            keepCount = i;
            restBytes += bs[i].bytes;
        }

        var entries = new List<(string key, double bytes, bool remainder, IReadOnlyList<string>? members)>();
        for (int i = 0; i < keepCount; i++)
            entries.Add((bs[i].key, bs[i].bytes, false, null));
        // A remainder tile is made only for two or more items. A single small item stays as its
        // own cell, so no one-member remainder appears.
        if (bs.Count - keepCount >= 2)
            entries.Add((RemainderKey, restBytes, true,
                bs.Skip(keepCount).Select(t => t.key).ToList()));
        else
            for (int i = keepCount; i < bs.Count; i++)
                entries.Add((bs[i].key, bs[i].bytes, false, null));

        var cells = new List<PoolCell>(entries.Count);
        double x = 0, y = 0, rw = width, rh = height;
        var areas = entries.Select(e => e.bytes * scale).ToArray();

        for (int i = 0; i < entries.Count; i++)
        {
            // The strip is laid along the shorter remaining side, which keeps the tiles in it
            // closer to square.
            double side = Math.Min(rw, rh);          // strip runs the whole length of the shorter side
            int end = i + 1;
            double rowArea = areas[i];
            double worst = Worst(areas, i, end, rowArea, side);
            while (end < entries.Count)
            {
                double w2 = Worst(areas, i, end + 1, rowArea + areas[end], side);
                if (w2 > worst) break;               // adding the next item makes the strip worse
                rowArea += areas[end]; end++; worst = w2;
            }

            bool horizontal = rw >= rh;              // rw >= rh → an upright column; otherwise a flat strip
            // The strip's thickness is set so its items fill exactly rowArea, for example 600 area
            // along a side of 20 gives 30.
            double thickness = rowArea / side;
            double cross = horizontal ? y : x;
            for (int j = i; j < end; j++)
            {
                double span = areas[j] / thickness;
                // The last tile's span is forced to reach the far edge, so floating-point drift
                // never leaves a gap or overlap.
                if (j == end - 1) span = (horizontal ? y + rh : x + rw) - cross;  // absorb rounding in the strip's own tile
                var (key, bytes, remainder, members) = entries[j];
                cells.Add(horizontal
                    ? new PoolCell(key, x, cross, thickness, span, bytes, remainder, members)
                    : new PoolCell(key, cross, y, span, thickness, bytes, remainder, members));
                cross += span;
            }

            // Each strip trims the free rectangle from the near edge, so later strips fill the
            // rest.
            if (horizontal) { x += thickness; rw -= thickness; }
            else            { y += thickness; rh -= thickness; }

            // The loop's own i++ then begins at the first item not placed in this strip.
            i = end - 1;
        }

        return cells;
    }

    /// <summary>
    /// Worst aspect ratio of a candidate strip, as a list from <paramref name="from"/> (inclusive)
    /// to <paramref name="to"/> (exclusive), all sharing one strip of length <paramref name="side"/>
    /// with total area <paramref name="rowArea"/> — equation (2) of the squarified-treemap paper.
    /// </summary>
    private static double Worst(double[] areas, int from, int to, double rowArea, double side)
    {
        double max = double.MinValue, min = double.MaxValue;
        for (int i = from; i < to; i++) { max = Math.Max(max, areas[i]); min = Math.Min(min, areas[i]); }
        double s2 = side * side, rowArea2 = rowArea * rowArea;
        // The larger value is taken because a tile may be too long in either direction; 1 means
        // every tile is square.
        return Math.Max(s2 * max / rowArea2, rowArea2 / (s2 * min));
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SelreRa.Core.Decut;

/// <summary>One summary-table row: a stretch class with its count and total seconds (the longer side of each stretch).</summary>
public sealed record ClassSummaryRow(DecutStretchKind Kind, int Count, double Seconds);

/// <summary>
/// Aggregation over the Decut stretches: collapse short adjacent pieces into bins, and build the
/// per-class summary table and reorder map. Everything here is pure: no UI, no decoding.
/// </summary>
public static class DecutAggregation
{
    public const int Many = 60;

    /// <summary>
    /// Bin under a minimum length: sweep one side's pieces in timeline order, merging neighbours
    /// while the running bin is still shorter than the minimum. A piece at least the minimum long
    /// stands alone. A bin's kind is the non-match kind covering the most time (Match when it
    /// holds only matches) and it is marked mixed when its non-match pieces disagree.
    /// Returns the bins in timeline order.
    /// </summary>
    public static IReadOnlyList<StretchBin> Bin(IReadOnlyList<DecutStretch> stretches, bool sideA, double fps, double minSeconds)
    {
        // One chapter of the chosen side per row, sorted by start time.
        var o = new List<(int N, DecutStretch S, double In, double Out)>();
        for (var i = 0; i < stretches.Count; i++)
        {
            var s = stretches[i];
            var side = sideA ? s.A : s.B;
            // A missing side or a zero, negative or NaN frame rate drops the stretch, so a bin
            // never holds a piece without seconds.
            if (side is not { } r || !(fps > 0))
            {
                continue;
            }
            // N is the one-based position in the input list, kept so a bin can name its source
            // stretches after the sort.
            o.Add((i + 1, s, r.In / fps, r.Out / fps));
        }
        // List.Sort is not stable, so pieces with equal start times may come out in either order.
        o.Sort((x, y) => x.In.CompareTo(y.In));

        var bins = new List<StretchBin>();
        var cur = new List<(int N, DecutStretch S, double In, double Out)>();
        void Flush()
        {
            if (cur.Count == 0) return;
            var work = cur.Where(c => c.S.Kind != DecutStretchKind.Match).ToList();
            // Ties in total time go to whichever kind GroupBy met first, which is the earliest
            // piece in timeline order.
            var kind = work.Count == 0 ? DecutStretchKind.Match : work
                .GroupBy(c => c.S.Kind)
                .OrderByDescending(m => m.Sum(c => c.Out - c.In))
                .First().Key;
            // Match pieces never count towards mixed; one Moved plus one AOnly is mixed, two Moved
            // pieces are not.
            var mixed = work.Select(c => c.S.Kind).Distinct().Count() > 1;
            // The bin spans first start to last end, so gaps between its pieces count inside it.
            bins.Add(new StretchBin(cur.Min(c => c.In), cur.Max(c => c.Out), kind, mixed, cur.Select(c => c.N).ToList()));
            cur.Clear();
        }

        foreach (var pt in o)
        {
            // With minSeconds at zero or below every piece stands alone.
            if (pt.Out - pt.In >= minSeconds)
            {
                Flush();              // close whatever short pieces were pending
                cur.Add(pt);          // the long piece becomes a bin of its own
                Flush();
                continue;
            }
            cur.Add(pt);
            // The test uses the span, not the sum of lengths: pieces at 0-1 s and 2-2.5 s with a 2
            // s minimum close at 2.5 s.
            if (cur.Max(c => c.Out) - cur.Min(c => c.In) >= minSeconds)
            {
                Flush();              // the running bin has reached the minimum length
            }
        }
        // A trailing run still shorter than the minimum is kept as a bin of its own.
        Flush();
        return bins;
    }

    /// <summary>The per-class summary table: always all five classes (Match, Moved, A only, B only, Replaced), each with its stretch count and the seconds of the longer side of each stretch.</summary>
    public static IReadOnlyList<ClassSummaryRow> Summarize(IReadOnlyList<DecutStretch> stretches, double fpsA, double fpsB)
    {
        var rows = new List<ClassSummaryRow>();
        // The fixed list keeps all five rows in this order even when a class has no stretches.
        foreach (var k in new[] { DecutStretchKind.Match, DecutStretchKind.Moved, DecutStretchKind.AOnly, DecutStretchKind.BOnly, DecutStretchKind.Replaced })
        {
            var list = stretches.Where(s => s.Kind == k).ToList();
            var secs = list.Sum(s =>
            {
                // A side with no range or no valid frame rate counts as zero seconds, so a
                // one-sided stretch uses only its present side.
                double sa = s.A is { } ra && fpsA > 0 ? ra.Length / fpsA : 0;
                double sb = s.B is { } rb && fpsB > 0 ? rb.Length / fpsB : 0;
                // Taking the longer side means a stretch of 50 A frames and 75 B frames at 25 fps
                // counts 3 s, not 5 s.
                return Math.Max(sa, sb);
            });
            rows.Add(new ClassSummaryRow(k, list.Count, secs));
        }
        return rows;
    }

    /// <summary>The reorder map: every stretch that has footage on both sides, A side then B side, in seconds.</summary>
    public static IReadOnlyList<ReorderPoint> ReorderMap(IReadOnlyList<DecutStretch> stretches, double fpsA, double fpsB)
    {
        var rows = new List<ReorderPoint>();
        for (var i = 0; i < stretches.Count; i++)
        {
            // One-sided stretches and invalid frame rates are skipped, but the index still
            // advances, so numbers match Bin's.
            if (stretches[i].A is not { } ra || stretches[i].B is not { } rb || !(fpsA > 0) || !(fpsB > 0)) continue;
            rows.Add(new ReorderPoint(i + 1, stretches[i].Kind, ra.In / fpsA, ra.Out / fpsA, rb.In / fpsB, rb.Out / fpsB));
        }
        return rows;
    }

    /// <summary>The class summary as one line: the nonempty classes, each as count, label and duration, joined by commas.</summary>
    public static string SummaryLine(IReadOnlyList<ClassSummaryRow> rows)
        => string.Join(", ", rows.Where(r => r.Count > 0)
            .Select(r => $"{r.Count.ToString(CultureInfo.InvariantCulture)} {DecutStretchText.Label(r.Kind)} ({DecutStretchText.Duration(r.Seconds)})"));
}

using System;
using System.Collections.Generic;

namespace SelreRa.Core.QC;

/// <summary>
/// Per-frame container PTS series, rebased so the first frame sits at zero.
/// </summary>
public sealed class FrameTimeline
{
    private readonly long[] _pos;

    private FrameTimeline(long[] pos) => _pos = pos;

    public int Count => _pos.Length;

    public long At(int i) => _pos[i];

    /// <summary>
    /// Null when there is no PTS series.
    /// </summary>
    public static FrameTimeline? FromPts(IReadOnlyList<long>? rawPtsMs)
    {
        // An empty series counts as no series, which also keeps the later _pos[^1] reads in range.
        if (rawPtsMs == null || rawPtsMs.Count == 0) return null;
        var pos = new long[rawPtsMs.Count];
        long start = rawPtsMs[0];
        // PTS values earlier than the first frame are clamped to 0, so positions are never
        // negative.
        for (int i = 0; i < pos.Length; i++) pos[i] = Math.Max(0L, rawPtsMs[i] - start);
        return new FrameTimeline(pos);
    }

    /// <summary>
    /// Index range [lo, lo+count) covering the window — endpoints included, so a boundary that
    /// lands between PTS values still selects the neighbouring frames. Empty when the window
    /// sits in one of the gaps a dropped frame leaves between distinct values, so no frame is
    /// shared across neighbouring detections.
    /// </summary>
    public (int Lo, int Count) Range(long startMs, long endMs)
    {
        // Linear scans, so each call costs O(Count).
        int lo = 0;
        while (lo < _pos.Length && _pos[lo] < startMs) lo++;
        int hi = _pos.Length - 1;
        while (hi >= lo && _pos[hi] > endMs) hi--;
        return (lo, Math.Max(0, hi - lo + 1));
    }

    /// <summary>Midpoint against the previous frame's PTS.</summary>
    public long OpenTimeFor(int i) => i <= 0 ? 0L : (_pos[i - 1] + _pos[i] + 1) / 2;

    public long CloseTimeFor(int i)
    {
        if (i >= _pos.Length - 1)
        {
            long last = _pos[^1];
            // Last frame closes half a frame interval after its PTS, at least 1 ms; a single-frame
            // timeline assumes 20 ms. Example: 960 then 1000 gives 1000 + 20 = 1020.
            long gap = _pos.Length > 1 ? Math.Max(1L, (_pos[^1] - _pos[^2]) / 2) : 20L;
            return last + gap;
        }
        // Integer midpoint rounds down, while OpenTimeFor(i + 1) rounds up, so the two can differ
        // by 1 ms on odd gaps.
        return (_pos[i] + _pos[i + 1]) / 2;
    }
}

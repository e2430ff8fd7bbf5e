using System.Text.RegularExpressions;
using SelreRa.Core.Ocr.Detection;
using SelreRa.Core.Reports;
using RapidOcrNet;

namespace SelreRa.Core.QC;

/// <summary>
/// Frame-by-frame de-duplicator that turns repeated per-frame <see cref="TextDetection"/>s into distinct
/// <see cref="TextOccurrence"/> rows. The identity contract:
/// <list type="bullet">
/// <item>Text identity comes from OCR <b>text</b> (>= threshold), not the box.</item>
/// <item>Backdrop churn (a moving plate behind the same words) does NOT split the run - only changing text does.</item>
/// <item>When there is no recognizable text, the text box itself is the overlay (kind `r:` + the region key).</item>
/// <item>A key is emitted only if it persists N consecutive frames, filtering one-frame noise.</item>
/// </list>
/// The identity rule above lives in <see cref="KeyFor"/>.
/// </summary>
public sealed class TextOccurrenceTracker
{
    private readonly int _minPersistFrames;
    private readonly double _dedupMinTextScore;
    private readonly List<TextOccurrence> _out = new();
    private readonly Dictionary<string, Cand> _cands = new(StringComparer.Ordinal);

    public TextOccurrenceTracker(int minPersistFrames, double dedupMinTextScore)
    {
        // Values of 0 or below are clamped to 1, so every run is then emitted regardless of
        // length.
        _minPersistFrames = Math.Max(1, minPersistFrames);
        _dedupMinTextScore = dedupMinTextScore;
    }

    /// <summary>Canonical key for a recognized text: collapse whitespace + lowercase.</summary>
    private static string Norm(string s) => Regex.Replace(s?.Trim() ?? "", @"\s+", " ").ToLowerInvariant();

    /// <summary>Classify one OCR <paramref name="region"/> into the <see cref="Occurrences"/> de-dup key. Returns the key and
    /// whether it was recognized text (false = an OCR miss / a still-shot with no recognizable words).</summary>
    private string KeyFor(in TextDetection region, out bool recognized)
    {
        // Text that is present but scores below the threshold counts as unrecognized. It falls
        // back to the region key and does not split identity by noisy spellings.
        recognized = !string.IsNullOrWhiteSpace(region.Text) && region.TextScore >= _dedupMinTextScore;
        if (recognized) return "t:" + Norm(region.Text);
        // no recognizable text: the overlay is the still text box itself - dedup by its region key.
        return "r:" + (region.RegionKey ?? "nobox");
    }

    /// <summary>Register one frame's OCR (the tiled-pipeline's <c>Regions</c>), tracked by normalized recognized text.</summary>
    public void Observe(IReadOnlyList<TextDetection>? regions, long posMs, int frameIndex, string timecode)
    {
        // Per-frame de-dup keeps only the highest-TextScore detection per key, so a key's
        // Consecutive count rises at most once per frame even if OCR reports it in several tiles.
        var seen = new Dictionary<string, (TextDetection best, bool recognized)>(StringComparer.Ordinal);
        if (regions is not null)
            foreach (var c in regions)
            {
                var key = KeyFor(in c, out var recognized);
                if (!seen.TryGetValue(key, out var cur) || c.TextScore > cur.best.TextScore) seen[key] = (c, recognized);
            }

        foreach (var (key, (best, recognized)) in seen)
        {
            // An existing candidate is extended only because the key was seen in this frame too.
            // Any gap closes it first, via the sweep below.
            if (_cands.TryGetValue(key, out var cand))
            {
                cand.LastMs = posMs; cand.LastFrame = frameIndex; cand.LastTc = timecode; cand.Consecutive++;
                // Best text, scores and the recognized flag move together, and only on a strictly
                // higher TextScore, so ties keep the earliest reading.
                if (best.TextScore > cand.BestTextScore) { cand.BestText = best.Text ?? ""; cand.BestTextScore = best.TextScore; cand.BestBoxScore = best.BoxScore; cand.Recognized = recognized; }
            }
            else
            {
                _cands[key] = new Cand
                {
                    FirstMs = posMs, LastMs = posMs, FirstFrame = frameIndex, LastFrame = frameIndex,
                    FirstTc = timecode, LastTc = timecode, Consecutive = 1,
                    BestText = best.Text ?? "", BestTextScore = best.TextScore, BestBoxScore = best.BoxScore, Recognized = recognized
                };
            }
        }

        // ToList snapshots the keys because Close removes from _cands. Every key absent from this
        // frame closes, so a single missed frame ends the run. A null or empty region list closes
        // all candidates.
        foreach (var k in _cands.Keys.Where(k => !seen.ContainsKey(k)).ToList()) Close(k);
    }

    /// <summary>Credit <b>skipped in-scene sample frames</b>: every live candidate is extended to the given frame
    /// (<see cref="Cand.LastMs"/> and the consecutive persistence count) without fresh OCR, re-using its last content.</summary>
    public void CreditSkip(long posMs, int frameIndex, string timecode)
    {
        // Nothing is closed here. Skipped frames only lengthen live runs and count toward the
        // persistence threshold.
        foreach (var cand in _cands.Values) { cand.LastMs = posMs; cand.LastFrame = frameIndex; cand.LastTc = timecode; cand.Consecutive++; }
    }

    /// <summary>End of video: close every still-open candidate.</summary>
    public void Finish() { foreach (var k in _cands.Keys.ToList()) Close(k); }

    /// <summary>All closed, persistent occurrences (order of finishing). Call <see cref="Finish"/> first.</summary>
    public IReadOnlyList<TextOccurrence> Occurrences => _out;

    /// <summary>
    /// Merge per-chunk occurrence tracks into ONE set: shift each chunk's frame indices to the GLOBAL timeline, then fuse
    /// runs of the same key separated by at most <paramref name="seamGapMs"/> (a run a chunk seam cut short).
    /// </summary>
    public static IReadOnlyList<TextOccurrence> MergeTracks(IReadOnlyList<(IReadOnlyList<TextOccurrence> Occurrences, int FrameOffset)> chunks, int seamGapMs = 500)
    {
        var all = new List<TextOccurrence>();
        if (chunks is not null) foreach (var (occ, off) in chunks) if (occ is not null)
            foreach (var o in occ) all.Add(o with { StartFrame = o.StartFrame + off, EndFrame = o.EndFrame + off });
        if (all.Count == 0) return Array.Empty<TextOccurrence>();

        var merged = new List<TextOccurrence>();
        foreach (var group in all.GroupBy(o => o.Key, StringComparer.Ordinal))
        {
            TextOccurrence? m = null;
            foreach (var o in group.OrderBy(x => x.StartMs).ThenBy(x => x.EndMs))
            {
                if (m is null) { m = o; continue; }
                // A negative gap means the runs overlap, and they merge too. Example: an end of
                // 1000 ms and a next start of 1400 ms gives a gap of 400, which is at most 500, so
                // they fuse.
                if (o.StartMs - m.EndMs <= seamGapMs)
                {
                    // End fields take the later run's values. Text follows the higher TextScore,
                    // and on a tie the earlier run's text stays.
                    m = m with
                    {
                        EndMs = Math.Max(m.EndMs, o.EndMs), EndFrame = Math.Max(m.EndFrame, o.EndFrame),
                        EndTimecode = o.EndMs >= m.EndMs ? o.EndTimecode : m.EndTimecode,
                        Text = o.TextScore > m.TextScore ? o.Text : m.Text,
                        TextScore = Math.Max(m.TextScore, o.TextScore), BoxScore = Math.Max(m.BoxScore, o.BoxScore),
                        Recognized = m.Recognized || o.Recognized,
                    };
                }
                else { merged.Add(m); m = o; }
            }
            if (m is not null) merged.Add(m);
        }
        // Groups are processed per key, so the output is re-sorted into timeline order.
        return merged.OrderBy(o => o.StartMs).ThenBy(o => o.EndMs).ToList();
    }

    private void Close(string key)
    {
        // Removal happens before the persistence check, so short runs are discarded rather than
        // kept pending.
        var c = _cands[key];
        _cands.Remove(key);
        if (c.Consecutive < _minPersistFrames) return; // one-frame OCR/crop noise - don't emit
        // BestTextScore starts at -1 as a "nothing yet" sentinel and is floored to 0 on output.
        _out.Add(new TextOccurrence(c.FirstMs, c.LastMs, c.FirstFrame, c.LastFrame, c.FirstTc, c.LastTc,
            c.BestText, c.BestTextScore < 0 ? 0 : c.BestTextScore, c.BestBoxScore, c.Recognized, key));
    }

    private sealed class Cand
    {
        public long FirstMs, LastMs; public int FirstFrame, LastFrame, Consecutive; public string FirstTc = "", LastTc = ""; public string BestText = ""; public double BestTextScore = -1, BestBoxScore; public bool Recognized;
    }

}

using System;
using System.Collections.Generic;

namespace SelreRa.Core.Decut;

/// <summary>
/// A maximal run of frames [<paramref name="Start"/>, <paramref name="End"/>) judged the same
/// <see cref="AudioBandKind"/> over the visible window.
/// </summary>
public readonly record struct AudioBandSpan(long Start, long End, AudioBandKind Kind);

/// <summary>
/// Per-clip sound-band judgement over the window the viewer sees.
/// </summary>
public static class DecutAudioBand
{
    /// <summary>
    /// Per-frame judgement over clip A's visible window: each A frame is paired through the
    /// playhead anchor plus the fps ratio, and its per-frame audio fingerprint judged Match
    /// (differ at most <paramref name="threshold"/> bits), Differ (more), or Silent (both zero).
    /// A frame with no B counterpart breaks the run. Adjacent frames of equal judgement merge
    /// into one span.
    /// </summary>
    public static IReadOnlyList<AudioBandSpan> Spans(uint[] a, uint[] b, long aFrom, long aTo, long aPlayhead, long bPlayhead, double fpsA, double fpsB, int threshold = 4)
    {
        // Without valid frame rates the pairing is one to one; A at 25 fps and B at 50 fps makes
        // each A frame step two B frames.
        double ratio = fpsA > 0 && fpsB > 0 ? fpsB / fpsA : 1.0;
        // Math.Round here is banker's rounding, so an offset landing on exactly half goes to the
        // even B frame.
        return Spans(a, b, aFrom, aTo, x => bPlayhead + (long)Math.Round((x - aPlayhead) * ratio), threshold);
    }

    /// <summary>
    /// Mapping-free core: <paramref name="pair"/> says which B frame a given A frame sits beside
    /// (none breaks the run). Same scan as the frame-to-frame overload, factored out for reuse.
    /// </summary>
    public static IReadOnlyList<AudioBandSpan> Spans(uint[] a, uint[] b, long aFrom, long aTo, Func<long, long?> pair, int threshold = 4)
    {
        var spans = new List<AudioBandSpan>();
        if (a.Length == 0 || b.Length == 0 || aTo <= aFrom) return spans;
        long runStart = -1;
        var runKind = AudioBandKind.Match;
        // The loop runs one past the last frame to judge so that the open run closes on the final
        // pass.
        for (long x = Math.Max(0, aFrom); x <= Math.Min(aTo, a.Length); x++)
        {
            AudioBandKind? k = null;
            // A frame whose pair falls outside B yields no judgement, which ends the current run
            // without starting a new one.
            if (x < Math.Min(aTo, a.Length) && pair(x) is { } bi && bi >= 0 && bi < b.Length)
                k = Judge(a[x], b[bi], threshold);
            // Any change of judgement, including to no judgement, closes the run at x as an
            // exclusive end.
            if (runStart >= 0 && k != runKind) { spans.Add(new AudioBandSpan(runStart, x, runKind)); runStart = -1; }
            if (k is { } v && runStart < 0) { runStart = x; runKind = v; }
        }
        return spans;
    }

    /// <summary>Judge one paired frame: both zero is silent; otherwise a match within <paramref name="threshold"/> differing bits, else a difference.</summary>
    public static AudioBandKind Judge(uint a, uint b, int threshold)
        => a == 0 && b == 0 ? AudioBandKind.Silent
            : DecutAudioHasher.HammingDistance(a, b) <= threshold ? AudioBandKind.Match
            : AudioBandKind.Differ;

    /// <summary>Plain-language explanation of one sound band.</summary>
    public static string Describe(AudioBandKind k, int threshold = 4) => k switch
    {
        AudioBandKind.Match => $"Sound matches: the audio fingerprints differ by at most {threshold} of 32 bits, frame by frame, as the viewers are paired now.",
        AudioBandKind.Differ => $"Sound differs: the audio fingerprints differ by more than {threshold} of 32 bits.",
        _ => "Both silent here: not judged (silence matches anything).",
    };
}

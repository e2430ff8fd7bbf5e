using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.Decut;

/// <summary>
/// Which source framing takes the minimum median Hamming distance over the
/// A4 window, in bits of 256 — the fine confirmation a three-bit hash
/// cannot give. Pure comparison of stored hashes: cheap enough to run for
/// every candidate of a screenful.
/// </summary>
public sealed class ConformMeasure
{
    private readonly ulong[] _render;
    private readonly IReadOnlyDictionary<(string File, ConformFraming Framing), ulong[]> _fine;

    public ConformMeasure(ulong[] renderFine, IReadOnlyDictionary<(string, ConformFraming), ulong[]> fine)
    {
        _render = renderFine;
        _fine = fine;
    }

    /// <summary>The framings a file's fine hashes were computed for.</summary>
    public IReadOnlyList<ConformFraming> FramingsOf(string file) =>
        _fine.Keys.Where(k => k.File == file).Select(k => k.Framing).OrderBy(f => f).ToList();

    /// <summary>
    /// Median Hamming distance in bits of 256 between the A4 window
    /// (render frames renderStart…) and a source's fine hashes from
    /// sourceStart at the given speed, taken over speed's sub-phases —
    /// speed 1 is the single instant it always was — keeping the phase in
    /// which the source most resembles the window: a lock to a frame
    /// boundary should not make a 23.976 clip look as bad as it is, and a
    /// show of fifty cut clips would otherwise cost fifty full thumbnail
    /// decodes. Null when there is nothing to measure or the window runs
    /// off the source.
    /// </summary>
    public int? FineBits(string file, ConformFraming framing, int sourceStart, double speed,
        int renderStart, int frames)
    {
        // A missing render array, an empty window or an unhashed file and framing pair all give
        // null, never zero.
        if (_render is null || frames <= 0 ||
            !_fine.TryGetValue((file, framing), out var src)) return null;
        int? best = null;
        // Speed exactly 1 measures one phase only, so a same-rate clip costs a single pass.
        foreach (double phase in speed != 1.0
            ? DecutConformVariants.Phases(speed)
            : new[] { 0.0 })
        {
            var d = new List<int>(frames);
            for (int i = 0; i < frames; i++)
            {
                // The small epsilon keeps a product like 2 × 0.5 that lands a hair under a whole
                // frame from flooring one source frame early.
                int s = sourceStart + (int)Math.Floor(i * speed + phase + 1e-9);
                int r = renderStart + i;
                // Each frame's fine hash is four ulongs, 256 bits, so frame s occupies words s*4
                // to s*4+3. Running off either array ends the search and returns the best complete
                // phase so far, or null.
                if (s < 0 || (s + 1) * 4 > src.Length || (r + 1) * 4 > _render.Length) return best;
                d.Add(FrameHasher.HammingDistance256(_render.AsSpan(r * 4, 4), src.AsSpan(s * 4, 4)));
            }
            d.Sort();
            // Even counts average the two middle distances with integer division, so medians of 10
            // and 13 give 11.
            int median = d.Count % 2 == 1 ? d[d.Count / 2] : (d[d.Count / 2 - 1] + d[d.Count / 2]) / 2;
            // Keeps the lowest median across phases, so a clip is judged by the sub-frame
            // alignment it fits best.
            if (best is null || median < best.Value) best = median;
        }
        return best;
    }

    /// <summary>Framing and speed are one pair — the pair the option shows.</summary>
    public int? FineBits(ConformOption o, int renderStart, int frames) =>
        FineBits(o.SourceId, o.Framing, o.SourceStartFrame, o.Speed, renderStart, frames);
}

/*
 * Records describing a conform plan: render length and rate, shots and uncovered gaps over
 * inclusive render-frame ranges, names excluded by rate, an ordinal-keyed export map and
 * rejections.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.Decut;

public sealed record ConformGap(int RenderStart, int RenderEnd)      // inclusive render frames the spliced edit playing source no shot claims
{
    /// <summary>
    /// Inclusive count, so frames 10 to 14 give 5.
    /// </summary>
    public int Frames => RenderEnd - RenderStart + 1;
}

public sealed record ConformPlan(
    int RenderFrames, double RenderFps,
    IReadOnlyList<ConformShot> Shots,
    IReadOnlyList<ConformGap> Gaps,
    IReadOnlyList<string> ExcludedByRate)
{
    /// <summary>
    /// Sums the inclusive lengths of every shot and gap, counting any overlap twice, then caps the
    /// total at RenderFrames: shot 0–9 plus gap 10–14 gives 15, which becomes 12 when RenderFrames
    /// is 12.
    /// </summary>
    public int FramesAccounted => Math.Min(
        RenderFrames, Shots.Sum(x => x.RenderEnd - x.RenderStart + 1) + Gaps.Sum(x => x.RenderEnd - x.RenderStart + 1));
    public IReadOnlyDictionary<string, int> Exports { get; init; } =
        new Dictionary<string, int>(StringComparer.Ordinal);
    public IReadOnlyList<ConformRejection> Rejected { get; init; } = Array.Empty<ConformRejection>();
}

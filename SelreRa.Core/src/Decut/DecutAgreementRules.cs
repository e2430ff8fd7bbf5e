using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.Decut;

/// <summary>
/// Picture-agreement tiers, the plain-language Sureness derivation and the outcome banner.
/// </summary>
public static class DecutAgreementRules
{
    /// <summary>
    /// Zero means only an exact mean distance of zero is identical; any nonzero mean is at least
    /// close.
    /// </summary>
    public const double IdenticalMax = 0;     // mean distance of an identical match (exact frame pairs)
    public const double CloseShare = 0.5;     // a match within half the matcher's threshold reads close
    public const double NearThresholdShare = 0.75; // a distance beyond this share of the threshold lifts Sureness to Likely

    /// <summary>Classify one match by its mean frame distance in the viewer's own terms.</summary>
    public static PictureAgreement Tier(double meanDistance, int matchThreshold)
        => meanDistance <= IdenticalMax ? PictureAgreement.Identical
            : meanDistance <= CloseShare * Math.Max(1, matchThreshold) ? PictureAgreement.Close
            : PictureAgreement.Loose;

    /// <summary>The whole clip's agreement from its stretches: the frame-count-weighted mean distance of its match and moved stretches, mapped by <see cref="Tier"/>.</summary>
    public static PictureAgreement Overall(IReadOnlyList<DecutStretch> stretches, int matchThreshold)
    {
        double len = 0, acc = 0;
        foreach (var s in stretches)
        {
            if (s.Kind != DecutStretchKind.Match && s.Kind != DecutStretchKind.Moved) continue;
            // The A length weights the mean, falling back to B when A is absent; a stretch with
            // neither adds nothing.
            double n = s.A?.Length ?? (s.B is { } r ? r.Length : 0);
            len += n;
            acc += s.MeanDistance * n;
        }
        // With no matched or moved footage the clip reads identical; Outcome reports no shared
        // footage before that matters.
        return len > 0 ? Tier(acc / len, matchThreshold) : PictureAgreement.Identical;
    }

    /// <summary>Sureness for one stretch: replaced stretches and moved ones with any distance start at Likely, the rest at Sure; for matched or moved stretches a failing guard, mixed sound or a near-threshold distance lifts to Likely, and differing sound to Doubtful.</summary>
    public static Sureness Derive(DecutStretch s, DecutGuardEvidence guard, DecutAudioEvidence audio, int matchThreshold)
    {
        // A moved stretch at exactly zero distance starts Sure; Replaced starts Likely, and only
        // Match and Moved are lifted further.
        var k = s.Kind == DecutStretchKind.Moved && s.MeanDistance > 0 ? Sureness.Likely
              : s.Kind == DecutStretchKind.Replaced ? Sureness.Likely
              : Sureness.Sure;
        if (s.Kind == DecutStretchKind.Match || s.Kind == DecutStretchKind.Moved)
        {
            if (!guard.Passes) k = Max(k, Sureness.Likely);
            // Differing sound outranks mixed sound, so only one of the two audio lifts applies.
            if (audio.State == AudioState.Differ) k = Max(k, Sureness.Doubtful);
            else if (audio.State == AudioState.Mixed) k = Max(k, Sureness.Likely);
            // With threshold 8 a mean above 6 lifts to Likely; a zero threshold skips this test.
            if (matchThreshold > 0 && s.MeanDistance > NearThresholdShare * matchThreshold)
                k = Max(k, Sureness.Likely);
        }
        return k;
    }

    /// <summary>
    /// This relies on the Sureness values being ordered from most to least sure.
    /// </summary>
    private static Sureness Max(Sureness a, Sureness b) => (Sureness)Math.Max((int)a, (int)b);

    /// <summary>Re-derive every stretch's Sureness from the given evidence.</summary>
    public static DecutStretchSet Reassess(DecutStretchSet set, DecutGuardEvidence guard, DecutAudioEvidence audio, int matchThreshold)
        => set with { Stretches = set.Stretches.Select(s => s with { Sureness = Derive(s, guard, audio, matchThreshold) }).ToList() };

    /// <summary>The overall outcome: no shared footage, identical, the same footage with differing pictures, reordered, or edited.</summary>
    public static DecutOutcome Outcome(IReadOnlyList<DecutStretch> stretches, int matchThreshold)
    {
        // An empty list counts as no shared footage rather than identical.
        if (stretches.Count == 0 || stretches.All(s => s.Kind == DecutStretchKind.AOnly || s.Kind == DecutStretchKind.BOnly || s.Kind == DecutStretchKind.Replaced))
            return DecutOutcome.NoSharedFootage;
        // Identical means the whole thing is one single match, so nothing is out of order.
        if (stretches.Count == 1 && stretches.All(s => s.Kind == DecutStretchKind.Match))
            return Overall(stretches, matchThreshold) == PictureAgreement.Identical
                ? DecutOutcome.Identical
                : DecutOutcome.SameFootageNotIdentical;
        // Checked after the single-match case, so a lone match never reads as reordered.
        if (DecutStretchText.IsReorderOnly(stretches))
            return DecutOutcome.Reordered;
        return DecutOutcome.Edited;
    }

    /// <summary>The outcome banner: SAME for identical clips, SAME FOOTAGE when the footage is the same but the pictures are close or loose, NO SHARED FOOTAGE when nothing is shared, and null (no banner) otherwise.</summary>
    public static (string Headline, string Detail)? Banner(DecutOutcome o, PictureAgreement a) => o switch
    {
        DecutOutcome.Identical => ("SAME", "Every frame matches, in order."),
        DecutOutcome.SameFootageNotIdentical => ("SAME FOOTAGE", a == PictureAgreement.Loose
            ? "The same footage, but the pictures differ noticeably (loose match)."
            : "The same footage, but not identical pictures (close match)."),
        DecutOutcome.NoSharedFootage => ("NO SHARED FOOTAGE", "No frame of one clip is in the other."),
        _ => null,
    };
}

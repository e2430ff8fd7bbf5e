namespace SelreRa.Core.QC;

/// <summary>
/// Snaps a measured picture aspect ratio to the nearest canonical
/// <see cref="ArPreset"/>.
/// </summary>
public static class ArPresetMatcher
{
    // Candidate set; on equal distance the later candidate wins.
    private static readonly ArPreset[] _candidates =
    [
        // Cinema / scope
        ArPreset.TwoThirtyNine_1,    // 2.39
        ArPreset.TwoForty_1,         // 2.40
        ArPreset.Two_1,              // 2.00
        ArPreset.OneEightyFive_1,    // 1.85
        // 16-family
        ArPreset.Sixteen_9,          // 1.78
        ArPreset.OneSeventyEight_1,  // 1.78
        ArPreset.OneThirtyThree_1,   // 1.33
        ArPreset.Five_4,             // 1.25
        ArPreset.One_1,              // 1.00
        // Vertical
        ArPreset.Four_5,             // 0.80
        ArPreset.Nine_16,            // 0.56
        // Additional cinema formats
        ArPreset.TwoThirtyFive_1,    // 2.35 - Scope (older)
        ArPreset.TwoTwenty_1,        // 2.20 - 70mm
        ArPreset.OneNinety_1,        // 1.90 - IMAX digital / DCI 4K full
        ArPreset.OneSixtySix_1,      // 1.66 - European widescreen
        ArPreset.OneThreeSevenFive_1 // 1.375 - Academy
    ];

    /// <summary>
    /// Returns the canonical <see cref="ArPreset"/> the measured ratio
    /// SNAPS to, or <c>null</c> when no candidate's ratio is within
    /// <paramref name="tolerancePct"/> (default 2%).
    /// </summary>
    /// <remarks>
    /// <see cref="ArPreset.None"/> is not a candidate - a None match would
    /// silence every mismatch the caller is looking for.
    /// </remarks>
    public static ArPreset? SnapToPreset(double actualRatio, double tolerancePct = 0.02)
    {
        // Zero, negative and NaN-free invalid measurements never match anything.
        if (actualRatio <= 0.0)
            return null;

        ArPreset? best = null;
        // Starting at the tolerance makes it the acceptance bound. Each accepted candidate then
        // tightens the bound to its own distance.
        var bestDelta = tolerancePct;
        foreach (var candidate in _candidates)
        {
            var ratio = candidate.ToRatio();
            if (ratio <= 0.0)
                continue;
            // The distance is relative to the candidate's ratio. For example, 1.80 against 1.85
            // gives 0.027 and is rejected, while 1.80 against 1.7778 gives 0.0125 and is accepted.
            var delta = Math.Abs(actualRatio - ratio) / ratio;
            // "<=" lets a later candidate at equal distance replace the earlier one. Sixteen_9 and
            // OneSeventyEight_1 share one ratio, so OneSeventyEight_1 is always the one picked
            // between them, hence the remap below.
            if (delta <= bestDelta)
            {
                bestDelta = delta;
                best = candidate;
            }
        }

        // A 1.78:1 match means an exactly 16:9 picture: report it as Sixteen_9.
        return best == ArPreset.OneSeventyEight_1 ? ArPreset.Sixteen_9 : best;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.Prep;

/// <summary>
/// How unevenly the frames are spread across classes. Training draws every
/// class equally often each epoch, so a class with a tenth of the source
/// frames has each of its frames seen ten times as often and is easier to
/// memorize.
///
/// Pure: takes the per-class tallies, performs no I/O, and reads no settings.
/// </summary>
public sealed record PrepClassBalanceResult(
    bool Imbalanced,
    double Ratio,
    string Largest,
    int LargestCount,
    string Smallest,
    int SmallestCount,
    string Sentence);

public static class PrepClassBalance
{
    /// <summary>
    /// More than this many times as many frames in one class as another.
    /// </summary>
    public const double WarnRatio = 3.0;

    /// <summary>
    /// Computed from the tallies the source count already produces. Empty
    /// classes are ignored - a class with no frames stops training outright, so
    /// its problem is not balance, it is absence.
    /// </summary>
    public static PrepClassBalanceResult Assess(
        IEnumerable<KeyValuePair<string, int>> counts, string whichImages)
    {
        // Classes with zero frames are dropped before ranking, so with fewer than two left there
        // is nothing to compare and the result reports a ratio of 1 with no sentence.
        var populated = counts.Where(c => c.Value > 0).ToList();
        if (populated.Count < 2)
            return new(false, 1.0, "", 0, "", 0, "");

        // Ties on count are broken by ordinal key order, so the same tallies always name the same
        // largest and smallest class whatever order the dictionary yields.
        var largest = populated.OrderByDescending(c => c.Value)
            .ThenBy(c => c.Key, StringComparer.Ordinal).First();
        var smallest = populated.OrderBy(c => c.Value)
            .ThenBy(c => c.Key, StringComparer.Ordinal).First();
        // The smallest count is at least 1 after the filter, so this never divides by zero; 1200
        // against 300 gives 4.0, which exceeds WarnRatio and warns.
        var ratio = (double)largest.Value / smallest.Value;
        // Exactly three times is not yet a warning; only a ratio strictly above WarnRatio produces
        // a sentence.
        if (ratio <= WarnRatio)
            return new(false, ratio, largest.Key, largest.Value, smallest.Key, smallest.Value, "");

        // Ratios of ten or more print as whole numbers and smaller ones keep one decimal, so 12.4
        // shows as "12" and 4.25 as "4.3".
        var ratioText = ratio >= 10.0 ? ratio.ToString("0") : ratio.ToString("0.#");
        var sentence = $"Unbalanced: {largest.Key} has {largest.Value:N0} {whichImages}, " +
            $"{ratioText} times the {smallest.Value:N0} of {smallest.Key}. " +
            $"Training draws every class equally often, so each {smallest.Key} image is seen about {ratioText} times as often " +
            $"as a {largest.Key} image and is easier to memorize. More real {smallest.Key} images help; copies of the same images do not.";
        return new(true, ratio, largest.Key, largest.Value, smallest.Key, smallest.Value, sentence);
    }
}

using System;
using System.Collections.Generic;

namespace SelreRa.Core.DCP;

/// <summary>
/// The show's running clock: how far into the programme the show is, how
/// long the programme is, how long is left, and how far the wall clock has
/// run on from the programme position.
/// </summary>
public static class ShowClock
{
    /// <summary>
    /// Where a show stands, in milliseconds.
    ///
    /// <paramref name="BehindMs"/> is how far the wall clock has run on from the
    /// programme position — zero before the show has started, and zero while
    /// the show keeps time with the wall clock.
    /// </summary>
    public readonly record struct Reading(double ElapsedMs, double TotalMs, double RemainMs,
        double BehindMs);

    /// <summary>
    /// current is an index into durationsMs. An index at or past the count sums every duration, and
    /// a negative one sums none.
    /// </summary>
    public static Reading Compute(
        IReadOnlyList<double> durationsMs, int current, double itemPosMs,
        long showStartedAtMs, long nowMs)
    {
        double total = 0, before = 0;
        for (var i = 0; i < durationsMs.Count; i++)
        {
            // Negative durations count as zero, so a bad entry cannot shrink the total.
            var d = Math.Max(0, durationsMs[i]);
            total += d;
            if (i < current) before += d;
        }

        var elapsed = before + Math.Max(0, itemPosMs);
        // A zero total leaves elapsed unclamped, so an item position still shows with no known
        // durations.
        if (total > 0)
            elapsed = Math.Clamp(elapsed, 0, total);
        // For example, a total of 600000 with elapsed 250000 gives a remain of 350000.
        var remain = Math.Max(0, total - elapsed);

        // The wall clock minus the programme clock, never below zero.
        var behind = showStartedAtMs > 0
            ? Math.Max(0, nowMs - showStartedAtMs - elapsed)
            : 0;

        return new Reading(elapsed, total, remain, behind);
    }
}

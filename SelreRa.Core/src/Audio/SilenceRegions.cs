using System.Globalization;

namespace SelreRa.Core.Audio;

/// <summary>A run where every reviewed channel stays at or below the chosen
/// level at once.</summary>
public sealed record SilenceSpan(double StartSeconds, double EndSeconds)
{
    public double Seconds => EndSeconds - StartSeconds;
}

/// <summary>Finds the stretches of a file where every reviewed channel is
/// quiet at the same time - "quiet" meaning at the chosen level or below.
/// It works from the per-interval peaks already taken while the file was
/// read, so nothing here reads the file again.</summary>
public static class SilenceRegions
{
    public const double DefaultLevelDb = -70;
    public const double MinLevelDb = -100;
    public const double MaxLevelDb = -30;

    public const double DefaultMinSeconds = 2;

    public const double MinMinSeconds = 1;

    public const double MaxMinSeconds = 60;

    public static double ClampLevel(double db)
        => double.IsNaN(db) ? DefaultLevelDb : Math.Clamp(db, MinLevelDb, MaxLevelDb);

    public static double ClampMinSeconds(double s)
        => double.IsNaN(s) ? DefaultMinSeconds : Math.Clamp(s, MinMinSeconds, MaxMinSeconds);

    /// <summary>The silent stretches, in time order, or null when this cannot
    /// be answered - no analysis, or no channel with readings other than the
    /// LFE.</summary>
    public static IReadOnlyList<SilenceSpan>? Find(AudioAnalysis? a, double levelDb, double minSeconds)
    {
        // Null means the question cannot be answered, which is distinct from an empty list meaning
        // no silence was found.
        if (a == null || a.ChannelPeakDbfsHop.Length == 0 || a.HopSeconds <= 0) return null;

        var counted = new List<int>();
        for (var c = 0; c < a.ChannelPeakDbfsHop.Length; c++)
            if (!IsLfe(a, c) && a.ChannelPeakDbfsHop[c].Length > 0) counted.Add(c);
        if (counted.Count == 0) return null;

        var hops = int.MaxValue;
        // Using the shortest channel keeps every index valid for every counted channel.
        foreach (var c in counted) hops = Math.Min(hops, a.ChannelPeakDbfsHop[c].Length);
        var span = a.HopSeconds;
        // The duration caps the end of the last span, since the final interval may run past the
        // end of the file.
        var total = a.DurationSeconds > 0 ? a.DurationSeconds : hops * span;

        var found = new List<SilenceSpan>();
        var runStart = -1;
        for (var k = 0; k <= hops; k++)
        {
            // The pass one past the last interval closes any run still open.
            var everyoneIsQuiet = k < hops;
            if (everyoneIsQuiet)
                foreach (var c in counted)
                    if (a.ChannelPeakDbfsHop[c][k] > levelDb) { everyoneIsQuiet = false; break; }

            if (everyoneIsQuiet) { if (runStart < 0) runStart = k; continue; }
            if (runStart < 0) continue;

            var s = runStart * span;
            // For example, with 0.1 s intervals, 100 intervals and a 9.95 s duration, a run
            // reaching the end closes at 9.95 s, not 10.0 s.
            var e = Math.Min(k * span, total);
            // The tolerance keeps a run of 20 × 0.1 s from being dropped as just under 2 s.
            if (e - s >= minSeconds - 1e-9) found.Add(new SilenceSpan(s, e));
            runStart = -1;
        }
        return found;
    }

    private static bool IsLfe(AudioAnalysis a, int c)
        => c < a.ChannelNames.Length && a.ChannelNames[c].Trim().Equals("LFE", StringComparison.OrdinalIgnoreCase);

    /// <summary>"Silence, 7.4 s: every channel except the LFE is at or below
    /// -70 dBFS (00:00:12:10 to 00:00:19:18)".</summary>
    public static string Describe(SilenceSpan s, double levelDb, Func<double, string> timecode)
        => string.Format(CultureInfo.InvariantCulture,
            "Silence, {0:0.0} s: every channel except the LFE is at or below {1:0.#} dBFS ({2} to {3})",
            s.Seconds, levelDb, timecode(s.StartSeconds), timecode(s.EndSeconds));
}

/*
 * Groups per-window audio statistics into one-second sums per channel pair, then judges each
 * counted second for near-identical content, and turns pairs that are near-identical over enough
 * of the program into whole-file dual-mono events. Analyze calls Measure, which calls PairSeconds,
 * so the bucketing and thresholds here decide every event. No state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelreRa.Core.Reports;
using SelreRa.Core.Timecode;

namespace SelreRa.Core.QC;

/// Dual mono: a stereo pair where each channel carries the same mono
/// content.
public static class DualMonoAnalyzer
{
    public const double NearIdenticalCorrelation = 0.999;
    public const double NearIdenticalDb = 0.5;
    public const double SilenceDbfs = -60.0;
    public const long SecondMs = 1000;
    public const int MinSeconds = 10;

    /// Sums each channel pair's window statistics into one-second buckets,
    /// ordered by pair.
    public static IReadOnlyList<KeyValuePair<(int, int), List<(double, double, double, long)>>> PairSeconds(
        IReadOnlyList<AudioWindowStat> windows)
    {
        // Keyed by (A, B), so the same pair gets one bucket list however many windows report it.
        var seconds = new Dictionary<(int, int), List<(double, double, double, long)>>();
        var open = new Dictionary<(int, int), (double LL, double RR, double LR, long N, long StartMs)>();
        foreach (var w in windows)
        {
            if (w.Pairs == null) continue;
            foreach (var pair in w.Pairs)
            {
                var key = (pair.A, pair.B);
                // A pair's first bucket starts at the start of the first window that reports it.
                if (!open.TryGetValue(key, out var acc)) acc = (0.0, 0.0, 0.0, 0L, w.StartMs);
                acc = (acc.LL + pair.LL, acc.RR + pair.RR, acc.LR + pair.LR, acc.N + pair.N, acc.StartMs);
                // A bucket closes once it spans at least one second, e.g. with 400 ms windows from
                // 0 it closes at the window ending at 1200 ms. A trailing bucket under a second
                // never reaches the output.
                if (w.EndMs - acc.StartMs >= SecondMs)
                {
                    if (!seconds.TryGetValue(key, out var list))
                        seconds[key] = list = new List<(double, double, double, long)>();
                    list.Add((acc.LL, acc.RR, acc.LR, acc.N));
                    // The next bucket starts where the closing window ended, so buckets do not
                    // overlap.
                    acc = (0.0, 0.0, 0.0, 0L, w.EndMs);
                }
                open[key] = acc;
            }
        }
        // Tuples compare by A and then B, so results come out in channel order.
        return seconds.OrderBy(kv => kv.Key).ToList();
    }

    public static IReadOnlyList<PairResult> Measure(IReadOnlyList<AudioWindowStat> windows)
    {
        var perSecond = PairSeconds(windows);
        var results = new List<PairResult>();
        foreach (var ((a, b), seconds) in perSecond)
        {
            int total = 0, near = 0;
            var correlations = new List<double>();
            var levels = new List<double>();
            foreach (var (ll, rr, lr, n) in seconds)
            {
                // Seconds with no samples or no energy on a side are left out of both the total
                // and the medians.
                if (n <= 0 || ll <= 0 || rr <= 0) continue;
                // Skip silence: both channels dead is mute, not dual mono.
                double pll = 10.0 * Math.Log10(Math.Max((ll + rr) / (2.0 * n), 1e-20));
                // The level is the mean power of both channels; e.g. ll = rr = 1e-7·n gives -70
                // dB, which is skipped.
                if (pll < SilenceDbfs) continue;

                // The normalized cross-correlation: 1.0 when one channel is a positive multiple of
                // the other.
                double correlation = lr / Math.Sqrt(ll * rr);
                // An energy ratio of 2 gives about 3.0 dB, beyond NearIdenticalDb, so that second
                // is not near-identical.
                double deltaDb = 10.0 * Math.Log10(ll / rr);
                total++;
                correlations.Add(correlation);
                levels.Add(Math.Abs(deltaDb));
                if (correlation >= NearIdenticalCorrelation && Math.Abs(deltaDb) <= NearIdenticalDb) near++;
            }

            // Sorts the list in place and takes the upper middle for an even count; with no
            // counted seconds it gives NaN.
            double Med(List<double> v)
            {
                if (v.Count == 0) return double.NaN;
                v.Sort();
                return v[v.Count / 2];
            }
            results.Add(new PairResult(a, b, total, near, Med(correlations), Med(levels)));
        }
        return results;
    }

    /// One event per confirmed pair, spanning the whole file, at the given
    /// severity. <paramref name="channelName"/> resolves a 0-based audio
    /// channel to its title; without one the channel is numbered.
    public static List<QcEvent> Analyze(IReadOnlyList<AudioWindowStat> windows, double minShare, QcSeverity severity,
        double fps, long durationMs, Func<int, string>? channelName = null)
    {
        // A null or empty title falls back to a 1-based number, e.g. channel 0 becomes "channel
        // 1".
        string Name(int i) => channelName?.Invoke(i) is { Length: > 0 } n ? n : $"channel {i + 1}";
        var events = new List<QcEvent>();
        // Without a positive frame rate, frames and timecodes use 25 fps.
        double fpsv = fps > 0 ? fps : 25.0;
        foreach (var r in Measure(windows))
        {
            // Both gates apply: fewer than 10 counted seconds never reports, whatever the share.
            if (r.Seconds < MinSeconds || r.Share < minShare) continue;
            // The event covers the whole file, at least 1 ms; e.g. 60000 ms at 25 fps ends at
            // frame 1500.
            long endMs = Math.Max(1, durationMs);
            string pct = $"{100.0 * r.Share:0}%";
            var desc = $"{Name(r.A)} and {Name(r.B)} carry the same signal " +
                $"over {pct} of the program's sound ({r.NearIdentical} of {r.Seconds} s): " +
                $"typical correlation {r.MedianCorrelation:0.0000}, levels within {r.MedianLevelDb:0.0} dB. " +
                $"The pair is dual mono, not stereo.";
            events.Add(new QcEvent
            {
                CheckId = "audio.dual_mono",
                CheckName = "Dual mono",
                ClassName = "audio_dual_mono",
                Severity = severity,
                StartMs = 0,
                EndMs = endMs,
                StartFrame = 0,
                EndFrame = (int)Math.Round(endMs / 1000.0 * fpsv),
                StartTimecode = SmpteTimecode.FromSeconds(0, fpsv),
                EndTimecode = SmpteTimecode.FromSeconds(endMs / 1000.0, fpsv),
                PeakConfidence = (float)r.Share,
                AvgConfidence = (float)r.Share,
                Description = desc,
                ThumbnailBase64 = "",
                PrecededByEdit = false,
            });
        }
        return events;
    }

    public sealed record PairResult(int A, int B, int Seconds, int NearIdentical,
        double MedianCorrelation, double MedianLevelDb)
    {
        /// <summary>
        /// A pair with no counted seconds has share 0 rather than a division by zero.
        /// </summary>
        public double Share => Seconds != 0 ? (double)NearIdentical / Seconds : 0.0;
    }
}

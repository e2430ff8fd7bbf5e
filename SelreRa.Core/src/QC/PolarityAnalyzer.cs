/*
 * Flags channel pairs where one channel carries a sign-flipped copy of the other. Measure takes
 * per-second pair sums from DualMonoAnalyzer.PairSeconds and drops seconds that are empty or
 * silent. It pools what remains into one program-wide correlation per pair and also counts the
 * seconds that are inverted on their own. Analyze turns each pair with at least MinSeconds counted
 * seconds and a correlation at or below the negated threshold into one QcEvent covering the whole
 * duration.
 */
using SelreRa.Core.Audio;
using SelreRa.Core.Reports;
using SelreRa.Core.Timecode;

namespace SelreRa.Core.QC;

/// <summary>
/// Inverted stereo polarity: one channel of a pair carries the other's waveform with its sign
/// flipped. A standing phase fault, and the trap it sets is specific: a mono fold-down
/// (<c>(L+R)/2</c>) cancels the inverted material. The signature is a program correlation
/// at or below the negated threshold over the non-silent seconds.
/// </summary>
public static class PolarityAnalyzer
{
    public const string CheckId = "audio.polarity_inverted";
    public const string ClassName = "audio_polarity_inverted";
    public const double DefaultMinCorrelation = 0.8;

    public const double SilenceDbfs = -60;
    public const int MinSeconds = 10;

    public sealed record PairResult(
        int A,
        int B,
        int Seconds,
        double ProgramCorrelation,
        int SecondsInverted);

    /// <summary>Program correlation per channel pair over the seconds that are not silent.</summary>
    public static IReadOnlyList<PairResult> Measure(
        IReadOnlyList<AudioWindowStat> windows,
        double minCorrelation)
    {
        var results = new List<PairResult>();
        foreach (var (pair, seconds) in DualMonoAnalyzer.PairSeconds(windows))
        {
            int n = 0, inverted = 0;
            double sumAA = 0, sumBB = 0, sumAB = 0;
            foreach (var (a, b, ab, count) in seconds)
            {
                // A second with no samples, or zero energy on either side, can't give a
                // correlation because the square root below would be zero, so it is skipped and
                // not counted.
                if (count <= 0 || a <= 0 || b <= 0) continue;
                // Mean power of both channels in dB, where the 1e-20 floor keeps Log10 finite. For
                // example, a mean of 1e-7 gives -70 dB, which is under SilenceDbfs, so that second
                // is dropped.
                double aDb = 10 * Math.Log10(Math.Max((a + b) / (2.0 * count), 1e-20));
                if (aDb < SilenceDbfs) continue;
                n++;
                sumAA += a;
                sumBB += b;
                sumAB += ab;
                // Each second's own correlation only feeds the SecondsInverted tally and does not
                // decide whether an event is raised.
                if (ab / Math.Sqrt(a * b) <= -minCorrelation) inverted++;
            }

            // Pooling the raw sums weights loud seconds more heavily than averaging per-second
            // correlations would. With no counted seconds the result is NaN, which Analyze skips.
            double r = n > 0 ? sumAB / Math.Sqrt(sumAA * sumBB) : double.NaN;
            results.Add(new PairResult(pair.Item1, pair.Item2, n, r, inverted));
        }

        return results;
    }

    public static List<QcEvent> Analyze(
        IReadOnlyList<AudioWindowStat> windows,
        double minCorrelation,
        QcSeverity severity,
        double fps,
        long durationMs,
        IReadOnlyList<ChannelIdentity>? identities = null)
    {
        var events = new List<QcEvent>();
        // Falls back to 25 fps when fps is zero or negative so the frame and timecode math stays
        // defined.
        double effFps = fps > 0 ? fps : 25;
        foreach (var pair in Measure(windows, minCorrelation))
        {
            if (pair.Seconds < MinSeconds || double.IsNaN(pair.ProgramCorrelation)) continue;
            // With minCorrelation 0.8, a correlation of -0.85 passes and -0.75 is skipped.
            if (pair.ProgramCorrelation > -minCorrelation) continue;

            // Kept at 1 ms or more so the event never has zero length.
            long end = Math.Max(1, durationMs);
            string description =
                $"{Cap(SilentChannelAnalyzer.Name(identities, pair.A))} and " +
                $"{SilentChannelAnalyzer.Name(identities, pair.B)} have inverted polarity: " +
                $"correlation {pair.ProgramCorrelation:+0.000;-0.000} over the program's sound " +
                $"({pair.SecondsInverted} of {pair.Seconds} s at or below " +
                $"{-minCorrelation:0.00} on their own). " +
                "One channel is phase-reversed against the other; " +
                "a mono fold-down cancels the sound they share.";

            events.Add(new QcEvent
            {
                CheckId = CheckId,
                CheckName = "Inverted polarity",
                ClassName = ClassName,
                Severity = severity,
                StartMs = 0,
                EndMs = end,
                StartFrame = 0,
                EndFrame = (int)Math.Round(end / 1000.0 * effFps),
                StartTimecode = SmpteTimecode.FromSeconds(0, effFps),
                EndTimecode = SmpteTimecode.FromSeconds(end / 1000.0, effFps),
                PeakConfidence = (float)Math.Min(1, -pair.ProgramCorrelation),
                AvgConfidence = (float)Math.Min(1, -pair.ProgramCorrelation),
                Description = description,
                ThumbnailBase64 = "",
                PrecededByEdit = false
            });
        }

        return events;
    }

    /// <summary>
    /// Uppercases the first character of a channel name to start the sentence; an empty name is
    /// returned unchanged.
    /// </summary>
    private static string Cap(string s)
        => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}

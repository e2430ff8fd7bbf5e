using SelreRa.Core.Reports;
using SelreRa.Core.Timecode;

namespace SelreRa.Core.QC;

/// <summary>
/// Turns per-window audio statistics into real-time events.
/// <para>
/// The soundtrack arrives as fixed-duration windows (<see cref="AudioWindowStat"/>).
/// This class applies the thresholds and merges consecutive breached windows into one
/// run. It also enforces a minimum duration, so a few samples cannot fire. The video
/// analyzers (banding, black) follow the same merge-and-gate rule: one alarm per event,
/// not a burst across its length.
/// </para>
/// <para>
/// "Silence" as a defect is sub-threshold RMS sustained for at least the minimum
/// duration, not digital-zero peaks.
/// </para>
/// </summary>
public static class AudioLevelAnalyzer
{
    /// <summary>
    /// Merges consecutive breached windows into silence and clipping runs and returns them sorted
    /// by start time. Null or empty input yields an empty list. Windows are assumed to be in time
    /// order; a silence run and a clip run are tracked independently, so they may overlap.
    /// </summary>
    public static List<QcEvent> Analyze(IReadOnlyList<AudioWindowStat> windows,
        AudioLevelThresholds thr, double fps)
    {
        var events = new List<QcEvent>();
        if (windows == null || windows.Count == 0) return events;

        // dBFS to linear amplitude, so it compares directly with window RMS: -60 dBFS gives
        // 10^(-3) = 0.001.
        double rmsLinear = Math.Pow(10.0, thr.SilenceRmsDbfs / 20.0);
        // A zero or negative rate would make frame numbers and timecodes meaningless, so 25 fps is
        // used instead.
        double fpsSafe = fps > 0 ? fps : 25.0;

        long sStart = -1, sEnd = -1;   // open silence run
        long cStart = -1, cEnd = -1;   // open clip run

        foreach (var w in windows)
        {
            bool quiet   = w.Rms <= rmsLinear;
            bool clipped = w.PeakAbs >= thr.ClipPeakThreshold;

            if (quiet)
            {
                // The run keeps its first window's start. Later windows only move the end, so gaps
                // between windows are absorbed into the run.
                if (sStart < 0) sStart = w.StartMs;
                sEnd = w.EndMs;
            }
            else CloseSilence();

            if (clipped)
            {
                if (cStart < 0) cStart = w.StartMs;
                cEnd = w.EndMs;
            }
            else CloseClip();
        }
        // Runs still open at the last window would otherwise never be emitted.
        CloseSilence();
        CloseClip();

        // Silence and clip events are appended in the order their runs closed, not the order they
        // started, so this sort restores timeline order.
        events.Sort((a, b) => a.StartMs.CompareTo(b.StartMs));
        return events;

        void CloseSilence()
        {
            // Duration is measured start-of-first to end-of-last window. With 100 ms windows and
            // MinSilenceMs 500, five quiet windows (0 to 500) qualify and four do not.
            if (sStart >= 0 && sEnd - sStart >= thr.MinSilenceMs)
            {
                events.Add(Make("audio.silence_gap", "audio_silence_gap", sStart, sEnd, fpsSafe,
                    $"Audio silence: RMS at or below {thr.SilenceRmsDbfs:F0} dBFS for {sEnd - sStart} ms " +
                    $"({Tc(sStart, fpsSafe)} -> {Tc(sEnd, fpsSafe)}). Verify intended (gap / fade) vs dropped audio."));
            }
            // Resetting even when the run was too short means a rejected run never carries into
            // the next one.
            sStart = sEnd = -1;
        }

        void CloseClip()
        {
            if (cStart >= 0 && cEnd - cStart >= thr.MinClipMs)
            {
                events.Add(Make("audio.clipping", "audio_clipping", cStart, cEnd, fpsSafe,
                    $"Audio clipping: peak at or above {thr.ClipPeakThreshold:F3} FS for {cEnd - cStart} ms " +
                    $"({Tc(cStart, fpsSafe)} -> {Tc(cEnd, fpsSafe)}). Full-scale samples indicate distortion."));
            }
            cStart = cEnd = -1;
        }
    }

    /// <summary>
    /// Converts milliseconds to seconds before timecode conversion: 1500 ms at 25 fps is 37.5
    /// frames into the reel.
    /// </summary>
    private static string Tc(long ms, double fps) => SmpteTimecode.FromSeconds(ms / 1000.0, fps);

    // Routed through QcSeverityMap so a level alarm carries the same class, label
    // and severity as every other finding.
    private static QcEvent Make(string checkId, string className,
        long startMs, long endMs, double fps, string desc)
    {
        return new QcEvent
        {
            CheckId = checkId,
            CheckName = QcSeverityMap.LabelForClass(className),
            ClassName = className,
            Severity = QcSeverityMap.ForClass(className),
            StartMs = startMs,
            EndMs = endMs,
            StartFrame = (int)Math.Round(startMs / 1000.0 * fps),
            EndFrame = (int)Math.Round(endMs / 1000.0 * fps),
            StartTimecode = Tc(startMs, fps),
            EndTimecode = Tc(endMs, fps),
            PeakConfidence = 1.0f,   // a measured level is not a probabilistic detection
            AvgConfidence = 1.0f,
            Description = desc,
            ThumbnailBase64 = "",
            PrecededByEdit = false
        };
    }
}

/*
 * Scans a millisecond PTS series for deltas between consecutive packets that suggest repeated or
 * dropped frames, and turns each into a one-frame QcEvent. Thresholds come from the nominal frame
 * duration, and negative deltas are skipped. MakeEvent fills in the timecode, an estimated frame
 * index, and the severity and label that QcSeverityMap gives the class name.
 */
using System;
using System.Collections.Generic;
using SelreRa.Core.Reports;

namespace SelreRa.Core.QC;

public static class FrameTimingAnalyzer
{
    public static IReadOnlyList<QcEvent> AnalyzePtsSeries(
        IReadOnlyList<long> ptsMs,
        double fps,
        double gapFactor,
        Func<long, string> tcFor)
    {
        var events = new List<QcEvent>();
        if (ptsMs == null || ptsMs.Count < 2 || fps <= 0) return events;

        double nominal = 1000.0 / fps;
        // For example, at 25 fps the nominal step is 40 ms, so deltas of 4 ms or less count as
        // repeats; the 1 ms floor only matters above 100 fps.
        double dupThreshold = Math.Max(1.0, nominal * 0.1);      // <= ~0.1 frame → repeat
        // gapFactor is raised to at least 1.1; with 1.5 at 25 fps, any delta of 60 ms or more
        // counts as a gap.
        double gapThreshold = nominal * Math.Max(1.1, gapFactor);

        for (int i = 1; i < ptsMs.Count; i++)
        {
            long delta = ptsMs[i] - ptsMs[i - 1];
            if (delta < 0) continue;

            bool repeated = delta <= dupThreshold;
            bool dropped = delta >= gapThreshold;

            if (repeated)
            {
                long atMs = ptsMs[i];
                events.Add(MakeEvent("container.repeat_frame", "container_repeat_frame", atMs, nominal, tcFor,
                    $"Duplicate frame timestamp at {tcFor(atMs)}: consecutive video packets share a PTS " +
                    $"(~{atMs} ms, delta {delta} ms). Possible repeated / padded frame."));
            }
            else if (dropped)
            {
                // A 120 ms delta at 40 ms gives 3 - 1 = 2 missing frames; a delta just over the
                // threshold can round to zero missing and is then skipped.
                int missed = (int)Math.Round(delta / nominal) - 1;
                if (missed < 1) continue;
                long atMs = ptsMs[i - 1];
                events.Add(MakeEvent("container.drop_frame", "container_drop_frame", atMs, nominal, tcFor,
                    $"Frame-timing gap at {tcFor(atMs)} -> {tcFor(ptsMs[i])}: PTS jumps {delta} ms " +
                    $"(~{missed} frame(s) missing at {fps:F2} fps, nominal {nominal:F1} ms). " +
                    $"Possible dropped frame(s)."));
            }
        }

        return events;
    }

    private static QcEvent MakeEvent(
        string checkId,
        string className,
        long atMs,
        double nominal,
        Func<long, string> tcFor,
        string desc)
    {
        // The frame index is estimated from time, so 1000 ms at 40 ms per frame gives frame 25.
        int frame = (int)Math.Round(atMs / Math.Max(0.001, nominal));
        string tc = tcFor(atMs);
        return new QcEvent
        {
            CheckId = checkId,
            CheckName = QcSeverityMap.LabelForClass(className),
            ClassName = className,
            Severity = QcSeverityMap.ForClass(className),
            StartMs = atMs,
            EndMs = atMs + (long)Math.Ceiling(nominal),
            StartFrame = frame,
            EndFrame = frame + 1,
            StartTimecode = tc,
            EndTimecode = tc,
            PeakConfidence = 1f,
            AvgConfidence = 1f,
            Description = desc,
            ThumbnailBase64 = "",
            PrecededByEdit = false
        };
    }
}

using System;
using System.Collections.Generic;
using SelreRa.Core.Reports;

namespace SelreRa.Core.QC;

/// <summary>
/// Damaged-bitstream detection. The decoder marks a decoded frame corrupt
/// when the underlying packet could not be parsed or its payload was
/// missing; back-to-back corrupt frames are the telltale signature of
/// mux/transport damage rather than encoder error.
///
/// The analyzer here only handles the "N corrupt frames in a row" -> one
/// event mapping: it shapes the accumulated PTS list into QcEvents so it
/// gets bundled with the other analyzers' output.
/// </summary>
public static class PacketNoiseAnalyzer
{
    /// <summary>
    /// Convert the PTS values of flagged frames into one QcEvent per
    /// contiguous run, skipping runs shorter than the minimum. The caller
    /// passes a timecode formatter so the report carries the same timing
    /// fields the other analyzers use (StartTimecode, EndTimecode, etc.).
    /// </summary>
    public static IReadOnlyList<QcEvent> AnalyzeCorruptSeries(
        IReadOnlyList<long> corruptPtsMs,
        double fps,
        int minFrames,
        Func<long, string> tcFor)
    {
        var events = new List<QcEvent>();
        // Empty input or a non-positive fps yields no events. PTS values are assumed sorted
        // ascending, since the gaps are taken as differences.
        if (corruptPtsMs is null || corruptPtsMs.Count == 0 || fps <= 0) return events;
        if (minFrames < 1) minFrames = 1;

        // Split the PTS list into contiguous runs by gap > 2 * frame duration.
        double frameDurMs = 1000.0 / fps;
        // Allows one dropped frame inside a run: at 25 fps, 80 ms between flagged frames still
        // joins them, while 81 ms splits them.
        double gapThreshold = frameDurMs * 2.0;
        int runStart = 0;
        // The loop runs one past the end so the final run is closed by the i == Count branch.
        for (int i = 1; i <= corruptPtsMs.Count; i++)
        {
            bool closeRun = i == corruptPtsMs.Count
                || (corruptPtsMs[i] - corruptPtsMs[i - 1]) > gapThreshold;
            if (!closeRun) continue;
            int runLen = i - runStart;
            if (runLen >= minFrames)
            {
                long firstPtsMs = corruptPtsMs[runStart];
                long lastPtsMs = corruptPtsMs[i - 1];
                // The frame number is derived from PTS, assuming the stream starts at 0; PTS 1000
                // ms at 25 fps gives frame 25.
                int firstFrame = (int)Math.Round(firstPtsMs / Math.Max(0.001, frameDurMs));
                string startTc = tcFor(firstPtsMs);
                string endTc = tcFor(lastPtsMs);
                var evt = new QcEvent
                {
                    CheckId = "container.packet_noise",
                    CheckName = QcSeverityMap.LabelForClass("container_packet_noise"),
                    ClassName = "container_packet_noise",
                    Severity = QcSeverityMap.ForClass("container_packet_noise"),
                    StartMs = firstPtsMs,
                    EndMs = lastPtsMs + (long)Math.Ceiling(frameDurMs),
                    StartFrame = firstFrame,
                    EndFrame = firstFrame + runLen,
                    StartTimecode = startTc,
                    EndTimecode = endTc,
                    PeakConfidence = 1f,
                    AvgConfidence = 1f
                };

                // The " -> end" part is omitted for a single-frame run, where the start and end
                // are the same.
                evt = evt with { Description = $"Packet corruption: {runLen} decoder-flagged corrupt frame(s) " +
                       $"({startTc}" + (runLen > 1 ? " -> " + endTc : "") + "). " +
                       $"The bitstream is damaged (transport / mux error or packet loss); decoded picture shows blocky garbage / digital hits. " +
                       $"Re-acquire or re-transfer the source.",
                    ThumbnailBase64 = "",
                    PrecededByEdit = false };
                events.Add(evt);
            }
            // The next run starts at the frame that broke the gap, whether or not this run was
            // emitted.
            runStart = i;
        }

        return events;
    }
}

using SelreRa.Core.Decode;
using SelreRa.Core.Imaging;
using SelreRa.Core.Reports;
using SelreRa.Core.Timecode;

namespace SelreRa.Core.QC;

/// <summary>
/// The timecode pass. Two parts. "container.timecode" always reports the start
/// timecode: from the tmcd track, a timecode stream tag, or its absence.
/// "container.timecode_break" walks the frames that carry timecode (per frame,
/// per stretch, or the tmcd track) and flags every place the count does not run
/// on: how far and in which direction.
/// Start-timecode conventions are not punished here; a run starting at 09:00:00:00
/// is as continuous as one starting at zero.
/// </summary>
public static class TimecodeAnalyzer
{
    /// <summary>The check id of the informational start-timecode event.</summary>
    public const string InfoCheckId = "container.timecode";

    /// <summary>The check id of a timecode break.</summary>
    public const string BreakCheckId = "container.timecode_break";

    /// <summary>
    /// The timecode pass: the start-timecode event, then one event per break in
    /// frame order. Whether the pass runs at all is the caller's decision; this
    /// only does the judging.
    /// </summary>
    public static List<QcEvent> Analyze(TimecodeProbeResult tc, double fps, long durationMs)
    {
        var events = new List<QcEvent>();
        // A zero or negative fps falls back to 25 so the frame-to-millisecond maths never divides
        // by zero.
        double rate = fps > 0 ? fps : 25.0;
        // One frame's length in whole ms, at least 1. Example: 25 fps gives 40, and 29.97 gives
        // round(33.37) = 33.
        long frameMs = (long)Math.Max(1, Math.Round(1000.0 / rate));

        QcEvent At(string id, string cls, string name, QcSeverity sev, long frame, string desc)
        {
            // Frame 50 at 25 fps gives 2000 ms. Each event spans exactly one frame.
            long ms = (long)Math.Round(frame * 1000.0 / rate);
            return new QcEvent
            {
                CheckId = id,
                CheckName = name,
                ClassName = cls,
                Severity = sev,
                StartMs = ms,
                EndMs = ms + frameMs,
                StartFrame = (int)frame,
                EndFrame = (int)frame + 1,
                StartTimecode = SmpteTimecode.FromSeconds(frame / rate, rate),
                EndTimecode = SmpteTimecode.FromSeconds((frame + 1) / rate, rate),
                PeakConfidence = 1f,
                AvgConfidence = 1f,
                Description = desc,
                ThumbnailBase64 = "",
                PrecededByEdit = false
            };
        }

        // Without any timecode, the single info event is the whole result and no break events can
        // occur.
        if (!tc.HasTimecode)
        {
            events.Add(At(InfoCheckId, "container_timecode", "Timecode", QcSeverity.Info, 0,
                "No timecode track: the file carries no start timecode (no tmcd track, no timecode tag and no timecode per frame), " +
                "so there is no timecode to check. This is information, not a fault; a delivery that requires " +
                "timecode needs it added."));
            return events;
        }

        int nominal = TimecodeFrames.Base(rate);
        string source = tc.Source == TimecodeSource.TmcdTrack ? "the tmcd track" : "the stream's timecode tag";
        string form = tc.DropFrame ? $"drop frame at a base of {nominal}" : $"non-drop frame at a base of {nominal}";

        string report;
        if (tc.Samples.Count == 0)
        {
            report = "Continuity was not checked: the file carries no timecode per frame or per stretch, only the start value.";
        }
        else if (tc.SampleKind == "tmcd track" && tc.Samples.Count == 1)
        {
            // A tmcd track with a single sample is one start of a continuous run, so
            // there is no gap to find.
            report = "The tmcd track holds one sample, so the file declares one continuous timecode run from the start.";
        }
        else
        {
            // A GOP timecode stream may drift by one frame without counting as a break; every
            // other kind must match exactly.
            long step = tc.SampleKind == "GOP timecode" ? 1 : 0; // GOP timecodes tolerate one frame
            long expect = 0, atFrame = 0; bool hasPrev = false;
            int breaks = 0, compared = 0;
            foreach (TimecodeSample s in tc.Samples)
            {
                // Samples that do not parse are skipped. They neither break the run nor reset the
                // expectation.
                if (!TimecodeFrames.TryParse(s.Timecode, rate, out long count, out _))
                    continue;
                // The first readable sample anchors the run; later samples are only compared
                // against it.
                if (!hasPrev) { expect = count; atFrame = s.Frame; hasPrev = true; continue; }
                compared++;
                // The expected count is the anchor plus the frames elapsed. Example: anchor 100 at
                // frame 10, sample at frame 15, so 105 is expected.
                long want = expect + (s.Frame - atFrame);
                if (Math.Abs(count - want) > step)
                {
                    breaks++;
                    long by = count - want;
                    string how = by > 0
                        ? $"jumps forward by {by} frame{(by == 1 ? "" : "s")}"
                        : $"goes back by {-by} frame{(by == -1 ? "" : "s")} (a repeat)";
                    events.Add(At(BreakCheckId, "container_timecode_break", "Timecode break", QcSeverity.Warning, s.Frame,
                        $"The timecode {how} at frame {s.Frame.ToString(System.Globalization.CultureInfo.InvariantCulture)}: expected {TimecodeFrames.Format(want, rate, tc.DropFrame)}, " +
                        $"found {s.Timecode} ({tc.SampleKind})."));
                    // After a break, the run re-anchors on the found value. One jump is reported
                    // once, not again at every later frame.
                    expect = count; atFrame = s.Frame;
                }
            }
            // Samples were present but at most one parsed, so nothing could be compared.
            if (compared == 0)
                report = $"Continuity could not be judged: of {tc.Samples.Count} samples only one could be read as a timecode.";
            else
            {
                string count2 = tc.SampleKind == "tmcd track"
                    ? $"{tc.Samples.Count} samples of the tmcd track"
                    : $"{tc.Samples.Count} frames carrying {tc.SampleKind}";
                report = breaks > 0
                    ? $"Continuity checked over {count2}: {breaks} break{(breaks == 1 ? "" : "s")}, each reported."
                    : $"Continuity checked over {count2}: continuous.";
            }
        }

        // Inserted at index 0 so the start-timecode event comes before the breaks, which were
        // added in frame order.
        events.Insert(0, At(InfoCheckId, "container_timecode", "Timecode", QcSeverity.Info, 0,
            $"Start timecode {tc.Start} ({form}) from {source}. {report}"));
        return events;
    }
}

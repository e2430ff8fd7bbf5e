using SelreRa.Core.Reports;
using SelreRa.Core.Timecode;
using SelreRa.Core.TimedText;

namespace SelreRa.Core.QC;

/// <summary>
/// Delivery-spec QC for an imported caption / timed-text track. This is NOT a
/// broadcast-safe (luma/chroma) check — captions live in text, not pixels — so it
/// reuses the same report pipeline as the other checks: it emits the same
/// <see cref="QcEvent"/> shape and routes every finding through <see cref="QcSeverityMap"/>.
/// The per-class severities live on the canonical map: <c>caption.overlap</c> is a
/// critical defect, every other caption class is a warning, the track summary is info.
/// </summary>
public static class CaptionQcAnalyzer
{
    /// <summary>
    /// Analyzes <paramref name="track"/> against the industry-standard caption delivery
    /// rules and returns one <see cref="QcEvent"/> per finding, in caption order.
    /// </summary>
    /// <param name="fps">
    /// Reference fps for the frame conversion and the min-gap check. Pass the parent
    /// timeline fps; if it is ≤ 0 the track's own
    /// <see cref="TimedTextTrack.TimeCodeRateFps"/> is used, falling back to 24.
    /// </param>
    /// <param name="thresholds">Delivery thresholds; defaults to <see cref="CaptionQcThresholds.Default"/>.</param>
    public static IReadOnlyList<QcEvent> Analyze(
        TimedTextTrack track,
        double fps,
        CaptionQcThresholds? thresholds = null)
    {
        var th = thresholds ?? CaptionQcThresholds.Default;
        var events = new List<QcEvent>();
        // A null track yields an empty list rather than throwing, so callers can pass an unloaded
        // track straight through.
        if (track is null) return events;

        // Resolve the analysis fps once: explicit fps, else the track's own time-code rate,
        // else 24. This mirrors DeterministicAnalyzer's fps handling without needing a probe.
        double analysisFps = fps > 0
            ? fps
            : (track.TimeCodeRateFps > 0 ? track.TimeCodeRateFps : 24.0);

        // Delivery min-gap (frames @ fps) → ms, for the gap-between-adjacent-events check.
        double minGapMs = th.MinGapFrames * 1000.0 / analysisFps;

        // Work on a time-ordered snapshot so adjacent-event checks are well defined even
        // if the track was built or reordered out of order.
        var ordered = track.Events.OrderBy(e => e.TimeIn).ToList();

        // Language / track summary — an info-level roll-up of what was imported.
        bool noLanguage = string.IsNullOrWhiteSpace(track.Language) ||
                          track.Language == "??" ||
                          track.Language == "und";
        // The summary and the language finding are skipped on an empty track, since both need a
        // first event to anchor their range.
        if (ordered.Count > 0)
        {
            var first = ordered[0];
            var last = ordered[^1];
            events.Add(Make(
                "caption.track_summary", "caption_track_summary",
                $"Caption track: {track.DisplayLabel}. {ordered.Count} events, " +
                $"source {track.Source}, language {(noLanguage ? "UNDECLARED" : track.Language)}. " +
                $"Spans {Fmt(first.TimeIn)}–{Fmt(last.TimeOut)}.",
                first.TimeIn, last.TimeOut, analysisFps));
        }

        // Only reported for a track with events; an empty track with no language produces no
        // findings at all.
        if (noLanguage && ordered.Count > 0)
        {
            var first = ordered[0];
            events.Add(Make(
                "caption.no_language", "caption_no_language",
                $"Caption track '{track.DisplayLabel}' carries no usable BCP-47 language tag (got '{track.Language}'). " +
                "Delivery specs require a declared language per caption track for routing + accessibility.",
                first.TimeIn, first.TimeIn, analysisFps));
        }

        for (int i = 0; i < ordered.Count; i++)
        {
            var ev = ordered[i];
            double durMs = ev.Duration.TotalMilliseconds;
            // Null line text counts as zero characters, so a line with no text can still make the
            // event count as empty.
            int charCount = ev.Lines.Sum(l => (l.Text ?? "").Length);

            // Empty: nothing to show and the event is not burn-in (image) content either.
            if (charCount == 0 && !ev.IsImage)
            {
                events.Add(Make(
                    "caption.empty", "caption_empty",
                    $"Caption event #{ev.SpotNumber} at {Fmt(ev.TimeIn)} has no text and no image — an empty caption slot.",
                    ev.TimeIn, ev.TimeOut, analysisFps));
            }

            // A zero or negative duration skips both the minimum check and the reading-speed
            // check, so inverted or instant events are not flagged by either.
            if (durMs > 0 && durMs < th.MinDurationMs)
            {
                events.Add(Make(
                    "caption.display_too_short", "caption_display_too_short",
                    $"Caption #{ev.SpotNumber} is on screen {durMs:0} ms ({Fmt(ev.TimeIn)}–{Fmt(ev.TimeOut)}); below the {th.MinDurationMs} ms minimum (Netflix 5/6 s). Too brief to read.",
                    ev.TimeIn, ev.TimeOut, analysisFps));
            }
            else if (durMs > th.MaxDurationMs)
            {
                events.Add(Make(
                    "caption.display_too_long", "caption_display_too_long",
                    $"Caption #{ev.SpotNumber} is on screen {durMs:0} ms ({Fmt(ev.TimeIn)}–{Fmt(ev.TimeOut)}); above the {th.MaxDurationMs} ms maximum (Netflix 7 s). Likely a stuck or mistimed event.",
                    ev.TimeIn, ev.TimeOut, analysisFps));
            }

            if (durMs > 0 && charCount > 0)
            {
                // Example: 42 chars over 2000 ms gives 21.0 cps.
                double cps = charCount / (durMs / 1000.0);
                if (cps > th.MaxCharsPerSecond)
                {
                    events.Add(Make(
                        "caption.reading_speed_high", "caption_reading_speed_high",
                        $"Caption #{ev.SpotNumber} reads at {cps:0.0} cps ({charCount} chars in {durMs:0} ms); above the {th.MaxCharsPerSecond:0.#} cps limit. Extend the out-time or split the caption.",
                        ev.TimeIn, ev.TimeOut, analysisFps));
                }
            }

            // Adjacent-pair checks against the next event in time order.
            if (i + 1 < ordered.Count)
            {
                var next = ordered[i + 1];
                // Events are sorted by TimeIn only, so an event that ends exactly when the next
                // starts is not an overlap; only strict overlap counts.
                if (next.TimeIn < ev.TimeOut)
                {
                    // Real defect: two captions on screen simultaneously.
                    events.Add(Make(
                        "caption.overlap", "caption_overlap",
                        $"Caption #{ev.SpotNumber} ({Fmt(ev.TimeIn)}–{Fmt(ev.TimeOut)}) overlaps #{next.SpotNumber} which starts at {Fmt(next.TimeIn)}. Two captions visible at once.",
                        next.TimeIn, ev.TimeOut, analysisFps));
                }
                else
                {
                    // Only the immediate next event is compared, so a long event that overlaps the
                    // event two places after it is not reported.
                    double gapMs = (next.TimeIn - ev.TimeOut).TotalMilliseconds;
                    // A zero gap (back-to-back events) is not flagged; at 24 fps and a 2-frame
                    // minimum, gaps of 1 to 83 ms are.
                    if (gapMs > 0 && gapMs < minGapMs)
                    {
                        events.Add(Make(
                            "caption.gap_short", "caption_gap_short",
                            $"Gap between caption #{ev.SpotNumber} and #{next.SpotNumber} is {gapMs:0} ms — below the {minGapMs:0} ms ({th.MinGapFrames}-frame) minimum. " +
                            "Bump the previous out-time to leave a clean 2-frame gap (unless a shot change falls here).",
                            ev.TimeOut, next.TimeIn, analysisFps));
                    }
                }
            }
        }

        return events;
    }

    /// <summary>
    /// Hours use TotalHours so a span past 24 hours keeps counting up instead of wrapping.
    /// </summary>
    private static string Fmt(TimeSpan ts) =>
        $"{(int)ts.TotalHours:00}:{ts.Minutes:00}:{ts.Seconds:00}.{ts.Milliseconds:000}";

    /// <summary>
    /// Builds a <see cref="QcEvent"/> for a caption range, mirroring
    /// <see cref="DeterministicAnalyzer"/>'s range conversion and severity stamping so
    /// the shared report pipeline treats caption findings exactly like every other check.
    /// </summary>
    private static QcEvent Make(string checkId, string className, string description, TimeSpan start, TimeSpan end, double fps)
    {
        // Milliseconds are rounded before frames are derived, so frame and timecode fields agree
        // with StartMs and EndMs.
        long startMs = (long)Math.Round(start.TotalMilliseconds);
        long endMs = (long)Math.Round(end.TotalMilliseconds);
        // Clamps an inverted range to a single instant, so a report never carries an end before
        // its start.
        if (endMs < startMs) endMs = startMs;
        // Example: 1500 ms at 24 fps gives frame 36.
        int startFrame = (int)Math.Round((startMs / 1000.0) * fps);
        int endFrame = (int)Math.Round((endMs / 1000.0) * fps);

        return new QcEvent
        {
            CheckId = checkId,
            CheckName = QcSeverityMap.LabelForClass(className),
            ClassName = className,
            Severity = QcSeverityMap.ForClass(className),
            StartMs = startMs,
            EndMs = endMs,
            StartFrame = startFrame,
            EndFrame = endFrame,
            StartTimecode = SmpteTimecode.FromSeconds(startMs / 1000.0, fps),
            EndTimecode = SmpteTimecode.FromSeconds(endMs / 1000.0, fps),
            PeakConfidence = 1.0f,
            AvgConfidence = 1.0f,
            Description = description,
            ThumbnailBase64 = "",
            PrecededByEdit = false
        };
    }
}

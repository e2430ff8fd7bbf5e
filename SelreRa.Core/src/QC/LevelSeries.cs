/*
 * Holds the LevelSeries record, which pairs a list of level samples with the limits they are
 * judged by and offers an empty instance, and LineUpCheck, which judges the head of a file from
 * per-frame picture classes and per-window audio readings. Analyze fills three lists (findings,
 * skipped checks and log lines) in a fixed order. It first logs the longest black-and-silent run
 * anywhere. Next, when AS-11 metadata is present, it checks the programme parts. Last, for the
 * UKTV preset only, it checks the bars, tone and clock before the programme. Local helpers share
 * the frame rate, the audio and the findings list, and every finding they add is a warning.
 */
using SelreRa.Core.Mxf;
using SelreRa.Core.QC;
using SelreRa.Core.Reports;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.QC;

/// <summary>
/// One file's series, plus the limits they are judged against.
/// </summary>
public sealed record LevelSeries(
    IReadOnlyList<LevelSample> Samples,
    LegalityLimits Limits)
{
    /// <summary>A series with no samples.</summary>
    public static LevelSeries Empty { get; } = new(new List<LevelSample>(), new LegalityLimits(0.0, 1.0, 0.05, "luma", 0.01, 8));
}

/// <summary>The line-up at the head of a file and its AS-11 programme parts.</summary>
public static class LineUpCheck
{
    /// <summary>Bars: at least one second.</summary>
    public const double MinBarsSeconds = 1.0;
    /// <summary>A window quieter than this, in dBFS, is not counted as tone.</summary>
    public const double ToneWindowMinDbfs = -40.0;
    /// <summary>How far the tone level may stray from the nominal one, in dB.</summary>
    public const double ToneLevelTolDb = 0.5;
    /// <summary>
    /// Allowed frequency error as a fraction of the expected tone: 0.02 gives ±20 Hz at 1 kHz and
    /// ±40 Hz at 2 kHz.
    /// </summary>
    public const double ToneFreqTol = 0.02;
    /// <summary>-18 dBFS tone.</summary>
    public const double UktvToneDbfs = -18.0;
    /// <summary>1 kHz on the final mix.</summary>
    public const double UktvFinalMixHz = 1000.0;
    /// <summary>2kHz on the M&amp;E channels.</summary>
    public const double UktvMeHz = 2000.0;

    /// <summary>What the line-up checks said about one file.</summary>
    /// <param name="Events">The findings, for the report.</param>
    /// <param name="NotChecked">What could not be looked at, and why.</param>
    /// <param name="Log">What was seen, for the log.</param>
    public sealed record Result(List<QcEvent> Events, List<string> NotChecked, List<string> Log);

    /// <summary>Checks the AS-11 parts and, for the UKTV preset, the line-up before the programme.</summary>
    /// <param name="preset">Bars, tone and clock are only checked for the UKTV preset.</param>
    /// <remarks>
    /// Where the AS-11 metadata declares programme parts, the first part says where
    /// the programme starts. Without them the bars are looked for at the head of the file.
    /// </remarks>
    public static Result Analyze(
        As11Metadata? as11, IReadOnlyList<LineUpFrame> frames, AudioChannelWindows? audio,
        double fps, LineUpPreset preset,
        double silenceRmsDbfs = -50.0, long minSilenceMs = 2000)
    {
        // Events, skipped checks and log lines are gathered here and returned together in a Result
        // at the end.
        var ev = new List<QcEvent>();
        var notChecked = new List<string>();
        var log = new List<string>();
        // A frame rate of zero or less falls back to 25, so every frame-to-time division below has
        // a positive divisor.
        double f = fps > 0 ? fps : 25.0;
        // Turns the dBFS silence threshold into a linear RMS level: the default -50 dBFS gives
        // about 0.00316.
        double silenceLin = Math.Pow(10.0, silenceRmsDbfs / 20.0);

        long n = frames.Count;
        long longestFrames = 0, longestStart = 0;
        // Running to i == n closes a run that reaches the last frame. The strict > keeps the
        // earliest of equally long runs.
        for (long i = 0, runStart = -1; i <= n; i++) {
            // Silent is false whenever the audio is missing, so with no sound no run is ever found
            // and longestFrames stays 0.
            bool black = i < n && frames[(int)i] == LineUpFrame.Black && Silent(i);
            if (black && runStart < 0) runStart = i;
            if (!black && runStart >= 0) {
                if (i - runStart > longestFrames) { longestFrames = i - runStart; longestStart = runStart; }
                runStart = -1;
            }
        }
        log.Add(audio is null
            ? "longest black with silence: sound not read"
            : $"longest black with silence anywhere: {longestFrames / f:0.00} s at {Tc(longestStart)}");

        // ----- The head of the file: AS-11 says where the programme starts. -----
        if (as11 is not null) {
            var segs = as11.Segments;
            // Summarises the metadata for the log, listing each part through Part as number/total,
            // start timecode and duration.
            log.Add($"AS-11: {as11.ShimName}, start {Tc(0)}, line-up {(as11.LineUpStart is { } lu ? Tc(lu) : "not declared")}, "
                + $"clock {(as11.IdentClockStart is { } ic ? Tc(ic) : "not declared")}, {segs.Count} part(s) "
                + $"{string.Join(", ", segs.Select(Part))}, declared {as11.DeclaredParts?.ToString() ?? "-"} part(s) "
                + $"{as11.DeclaredProgrammeDuration?.ToString() ?? "-"} frames");

            if (segs.Count == 0) {
                // The finding is pinned to the first frame (0 to 1) because no part gives a
                // position.
                Add("container.as11_parts", "AS-11 parts", 0, 1, "The file carries AS-11 metadata but no programme parts on its Program Segmentation Track: where the programme is cannot be read.");
            } else {
                var problems = new List<string>();
                // A mismatch is reported only when the metadata declares a part count at all.
                if (as11.DeclaredParts is { } declaredParts && declaredParts != segs.Count)
                    problems.Add($"it declares {declaredParts} part(s) (UKDPP_Total_Number_Of_Parts) but its segmentation holds {segs.Count}");
                // Parts must be numbered 1, 2, … in list order, and each must state the same total
                // as the list's length.
                for (int i = 0; i < segs.Count; i++) {
                    if (segs[i].PartNumber != i + 1) problems.Add($"part {i + 1} is numbered {segs[i].PartNumber}");
                    if (segs[i].PartTotal != segs.Count) problems.Add($"part {i + 1} says {segs[i].PartTotal} part(s) in all");
                }
                if (problems.Count > 0)
                    Add("container.as11_parts", "AS-11 parts", segs[0].Start, segs[^1].End,
                        "The declared parts disagree: " + string.Join("; ", problems) + ".");

                // The programme duration is the sum of the part durations, in frames, compared
                // against the declared total when one is given.
                long programme = segs.Sum(s => s.Duration);
                if (as11.DeclaredProgrammeDuration is { } declared && declared != programme)
                    Add("container.as11_duration", "AS-11 programme duration", segs[0].Start, segs[^1].End,
                        $"The declared programme duration (UKDPP_Total_Programme_Duration) is {Timecode.SmpteTimecode.FromSeconds(declared / f, f)} but the parts add up to {Timecode.SmpteTimecode.FromSeconds(programme / f, f)}.");

                long programmeStart = segs[0].Start;
                var order = new List<string>();
                // The line-up is out of place when it falls inside any part or at or after the
                // first part's start.
                if (as11.LineUpStart is { } up && (InPart(up) || up >= programmeStart))
                    order.Add($"the line-up is declared at {Tc(up)}, {(InPart(up) ? "inside a programme part" : "after the programme starts")}");
                if (as11.IdentClockStart is { } clock && (InPart(clock) || clock >= programmeStart))
                    order.Add($"the clock is declared at {Tc(clock)}, {(InPart(clock) ? "inside a programme part" : "after the programme starts")}");
                // Only when both positions are declared is the clock checked against the line-up.
                if (as11.LineUpStart is { } u && as11.IdentClockStart is { } c2 && c2 < u)
                    order.Add($"the clock ({Tc(c2)}) is declared before the line-up ({Tc(u)})");
                if (order.Count > 0)
                    Add("container.as11_lineup_position", "AS-11 line-up and clock", as11.LineUpStart ?? 0, programmeStart,
                        "The head is declared out of order: " + string.Join("; ", order) + ".");

                if (audio is null)
                    notChecked.Add("AS-11 parts: the sound could not be read on every channel, so black and silence inside the programme parts were not checked");
                // Dividing milliseconds by this constant's 1000 gives seconds, then frames: the
                // default 2000 ms at 25 fps gives ceil(2 × 25) = 50 frames.
                long minSilenceFrames = (long)Math.Ceiling(minSilenceMs / LineUpCheck.UktvFinalMixHz * f);
                foreach (var seg in segs) {
                    long blackStart = -1;
                    // The scan stops at the part's end or the last frame, whichever is first, and
                    // that bound index is treated as non-black so an open run is closed.
                    for (long i = seg.Start; i <= Math.Min(seg.End, n); i++) {
                        bool black = i < Math.Min(seg.End, n) && frames[(int)i] == LineUpFrame.Black && Silent(i);
                        if (black && blackStart < 0) blackStart = i;
                        if (!black && blackStart >= 0) {
                            // Each long enough run inside a part becomes its own finding. Shorter
                            // runs are dropped.
                            if (i - blackStart >= minSilenceFrames)
                                Add("container.as11_part_black", "Black and silence in a programme part", blackStart, i,
                                    $"Part {seg.PartNumber} holds {(i - blackStart) / f:0.0} s of black picture with silence on every channel ({Tc(blackStart)} to {Tc(i)}): a break inside the programme, or the parts are declared in the wrong place.");
                            blackStart = -1;
                        }
                    }
                }
            }

            // Parts are half-open: a position equal to a part's End is not inside it.
            bool InPart(long at) => segs.Any(s => at >= s.Start && at < s.End);
        }

        // ----- The UKTV lead-in: bars, tone and clock before the programme. -----
        if (preset is LineUpPreset.Uktv) {
            long programmeStart, lineUpStart;
            // With segmentation, the lead-in runs from the declared line-up, or frame 0, to the
            // first part's start.
            if (as11 is not null && as11.Segments.Count > 0) {
                programmeStart = as11.Segments[0].Start;
                lineUpStart = as11.LineUpStart ?? 0;
            } else {
                lineUpStart = 0;
                // Without segmentation the whole file is treated as lead-in, which is why the
                // first-run rule at the bars search applies.
                programmeStart = n;
                notChecked.Add("UKTV line-up: the file does not declare where its programme starts (no AS-11 segmentation), so the clock lead-in could not be checked");
            }
            // Clamped so that no loop below indexes past the frame list.
            programmeStart = Math.Min(programmeStart, n);

            // Also taken when the file has no frames at all, since the clamp then makes
            // programmeStart 0.
            if (programmeStart <= 0) {
                Add("container.lineup_missing", "Line-up lead-in", 0, 1,
                    "The programme starts on the first frame: there is no lead-in, and UKTV requires bars, tone and an identifying clock before the programme.");
            } else {
                // Longest run of bars in the lead-in.
                long barsStart = -1, barsEnd = -1;
                // Finds the longest bars run between the line-up start and the programme start.
                // With the strict > comparison, the earliest of equal runs is kept.
                for (long i = lineUpStart, runStart = -1; i <= programmeStart; i++) {
                    bool bars = i < programmeStart && frames[(int)i] is LineUpFrame.Bars100 or LineUpFrame.BarsOther;
                    if (bars && runStart < 0) runStart = i;
                    if (!bars && runStart >= 0) {
                        if (i - runStart > barsEnd - barsStart) { barsStart = runStart; barsEnd = i; }
                        runStart = -1;
                    }
                    // Once any run has been recorded and the scan is outside a run, the search
                    // stops; barsEnd is at least 1 after a run, so the test cannot fire early.
                    if (as11 is null && runStart < 0 && barsEnd > 0) break; // without metadata, the first run found is taken
                }
                // Frames of 100 % bars against frames of lower ones.
                int bars100 = 0, barsBelow = 0;
                // Splits the chosen run into 100 % and lower bars frames, used below to warn about
                // less saturated bars.
                if (barsStart >= 0)
                    for (long i = barsStart; i < barsEnd; i++)
                        if (frames[(int)i] == LineUpFrame.Bars100) bars100++; else barsBelow++;

                log.Add($"UKTV: lead-in {Tc(0)} to {Tc(programmeStart)}; "
                    + $"longest bars run {(barsStart >= 0 ? $"{Tc(barsStart)} to {Tc(barsEnd)} ({(barsEnd - barsStart) / f:0.0} s, {bars100} at 100 %, {barsBelow} below)" : "none")}");

                // Without metadata, bars starting later than ceil(f) frames (frame 25 at 25 fps)
                // fail, even if the run is long enough.
                bool barsTooShort = as11 is null && barsStart > Math.Ceiling(f); // without metadata, bars must start within the first second
                // Fails when no run was found, when the run is shorter than one second (25 frames
                // at 25 fps), or on the late-start rule above.
                if (barsStart < 0 || barsEnd - barsStart < LineUpCheck.MinBarsSeconds * f || barsTooShort)
                    Add("container.lineup_bars", "Line-up bars", lineUpStart, Math.Max(lineUpStart + 1, programmeStart),
                        as11 is null
                            ? "No colour bars at the head of the file: UKTV requires bars, tone and an identifying clock lead in."
                            : $"No colour bars in the lead-in before the programme ({Tc(lineUpStart)} to {Tc(programmeStart)}): UKTV requires bars, tone and an identifying clock lead in.");
                else {
                    // Mostly lower than 100 % bars: reported, but the run still counts as bars.
                    if (barsBelow > bars100)
                        Add("container.lineup_bars", "Line-up bars", barsStart, barsEnd,
                            $"The line-up bars ({Tc(barsStart)} to {Tc(barsEnd)}) are not 100 % bars (their yellow is less saturated): UKTV prefers 100 % bars.");
                    // Tone is checked only from audio windows, so without sound it is listed as
                    // not checked rather than reported.
                    if (audio is null) {
                        notChecked.Add("UKTV line-up: the sound could not be read on every channel, so the line-up tone was not checked");
                    } else {
                    // Tone over the whole run, channel by channel.
                    int lo = (int)Math.Ceiling(barsStart / f * LineUpCheck.UktvFinalMixHz / audio.WindowMs);
                    int hi = (int)Math.Floor(barsEnd / f * LineUpCheck.UktvFinalMixHz / audio.WindowMs);
                    var problems = new List<string>();
                    // At most four channels are read: channels 1–2 should carry 1 kHz, channels
                    // 3–4 2 kHz.
                    for (int ch = 0; ch < Math.Min(4, audio.Channels); ch++) {
                        double expect = ch < 2 ? LineUpCheck.UktvFinalMixHz : LineUpCheck.UktvMeHz;
                        string leg = ch < 2 ? "final mix" : "M&E";
                        // -40 dBFS is about 0.01 linear. Quieter windows are skipped, so gaps in
                        // the tone do not lower its measured level.
                        double floor = Math.Pow(10.0, LineUpCheck.ToneWindowMinDbfs / 20.0);
                        double energy = 0; var freqs = new List<double>();
                        for (int i = lo; i < hi && i < audio.Count; i++) {
                            if (audio.RmsAt(i, ch) < floor) continue;
                            energy += (double)audio.RmsAt(i, ch) * audio.RmsAt(i, ch);
                            freqs.Add(audio.FrequencyAt(i, ch));
                        }
                        if (freqs.Count == 0) { problems.Add($"channel {ch + 1} ({leg}) carries no tone"); log.Add($"UKTV tone ch{ch + 1}: none"); continue; }
                        // RMS times √2 is a sine's peak: an average RMS of 0.089 gives 0.126,
                        // about -18 dBFS.
                        double db = 20.0 * Math.Log10(Math.Sqrt(energy / freqs.Count) * Math.Sqrt(2.0));
                        // The median window frequency (upper middle for an even count) keeps a few
                        // stray windows from moving the result.
                        freqs.Sort(); double hz = freqs[freqs.Count / 2];
                        log.Add($"UKTV tone ch{ch + 1}: {db:0.00} dBFS, {hz:0} Hz over {freqs.Count} window(s)");
                        if (Math.Abs(hz - expect) > expect * LineUpCheck.ToneFreqTol) problems.Add($"channel {ch + 1} ({leg}) is at {hz:0} Hz, not {expect:0} Hz");
                        if (Math.Abs(db - LineUpCheck.UktvToneDbfs) > LineUpCheck.ToneLevelTolDb) problems.Add($"channel {ch + 1} ({leg}) is at {db:0.0} dBFS, not {LineUpCheck.UktvToneDbfs:0} dBFS");
                    }
                    // Fewer than four channels is itself a problem, added after any per-channel
                    // ones.
                    if (audio.Channels < 4) problems.Add($"the file has {audio.Channels} channel(s), so the M&E tone (channels 3 and 4) is missing");
                    if (problems.Count > 0)
                        Add("container.lineup_tone", "Line-up tone", barsStart, barsEnd,
                            $"The line-up tone ({Tc(barsStart)} to {Tc(barsEnd)}) is not as UKTV prefers (1 kHz final mix, 2 kHz M&E, -18 dBFS): " + string.Join("; ", problems) + ".");
                    }

                    // The clock in the lead-in, declared as UKDPP_Ident_Clock_Start.
                    if (as11 is not null) {
                        // With no declared clock, the finding spans from the end of the bars to
                        // the programme start.
                        if (as11.IdentClockStart is not { } clockStart) {
                            Add("container.lineup_clock", "Line-up clock", barsEnd, programmeStart,
                                "The file does not declare an identifying clock (UKDPP_Ident_Clock_Start): UKTV requires one before the programme.");
                        } else {
                            long clockEnd = programmeStart;
                            int picture = 0;
                            // Counts frames classed as picture between the declared clock start
                            // and the programme start, stopping at the last frame.
                            for (long i = clockStart; i < clockEnd && i < n; i++)
                                if (frames[(int)i] == LineUpFrame.Picture) picture++;
                            log.Add($"UKTV clock: declared {Tc(clockStart)}; {picture} frame(s) of picture before the programme");
                            // Under one second of picture (25 frames at 25 fps) counts as no
                            // clock.
                            if (picture < LineUpCheck.MinBarsSeconds * f)
                                Add("container.lineup_clock", "Line-up clock", clockStart, clockEnd,
                                    $"The clock declared at {Tc(clockStart)} shows no picture before the programme (only black or bars): UKTV requires an identifying clock.");
                        }
                    }
                }
            }
        }
        // Nothing here throws for a missing check: each skipped check is recorded in notChecked
        // instead.
        return new Result(ev, notChecked, log);

        bool Silent(long frame)
        {
            if (audio is null) return false;
            // Maps a frame to the audio window covering its start: frame 50 at 25 fps with 100 ms
            // windows is window 20.
            int w = (int)(frame / f * LineUpCheck.UktvFinalMixHz / audio.WindowMs);
            // A frame with no audio window is never silent, so it cannot extend a black-and-silent
            // run.
            if (w < 0 || w >= audio.Count) return false;
            // Silence needs every channel at or below the threshold. One louder channel makes the
            // frame not silent.
            for (int c = 0; c < audio.Channels; c++)
                if (audio.RmsAt(w, c) > silenceLin) return false;
            return true;
        }

        // Positions are shown with the AS-11 metadata's own timecode when present, else as SMPTE
        // timecode from the frame rate.
        string Tc(long p) => as11 is not null ? as11.Timecode(p) : Timecode.SmpteTimecode.FromSeconds(p / f, f);

        // For example part 1 of 3 starting at frame 0 with 1500 frames shows as "1/3 <timecode of
        // 0>+1500".
        string Part(As11Segment s) => $"{s.PartNumber}/{s.PartTotal} {Tc(s.Start)}+{s.Duration}";

        // The end is raised to at least start + 1, so a zero-length span is reported as one frame,
        // and milliseconds are frames × 1000 / f rounded: frame 50 at 25 fps is 2000 ms. The class
        // name replaces dots in the check id with underscores.
        void Add(string id, string name, long start, long end, string desc) => ev.Add(new QcEvent
        {
            CheckId = id,
            CheckName = name,
            ClassName = id.Replace('.', '_'),
            Severity = QcSeverity.Warning,
            StartMs = (long)Math.Round(start * 1000.0 / f),
            EndMs = (long)Math.Round(Math.Max(end, start + 1) * 1000.0 / f),
            StartFrame = (int)start,
            EndFrame = (int)Math.Max(end, start + 1),
            StartTimecode = Timecode.SmpteTimecode.FromSeconds(start / f, f),
            EndTimecode = Timecode.SmpteTimecode.FromSeconds(Math.Max(end, start + 1) / f, f),
            PeakConfidence = 1.0f,
            AvgConfidence = 1.0f,
            Description = desc,
            ThumbnailBase64 = "",
            PrecededByEdit = false,
        });
    }
}

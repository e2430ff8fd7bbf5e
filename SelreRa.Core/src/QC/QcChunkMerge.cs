using System.Globalization;
using System.Text.RegularExpressions;
using SelreRa.Core.Reports;

namespace SelreRa.Core.QC;

/// <summary>
/// Pure aggregation of the per-chunk <see cref="QcReport"/>s produced by chunk-parallel file analysis
/// into ONE whole-file report. Every method here is a
/// <c>static</c> function of its arguments - no file I/O, no recomputation, nothing that reads frame data
/// back - because the per-chunk reports already carry every sample.
///
/// This is the ONE place the whole-file-vs-per-chunk event-attribution rule lives.
/// </summary>
public static class QcChunkMerge
{
    /// <summary>
    /// Whole-file check ids: time-based, emitted once by the chunk that ran the whole-file probes. Every
    /// per-frame HDR value comparison is deliberately NOT in this list - those stay per-chunk.
    /// </summary>
    public static bool IsWholeFileCheckId(string? checkId)
    {
        if (string.IsNullOrEmpty(checkId)) return false;
        if (checkId.StartsWith("container.", StringComparison.Ordinal)) return true;
        if (checkId.StartsWith("caption.", StringComparison.Ordinal)) return true;
        if (checkId.StartsWith("audio.", StringComparison.Ordinal)) return true;
        // Only the per-frame HDR ids fall through to per-chunk handling. Every other hdr. id is
        // treated as whole-file.
        return checkId.StartsWith("hdr.", StringComparison.Ordinal) && !PerFrameHdrCheckIds.Contains(checkId);
    }

    /// <summary>
    /// Run-type check ids: merged across chunk seams with overlapping events unioned, and NOT otherwise
    /// excluded. <c>blanking.reference</c> is explicitly NOT run-type - it has no interval.
    /// </summary>
    public static bool IsRunTypeCheckId(string? checkId)
    {
        if (string.IsNullOrEmpty(checkId)) return false;
        // These blanking ids must be rejected before the general "blanking." prefix below, or they
        // would be unioned as runs.
        if (checkId == "blanking.reference") return false;                 // the one reference event, no interval
        if (checkId.StartsWith("blanking.fringe.", StringComparison.Ordinal)) return false; // discrete changes
        if (checkId.StartsWith("blanking.recession.", StringComparison.Ordinal)) return false; // discrete changes
        if (checkId.StartsWith("blanking.unexpected.", StringComparison.Ordinal)) return false; // discrete changes
        return checkId == "temporal.freeze"
            || checkId == "temporal.black_frames"
            || checkId.StartsWith("blanking.", StringComparison.Ordinal)
            || checkId == "artifact.combing"
            || checkId == "artifact.macroblocking"
            || checkId == "artifact.banding"
            || checkId.StartsWith("qr.", StringComparison.Ordinal)
            || checkId.StartsWith("url.", StringComparison.Ordinal);
    }

    private static int SeverityRank(QcSeverity s) => s switch
    {
        QcSeverity.Critical => 4,
        QcSeverity.Error => 3,
        QcSeverity.Warning => 2,
        QcSeverity.Info => 1,
        _ => 0,
    };

    /// <summary>
    /// Unions two overlapping run-type events: extend fully (start taken from the first, max end), take the
    /// higher severity and the higher peak, and - for a macroblocking or banding event - recompute the
    /// description from the combined numbers, because that description is built from its scalar fold.
    /// </summary>
    internal static QcEvent UnionRun(QcEvent a, QcEvent b)
    {
        // On equal end frames the end fields come from b. The start fields always come from a,
        // which is the earlier event when called from the sorted run pass.
        var laterEnds = b.EndFrame >= a.EndFrame;
        var u = a with
        {
            EndFrame = laterEnds ? b.EndFrame : a.EndFrame,
            EndMs = laterEnds ? b.EndMs : a.EndMs,
            EndTimecode = laterEnds ? b.EndTimecode : a.EndTimecode,
            Severity = SeverityRank(a.Severity) >= SeverityRank(b.Severity) ? a.Severity : b.Severity,
            PeakConfidence = Math.Max(a.PeakConfidence, b.PeakConfidence),
        };
        if (a.CheckId == "artifact.macroblocking")
        {
            var peakA = MbPeak(a.Description);
            var peakB = MbPeak(b.Description);
            // The threshold is read only from a, on the assumption that both events were produced
            // under the same threshold. If any of the three numbers fails to parse, a's
            // description is left unchanged.
            var thr = MbThreshold(a.Description);
            if (peakA is not null && peakB is not null && thr is not null)
            {
                u = u with
                {
                    Description = MacroblockAnalyzer.Describe(
                        u.EndFrame - u.StartFrame,
                        u.StartTimecode, u.EndTimecode,
                        Math.Max(peakA.Value, peakB.Value), thr.Value),
                };
            }
        }

        if (a.CheckId == "artifact.banding")
        {
            // BandingAnalyzer.Describe takes a RATIO peak (a fraction), not a percent.
            var peakA = BandPeak(a.Description);
            var peakB = BandPeak(b.Description);
            var step = BandStep(a.Description);
            if (peakA is not null && peakB is not null && step is not null)
            {
                u = u with
                {
                    Description = BandingAnalyzer.Describe(
                        u.EndFrame - u.StartFrame,
                        u.StartTimecode, u.EndTimecode,
                        Math.Max(peakA.Value, peakB.Value), step.Value),
                };
            }
        }

        return u;
    }

    private static double? BandPeak(string? text)
    {
        var v = MbNum(BandPeakRx, text);
        // The description shows banding as a percent while the describer expects a fraction. For
        // example, "peak 60%" gives 0.6.
        return v is null ? null : v.Value / 100.0;   // banding's peak is a percent in the desc
    }

    // "screen band overlapping smooth image, peak 60% (>= 12.5%)."
    private static readonly Regex BandPeakRx = new(@"peak (-?\d+(?:[.,]\d+)?)\s?%", RegexOptions.Compiled);

    // "band stepping by >= 4 codes, breaking an otherwise smooth image."
    private static readonly Regex BandStepRx = new(@"stepping by >= (-?\d+(?:[.,]\d+)?) codes", RegexOptions.Compiled);

    private static double? BandStep(string? text) => MbNum(BandStepRx, text);

    private static double? MbNum(Regex rx, string? text)
    {
        var m = rx.Match(text ?? "");
        // CurrentCulture decides the decimal separator. A description written with "." and parsed
        // under a comma-decimal culture can misread the value or return null, and then the
        // description is not rebuilt.
        return m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.CurrentCulture, out var v)
            ? v : null;
    }

    // "macroblocking, peak block-edge excess 18 luma codes, at >= 14 threshold."
    private static readonly Regex MbPeakRx = new(@"peak block-edge excess (-?\d+(?:[.,]\d+)?) luma codes", RegexOptions.Compiled);
    /// <summary>
    /// This pattern also matches the banding text's "&gt;= ... threshold" wording. It is applied
    /// only to macroblocking descriptions.
    /// </summary>
    private static readonly Regex MbThrRx = new(@">= (-?\d+(?:[.,]\d+)?) threshold", RegexOptions.Compiled);

    private static double? MbPeak(string? text) => MbNum(MbPeakRx, text);
    private static double? MbThreshold(string? text) => MbNum(MbThrRx, text);

    /// <summary>
    /// Per-frame HDR value checks: genuinely per-frame, so NOT whole-file (a single frame never appears in a
    /// different chunk's authoritative range) and not run-type either - each event is a discrete frame.
    /// </summary>
    private static readonly HashSet<string> PerFrameHdrCheckIds = new(StringComparer.Ordinal)
    {
        "hdr.measured_light_level",
        "hdr.cll_under_declared",
        "hdr.fall_under_declared",
    };

    /// <summary>
    /// <c>blanking.reference</c> and every <c>blanking.unexpected.*</c>: deduplicated across the report's full
    /// event set by description (every chunk may carry its own copy), keeping the earliest one.
    /// </summary>
    internal static bool IsDedupedBlankingCheckId(string id) =>
        id == "blanking.reference" || id.StartsWith("blanking.unexpected.", StringComparison.Ordinal);

    /// <summary>
    /// One parallel-chunk analysis unit. <paramref name="GlobalStartFrame"/> shifts the report's
    /// window-local frame indices into the whole file's coordinate space;
    /// <paramref name="AuthStartFrame"/>/<paramref name="AuthEndFrame"/> are the half-open GLOBAL range
    /// whose events this chunk owns.
    /// </summary>
    public sealed record Chunk(
        QcReport Report,
        int AuthStartFrame,
        int AuthEndFrame,
        int GlobalStartFrame,
        bool IsWholeFileContributor);

    /// <summary>
    /// Merges the per-chunk reports - constructed in GLOBAL frame order, consecutive, gap-free - into one
    /// whole-file report. No file I/O and never reads a chunk's video; pure aggregation of carried data.
    /// </summary>
    public static QcReport Merge(
        IReadOnlyList<Chunk> chunks,
        Decode.SessionInfo video,
        AnalysisOptions options,
        DateTime runAt,
        int totalFramesSampled,
        SamplingMode samplingMode,
        double classifyFps,
        TimeSpan analysisDuration,
        long globalStartMs = 0,
        double intervalMs = 0)
    {
        if (chunks is null || chunks.Count == 0)
        {
            throw new ArgumentException("QcChunkMerge.Merge requires at least one chunk.", nameof(chunks));
        }

        // Whole-file check ids are taken only from this contributor. With none of them those
        // events would vanish, and with two they would be duplicated.
        if (chunks.Count(c => c.IsWholeFileContributor) != 1)
        {
            throw new ArgumentException(
                "QcChunkMerge.Merge requires EXACTLY ONE whole-file contributor chunk (the chunk that ran with RunWholeFileProbes = true).",
                nameof(chunks));
        }

        var byDomain = new Dictionary<string, List<QcEvent>>(StringComparer.Ordinal);
        var runTypeByDomain = new List<(string Domain, QcEvent Ev)>();
        void Add(string domain, QcEvent ev)
        {
            if (!byDomain.TryGetValue(domain, out var list))
            {
                list = new List<QcEvent>();
                byDomain[domain] = list;
            }
            list.Add(ev);
        }

        foreach (var chunk in chunks)
        {
            foreach (var run in chunk.Report.RunRecords)
            {
                foreach (var raw in run.Events)
                {
                    // Events are shifted to global frames before any classification, so the
                    // authoritative-range test below and the run-type union both see whole-file
                    // coordinates. Only the frame numbers are shifted; StartMs and EndMs are kept
                    // as the chunk reported them.
                    var ev = chunk.GlobalStartFrame == 0
                        ? raw
                        : raw with
                        {
                            StartFrame = raw.StartFrame + chunk.GlobalStartFrame,
                            EndFrame = raw.EndFrame + chunk.GlobalStartFrame,
                        };

                    if (IsWholeFileCheckId(raw.CheckId))
                    {
                        // Whole-file: emitted once, by the one whole-file contributor, NEVER range-filtered.
                        if (chunk.IsWholeFileContributor)
                        {
                            Add(run.Domain, ev);
                        }
                    }
                    else if (IsRunTypeCheckId(raw.CheckId))
                    {
                        runTypeByDomain.Add((run.Domain, ev));
                    }
                    else if (raw.CheckId == "pse.flash_extended")
                    {
                        // Dropped here, then RECOMPUTED once below across the whole span (the 5 s sliding
                        // window crosses chunk seams, so no chunk can emit this correctly on its own).
                    }
                    else
                    {
                        // Per-chunk: one copy apiece, kept only in the chunk's own authoritative range.
                        var gs = raw.StartFrame + chunk.GlobalStartFrame;
                        // Only the start frame decides ownership, so an event that begins inside
                        // this chunk's half-open range is kept whole even if it ends past
                        // AuthEndFrame. A chunk with an empty range (start equal to end) keeps
                        // nothing here.
                        if (gs >= chunk.AuthStartFrame && gs < chunk.AuthEndFrame)
                        {
                            Add(run.Domain, ev);
                        }
                    }
                }
            }
        }

        // Run-type pass: per (domain, check, class), overlapping events are unioned in start order.
        foreach (var group in runTypeByDomain.GroupBy(
                     p => (p.Domain, p.Ev.CheckId, p.Ev.ClassName)))
        {
            QcEvent? acc = null;
            // Grouping is by domain, check and class, so runs of different classes never merge
            // even when they overlap.
            foreach (var (_, ev) in group.OrderBy(p => p.Ev.StartFrame).ThenBy(p => p.Ev.EndFrame))
            {
                if (acc is null)
                {
                    acc = ev;
                    continue;
                }

                // Strict less-than means a run that starts exactly on the accumulator's end frame,
                // which is half-open, stays a separate event rather than being joined. Sorting by
                // start then end keeps the accumulator's start as the leftmost start.
                if (ev.StartFrame < acc.EndFrame)
                {
                    // Overlap: union it into the accumulator and keep the leftmost start.
                    acc = UnionRun(acc, ev);
                }
                else
                {
                    Add(group.Key.Domain, acc);
                    acc = ev;
                }
            }

            if (acc is not null)
            {
                Add(group.Key.Domain, acc);
            }
        }

        // Blanking reference / unexpected-blanking events: one copy per description, because every
        // chunk may re-report its copy of the same event.
        foreach (var kv in byDomain)
        {
            if (!kv.Value.Any(e => IsDedupedBlankingCheckId(e.CheckId)))
            {
                continue;
            }

            var keepByDesc = new Dictionary<string, QcEvent>(StringComparer.Ordinal);
            foreach (var e in kv.Value.Where(e => IsDedupedBlankingCheckId(e.CheckId)))
            {
                // On equal StartMs the first one seen wins, and chunks are visited in global
                // order, so the earliest chunk's copy is kept.
                if (!keepByDesc.TryGetValue(e.Description, out var kept) || e.StartMs < kept.StartMs)
                {
                    keepByDesc[e.Description] = e; // earliest StartMs wins
                }
            }
            // Every deduped blanking event has a description key in keepByDesc, so the indexer
            // cannot miss. Reference equality keeps exactly the one chosen instance even when
            // other copies are equal by value.
            kv.Value.RemoveAll(e => IsDedupedBlankingCheckId(e.CheckId) && !ReferenceEquals(keepByDesc[e.Description], e));
        }

        // The whole-file PSE 5 s sliding-window recompute, ONCE across the whole span
        // - impossible per chunk because the 5 s window crosses chunk seams. The per-frame inputs
        // exist only in the carried PseChangeFrames report data, so this MUST live here.
        if (options.PseEnabled && options.PseFlashEnabled && options.PseCautionEnabled
            && intervalMs > 0 && totalFramesSampled > 0)
        {
            var pseChanges = new List<int>();
            foreach (var chunk in chunks)
            {
                foreach (var lf in chunk.Report.PseChangeFrames)
                {
                    var gf = lf + chunk.GlobalStartFrame;
                    // This applies the same authoritative-range filter as the events, so a change
                    // frame carried by two overlapping chunks is counted once.
                    if (gf >= chunk.AuthStartFrame && gf < chunk.AuthEndFrame)
                    {
                        pseChanges.Add(gf);
                    }
                }
            }

            var windowMs = options.PseSlidingWindowMs;
            // The allowed change count is twice the flashes-per-second cap, on the basis that one
            // flash is two changes. The cap is clamped to at least 1, so for example a cap of 3
            // gives 6.
            var maxComp = 2 * Math.Max(1, options.PseFlashesPerSecondCap);
            // This is the frame rate implied by the sampling interval and is used only for
            // timecodes. For example, 40 ms gives 25 fps.
            var fpsG = 1000.0 / intervalMs;
            var extended = PseFlashDetector.RecomputeExtendedFlashFrames(
                pseChanges, totalFramesSampled, globalStartMs, intervalMs, windowMs,
                5000L, maxComp);
            foreach (var idx in extended)
            {
                // The frame index idx is mapped to time from globalStartMs and intervalMs. For
                // example, a start of 1000 ms, an interval of 40 ms and idx 5 give 1200 to 1240
                // ms.
                var sMs = globalStartMs + (long)(idx * intervalMs);
                var eMs = globalStartMs + (long)((idx + 1) * intervalMs);
                Add("PSE", new QcEvent
                {
                    CheckId = "pse.flash_extended",
                    ClassName = "pse_flash_extended",
                    CheckName = QcSeverityMap.LabelForClass("pse_flash_extended"),
                    Severity = QcSeverityMap.ForClass("pse_flash_extended"),
                    StartMs = sMs,
                    EndMs = eMs,
                    StartFrame = idx,
                    EndFrame = idx + 1,
                    StartTimecode = Timecode.SmpteTimecode.FromSeconds(sMs / 1000.0, fpsG),
                    EndTimecode = Timecode.SmpteTimecode.FromSeconds(eMs / 1000.0, fpsG),
                    PeakConfidence = 1.0f,
                    AvgConfidence = 1.0f,
                    Description = "PSE caution - extended flashing run (recomputed across chunk seams).",
                });
            }
        }

        // Domains are ordered ordinally so that run record order is deterministic, since
        // dictionary enumeration order is not guaranteed.
        var runRecords = byDomain
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => new RunRecord
            {
                Domain = kv.Key,
                RunAt = runAt,
                Options = options,
                Events = kv.Value.OrderBy(e => e.StartMs).ToList(),
            })
            .ToList();

        var allEvents = runRecords
            .SelectMany(r => r.Events)
            .OrderBy(e => e.StartMs)
            .ToList();

        // EditPoints: union of the chunks' authoritative outputs, shifted to global frame numbers.
        var editPoints = new List<EditPoint>();
        foreach (var chunk in chunks)
        {
            foreach (var ep in chunk.Report.EditPoints)
            {
                // Edit points use the same half-open ownership rule, so an edit that sits in
                // overlapping chunk windows appears once.
                var gf = ep.FrameNumber + chunk.GlobalStartFrame;
                if (gf >= chunk.AuthStartFrame && gf < chunk.AuthEndFrame)
                {
                    editPoints.Add(chunk.GlobalStartFrame == 0 ? ep : ep with { FrameNumber = ep.FrameNumber + chunk.GlobalStartFrame });
                }
            }
        }

        // Sorting is by StartMs, so the order does not depend on chunk order.
        editPoints = editPoints.OrderBy(ep => ep.StartMs).ToList();

        var mergedLevels = MergeSeries(chunks, c => c.Report.Levels);
        var mergedPseLevels = MergeSeries(chunks, c => c.Report.PseLevels);

        // Caption tracks live on the one whole-file contributor's report.
        var mergedTracks = chunks.First(c => c.IsWholeFileContributor).Report.CaptionTracks;

        // Text track: the chunk tracks, with their global start frames, are merged in one call.
        var mergedText = TextOccurrenceTracker.MergeTracks(
            chunks.Select(c => (c.Report.TextTrack, c.GlobalStartFrame)).ToList(), 500);

        // The summary counts events after the union, dedup and PSE recompute, not the raw
        // per-chunk totals.
        var summary = QcReport.BuildSummary(allEvents, editPoints.Count, analysisDuration, totalFramesSampled, samplingMode, classifyFps);

        return new QcReport
        {
            FilePath = video.FilePath,
            RunAt = runAt,
            Video = video,
            RunRecords = runRecords,
            Summary = summary,
            FailedAnalyzers = chunks.SelectMany(c => c.Report.FailedAnalyzers ?? Array.Empty<string>()).Distinct().ToList() is { Count: > 0 } fa ? fa : null,
            BlankingProgram = chunks.Aggregate((BlankingProgramHistograms?)null, (acc, c) => BlankingProgramHistograms.Merge(acc, c.Report.BlankingProgram)),
            EnabledChecks = new EnabledChecksAudit
            {
                Classification = options.ClassificationEnabled,
                EditDetection = options.EditDetectionEnabled,
                BlankingPreset = options.BlankingArPreset,
                LevelStats = options.LevelStatsEnabled,
            },
            Options = options,
            EditPoints = editPoints,
            EditCacheKey = new EditCacheKey(options.EditMadThreshold, options.InPointMs, options.OutPointMs, options.EditChromaMadThreshold),
            Levels = mergedLevels,
            PseLevels = mergedPseLevels,
            CaptionTracks = mergedTracks,
            TextTrack = mergedText,
        };
    }

    // Chunks are consecutive (checked by the caller constructing them that way), so the
    // concatenation is already time-ordered; the explicit OrderBy is a cheap regression guard rather
    // than a behavior change. LegalityLimits comes from the first chunk that has a series.
    private static LevelSeries? MergeSeries(IReadOnlyList<Chunk> chunks, Func<Chunk, LevelSeries?> selector)
    {
        LegalityLimits? limits = null;
        var samples = new List<LevelSample>();
        var any = false;
        foreach (var chunk in chunks)
        {
            var series = selector(chunk);
            if (series is null)
            {
                continue;
            }

            any = true;
            // The first chunk that has a series supplies the limits, and the limits of later
            // chunks are ignored.
            limits ??= series.Limits;
            foreach (var s in series.Samples)
            {
                var gf = s.FrameIndex + chunk.GlobalStartFrame;
                if (gf >= chunk.AuthStartFrame && gf < chunk.AuthEndFrame)
                {
                    samples.Add(chunk.GlobalStartFrame == 0 ? s : s with { FrameIndex = s.FrameIndex + chunk.GlobalStartFrame });
                }
            }
        }

        // The result is null only when no chunk had a series at all. A series whose samples were
        // all filtered out still returns an empty series.
        if (!any)
        {
            return null;
        }

        // The sort is by time rather than by frame index, matching the event ordering.
        samples = samples.OrderBy(s => s.TimeMs).ToList();

        return new LevelSeries(samples, limits);
    }
}

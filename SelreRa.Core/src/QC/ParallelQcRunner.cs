using System.Diagnostics;
using SelreRa.Core.Common;
using SelreRa.Core.Decode;
using SelreRa.Core.Inference;
using SelreRa.Core.Reports;

namespace SelreRa.Core.QC;

/// <summary>
/// Runs a QC analysis as several concurrent chunk passes over contiguous
/// windows of the timeline (each with its own <see cref="IFrameSource"/>),
/// alongside up to three whole-file passes: the ML pass (classification plus
/// QR / URL OCR), the blanking pass (blanking / dead pixel / line-up) and the
/// stages pass (container, HDR, caption and audio probes). The chunk results
/// are folded via <see cref="QcChunkMerge"/> and the whole-file passes are
/// folded into the merged report afterwards.
/// </summary>
public sealed class ParallelQcRunner
{
    /// <summary>PSE analyzer pre-roll for every non-first chunk run, so the
    /// analyzer is warmed across the chunk boundary before it reports.</summary>
    public const double PseWarmupSeconds = 10.0;

    public ParallelQcRunner(OnnxClassifier classifier)
    {
        _classifier = classifier;
    }

    /// <summary>Run-record domain of the ML pass's classifications.</summary>
    private const string MlDomain = "ML";

    /// <summary>Run-record domain of the ML pass's QR / URL OCR findings.</summary>
    private const string CodesDomain = "Codes";

    /// <summary>
    /// Runs <paramref name="workerCount"/> worker QC passes concurrently — each
    /// over its own contiguous global window with its OWN <see cref="IFrameSource"/>
    /// (from <paramref name="sourceFactory"/>; decode pipes are not re-entrant
    /// after disposal) — while the whole-file passes run in parallel, then
    /// folds the results via <see cref="QcChunkMerge"/>.
    /// </summary>
    /// <param name="sourceFactory">Opens a fresh source per chunk/pass. Each
    /// instance is single-use.</param>
    /// <param name="options">Analysis options for the FULL range (In/Out in
    /// global coordinates).</param>
    /// <param name="workerCount">Chunk passes in flight. 1 degenerates to a
    /// single chunk over the whole range.</param>
    /// <param name="overlapSeconds">Overlap added each side of every non-edge
    /// chunk.</param>
    /// <param name="threadedSourceFactory">Optional factory for a source with
    /// a given decoder thread count; used when more than one thread is
    /// asked for.</param>
    public async Task<QcReport> RunAsync(
        Func<IFrameSource> sourceFactory,
        AnalysisOptions? options,
        int workerCount,
        IProgress<CheckProgress>? progress = null,
        CancellationToken ct = default,
        double overlapSeconds = 2.0,
        ISpeechTranscriber? speechTranscriber = null,
        TimedText.ICaptionTrackExtractor? captionExtractor = null,
        IAudioWindowReader? audioWindowReader = null,
        IAudioLanguageDetector? audioLanguageDetector = null,
        int maxParallelism = 0,
        IReadOnlyList<EditPoint>? preComputedCuts = null,
        Func<int, IFrameSource>? threadedSourceFactory = null,
        int wholeFilePassThreads = 0,
        int chunkThreads = 0)
    {
        if (sourceFactory == null) throw new ArgumentNullException(nameof(sourceFactory));
        options ??= AnalysisOptions.Default;

        var sw = Stopwatch.StartNew();
        var startedAt = DateTime.UtcNow;

        // Frame-accurate time mapping. When the file's frame timeline can be
        // read, the chunk plan below is anchored on the real frame open times,
        // so adjacent chunks partition the file's open-time space exactly;
        // without a timeline the plan uses the uniform nominal grid
        // (open_ms + i·frameIntervalMs).
        long globalStartMs;
        double intervalMs;
        FrameTimeline? timeline = null;
        SessionInfo info;
        {
            // The probe is disposed at the end of this block, before any chunk or pass source is
            // opened.
            using var probe = sourceFactory();
            info = probe.Info ?? throw new InvalidOperationException(
                "ParallelQcRunner: source.Info is null (open the source before analysis).");
            if (info.Width > 0 && info.Height > 0 && !string.IsNullOrEmpty(info.FilePath))
            {
                try
                {
                    timeline = FrameTimeline.FromPts(probe.ReadVideoFramePtsMs(info.FilePath));
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ParallelQcRunner] frame timeline unavailable " +
                        $"({ex.Message}); planning on the nominal grid.");
                }
            }
        }
        // Unknown or zero fps falls back to 24 for every derived interval, overlap and
        // classification rate.
        var fps = info.Fps > 0 ? info.Fps : 24.0;
        intervalMs = 1000.0 / fps;
        long dur = info.DurationMs;
        globalStartMs = options.InPointMs >= 0 ? (long)options.InPointMs : 0;
        long localOutMs = options.OutPointMs >= 0 ? (long)options.OutPointMs : dur;
        // Clamped into [0, duration]. An Out-point before the In-point collapses the window to
        // zero length, which the grid path plans as a single frame.
        globalStartMs = Math.Clamp(globalStartMs, 0, Math.Max(0, dur));
        localOutMs = Math.Clamp(localOutMs, globalStartMs, Math.Max(globalStartMs, dur));
        long globalWindowMs = localOutMs - globalStartMs;
        // Frame plan in GRID units: frames open at globalStartMs + idx·interval
        // (TotalFrames = number of such opens at or before the Out-point). When
        // a timeline is available, plan against the real per-frame open times
        // instead.
        int totalFrames = 0;
        int startIdxGrid = 0;     // OpenIndexAt(globalStartMs) — hoisted out of
                                  // the per-chunk loop so each iteration is O(1).
        bool timelineUsed = false;
        if (timeline != null)
        {
            (int firstIdx, int total) = timeline.Range(globalStartMs, localOutMs);
            // An empty timeline range also falls back to the grid.
            if (total > 0)
            {
                startIdxGrid = firstIdx;
                totalFrames = total;
                timelineUsed = true;
            }
        }
        if (!timelineUsed)
        {
            if (info.Width > 0 && info.Height > 0)
            {
                long frames = globalWindowMs > 0
                    ? (long)Math.Floor(globalWindowMs / intervalMs)
                    : 0;
                while (globalStartMs + (long)((frames + 1) * intervalMs) <= localOutMs) frames++;
                while (frames > 0 && globalStartMs + (long)(frames * intervalMs) > localOutMs) frames--;
                // Counts opens and not gaps, so the frame at the In-point is included. In the
                // example above that is 26 frames (opens at 0, 40, …, 1000).
                totalFrames = (int)(frames + 1);
            }
            else
            {
                // Without picture dimensions there is no frame grid. One placeholder frame keeps
                // the plan at exactly one chunk.
                totalFrames = 1;
            }
        }
        // A throttled run is floored at 0.1 fps.
        double classifyFps = options.SamplingMode == SamplingMode.Throttled
            ? Math.Max(0.1, options.ThrottleFps)
            : fps;

        // Memory-aware concurrency cap: keep 50% of the free RAM as the budget
        // and divide it by a per-chunk estimate (at least 300 MB, 300 MB per
        // megapixel). Bound at ≥1 so very large frames run serially.
        var cap = int.MaxValue;
        if (SystemMemory.TryGetAvailablePhysicalBytes(out var availableBytes) &&
            info is { Width: > 0, Height: > 0 })
        {
            double megapixels = (double)info.Width * info.Height / 1_000_000.0;
            // Example: 1920x1080 is about 2.07 MP, or about 622 MB per chunk. With 8 GB free the
            // budget is 4096 MB, which caps concurrency at 6. Small frames still count 300 MB
            // each.
            double estimatedBytesPerChunk = Math.Max(
                300.0 * 1024 * 1024, megapixels * 300.0 * 1024 * 1024);
            double memoryBudget = availableBytes * 0.5;
            // The floor can reach 0 when the budget is below one chunk. The Max keeps at least one
            // chunk running.
            cap = Math.Max(1, (int)(memoryBudget / estimatedBytesPerChunk));
            Console.WriteLine(
                $"[ParallelQcRunner] memory cap: {info.Width}x{info.Height} ({megapixels:F1} MP), " +
                $"free {availableBytes / (1024 * 1024)} MB, budget {(long)(memoryBudget / (1024.0 * 1024.0))} MB, " +
                $"~{(long)(estimatedBytesPerChunk / (1024.0 * 1024.0))} MB/chunk -> max {cap} concurrent chunk(s).");
        }

        int workers = Math.Max(1, workerCount);

        // Irregular-timing guard: without a real frame timeline, chunk windows
        // planned on the nominal grid can duplicate or skip frames when the
        // average frame rate differs from the nominal one, so run one chunk.
        if (!timelineUsed && info.Fps > 0 && info.AvgFps > 0 && Math.Abs(info.AvgFps / info.Fps - 1.0) > 0.002)
        {
            if (workers > 1)
                Console.WriteLine($"[ParallelQcRunner] the frame timeline could not be read " +
                    $"and the file's timing is irregular (average {info.AvgFps:0.###} fps " +
                    $"against {info.Fps:0.###}): one chunk.");
            workers = 1;
        }
        // Never more workers than frames.
        workers = Math.Min(workers, Math.Max(1, totalFrames));
        // Apply the memory cap.
        workers = Math.Min(workers, cap);

        // Example: 2 s at 25 fps is 50 frames each side. A negative overlapSeconds is clamped to
        // 0.
        var overlapFrames = Math.Max(0, (int)Math.Ceiling(overlapSeconds * fps));
        // Ceiling division, so every frame lands in some core. Example: 26 frames over 4 workers
        // gives stride 7 and cores [0,7), [7,14), [14,21), [21,26); the last core is shorter.
        int stride = (totalFrames + workers - 1) / workers;
        Console.WriteLine(
            $"[ParallelQcRunner] {totalFrames} frame(s) @ {fps:F3}fps " +
            $"({(timelineUsed ? "real frame timeline" : "nominal grid")}) over " +
            $"[{globalStartMs},{localOutMs}]ms -> {workers} chunk(s) x ~{stride} frame(s), " +
            $"overlap {overlapFrames} frame(s) ({overlapSeconds:F1}s).");

        // ---- chunk plan (frame-index window + extended overlap). ----
        // Extended = [max(0,Start-overlap) .. min(N-1,End-1+overlap)]. Central
        // core = [Start..End-1] is HOMED to this chunk.
        var plan = new List<(int idx, int Start, int End, int ExtStart, long TStart, long TEnd, bool First)>();
        for (int i = 0; i < workers; i++)
        {
            int coreStart = i * stride;
            // Because the stride is rounded up, the last workers can get no frames. Example: 5
            // frames over 4 workers gives stride 2, so cores [0,2), [2,4), [4,5), and i = 3 starts
            // at 6 and stops the loop. plan.Count can therefore be smaller than workers, and every
            // later use counts plan, not workers.
            if (coreStart >= totalFrames) break;
            int coreEnd = Math.Min((i + 1) * stride, totalFrames);
            bool first = i == 0;
            bool last = coreEnd >= totalFrames;
            int extStart = Math.Max(0, coreStart - overlapFrames);
            // extEnd is inclusive, unlike coreEnd. Only edge chunks are clipped, to 0 and N-1.
            int extEnd = Math.Min(totalFrames - 1, coreEnd - 1 + overlapFrames);
            // Timeline path: the chunk's time bounds are the real open time of
            // its first extended frame and the real close time of its last.
            // The first chunk starts at the In-point, the last ends at the
            // Out-point.
            long tStart;
            long tEnd;
            if (first)
            {
                tStart = globalStartMs;
            }
            else if (timelineUsed)
            {
                // A non-first chunk whose overlap reaches back to index 0 starts at the In-point,
                // not at frame 0's real open time. This keeps the window inside [In, Out].
                tStart = extStart <= 0 ? globalStartMs : timeline!.OpenTimeFor(startIdxGrid + extStart);
            }
            else
            {
                tStart = globalStartMs + (long)(extStart * intervalMs);
            }

            if (last)
            {
                tEnd = localOutMs;
            }
            else if (timelineUsed)
            {
                // Uses the close time of the last extended frame, so that frame is fully inside
                // the window. The grid path below uses that frame's open time instead.
                tEnd = timeline!.CloseTimeFor(startIdxGrid + extEnd);
            }
            else
            {
                tEnd = globalStartMs + (long)(extEnd * intervalMs);
            }
            plan.Add((i, coreStart, coreEnd, extStart, tStart, tEnd, first));
        }

        // Fixed result slots in timeline order -> deterministic fold regardless
        // of which worker finishes first.
        var slots = new QcChunkMerge.Chunk[plan.Count];
        // Per-chunk timing for the roll-up below (wall time, frame count and
        // thread id), written to a fixed-size array indexed by the chunk's plan
        // slot so no list is shared across threads.
        var chunkTimings = new (long ElapsedMs, int FramesSampled, int ThreadId)[plan.Count];
        // The ML pass runs whenever there is a classifier or a QR / URL OCR
        // check is on.
        bool mlPassNeeded = _classifier != null || options.QrEnabled || options.UrlOcrEnabled;

        // Split the heavy full-file passes off the chunks when there is more
        // than one chunk: Blanking/DeadPixel/line-up run in the blanking pass;
        // the container, HDR, caption and audio probes run in the stages pass.
        bool blankingPassNeeded = (options.BlankingEnabled || options.DeadPixelEnabled || options.LineUpWanted) && plan.Count > 1;
        // Only split off when there is more than one chunk. With a single chunk, that chunk is
        // First and runs the probes itself, because RunWholeFileProbes is First &&
        // !stagesPassNeeded.
        bool stagesPassNeeded = plan.Count > 1
            && (options.ContainerProbeEnabled || options.HdrEnabled || options.CaptionEnabled || options.CaptionWhisperEnabled
                || options.AudioLevelEnabled || options.AudioLanguageEnabled);

        // Per-source expected frame totals (chunks + whole-file passes).
        var windowTargets = new List<int>();
        foreach (var p in plan)
            windowTargets.Add(Math.Max(1, Math.Min(p.End + overlapFrames, totalFrames) - p.ExtStart));
        if (mlPassNeeded) windowTargets.Add(totalFrames); // ML pass
        if (blankingPassNeeded) windowTargets.Add(totalFrames); // blanking pass
        // The stages pass has no frame loop. It adds nothing to the combined total, but it still
        // takes the last aggregator slot.
        if (stagesPassNeeded) windowTargets.Add(0);             // stages pass: no frame loop
        var agg = progress != null
            ? new ChunkProgressAggregator(progress, plan.Count, mlPassNeeded, blankingPassNeeded, stagesPassNeeded,
                windowTargets.ToArray())
            : null;

        Task<QcReport>? mlTask = null;
        if (mlPassNeeded)
        {
            var mlOpts = BuildMlPassOptions(options, globalStartMs, localOutMs, hasClassifier: _classifier != null);
            // Started before the chunks, so the whole-file passes overlap with chunk work. A
            // failure or cancellation here surfaces only when the task is awaited during the
            // folds.
            mlTask = Task.Run(() =>
            {
                var src = OpenSource(wholeFilePassThreads);
                using (src)
                {
                    return new QcRunner(_classifier).RunAsync(
                        src, mlOpts, agg?.ForMl(), ct, sourceInfo: src as IYuvFrameSource).GetAwaiter().GetResult();
                }
            }, ct);
        }

        Task<QcReport>? blankTask = null;
        if (blankingPassNeeded)
        {
            var bOpts = BuildBlankingPassOptions(options, globalStartMs, localOutMs);
            blankTask = Task.Run(() =>
            {
                // Own decode; the audio window reader is only passed when a
                // line-up check wants it.
                var src = OpenSource(wholeFilePassThreads);
                using (src)
                {
                    // A null classifier keeps classification off in this pass. The audio reader is
                    // handed over only for line-up.
                    return new QcRunner(null).RunAsync(
                        src, bOpts, agg?.ForBlanking(), ct, sourceInfo: src as IYuvFrameSource,
                        audioWindows: bOpts.LineUpWanted ? audioWindowReader : null).GetAwaiter().GetResult();
                }
            }, ct);
        }

        Task<QcReport>? stagesTask = null;
        if (stagesPassNeeded)
        {
            var sOpts = BuildStagesPassOptions(options, globalStartMs, localOutMs);
            stagesTask = Task.Run(() =>
            {
                // Uses the plain factory, not a threaded one, since this pass decodes no frames.
                var src = sourceFactory();
                using (src)
                {
                    return new QcRunner(null).RunAsync(
                        src, sOpts, agg?.ForStages(), ct, sourceInfo: src as IYuvFrameSource,
                        speechTranscriber: speechTranscriber,
                        captionExtractor: captionExtractor,
                        audioWindows: audioWindowReader,
                        audioLanguage: audioLanguageDetector).GetAwaiter().GetResult();
                }
            }, ct);
        }

        // Bounded concurrency. When the caller passes an explicit
        // maxParallelism, use it verbatim; otherwise ⌊P/3⌋ (min 2, max 8).
        // Never more than the memory budget allows.
        int dop = maxParallelism > 0
            ? maxParallelism
            : Math.Clamp(Environment.ProcessorCount / 3, 2, 8);
        dop = Math.Min(dop, cap);

        // A single chunk or dop of 1 falls through to the sequential loop, which checks
        // cancellation between chunks.
        if (plan.Count > 1 && dop > 1)
        {
            int dopActual = Math.Min(dop, plan.Count);
            Console.WriteLine($"[ParallelQcRunner] CONCURRENT chunk execution (MaxDegreeOfParallelism={dopActual}).");
            await Parallel.ForEachAsync(plan, new ParallelOptions { MaxDegreeOfParallelism = dopActual, CancellationToken = ct },
                async (s, cct) =>
                {
                    await ProcessChunkAsync(s, cct).ConfigureAwait(false);
                }).ConfigureAwait(false);
        }
        else
        {
            Console.WriteLine("[ParallelQcRunner] SEQUENTIAL chunk execution (single chunk / dop=1).");
            foreach (var s in plan)
            {
                ct.ThrowIfCancellationRequested();
                await ProcessChunkAsync(s, ct).ConfigureAwait(false);
            }
        }

        var chunks = new List<QcChunkMerge.Chunk>(slots.Length);
        // Collects slots in plan order, leaving out any slot that was never set. The fold input is
        // therefore in timeline order whatever the finish order.
        foreach (var c in slots) if (c != null) chunks.Add(c);

        sw.Stop();

        // Pipeline-level telemetry: one roll-up line, then one line per chunk
        // with its frame count, thread id and wall time.
        try
        {
            long wall = sw.ElapsedMilliseconds;
            long sumChunkMs = 0;
            int totalFramesEmitted = 0;
            for (int i = 0; i < chunkTimings.Length; i++)
            {
                sumChunkMs += chunkTimings[i].ElapsedMs;
                totalFramesEmitted += chunkTimings[i].FramesSampled;
            }
            double aggFps = wall > 0 ? (double)totalFramesEmitted * 1000.0 / wall : 0.0;
            // The summed chunk wall time divided by total wall time shows how much chunk work
            // overlapped. It reads 0 when wall time is 0.
            double speedup = wall > 0 ? (double)sumChunkMs / wall : 0.0;
            Console.WriteLine(
                $"[ParallelQcRunner] roll-up: chunks={chunkTimings.Length} totalWallMs={wall} " +
                $"totalFrames={totalFramesEmitted} aggFps={aggFps:F2} " +
                $"sumChunkWallMs={sumChunkMs} effectiveSpeedup={speedup:F2}x");
            for (int i = 0; i < chunkTimings.Length; i++)
            {
                var (el, fr, tid) = chunkTimings[i];
                double cFps = el > 0 ? (double)fr * 1000.0 / el : 0.0;
                Console.WriteLine(
                    $"[ParallelQcRunner]   chunk[{i,2}] tid={tid,3} frames={fr,7} " +
                    $"wallMs={el,7} fps={cFps,7:F2}");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ParallelQcRunner] roll-up emit failed: " +
                $"{ex.GetType().Name}: {ex.Message}");
        }

        // The chunks are merged first, then the whole-file passes are folded in. Each fold
        // rebuilds the summary from all events, so the last fold's summary covers everything.
        var merged = QcChunkMerge.Merge(chunks, info, options, startedAt,
            totalFrames, options.SamplingMode, classifyFps,
            sw.Elapsed, globalStartMs, intervalMs);

        // Fold the blanking pass: blanking events into the Picture run record,
        // dead pixel / AS-11 / line-up events into their own run records.
        if (blankTask != null)
        {
            // Awaited only after the chunk merge. An exception from this pass is raised here.
            var blank = await blankTask.ConfigureAwait(false);
            merged = FoldBlanking(merged, blank, options);
        }

        // Fold the stages pass (its whole-file check ids replace the chunks').
        if (stagesTask != null)
        {
            var stages = await stagesTask.ConfigureAwait(false);
            merged = FoldStages(merged, stages, options);
        }

        // Fold the ML pass runs in (ML + Codes run records).
        if (mlTask != null)
        {
            var ml = await mlTask.ConfigureAwait(false);
            merged = FoldMlClassification(merged, ml);
        }

        return merged;

        // A thread count of 1 or less, or no threaded factory, falls back to the plain factory.
        IFrameSource OpenSource(int threads) =>
            threadedSourceFactory == null || threads <= 1
                ? sourceFactory()
                : threadedSourceFactory(threads);

            // Each call writes only slots[s.idx] and chunkTimings[s.idx], so concurrent chunks
            // share no writable element.
            async Task ProcessChunkAsync((int idx, int Start, int End, int ExtStart, long TStart, long TEnd, bool First) s, CancellationToken cct)
            {
                // Whole-file probes run only on the chunk that starts at the
                // In-point, and not at all when the stages pass owns them. The
                // ML checks and the split-off blanking checks are off for chunks.
                var chunkOpts = options with
                {
                    InPointMs = s.TStart,
                    OutPointMs = s.TEnd,
                    RunWholeFileProbes = s.First && !stagesPassNeeded,
                    ClassificationEnabled = false,
                    QrEnabled = false,
                    UrlOcrEnabled = false,
                    BlankingEnabled = !blankingPassNeeded && options.BlankingEnabled,
                    DeadPixelEnabled = !blankingPassNeeded && options.DeadPixelEnabled,
                    // AS-11 structure check rides the blanking pass when it runs.
                    As11CheckEnabled = !blankingPassNeeded && options.As11CheckEnabled,
                    // Line-up check rides the blanking pass when it runs.
                    LineUpPreset = blankingPassNeeded ? LineUpPreset.None : options.LineUpPreset,
                    // PSE warmup window for non-first chunks: the analyzer is fed
                    // the pre-roll before the chunk start so its state is warm at
                    // the boundary. The first chunk and runs without PSE need none.
                    PseWarmupMs = s.First || !options.PseEnabled ? 0 : (long)(PseWarmupSeconds * 1000.0)
                };

                IFrameSource src = OpenSource(chunkThreads);
                // Separate source for the PSE pre-roll window, only when this
                // chunk uses one.
                IFrameSource? warmSrc = chunkOpts.PseWarmupMs > 0
                    ? sourceFactory() : null;
                var chunkSw = Stopwatch.StartNew();
                int tid = Environment.CurrentManagedThreadId;
                try
                {
                    // Only pass the pre-computed cuts that fall in this chunk's
                    // time window.
                    IReadOnlyList<EditPoint>? preLocal = null;
                    if (preComputedCuts != null && preComputedCuts.Count > 0)
                    {
                        var kept = new List<EditPoint>();
                        foreach (var cut in preComputedCuts)
                            if (cut.StartMs >= s.TStart && cut.StartMs <= s.TEnd) kept.Add(cut);
                        preLocal = kept;
                    }
                    var chunkReport = await new QcRunner(null).RunAsync(
                        src, chunkOpts, agg?.For(s.idx), cct,
                        preLocal, sourceInfo: src as IYuvFrameSource,
                        // Speech, captions and audio probes are whole-file work:
                        // only the first chunk gets them, and none when the
                        // stages pass runs them.
                        speechTranscriber: s.First && !stagesPassNeeded ? speechTranscriber : null,
                        captionExtractor: s.First && !stagesPassNeeded ? captionExtractor : null,
                        audioWindows: s.First && !stagesPassNeeded ? audioWindowReader : null,
                        audioLanguage: s.First && !stagesPassNeeded ? audioLanguageDetector : null,
                        warmupSource: warmSrc).ConfigureAwait(false);
                    slots[s.idx] = new QcChunkMerge.Chunk(chunkReport, s.Start, s.End, s.ExtStart, s.First);
                    chunkSw.Stop();
                    // Falls back to the core frame count when the report gives no positive
                    // FramesSampled, for example when the report or its summary is null.
                    int framesEmitted = chunkReport?.Summary?.FramesSampled > 0
                        ? chunkReport.Summary.FramesSampled
                        : Math.Max(0, s.End - s.Start);
                    chunkTimings[s.idx] = (chunkSw.ElapsedMilliseconds, framesEmitted, tid);
                }
                finally
                {
                    // Runs on success, failure and cancellation, so both sources are always
                    // disposed.
                    src?.Dispose();
                    warmSrc?.Dispose();
                }
            }
    }

    private readonly OnnxClassifier? _classifier;

    // ---------- whole-file pass options ----------

    /// <summary>Options for the whole-file ML pass: classification (with edit
    /// and black-frame detection) when there is a classifier, QR / URL OCR as
    /// configured, every other analyzer off.</summary>
    private static AnalysisOptions BuildMlPassOptions(AnalysisOptions o, long globalStartMs, long globalEndMs, bool hasClassifier) =>
        o with
        {
            InPointMs = globalStartMs,
            OutPointMs = globalEndMs,
            RunWholeFileProbes = false,
            ClassificationEnabled = hasClassifier,
            EditDetectionEnabled = hasClassifier,
            BlackFrameEnabled = hasClassifier,
            BlankingEnabled = false,
            LevelStatsEnabled = false,
            PseEnabled = false,
            TemporalFreezeEnabled = false,
            CombingEnabled = false,
            CadenceEnabled = false,
            BandingEnabled = false,
            MacroblockEnabled = false,
            ContainerProbeEnabled = false,
            HdrEnabled = false,
            CaptionEnabled = false,
            CaptionWhisperEnabled = false,
            AudioLevelEnabled = false,
            AudioLanguageEnabled = false,
            QrEnabled = o.QrEnabled,
            UrlOcrEnabled = o.UrlOcrEnabled
        };

    /// <summary>Options for the whole-file blanking pass: blanking, dead pixel,
    /// AS-11 and line-up as configured, with edit detection on and every other
    /// analyzer off.</summary>
    private static AnalysisOptions BuildBlankingPassOptions(AnalysisOptions o, long globalStartMs, long globalEndMs) =>
        o with
        {
            InPointMs = globalStartMs,
            OutPointMs = globalEndMs,
            RunWholeFileProbes = false,
            BlankingEnabled = o.BlankingEnabled,
            DeadPixelEnabled = o.DeadPixelEnabled,
            As11CheckEnabled = o.As11CheckEnabled,
            LineUpPreset = o.LineUpPreset,
            EditDetectionEnabled = true,
            ClassificationEnabled = false,
            BlackFrameEnabled = false,
            LevelStatsEnabled = false,
            PseEnabled = false,
            TemporalFreezeEnabled = false,
            CombingEnabled = false,
            CadenceEnabled = false,
            BandingEnabled = false,
            MacroblockEnabled = false,
            ContainerProbeEnabled = false,
            HdrEnabled = false,
            CaptionEnabled = false,
            CaptionWhisperEnabled = false,
            AudioLevelEnabled = false,
            AudioLanguageEnabled = false,
            QrEnabled = false,
            UrlOcrEnabled = false
        };

    /// <summary>Options for the whole-file stages pass: whole-file probes only,
    /// no frame loop.</summary>
    private static AnalysisOptions BuildStagesPassOptions(AnalysisOptions o, long globalStartMs, long globalEndMs) =>
        o with
        {
            InPointMs = globalStartMs,
            OutPointMs = globalEndMs,
            RunWholeFileProbes = true,
            SkipFrameLoop = true,
            BlankingEnabled = false,
            EditDetectionEnabled = false,
            ClassificationEnabled = false,
            BlackFrameEnabled = false,
            LevelStatsEnabled = false,
            PseEnabled = false,
            TemporalFreezeEnabled = false,
            CombingEnabled = false,
            CadenceEnabled = false,
            BandingEnabled = false,
            MacroblockEnabled = false,
            QrEnabled = false,
            UrlOcrEnabled = false
        };

    // ---------- folds ----------

    /// <summary>Folds the stages pass into the merged report: the whole-file
    /// check ids are taken from the stages pass only (into the run record of
    /// the same domain), and its caption tracks, failed analyzers and file
    /// integrity are adopted.</summary>
    internal static QcReport FoldStages(QcReport baseReport, QcReport stagesReport, AnalysisOptions runOptions)
    {
        // Whole-file events from the chunks are dropped first, so the stages pass becomes the only
        // source of those check ids.
        var records = baseReport.RunRecords
            .Select(r => r with { Events = r.Events.Where(e => !IsWholeFileEvent(e)).ToList() })
            .ToList();
        foreach (var sr in stagesReport.RunRecords)
        {
            var owned = sr.Events.Where(IsWholeFileEvent).ToList();
            // Stage records with no whole-file events add nothing, including no empty record.
            if (owned.Count == 0) continue;
            int idx = records.FindIndex(r => r.Domain == sr.Domain);
            if (idx >= 0)
            {
                records[idx] = records[idx] with
                {
                    Events = records[idx].Events.Concat(owned).OrderBy(e => e.StartMs).ToList()
                };
            }
            else
            {
                records.Add(new RunRecord
                {
                    Domain = sr.Domain,
                    RunAt = sr.RunAt,
                    Options = runOptions,
                    Events = owned.OrderBy(e => e.StartMs).ToList()
                });
            }
        }

        var summary = QcReport.BuildSummary(
            records.SelectMany(r => r.Events).OrderBy(e => e.StartMs).ToList(),
            baseReport.EditPoints.Count, baseReport.Summary.AnalysisDuration, baseReport.Summary.FramesSampled,
            baseReport.Summary.SamplingMode, baseReport.Summary.ClassifyFps);
        var failed = (baseReport.FailedAnalyzers ?? Enumerable.Empty<string>())
            .Concat(stagesReport.FailedAnalyzers ?? Enumerable.Empty<string>())
            .Distinct()
            .ToList();
        return baseReport with
        {
            RunRecords = records,
            Summary = summary,
            CaptionTracks = stagesReport.CaptionTracks,
            FailedAnalyzers = failed.Count > 0 ? failed : null,
            FileIntegrity = stagesReport.FileIntegrity ?? baseReport.FileIntegrity
        };
    }

    /// <summary>Folds the blanking pass into the merged report: blanking events
    /// go into the Picture run record, dead pixel / AS-11 / line-up events into
    /// their own run records, replacing any copies the chunks produced.</summary>
    internal static QcReport FoldBlanking(QcReport baseReport, QcReport blankReport, AnalysisOptions runOptions)
    {
        // && binds tighter than ||. The blanking pass owns Picture when blanking is on, or when
        // neither dead pixel nor line-up is on.
        bool blankingOwnsPicture = runOptions.BlankingEnabled || !runOptions.DeadPixelEnabled && !runOptions.LineUpWanted;
        var blankingEvents = blankReport.RunRecords
            .SelectMany(r => r.Events)
            .Where(IsBlankingEvent)
            .OrderBy(e => e.StartMs)
            .ToList();
        // Blanking events and split-pass events from the chunks are removed, so only the blanking
        // pass's copies remain.
        var records = baseReport.RunRecords
            .Select(r => r with { Events = r.Events.Where(e => !IsBlankingEvent(e) && SplitPassDomainFor(e) == null).ToList() })
            .ToList();

        var groups = blankReport.RunRecords
            .SelectMany(r => r.Events)
            .Where(e => SplitPassDomainFor(e) != null)
            .GroupBy(e => SplitPassDomainFor(e)!);
        foreach (var grp in groups)
        {
            var events = grp.OrderBy(e => e.StartMs).ToList();
            int idx = records.FindIndex(r => r.Domain == grp.Key);
            if (idx >= 0)
            {
                records[idx] = records[idx] with
                {
                    Events = records[idx].Events.Concat(events).OrderBy(e => e.StartMs).ToList()
                };
            }
            else
            {
                records.Add(new RunRecord
                {
                    Domain = grp.Key,
                    RunAt = blankReport.RunRecords.FirstOrDefault()?.RunAt ?? baseReport.RunAt,
                    Options = runOptions,
                    Events = events
                });
            }
        }

        // An existing Picture record takes the blanking events whether or not blanking owns
        // Picture. Only a new Picture record needs ownership.
        int pictureIdx = records.FindIndex(r => r.Domain == "Picture");
        if (pictureIdx >= 0)
        {
            records[pictureIdx] = records[pictureIdx] with
            {
                Events = records[pictureIdx].Events.Concat(blankingEvents).OrderBy(e => e.StartMs).ToList()
            };
        }
        else if (blankingOwnsPicture)
        {
            records.Add(new RunRecord
            {
                Domain = "Picture",
                RunAt = blankReport.RunRecords.FirstOrDefault()?.RunAt ?? baseReport.RunAt,
                Options = runOptions,
                Events = blankingEvents
            });
        }

        var summary = QcReport.BuildSummary(
            records.SelectMany(r => r.Events).OrderBy(e => e.StartMs).ToList(),
            baseReport.EditPoints.Count, baseReport.Summary.AnalysisDuration, baseReport.Summary.FramesSampled,
            baseReport.Summary.SamplingMode, baseReport.Summary.ClassifyFps);
        var failed = (baseReport.FailedAnalyzers ?? Enumerable.Empty<string>())
            .Concat(blankReport.FailedAnalyzers ?? Enumerable.Empty<string>())
            .Distinct()
            .ToList();
        return baseReport with
        {
            RunRecords = records,
            Summary = summary,
            BlankingProgram = blankingOwnsPicture ? blankReport.BlankingProgram : baseReport.BlankingProgram,
            FailedAnalyzers = failed.Count > 0 ? failed : null
        };
    }

    /// <summary>Replaces the ML and Codes run records with the ML pass's ones
    /// (when it produced any) and rebuilds the summary.</summary>
    private static QcReport FoldMlClassification(QcReport baseReport, QcReport mlReport)
    {
        var mlRecords = mlReport.RunRecords
            .Where(r => r.Domain == MlDomain || r.Domain == CodesDomain)
            .ToList();
        // With no ML or Codes records the report is returned unchanged, and the chunks' records
        // remain.
        if (mlRecords.Count == 0)
            return baseReport;

        var records = baseReport.RunRecords
            .Where(r => r.Domain != MlDomain && r.Domain != CodesDomain)
            .ToList();
        // The ML records are appended after the others, so record order changes. Events inside the
        // summary are still sorted by start.
        records.AddRange(mlRecords);
        var summary = QcReport.BuildSummary(
            records.SelectMany(r => r.Events).OrderBy(e => e.StartMs).ToList(),
            baseReport.EditPoints.Count, baseReport.Summary.AnalysisDuration, baseReport.Summary.FramesSampled,
            baseReport.Summary.SamplingMode, baseReport.Summary.ClassifyFps);
        return baseReport with { RunRecords = records, Summary = summary };
    }

    internal static bool IsWholeFileEvent(QcEvent e) =>
        QcChunkMerge.IsWholeFileCheckId(e.CheckId);

    internal static bool IsBlankingEvent(QcEvent e) =>
        e.CheckId.StartsWith("blanking.", StringComparison.Ordinal);

    /// <summary>Run-record domain of an event the blanking pass owns outside
    /// the Picture record, or null.</summary>
    internal static string? SplitPassDomainFor(QcEvent e)
    {
        // Dead pixel events go to Artifacts. AS-11 and line-up events go to Container. All other
        // check ids stay where the chunks put them.
        if (e.CheckId == "artifact.dead_pixel")
            return "Artifacts";
        if (e.CheckId.StartsWith("container.as11_", StringComparison.Ordinal)
            || e.CheckId.StartsWith("container.lineup_", StringComparison.Ordinal))
            return "Container";
        return null;
    }

    /// <summary>
    /// Shared progress aggregator. Each chunk and each whole-file pass reports
    /// through its own slot; the aggregator sums current / total / scene cuts
    /// over all slots and reports one combined progress event.
    /// </summary>
    internal sealed class ChunkProgressAggregator
    {
        private readonly IProgress<CheckProgress> _sink;
        private readonly int _n;            // chunkCount [+ml] [+blanking] [+stages]
        private readonly int _chunkCount;  // chunks occupy [0, chunkCount), ML/blanking/stages at the tail
        private readonly bool _hasMl;
        private readonly int[] _curr;
        private readonly int[] _tot;
        private readonly int[] _cuts;
        // Latest group progress reported by each slot.
        private readonly IReadOnlyList<GroupProgress>?[] _groups;
        private string _tc = string.Empty;
        private readonly object _lock = new();
        private readonly MonotonicProgress _mono = new();
        private readonly bool _hasBlank;
        private readonly bool _hasStages;

        public ChunkProgressAggregator(IProgress<CheckProgress> sink, int chunkCount, bool hasMl,
            bool hasBlanking = false, bool hasStages = false, int[]? expectedTotals = null)
        {
            _sink = sink;
            _chunkCount = chunkCount;
            _hasMl = hasMl;
            _hasBlank = hasBlanking;
            _hasStages = hasStages;
            // Slot layout is chunks first, then ML, blanking and stages, each present only if
            // enabled. Example: 4 chunks with ML and stages give _n = 6, with ML at 4 and stages
            // at 5. expectedTotals must follow the same order.
            _n = chunkCount + (hasMl ? 1 : 0) + (hasBlanking ? 1 : 0) + (hasStages ? 1 : 0);
            _curr = new int[_n];
            _tot = new int[_n];
            _cuts = new int[_n];
            _groups = new IReadOnlyList<GroupProgress>?[_n];
            // Pre-seed each slot's denominator before the first progress tick,
            // so the combined total is not locked in while some slots still
            // report 0.
            if (expectedTotals != null)
                for (int i = 0; i < _n && i < expectedTotals.Length; i++)
                    _tot[i] = Math.Max(0, expectedTotals[i]);
        }

        /// <summary>
        /// No range check. idx must be a chunk index below chunkCount.
        /// </summary>
        public IProgress<CheckProgress> For(int idx) =>
            new Slot(this, idx);

        public IProgress<CheckProgress>? ForMl() =>
            _hasMl ? new Slot(this, _chunkCount) : null;

        public IProgress<CheckProgress>? ForBlanking() =>
            _hasBlank ? new Slot(this, _chunkCount + (_hasMl ? 1 : 0)) : null;

        /// <summary>The stages pass's aggregator slot. Always outermost
        /// (index _n-1).</summary>
        public IProgress<CheckProgress>? ForStages() =>
            _hasStages ? new Slot(this, _n - 1) : null;

        private void Report(int idx, CheckProgress cp)
        {
            int current, seedTotal, cutsTotal;
            string tc;
            IReadOnlyList<GroupProgress>? merged;
            lock (_lock)
            {
                if (cp.Groups != null) _groups[idx] = cp.Groups;
                // The stages slot index is passed when that pass exists, otherwise 0.
                merged = GroupProgressMerge.Merge(_groups, _hasStages ? _n - 1 : 0);

                // Ticks with no total keep the slot's seeded denominator. Current only grows
                // within a slot, while the total takes the latest reported value.
                if (cp.Total > 0)
                {
                    _curr[idx] = Math.Max(_curr[idx], cp.Current);
                    _tot[idx] = cp.Total;
                }
                // Scene cuts are a per-slot running total, so they are replaced rather than added.
                _cuts[idx] = cp.SceneCutsTotal;
                if (!string.IsNullOrEmpty(cp.CurrentTimecode)) _tc = cp.CurrentTimecode;

                current = 0;
                seedTotal = 0;
                cutsTotal = 0;
                // The sums are taken under the lock, so each report sees one consistent snapshot.
                for (int j = 0; j < _n; j++) { current += _curr[j]; seedTotal += _tot[j]; cutsTotal += _cuts[j]; }
                tc = _tc;
            }
            // At least 1, so the fraction below never divides by zero.
            int m = Math.Max(seedTotal, 1);
            // The combined fraction goes through _mono, then is scaled back to frames against m.
            current = (int)Math.Round(_mono.Next(current / (double)m) * m);
            // Estimate the remaining time once at least 10 frames are done and
            // some time has elapsed.
            TimeSpan? est = null;
            if (current >= 10
                && cp.Elapsed.TotalSeconds > 0)
            {
                double fraction = current / (double)m;
                if (fraction > 0.0 && fraction < 1.0)
                {
                    // Linear extrapolation. Example: 60 s elapsed at 25% done leaves 180 s.
                    var remainingFromElapsed = cp.Elapsed.TotalSeconds * (1.0 - fraction) / fraction;
                    // Keeps TimeSpan.FromSeconds within range for tiny fractions.
                    if (remainingFromElapsed >= 0.0 && remainingFromElapsed < TimeSpan.MaxValue.TotalSeconds)
                        est = TimeSpan.FromSeconds(remainingFromElapsed);
                }
            }
            // Reported outside the lock, so a slow sink does not hold up other slots.
            _sink.Report(new CheckProgress
            {
                Phase = AnalysisPhase.Pass1Classification,
                Current = current,
                Total = m,
                CurrentTimecode = tc,
                Message = $"Parallel QC: {current} / {m} frames ({_chunkCount} chunks" + (_hasMl ? " + AI" : "") + ")",
                SceneCutsTotal = cutsTotal,
                LatestCutScore = cp.LatestCutScore,
                LatestBlankingMaxDev = cp.LatestBlankingMaxDev,
                Elapsed = cp.Elapsed,
                Estimated = est,
                Groups = merged
            });
        }

        private sealed class Slot : IProgress<CheckProgress>
        {
            private readonly ChunkProgressAggregator _agg;
            private readonly int _idx;
            public Slot(ChunkProgressAggregator agg, int idx)
            {
                _agg = agg;
                _idx = idx;
            }

            public void Report(CheckProgress value) => _agg.Report(_idx, value);
        }
    }
}

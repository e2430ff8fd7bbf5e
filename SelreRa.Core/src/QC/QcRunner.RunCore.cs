/*
 * Runs one quality-control pass over an opened frame source and turns the results into a QcReport.
 * A single loop reads each frame between the clamped in and out points, either by seeking or by
 * reading sequentially. For each frame it detects scene cuts from luma and chroma differences,
 * hands the picture (and a YUV copy when one is fetched) to every enabled per-frame analyzer, and
 * queues frames for batched classification through the shared RunContext. After the loop each
 * analyzer is drained and its events are concatenated and re-sorted by start time, with
 * black-frame ranges used to suppress overlapping findings. Whole-file probes then add their
 * events: container, frame timing, timecode, the hash that ran beside the loop, decode errors, HDR
 * metadata, captions and audio. Line-up checks follow, close runs are merged, missing thumbnails
 * are captured, and the report is built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SelreRa.Core.Common;
using SelreRa.Core.Decode;
using SelreRa.Core.Imaging;
using SelreRa.Core.Inference;
using SelreRa.Core.Mxf;
using SelreRa.Core.Reports;
using SelreRa.Core.TimedText;
using SelreRa.Core.Timecode;

namespace SelreRa.Core.QC;

public sealed partial class QcRunner
{
    /// <summary>
    /// Single pass over the file: every per-frame check runs on each decoded frame,
    /// then the whole-file probes (container, timecode, integrity, HDR metadata,
    /// captions, audio, line-up) run and the report is assembled.
    /// </summary>
    private async Task<QcReport> RunCoreAsync(
        IFrameSource source,
        AnalysisOptions? options = null,
        IProgress<CheckProgress>? progress = null,
        CancellationToken ct = default,
        IAudioLanguageDetector? audioLanguageDetector = null,
        ISpeechTranscriber? speechTranscriber = null,
        ICaptionTrackExtractor? captionExtractor = null,
        IAudioWindowReader? audioWindowReader = null,
        IYuvFrameSource? yuvSource = null,
        IReadOnlyList<EditPoint>? preComputedCuts = null,
        IFrameSource? pseWarmupSource = null)
    {
        options ??= AnalysisOptions.Default;
        // RunContext carries the values the helper methods on state read and write during the run,
        // such as edit points, pending frames, completed runs and thumbnails. It is created first
        // so the hash job and the progress reporters can share the same object.
        var state = new RunContext { runner = this, options = options, progress = progress, ct = ct };

        // A tiling configuration is checked before any decoding starts. Validate returns an error
        // text when the configuration is invalid and null when it is usable, so a bad
        // configuration fails the run immediately instead of part-way through.
        if (options.Tiling is not null)
        {
            var tilingError = options.Tiling.Validate();
            if (tilingError is not null)
            {
                throw new InvalidOperationException(
                    $"QcRunner: invalid TilingConfig -- {tilingError}");
            }
        }

        // The `!= true` test treats a null Info and CanPlay=false alike. The caller must open the
        // source first, because every later step reads dimensions, fps and duration from Info.
        if (source.Info?.CanPlay != true)
        {
            throw new InvalidOperationException(
                "QcRunner: IFrameSource is not ready (Info == null or CanPlay=false). "
                + "Call OpenAsync() on the frame source before running analysis.");
        }

        // An audio-only source skips the per-frame loop; the whole-file and audio passes still run.
        var info = source.Info!;
        // Every interval, timecode and frame-count calculation divides by fps. A source that
        // reports zero or a negative rate therefore falls back to 24, which keeps intervalMs at
        // about 41.7 ms instead of infinity.
        var fps = info.Fps > 0 ? info.Fps : 24.0;
        // A 0x0 picture or SkipFrameLoop turns the per-frame loop off entirely (the while loop
        // tests hasVideo). The two log branches only tell apart why it was skipped.
        var hasVideo = info.Width > 0 && info.Height > 0 && !options.SkipFrameLoop;
        if (!hasVideo && options.SkipFrameLoop)
        {
            Console.WriteLine("[QcRunner] stage pass: the per-frame loop is skipped; only the whole-file stages run.");
        }
        else if (!hasVideo)
        {
            Console.WriteLine($"[QcRunner] AUDIO-ONLY source (no video stream, 0x0): skipping all per-frame video analysis; running enabled audio passes only.");
        }

        // The blanking checker can be null when blanking is not enabled. Every later use tests for
        // null, including the YUV-fetch gate and the post-loop drains.
        var blanking = BlankingChecker.FromOptions(options, info.Width, info.Height, fps);

        // The media probe runs only when some enabled check needs it and the source has a file
        // path. Otherwise mediaProbe stays null, and each analyzer factory below receives null.
        var needsProbe = NeedsMediaProbe(options);
        MediaProbeResult? mediaProbe = !needsProbe || string.IsNullOrEmpty(info.FilePath)
            ? null
            : MediaProbe.Probe(info.FilePath, null, null, options.HdrEnabled);

        var levelStats = SignalStatsAnalyzer.FromOptions(options, mediaProbe, fps);

        // File integrity hashing runs on its own task beside the frame loop and is awaited afterwards.
        Task<FileHashResult>? hashTask = null;
        IReadOnlyList<ChecksumEntry> checksums = Array.Empty<ChecksumEntry>();
        // The progress loop in the whole-file section reads element 0 of this array and multiplies
        // it by 100 to show a percentage while it waits for the hash task to finish.
        var hashFraction = state.hashFraction;
        // Hashing starts only when container probing, file integrity and whole-file probes are all
        // on and the file exists on disk. When any of these is off, hashTask stays null and the
        // integrity step later is skipped.
        if (options.ContainerProbeEnabled && options.FileIntegrityEnabled && options.RunWholeFileProbes
            && !string.IsNullOrEmpty(info.FilePath) && File.Exists(info.FilePath))
        {
            checksums = ChecksumSidecar.Find(info.FilePath);
            var wanted = FileIntegrityCheck.Wanted(checksums).ToList();
            var hashPath = info.FilePath;
            // The path and wanted list are copied into locals so the closure does not depend on
            // later changes to info or checksums. The task is started with the run's token and is
            // awaited only after the frame loop, so hashing overlaps the decode work.
            hashTask = Task.Run(() => new FileHashJob { hashPath = hashPath, wanted = wanted, state = state }.ComputeHash(), ct);
            Console.WriteLine($"[QcRunner] File integrity: hashing started ({checksums.Count} manifest entr{(checksums.Count == 1 ? "y" : "ies")} beside the file; SHA-256{(wanted.Count > 0 ? " and " + string.Join(", ", wanted) : "")})");
        }

        // Each analyzer factory may return null when its check is off. Every per-frame call and
        // every drain after the loop is guarded by a null test, so a disabled check costs nothing
        // in the loop.
        var pse = PseAnalyzer.FromOptions(options, mediaProbe, fps);
        var hdrLight = HdrLightLevelAnalyzer.FromOptions(options, mediaProbe, fps);
        var freeze = TemporalFreezeAnalyzer.FromOptions(options, mediaProbe, fps);
        var blackFrames = BlackFrameAnalyzer.FromOptions(options, mediaProbe, fps);
        var interlace = InterlaceArtifactAnalyzer.FromOptions(options, mediaProbe, fps);
        var banding = BandingAnalyzer.FromOptions(options, mediaProbe, fps);
        var macroblock = MacroblockAnalyzer.FromOptions(options, mediaProbe, fps);
        var deadPixelWanted = hasVideo && options.DeadPixelEnabled;

        As11Metadata? as11 = null;
        var lineUpWanted = false;
        // Line-up is measured only when the run starts at the beginning of the file (InPointMs <=
        // 0), there is video and a file path, and line-up is requested. It is wanted when AS-11
        // declarations were read or a non-default preset is set, since without either there is
        // nothing to compare against.
        if (hasVideo && options.LineUpWanted && options.InPointMs <= 0d && !string.IsNullOrEmpty(info.FilePath))
        {
            as11 = As11Metadata.Read(info.FilePath);
            lineUpWanted = as11 != null || options.LineUpPreset != default;
            Console.WriteLine($"[LineUp] {(as11 != null ? "AS-11 declarations read" : "no AS-11 declarations")}; preset {options.LineUpPreset}; {(lineUpWanted ? "measuring" : "nothing to check")}.");
        }

        var lineUpFrames = new List<LineUpFrame>();
        DeadPixelAnalyzer? deadPixels = null;
        byte[]? deadPixelLuma = null;
        var qr = QrCodeAnalyzer.FromOptions(options, mediaProbe, fps);
        var urlOcr = UrlOcrAnalyzer.FromOptions(options, mediaProbe, fps);

        var durationMs = info.DurationMs;
        // Negative in and out points mean "not set". For example, with a 60000 ms file, In=-1 and
        // Out=90000 become 0 and 60000. In=70000 becomes 60000, and Out is then clamped to at
        // least In, giving an empty 0 ms range.
        var inMs = options.InPointMs >= 0d ? (long)options.InPointMs : 0L;
        var outMs = options.OutPointMs >= 0d ? (long)options.OutPointMs : durationMs;
        inMs = Math.Clamp(inMs, 0L, durationMs);
        outMs = Math.Clamp(outMs, inMs, durationMs);
        if (inMs > 0L || outMs < durationMs)
        {
            Console.WriteLine($"[QcRunner] In/Out range active: {inMs}ms -> {outMs}ms " + $"(full file = {durationMs}ms)");
        }

        // Decoding steps at the source frame interval, while classification may run slower. In
        // Throttled mode with ThrottleFps=2, classifyIntervalMs is 500. The 0.1 floor caps that
        // interval at 10000 ms, so a zero or negative throttle rate cannot divide by zero.
        var intervalMs = 1000d / fps;
        var classifyFps = options.SamplingMode == SamplingMode.Throttled ? Math.Max(0.1, options.ThrottleFps) : fps;
        var classifyIntervalMs = 1000d / classifyFps;
        var nextClassifyMs = inMs;

        try
        {
            // Environment logging sits in its own try block so a failure here only prints a
            // message and never stops the analysis.
            var process = Process.GetCurrentProcess();
            var asmVersion = "?";
            try
            {
                // The version text falls back in order: informational version, file version,
                // assembly name version, and finally "?". The empty catch keeps a reflection
                // failure from losing the rest of the environment line.
                var asm = Assembly.GetEntryAssembly() ?? typeof(QcRunner).Assembly;
                var informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                if (informational != null && !string.IsNullOrWhiteSpace(informational.InformationalVersion))
                {
                    asmVersion = informational.InformationalVersion;
                }
                else
                {
                    var fileVersion = asm.GetCustomAttribute<AssemblyFileVersionAttribute>();
                    if (fileVersion != null && !string.IsNullOrWhiteSpace(fileVersion.Version))
                    {
                        asmVersion = fileVersion.Version;
                    }
                    else
                    {
                        asmVersion = asm.GetName().Version?.ToString() ?? "?";
                    }
                }
            }
            catch
            {
            }

            // Byte counts are divided by 1048576 (bytes per MiB). When the system memory query
            // fails, the RAM fields stay at 0 rather than aborting the log line.
            var workingSetMb = process.WorkingSet64 / 1048576L;
            ulong ramMb = 0ul;
            ulong freeRamMb = 0ul;
            if (SystemMemory.TryGetTotalAndAvailablePhysicalBytes(out var totalBytes, out var availableBytes))
            {
                ramMb = totalBytes / 1048576ul;
                freeRamMb = availableBytes / 1048576ul;
            }
            Console.WriteLine($"[Perf.Env] host={Environment.MachineName} os=\"{Environment.OSVersion.VersionString}\" " + $"cores={Environment.ProcessorCount} ramMB={ramMb} freeRamMB={freeRamMb} " + $"workingSetMB={workingSetMb} asmVersion={asmVersion} pid={process.Id}");
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Perf.Env] capture failed: " + ex.GetType().Name + ": " + ex.Message);
        }

        // These baselines let the Perf.GC line after the loop report only the collections and
        // allocations made during this run.
        var gen0Start = GC.CollectionCount(0);
        var gen1Start = GC.CollectionCount(1);
        var gen2Start = GC.CollectionCount(2);
        var allocStart = GC.GetTotalAllocatedBytes(false);
        var perfStart = Stopwatch.GetTimestamp();

        Console.WriteLine($"[QcRunner] SamplingMode = {options.SamplingMode}; " + $"decode = every frame @ {fps:F3} fps; " + $"classify @ {classifyFps:F3} fps " + $"(interval {classifyIntervalMs:F1} ms).");
        Console.WriteLine($"[QcRunner] Cut detection thresholds: " + $"luma>{options.EditMadThreshold:F1} OR chroma>{options.EditChromaMadThreshold:F1}; " + $"per-frame MAD trace = {(options.LogPerFrameMad ? "ON ([QcRunner.MAD] lines per frame)" : "OFF")}");

        var rangeMs = outMs - inMs;
        // The total is used for progress and is at least 1. For example, a 10000 ms range at 25
        // fps has intervalMs 40, giving floor(10000/40) = 250 frames. An empty range reports 1.
        var totalFrames = rangeMs > 0L ? Math.Max(1, (int)Math.Floor(rangeMs / intervalMs)) : 1;
        // The gap tolerance for MergeCloseRuns is three frame durations. At 25 fps, 3000/25 rounds
        // to 120 ms. At 23.976 fps, 125.125 rounds to 125 ms.
        var mergeToleranceMs = (long)Math.Round(3000d / fps);
        var runAt = DateTime.UtcNow;
        var stopwatch = Stopwatch.StartNew();
        // The tracker is told whether a classifier exists, and it starts the frame-loop groups
        // now. The whole-file stages later Begin, Done or Fail their own group keys on the same
        // tracker.
        var groupTracker = new GroupProgressTracker(options, _classifier != null);
        groupTracker.Begin(GroupProgressTracker.FrameLoopKeys);
        // The initial capacity matches the 16-frame flush threshold used inside the loop.
        var pendingFrames = new List<PendingFrame>(16);

        // These per-phase millisecond and allocation counters are added to on each frame. They are
        // printed only in the perf summary after the loop and never affect analysis results.
        long msDecode = 0L, msYuvFetch = 0L, msCut = 0L, msBlanking = 0L, msSignal = 0L;
        long msPse = 0L, msTemporal = 0L, msBlackFrame = 0L, msInterlace = 0L, msClassifyFlush = 0L;
        var classifyBatches = 0;
        long msQr = 0L, msUrlOcr = 0L;
        long allocDecode = 0L, allocCut = 0L, allocBlanking = 0L, allocTemporal = 0L, allocBlackFrame = 0L;
        var phaseWatch = new Stopwatch();
        long allocMark = 0L;

        Console.WriteLine($"[QcRunner] frame source: {source.GetType().Name} " + $"({source.Info?.Width ?? 0}x{source.Info?.Height ?? 0} " + $"@{source.Info?.Fps:F3}fps)");
        Console.WriteLine($"[QcRunner] VerboseClassificationLog = {options.VerboseClassificationLog}");

        StreamWriter? verboseWriter = null;
        string? verboseLogPath = null;
        // The verbose log is written as JSON lines under the local application data folder. It is
        // named from the source file stem and a local time stamp, and the false argument
        // overwrites an existing file. If opening fails, both the writer and the path are reset to
        // null and the run continues without the log.
        if (options.VerboseClassificationLog)
        {
            try
            {
                var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Raldenix", "verbose-classifications");
                Directory.CreateDirectory(logDir);
                var stem = !string.IsNullOrEmpty(info.FilePath) ? Path.GetFileNameWithoutExtension(info.FilePath) : "unknown";
                var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                verboseLogPath = Path.Combine(logDir, stem + "-" + stamp + ".jsonl");
                verboseWriter = new StreamWriter(verboseLogPath, false, global::System.Text.Encoding.UTF8);
                Console.WriteLine("[QcRunner] Verbose classification log -> " + verboseLogPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[QcRunner] Failed to open verbose classification log: " + ex.Message);
                verboseWriter = null;
                verboseLogPath = null;
            }
        }
        else
        {
            Console.WriteLine("[QcRunner] Verbose classification log disabled (set verboseClassificationLog=true in qc-settings.json to enable).");
        }

        var completedRuns = new List<CompletedRun>();
        var editIndices = new HashSet<int>();
        var editPointRecords = new List<EditPoint>();
        // When cuts from an earlier run are supplied, they seed the edit sets directly and the
        // per-frame MAD pass is skipped. framesWithEdits then starts at the cached count instead
        // of 0.
        var usingCachedCuts = preComputedCuts != null;
        if (usingCachedCuts)
        {
            foreach (var cachedCut in preComputedCuts!)
            {
                editIndices.Add(cachedCut.FrameNumber);
                editPointRecords.Add(cachedCut);
            }
            Console.WriteLine($"[QcRunner] S2.5.3 cache: reusing {preComputedCuts.Count} scene cuts (per-frame MAD pass skipped).");
        }

        // The Y, Cb and Cr plane buffers for the current and previous frames are swapped after
        // each MAD pass, so only two sets of planes exist at any time.
        float[]? prevY = null, curY = null, prevCb = null, curCb = null, prevCr = null, curCr = null;
        var frameIndex = 0;
        state.framesWithEdits = usingCachedCuts ? editPointRecords.Count : 0;
        // Decode failures are grouped by identical exception message. This lets a long run of the
        // same error be logged once at the start, every 50th repeat, and once when it ends.
        string? lastFailureMessage = null;
        long streakStartMs = 0L;
        var failureStreak = 0;
        // Human-readable notes about checks that could not run or finish. These become
        // report.FailedAnalyzers, and a decoded-frame failure count is inserted first at the end.
        var failedAnalyzers = new List<string>();
        var sampledFrames = 0;
        var failedFrames = 0;
        // These fields are copied onto the shared context because the batch processor, edit-point
        // recorder and event builders on state read them rather than receiving arguments.
        state.info = info;
        state.fps = fps;
        state.intervalMs = intervalMs;
        state.totalFrames = totalFrames;
        state.stopwatch = stopwatch;
        state.groupTracker = groupTracker;
        state.verboseWriter = verboseWriter;
        state.completedRuns = completedRuns;
        state.pendingFrames = pendingFrames;
        state.editIndices = editIndices;
        state.editPointRecords = editPointRecords;

        // A cut seen in only one field is held one frame so the other field can complete it.
        var pendingFieldCut = false;
        var pendingFieldFrame = 0;
        long pendingFieldMs = 0L;
        double pendingFieldLumaMad = 0d;
        double pendingFieldChromaMad = 0d;
        var pendingFieldTop = false;
        // This holds the recent luma MADs used as the baseline for adaptive cut detection. It is
        // trimmed to AdaptiveCutWindow entries after each comparison.
        var recentMads = new Queue<double>();

        // PSE warm-up: frames before the in-point prime the flash history with negative indices.
        if (hasVideo && pse != null && pseWarmupSource != null && options.PseWarmupMs > 0L && intervalMs > 0d)
        {
            // A warm-up source that also yields YUV lets the flash history be primed from native
            // pixels. Otherwise only bitmaps are used.
            var warmupYuvSource = pseWarmupSource as IYuvFrameSource;
            // Warm-up length is rounded up to whole frames. For example, PseWarmupMs=1000 at 40 ms
            // per frame gives 25 warm-up frames with indices -25 through -1.
            var warmupFrames = (int)Math.Ceiling(options.PseWarmupMs / intervalMs);
            for (var i = -warmupFrames; i < 0; i++)
            {
                // Positions are counted back from the in-point, and any before the file start are
                // skipped. With inMs=500 and 40 ms frames, i=-25 gives -500 (skipped), while i=-12
                // gives 500-480=20 ms.
                var warmupMs = inMs + (long)(i * intervalMs);
                if (warmupMs < 0L)
                {
                    continue;
                }
                ct.ThrowIfCancellationRequested();

                RaldenixImage? warmupFrame;
                try
                {
                    warmupFrame = await pseWarmupSource.GetFrameAtAsync(warmupMs, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    continue;
                }
                if (!warmupFrame.HasValue)
                {
                    continue;
                }

                YuvFrame? warmupYuv = null;
                if (warmupYuvSource != null)
                {
                    try
                    {
                        warmupYuv = await warmupYuvSource.GetYuvFrameAtAsync(warmupMs, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch
                    {
                        warmupYuv = null;
                    }
                }

                var warmupTc = SmpteTimecode.FromSeconds(warmupMs / 1000d, fps);
                // The YUV path is chosen only for a non-RGB-native frame, matching the rule used
                // in the main loop. RGB-native or missing YUV falls back to the decoded bitmap.
                if (warmupYuv != null && !warmupYuv.IsRgbNative)
                {
                    pse.CheckYuvFrame(warmupYuv, i, warmupMs, warmupTc);
                }
                else
                {
                    pse.CheckFrame(warmupFrame.Value, i, warmupMs, warmupTc);
                }
            }
        }

        // This luma buffer is shared by the interlace, banding and macroblock analyzers. It is
        // reused across frames and reallocated only when the frame size changes.
        byte[]? sharedLuma = null;
        var sequential = source as ISequentialFrameSource;
        var decodeMisses = 0;
        // lastPositionMs carries the previous frame's position forward, so the sequential path can
        // step past a missed frame without a seek.
        var lastPositionMs = inMs;

        while (hasVideo)
        {
            // The first frame is reached by seeking to inMs even when the source can read
            // sequentially. After that a sequential source is read with GetNextFrameAsync, and its
            // position comes from the decoder rather than from frameIndex * intervalMs.
            var useSequential = sequential != null && frameIndex > 0;
            var positionMs = useSequential ? lastPositionMs : inMs + (long)(frameIndex * intervalMs);
            // In seek mode the loop ends once the computed position passes the out point.
            // Sequential mode checks the decoded position after the read instead.
            if (!useSequential && positionMs > outMs)
            {
                break;
            }
            ct.ThrowIfCancellationRequested();

            RaldenixImage? frame = null;
            // Sampled frames are counted before the decode attempt, so failed reads are included.
            // The final report uses this count as the denominator for failedFrames.
            sampledFrames++;
            try
            {
                phaseWatch.Restart();
                allocMark = GC.GetTotalAllocatedBytes(false);
                frame = useSequential
                    ? await sequential!.GetNextFrameAsync(ct).ConfigureAwait(false)
                    : await source.GetFrameAtAsync(positionMs, ct).ConfigureAwait(false);
                msDecode += phaseWatch.ElapsedMilliseconds;
                allocDecode += GC.GetTotalAllocatedBytes(false) - allocMark;
                // A successful read after failures closes the streak. The logged end of the range
                // is one frame interval (rounded up) before the current position.
                if (failureStreak > 0)
                {
                    Console.WriteLine($"[QcRunner] GetFrameAtAsync recovered after {failureStreak} " + $"consecutive failure(s) ({streakStartMs}..{positionMs - (long)Math.Ceiling(intervalMs)}ms).");
                    lastFailureMessage = null;
                    failureStreak = 0;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                failedFrames++;
                // Identical messages extend the streak and are logged only on every 50th repeat. A
                // new message first closes the old streak, logs the new failure and starts
                // counting from 1.
                if (ex.Message == lastFailureMessage)
                {
                    failureStreak++;
                    if (failureStreak % 50 == 0)
                    {
                        Console.WriteLine($"[QcRunner] GetFrameAtAsync still failing -- {failureStreak} consecutive " + $"(streak started at {streakStartMs}ms, now at {positionMs}ms).");
                    }
                }
                else
                {
                    if (failureStreak > 0)
                    {
                        Console.WriteLine($"[QcRunner] GetFrameAtAsync prior streak ended: {failureStreak} consecutive failures " + $"({streakStartMs}..{positionMs - (long)Math.Ceiling(intervalMs)}ms).");
                    }
                    Console.WriteLine($"[QcRunner] GetFrameAtAsync failed at {positionMs}ms: {ex.Message}");
                    lastFailureMessage = ex.Message;
                    streakStartMs = positionMs;
                    failureStreak = 1;
                }
            }

            // In sequential mode a decoded frame takes its position from the decoder and resets
            // the miss counter. A miss ends the loop at end of stream or after 50 consecutive
            // misses.
            if (useSequential)
            {
                if (frame.HasValue)
                {
                    positionMs = sequential!.LastFramePositionMs;
                    decodeMisses = 0;
                }
                else
                {
                    if (sequential!.EndOfStream)
                    {
                        break;
                    }
                    if (++decodeMisses >= 50)
                    {
                        Console.WriteLine("[QcRunner] 50 consecutive frames could not be decoded; stopping.");
                        break;
                    }
                    // After a miss the position is stepped forward by one interval rounded up (40
                    // ms stays 40, 41.708 becomes 42). This keeps the out-point test moving even
                    // though no frame was read.
                    positionMs = lastPositionMs + (long)Math.Ceiling(intervalMs);
                }
                if (positionMs > outMs)
                {
                    break;
                }
            }
            else if (sequential != null && frame.HasValue)
            {
                positionMs = sequential.LastFramePositionMs;
            }

            lastPositionMs = positionMs;
            var isCut = false;
            var lumaMad = 0d;

            // Cuts are measured only when there is no cached cut list and the frame decoded. A
            // failed frame leaves the previous planes untouched, so the next good frame is
            // compared with the last good one.
            if (!usingCachedCuts && frame.HasValue)
            {
                phaseWatch.Restart();
                allocMark = GC.GetTotalAllocatedBytes(false);
                // The current frame's planes are written into the cur buffers, which may be
                // (re)allocated through the ref parameters. The mean absolute differences against
                // the previous planes come back per channel.
                ExtractYCbCrAndComputeMad(frame.Value, ref curY, ref curCb, ref curCr, prevY, prevCb, prevCr, out var yMad, out var cbMad, out var crMad);
                var chromaMad = 0d;
                // A cut can only be judged against a previous frame of the same plane size. The
                // first frame, or the first frame after a resolution change, logs "init" and
                // records no cut.
                if (prevY != null && curY!.Length == prevY.Length)
                {
                    lumaMad = yMad;
                    chromaMad = Math.Max(cbMad, crMad);
                    bool lumaCut;
                    // In adaptive mode the current MAD is compared with the history before it is
                    // added, so a frame never forms part of its own baseline. The window is then
                    // trimmed; with AdaptiveCutWindow=3, only the last three MADs remain.
                    if (options.AdaptiveCutEnabled)
                    {
                        lumaCut = IsAdaptiveCut(lumaMad, recentMads.Count > 0 ? recentMads.ToArray() : Array.Empty<double>(), options.AdaptiveCutRatio, options.AdaptiveCutMinFloor);
                        recentMads.Enqueue(lumaMad);
                        while (recentMads.Count > Math.Max(1, options.AdaptiveCutWindow))
                        {
                            recentMads.Dequeue();
                        }
                    }
                    else
                    {
                        lumaCut = lumaMad > options.EditMadThreshold;
                    }
                    // Chroma is tested against its own fixed threshold regardless of adaptive
                    // mode. Either channel crossing its threshold proposes a cut.
                    var chromaCut = chromaMad > options.EditChromaMadThreshold;
                    var emit = lumaCut | chromaCut;

                    // Field MADs are needed both to resolve a held one-field cut and to classify a
                    // new one. Frames that are neither skip this extra work.
                    if (pendingFieldCut | emit)
                    {
                        var width = frame.Value.Width;
                        var height = frame.Value.Height;
                        // Each field is compared against the fixed luma threshold even when the
                        // frame-level decision was adaptive.
                        var topMad = ComputeFieldMad(prevY, curY, width, height, true);
                        var bottomMad = ComputeFieldMad(prevY, curY, width, height, false);
                        var topCut = topMad > options.EditMadThreshold;
                        var bottomCut = bottomMad > options.EditMadThreshold;
                        var action = "none";

                        if (pendingFieldCut)
                        {
                            // A held cut completes only on the very next frame and only if the
                            // other field now changes. The cut is then recorded at this frame, and
                            // emit is cleared so it is not recorded twice. Otherwise the held cut
                            // is recorded at its original frame and position.
                            if (frameIndex == pendingFieldFrame + 1 && (pendingFieldTop ? bottomCut : topCut))
                            {
                                isCut = true;
                                state.RecordEditPoint(frameIndex, positionMs, lumaMad, chromaMad);
                                pendingFieldCut = false;
                                emit = false;
                                action = "completed";
                            }
                            else
                            {
                                state.RecordEditPoint(pendingFieldFrame, pendingFieldMs, pendingFieldLumaMad, pendingFieldChromaMad);
                                pendingFieldCut = false;
                                action = "flushed";
                            }
                        }

                        if (emit)
                        {
                            // If exactly one field crossed the threshold, the cut is held for one
                            // frame. For example, topMad above the threshold and bottomMad below
                            // it defers the cut and remembers that the top field moved. Both
                            // fields crossing, or neither (when the whole-frame MAD triggered),
                            // records a clean cut here.
                            if (topCut ^ bottomCut)
                            {
                                pendingFieldCut = true;
                                pendingFieldFrame = frameIndex;
                                pendingFieldMs = positionMs;
                                pendingFieldLumaMad = lumaMad;
                                pendingFieldChromaMad = chromaMad;
                                pendingFieldTop = topCut;
                                // The action text joins outcomes only for the field log line, so
                                // one frame can read "flushed+deferred" when it both releases an
                                // old cut and holds a new one.
                                action = action == "none" ? "deferred" : action + "+deferred";
                            }
                            else
                            {
                                isCut = true;
                                state.RecordEditPoint(frameIndex, positionMs, lumaMad, chromaMad);
                                action = action == "none" ? "clean" : action + "+clean";
                            }
                        }

                        if (options.LogPerFrameMad)
                        {
                            Console.WriteLine($"[QcRunner.MAD.field] f={frameIndex,4} " + $"topMad={topMad,6:F2} botMad={bottomMad,6:F2} " + $"action={action}");
                        }
                    }

                    // The per-frame trace shows which threshold fired (*) and whether a cut was
                    // proposed. A deferred frame still shows emit=Y here.
                    if (options.LogPerFrameMad)
                    {
                        var lumaMark = lumaCut ? "*" : " ";
                        var chromaMark = chromaCut ? "*" : " ";
                        var emitMark = lumaCut | chromaCut ? "Y" : "n";
                        Console.WriteLine($"[QcRunner.MAD] f={frameIndex,4} " + $"tc={SmpteTimecode.FromSeconds(positionMs / 1000d, fps)} " + $"lumaMad={lumaMad,6:F2}{lumaMark} " + $"chromaMad={chromaMad,6:F2}{chromaMark} " + $"emit={emitMark}");
                    }
                }
                else if (options.LogPerFrameMad)
                {
                    Console.WriteLine($"[QcRunner.MAD] f={frameIndex,4} " + $"tc={SmpteTimecode.FromSeconds(positionMs / 1000d, fps)} " + $"lumaMad=  n/a  chromaMad=  n/a  emit=n (init)");
                }

                (prevY, curY) = (curY, prevY);
                (prevCb, curCb) = (curCb, prevCb);
                (prevCr, curCr) = (curCr, prevCr);
                // The tuple swaps just above make this frame's planes the next frame's previous
                // ones and hand the older arrays back for reuse. Once sizes settle, no planes are
                // allocated per frame.
                msCut += phaseWatch.ElapsedMilliseconds;
                allocCut += GC.GetTotalAllocatedBytes(false) - allocMark;
            }

            // In Throttled mode a frame is eligible once its position reaches nextClassifyMs. In
            // EveryFrame mode each frame is eligible.
            var eligible = options.SamplingMode == SamplingMode.EveryFrame || !(positionMs < nextClassifyMs);
            var classifyThis = options.ClassificationEnabled && _classifier != null && frame.HasValue && eligible;
            if (classifyThis && options.SamplingMode == SamplingMode.Throttled)
            {
                // The next classification time advances only when a frame is actually classified,
                // and the interval is rounded up. With classifyIntervalMs 500 and a classified
                // frame at 1000 ms, the next one is the first frame at or after 1500 ms.
                nextClassifyMs = positionMs + (long)Math.Ceiling(classifyIntervalMs);
            }

            var worstDeviation = 0;
            YuvFrame? yuv = null;
            var yuvIsRgbNative = false;
            // A YUV copy is fetched only when at least one consumer of native pixels (level stats,
            // PSE, HDR light or blanking) is enabled.
            if (yuvSource != null && frame.HasValue
                && !(levelStats == null && pse == null && hdrLight == null && blanking == null))
            {
                phaseWatch.Restart();
                var yuvStart = phaseWatch.ElapsedMilliseconds;
                try
                {
                    yuv = await yuvSource.GetYuvFrameAtAsync(positionMs, ct).ConfigureAwait(false);
                    if (yuv != null)
                    {
                        yuvIsRgbNative = yuv.IsRgbNative;
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // One failed YUV read turns the YUV source off for the rest of the run, so
                    // later frames use the bitmap. HDR light needs native YUV, so its group is
                    // marked failed and a note is added to the report.
                    Console.WriteLine($"[QcRunner] YUV source fetch failed at frame {frameIndex} ({positionMs}ms): {ex.Message}. Falling back to bitmap for the rest of the run.");
                    yuvSource = null;
                    groupTracker.Fail("hdr");
                    failedAnalyzers.Add($"HDR light level (stopped at frame {frameIndex}: the picture could not be read in its native form)");
                    yuv = null;
                }
                // phaseWatch was restarted just before yuvStart was read, so this adds the fetch's
                // elapsed time.
                msYuvFetch += phaseWatch.ElapsedMilliseconds - yuvStart;
            }

            if (blanking != null && frame.HasValue)
            {
                phaseWatch.Restart();
                allocMark = GC.GetTotalAllocatedBytes(false);
                var blankingTc = SmpteTimecode.FromSeconds(positionMs / 1000d, fps);
                // RGB-native or missing YUV goes through the bitmap check. The cut flag is passed
                // so the checker can treat shot boundaries specially, and the frame's worst edge
                // deviation is kept for the pending frame record.
                var outcome = yuv == null || yuvIsRgbNative
                    ? blanking.CheckFrame(frame.Value, frameIndex, positionMs, blankingTc, isCut)
                    : blanking.CheckYuvFrame(yuv, frameIndex, positionMs, blankingTc, isCut);
                worstDeviation = outcome.WorstDeviationPx;
                msBlanking += phaseWatch.ElapsedMilliseconds;
                allocBlanking += GC.GetTotalAllocatedBytes(false) - allocMark;
            }

            if (levelStats != null && frame.HasValue)
            {
                phaseWatch.Restart();
                var signalStart = phaseWatch.ElapsedMilliseconds;
                var signalTc = SmpteTimecode.FromSeconds(positionMs / 1000d, fps);
                // Native YUV uses the YUV measurement. The bitmap is used only for RGB-native
                // frames or when no YUV source exists. When a YUV source exists but returned null
                // for this frame, no level sample is taken.
                if (yuv != null && !yuvIsRgbNative)
                {
                    levelStats.CheckYuvFrame(yuv, frameIndex, positionMs, signalTc);
                }
                else if (yuvIsRgbNative || yuvSource == null)
                {
                    levelStats.CheckFrame(frame.Value, frameIndex, positionMs, signalTc);
                }
                msSignal += phaseWatch.ElapsedMilliseconds - signalStart;
            }

            if (pse != null && frame.HasValue)
            {
                phaseWatch.Restart();
                var pseTc = SmpteTimecode.FromSeconds(positionMs / 1000d, fps);
                if (yuv != null && !yuvIsRgbNative)
                {
                    pse.CheckYuvFrame(yuv, frameIndex, positionMs, pseTc);
                }
                else
                {
                    pse.CheckFrame(frame.Value, frameIndex, positionMs, pseTc);
                }
                msPse += phaseWatch.ElapsedMilliseconds;
            }

            // HDR light level is measured only from native YUV pixels. Frames without them,
            // including every frame after a YUV fetch failure, contribute nothing.
            if (hdrLight != null && yuv != null && !yuvIsRgbNative)
            {
                var hdrTc = SmpteTimecode.FromSeconds(positionMs / 1000d, fps);
                hdrLight.CheckYuvFrame(yuv, frameIndex, positionMs, hdrTc);
            }

            if (freeze != null && frame.HasValue)
            {
                phaseWatch.Restart();
                allocMark = GC.GetTotalAllocatedBytes(false);
                var freezeTc = SmpteTimecode.FromSeconds(positionMs / 1000d, fps);
                freeze.CheckFrame(frame.Value, frameIndex, positionMs, freezeTc);
                msTemporal += phaseWatch.ElapsedMilliseconds;
                allocTemporal += GC.GetTotalAllocatedBytes(false) - allocMark;
            }

            if (blackFrames != null && frame.HasValue)
            {
                phaseWatch.Restart();
                allocMark = GC.GetTotalAllocatedBytes(false);
                var blackTc = SmpteTimecode.FromSeconds(positionMs / 1000d, fps);
                blackFrames.CheckFrame(frame.Value, frameIndex, positionMs, blackTc);
                msBlackFrame += phaseWatch.ElapsedMilliseconds;
                allocBlackFrame += GC.GetTotalAllocatedBytes(false) - allocMark;
            }

            // When two or more of the luma-based checks run, the luma plane is filled once and shared.
            byte[]? luma = null;
            // The luma plane is filled once here only when two or more of the luma-based analyzers
            // run. With a single one, luma stays null and that analyzer receives null.
            if (frame.HasValue && (interlace != null ? 1 : 0) + (banding != null ? 1 : 0) + (macroblock != null ? 1 : 0) >= 2)
            {
                var lumaSize = frame.Value.Width * frame.Value.Height;
                if (sharedLuma == null || sharedLuma.Length != lumaSize)
                {
                    sharedLuma = new byte[lumaSize];
                }
                FrameLuma.Fill(frame.Value, sharedLuma);
                luma = sharedLuma;
            }

            if (interlace != null && frame.HasValue)
            {
                phaseWatch.Restart();
                var interlaceTc = SmpteTimecode.FromSeconds(positionMs / 1000d, fps);
                interlace.CheckFrame(frame.Value, frameIndex, positionMs, interlaceTc, luma);
                msInterlace += phaseWatch.ElapsedMilliseconds;
            }

            if (banding != null && frame.HasValue)
            {
                phaseWatch.Restart();
                var bandingTc = SmpteTimecode.FromSeconds(positionMs / 1000d, fps);
                banding.CheckFrame(frame.Value, frameIndex, positionMs, bandingTc, luma);
                // Banding time is added to msInterlace, as are the macroblock, line-up and
                // dead-pixel times below. The "interlace" figure in the phase breakdown therefore
                // covers all of them.
                msInterlace += phaseWatch.ElapsedMilliseconds;
            }

            if (macroblock != null && frame.HasValue)
            {
                phaseWatch.Restart();
                var macroblockTc = SmpteTimecode.FromSeconds(positionMs / 1000d, fps);
                macroblock.CheckFrame(frame.Value, frameIndex, positionMs, macroblockTc, luma);
                msInterlace += phaseWatch.ElapsedMilliseconds;
            }

            if (lineUpWanted && frame.HasValue)
            {
                phaseWatch.Restart();
                // The YUV frame already fetched for this frame is reused. A separate fetch is
                // tried only when none was fetched, and a failed fetch leaves the frame classified
                // as Unknown.
                var lineUpYuv = yuv;
                if (lineUpYuv == null && yuvSource != null)
                {
                    try
                    {
                        lineUpYuv = await yuvSource.GetYuvFrameAtAsync(positionMs, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[LineUp] the YUV frame at {positionMs} ms could not be read ({ex.Message}).");
                    }
                }
                // lineUpFrames is indexed by frameIndex. Slots for frames that were never
                // classified here are padded with NotSampled. For example, with Count 3 at
                // frameIndex 5, slots 3 and 4 are padded and the classification goes in slot 5.
                while (lineUpFrames.Count < frameIndex)
                {
                    lineUpFrames.Add(LineUpFrame.NotSampled);
                }
                if (lineUpFrames.Count == frameIndex)
                {
                    lineUpFrames.Add(lineUpYuv != null ? LineUpFrameClass.Classify(lineUpYuv) : LineUpFrame.Unknown);
                }
                msInterlace += phaseWatch.ElapsedMilliseconds;
            }

            if (deadPixelWanted && frame.HasValue)
            {
                phaseWatch.Restart();
                // The analyzer is told about a cut before the sampling decision, so a new shot is
                // known before this frame is considered.
                if (isCut)
                {
                    deadPixels?.Cut(positionMs);
                }
                // The analyzer does not exist until the first due sample. The first sample always
                // proceeds and creates it from that sample's dimensions.
                if (deadPixels == null || deadPixels.Due(positionMs))
                {
                    // Only non-RGB-native YUV is used. An extra fetch happens only when no YUV was
                    // fetched for this frame at all; an RGB-native YUV frame is not refetched, and
                    // the decoded picture's luma is used instead.
                    var deadPixelYuv = yuv != null && !yuvIsRgbNative ? yuv : null;
                    if (deadPixelYuv == null && yuvSource != null && yuv == null)
                    {
                        try
                        {
                            var fetched = await yuvSource.GetYuvFrameAtAsync(positionMs, ct).ConfigureAwait(false);
                            if (fetched != null && !fetched.IsRgbNative)
                            {
                                deadPixelYuv = fetched;
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[DeadPixel] the YUV frame at {positionMs} ms could not be read ({ex.Message}); this sample uses the decoded picture's luma.");
                        }
                    }

                    var width = deadPixelYuv?.Width ?? frame.Value.Width;
                    var height = deadPixelYuv?.Height ?? frame.Value.Height;
                    deadPixels ??= new DeadPixelAnalyzer(width, height, fps, options.DeadPixelSeverity, options.DeadPixelPerShotEnabled);
                    deadPixelLuma ??= new byte[width * height];
                    // The analyzer and buffer keep the first sample's size. Later samples with
                    // different dimensions are skipped rather than written into a mismatched
                    // buffer.
                    if (deadPixelLuma.Length == width * height && deadPixels.Width == width && deadPixels.Height == height)
                    {
                        if (deadPixelYuv != null)
                        {
                            DeadPixelAnalyzer.LumaFromYuv(deadPixelYuv, deadPixelLuma);
                        }
                        else
                        {
                            FrameLuma.Fill(frame.Value, deadPixelLuma);
                        }
                        deadPixels.Add(deadPixelLuma, positionMs);
                    }
                }
                msInterlace += phaseWatch.ElapsedMilliseconds;
            }

            if (qr != null && frame.HasValue)
            {
                phaseWatch.Restart();
                var qrTc = SmpteTimecode.FromSeconds(positionMs / 1000d, fps);
                qr.CheckFrame(frame.Value, frameIndex, positionMs, qrTc);
                msQr += phaseWatch.ElapsedMilliseconds;
            }

            if (urlOcr != null && frame.HasValue)
            {
                phaseWatch.Restart();
                var ocrTc = SmpteTimecode.FromSeconds(positionMs / 1000d, fps);
                urlOcr.CheckFrame(frame.Value, frameIndex, positionMs, ocrTc);
                msUrlOcr += phaseWatch.ElapsedMilliseconds;
            }

            var frameTc = SmpteTimecode.FromSeconds(positionMs / 1000d, fps);
            // The pending record keeps the image only for frames chosen for classification. Other
            // frames still carry their cut MAD and blanking deviation for run building.
            pendingFrames.Add(new PendingFrame(frameIndex, positionMs, frameTc, lumaMad, worstDeviation, classifyThis ? frame : null));
            frameIndex++;

            var eligibleCount = 0;
            for (var p = 0; p < pendingFrames.Count; p++)
            {
                if (pendingFrames[p].ClassifyImage.HasValue)
                {
                    eligibleCount++;
                }
            }
            // A batch is flushed once 8 frames await classification or 16 frames are pending in
            // total, whichever comes first. This bounds both batch size and the number of buffered
            // records.
            if (eligibleCount >= 8 || pendingFrames.Count >= 16)
            {
                // A flush counts as a batch only if it raised the number of classified frames.
                // Flushes with no eligible frames do not inflate the batch count.
                var batchEligibleBefore = state._classifyEligibleCount;
                phaseWatch.Restart();
                // In pipeline mode the previous in-flight batch must finish before the next one is
                // started from the shared pending list. Otherwise the batch is processed inline
                // and the list is cleared here.
                if (options.ClassifyPipelineEnabled)
                {
                    state.WaitForInflightBatch();
                    state.FlushPendingIfStarted();
                }
                else
                {
                    state.ProcessPendingFrameBatch(pendingFrames, null);
                    pendingFrames.Clear();
                }
                msClassifyFlush += phaseWatch.ElapsedMilliseconds;
                if (state._classifyEligibleCount > batchEligibleBefore)
                {
                    classifyBatches++;
                }
            }

            // The loop stops after processing the first frame at or beyond the out point. This
            // covers both seek and sequential modes.
            if (positionMs >= outMs)
            {
                break;
            }
        }

        // A one-field cut still held when the loop ends is recorded at its original frame, so it
        // is not lost.
        if (pendingFieldCut)
        {
            state.RecordEditPoint(pendingFieldFrame, pendingFieldMs, pendingFieldLumaMad, pendingFieldChromaMad);
        }

        // Flash guard looks for clusters of at least FlashGuardMinCuts cuts with close frame gaps
        // and similar MADs. Those frames are removed from both the index set and the records, and
        // the edit count is reset to match.
        if (options.FlashGuardEnabled && editPointRecords.Count >= options.FlashGuardMinCuts)
        {
            var flashFrames = FindFlashClusterFrames(editPointRecords, options.FlashGuardMinCuts, options.FlashGuardMaxGapFrames, options.FlashGuardMadTolerance);
            if (flashFrames.Count > 0)
            {
                editIndices.RemoveWhere(f => flashFrames.Contains(f));
                editPointRecords.RemoveAll(ep => flashFrames.Contains(ep.FrameNumber));
                state.framesWithEdits = editPointRecords.Count;
                var flashList = string.Join(",", flashFrames.OrderBy(x => x));
                Console.WriteLine("[QcRunner] Flash guard: reclassified " + flashFrames.Count + " repetitive-flash cut(s) as a strobe/flash ContentEvent (scene-cut split avoided; EDITS list cleaned). Frames: " + flashList + ".");
            }
        }

        // The final flush empties everything still pending. In pipeline mode it waits again after
        // the flush so the last batch has finished before runs are closed.
        var eligibleBefore = state._classifyEligibleCount;
        phaseWatch.Restart();
        if (options.ClassifyPipelineEnabled)
        {
            state.WaitForInflightBatch();
            state.FlushPendingIfStarted();
            state.WaitForInflightBatch();
        }
        else
        {
            state.ProcessPendingFrameBatch(pendingFrames, null);
            pendingFrames.Clear();
        }
        msClassifyFlush += phaseWatch.ElapsedMilliseconds;
        if (state._classifyEligibleCount > eligibleBefore)
        {
            classifyBatches++;
        }

        // A classification run still open at the end is closed at the out point, with the frame
        // count as its end frame.
        if (state.activeRun != null)
        {
            var endTc = SmpteTimecode.FromSeconds(outMs / 1000d, fps);
            completedRuns.Add(CloseRun(state.activeRun, outMs, frameIndex, endTc));
        }

        IReadOnlyList<BlankingRunReport> blankingRuns = Array.Empty<BlankingRunReport>();
        IReadOnlyList<BarStretch> barStretches = Array.Empty<BarStretch>();
        IReadOnlyList<NoiseStretch> noiseStretches = Array.Empty<NoiseStretch>();
        // The blanking checker closes its last run at the out point before its runs, bar stretches
        // and noise stretches are drained for event building.
        if (blanking != null)
        {
            var flushTc = SmpteTimecode.FromSeconds(outMs / 1000d, fps);
            blanking.FlushFinalRun(outMs, frameIndex, flushTc);
            blankingRuns = blanking.DrainRuns();
            barStretches = blanking.DrainBarStretches();
            noiseStretches = blanking.DrainNoiseStretches();
        }
        var programHistograms = blanking?.ProgramHistograms();
        var framing = blanking?.FramingResult();
        if (blanking != null)
        {
            Console.WriteLine($"[QcRunner] Blanking: {blankingRuns.Count} closed run(s) drained");
        }

        // Finish returns the collected level samples for report.Levels; the breach events are
        // drained separately later.
        var levels = levelStats?.Finish();
        if (levelStats != null)
        {
            Console.WriteLine($"[QcRunner] Signal stats: {levels!.Samples.Count} sample(s) drained");
        }

        var pseLevels = pse?.Finish();
        if (pse != null)
        {
            Console.WriteLine($"[QcRunner] PSE levels: {pseLevels!.Samples.Count} sample(s) drained");
        }

        // The frame count is stored on the shared context for the event builders used below.
        state.frameIndex = frameIndex;
        if (frameIndex > 0)
        {
            var totalMs = stopwatch.Elapsed.TotalMilliseconds;
            // Per-frame figures divide by the frames read. For example, 10000 ms of wall time over
            // 250 frames with 4000 ms of decode gives a 40 ms budget, 16 ms decode (40%) and 24 ms
            // of other work (60%).
            var decodeAvg = (double)msDecode / frameIndex;
            var budgetPerFrame = totalMs / frameIndex;
            var otherAvg = (totalMs - msDecode) / frameIndex;
            var loopFps = frameIndex / Math.Max(0.001, stopwatch.Elapsed.TotalSeconds);
            Console.WriteLine($"[QcRunner] perf summary: frames={frameIndex} " + $"wall={totalMs:F0}ms fps={loopFps:F2} | " + $"frame-capture-avg={decodeAvg:F1}ms/frame " + $"({decodeAvg / Math.Max(0.001, budgetPerFrame) * 100d:F0}% of budget) | " + $"all-other-work-avg={otherAvg:F1}ms/frame " + $"({otherAvg / Math.Max(0.001, budgetPerFrame) * 100d:F0}% of budget) | " + $"source={source.GetType().Name}");

            // msYuvFetch is added and then taken out again, so the accounted total leaves out YUV
            // fetch time while it still shows as its own column. Unaccounted time is clamped at
            // zero.
            var accountedMs = msDecode + msYuvFetch + msCut + msBlanking + msSignal + msPse + msTemporal + msBlackFrame + msInterlace + msQr + msUrlOcr + msClassifyFlush;
            accountedMs -= msYuvFetch;
            var unaccountedMs = Math.Max(0L, (long)totalMs - accountedMs);
            Console.WriteLine("[QcRunner] phase breakdown (ms/frame, % of wall): "
                + state.FormatLapMetric("decode", msDecode, totalMs, false) + " | "
                + state.FormatLapMetric("yuv-fetch", msYuvFetch, totalMs, false) + " | "
                + state.FormatLapMetric("cut", msCut, totalMs, false) + " | "
                + state.FormatLapMetric("blanking", msBlanking, totalMs, false) + " | "
                + state.FormatLapMetric("signal(incl yuv)", msSignal, totalMs, false) + " | "
                + state.FormatLapMetric("pse", msPse, totalMs, false) + " | "
                + state.FormatLapMetric("temporal", msTemporal, totalMs, false) + " | "
                + state.FormatLapMetric("blackframe", msBlackFrame, totalMs, false) + " | "
                + state.FormatLapMetric("interlace", msInterlace, totalMs, false) + " | "
                + state.FormatLapMetric("qr-detect", msQr, totalMs, false) + " | "
                + state.FormatLapMetric("url-ocr", msUrlOcr, totalMs, false) + " | "
                + state.FormatLapMetric("classify-flush", msClassifyFlush, totalMs, false) + " | "
                + state.FormatLapMetric("classify-batch-only", state._msClassifyBatch, totalMs, true)
                + $" [batched-frames={state._classifyEligibleCount}, batches={classifyBatches}] | "
                + $"unaccounted={(double)unaccountedMs / frameIndex:F1}ms "
                + $"({unaccountedMs / Math.Max(1d, totalMs) * 100d:F0}%)");

            try
            {
                // Only five phases measure allocations, so everything else allocated since the run
                // began is reported as "other", clamped at zero.
                var accountedAlloc = allocDecode + allocCut + allocBlanking + allocTemporal + allocBlackFrame;
                var totalAllocDelta = GC.GetTotalAllocatedBytes(false) - allocStart;
                var otherAlloc = Math.Max(0L, totalAllocDelta - accountedAlloc);
                Console.WriteLine("[QcRunner] alloc breakdown (MB/frame, % of process total): "
                    + state.FormatLapAlloc("decode", allocDecode, totalAllocDelta) + " | "
                    + state.FormatLapAlloc("cut", allocCut, totalAllocDelta) + " | "
                    + state.FormatLapAlloc("blanking", allocBlanking, totalAllocDelta) + " | "
                    + state.FormatLapAlloc("temporal", allocTemporal, totalAllocDelta) + " | "
                    + state.FormatLapAlloc("blackframe", allocBlackFrame, totalAllocDelta) + " | "
                    + state.FormatLapAlloc("other", otherAlloc, totalAllocDelta));
            }
            catch (Exception ex)
            {
                Console.WriteLine("[QcRunner] alloc breakdown emit failed: " + ex.GetType().Name + ": " + ex.Message);
            }

            try
            {
                var gen0 = GC.CollectionCount(0) - gen0Start;
                var gen1 = GC.CollectionCount(1) - gen1Start;
                var gen2 = GC.CollectionCount(2) - gen2Start;
                var allocated = GC.GetTotalAllocatedBytes(false) - allocStart;
                // Elapsed time comes from raw timestamps taken at the same point as the GC
                // baselines, so the allocation rate covers the same span.
                var elapsedSeconds = (double)(Stopwatch.GetTimestamp() - perfStart) / Stopwatch.Frequency;
                var allocRate = elapsedSeconds > 0d ? allocated / 1048576d / elapsedSeconds : 0d;
                Console.WriteLine($"[Perf.GC] gen0={gen0} gen1={gen1} gen2={gen2} " + $"alloc={allocated / 1048576d:F0}MB " + $"allocRate={allocRate:F1}MB/s");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Perf.GC] capture failed: " + ex.GetType().Name + ": " + ex.Message);
            }

            if (_classifier != null && state._classifyEligibleCount > 0)
            {
                // The classifier's timing counters are read and reset, so a later run on the same
                // classifier starts from zero.
                var timing = _classifier.GetAndResetTimingBreakdown();
                if (timing.BatchCalls > 0 && timing.FramesProcessed > 0)
                {
                    // Resize and normalize are averaged per frame and model run time per batch.
                    // For example, 800 ms of model run over 4 batches and 32 frames gives 200 ms
                    // per batch and 25 ms per frame.
                    var resizePerFrame = (double)timing.MsResize / timing.FramesProcessed;
                    var normalizePerFrame = (double)timing.MsNormalize / timing.FramesProcessed;
                    var ortPerBatch = (double)timing.MsOrtRun / timing.BatchCalls;
                    var ortPerFrame = (double)timing.MsOrtRun / timing.FramesProcessed;
                    var inferenceMs = timing.MsResize + timing.MsNormalize + timing.MsOrtRun;
                    var resizePct = (double)timing.MsResize / Math.Max(1L, inferenceMs) * 100d;
                    var normalizePct = (double)timing.MsNormalize / Math.Max(1L, inferenceMs) * 100d;
                    var ortPct = (double)timing.MsOrtRun / Math.Max(1L, inferenceMs) * 100d;
                    Console.WriteLine($"[OnnxClassifier] inference breakdown " + $"(of {inferenceMs}ms total in {timing.BatchCalls} batches × {timing.FramesProcessed} frames): " + $"resize={resizePerFrame:F1}ms/frame ({resizePct:F0}%) | " + $"normalize={normalizePerFrame:F1}ms/frame ({normalizePct:F0}%) | " + $"ort-run={ortPerBatch:F1}ms/batch " + $"(={ortPerFrame:F1}ms/frame, {ortPct:F0}%)");
                }
            }
        }

        groupTracker.Done(GroupProgressTracker.FrameLoopKeys);
        ReportProgress(progress, AnalysisPhase.Assembling, 0, 0, "", stopwatch.Elapsed, options, "Applying event filters...", 0f, "", 0d, 0, 0, groupTracker);

        if (failureStreak > 0)
        {
            Console.WriteLine($"[QcRunner] GetFrameAtAsync final streak: {failureStreak} consecutive failures " + $"(started {streakStartMs}ms; ran to end of pass).");
        }

        var role = options.ClassificationEnabled && _classifier != null ? "ML-enabled" : "non-ML (in a parallel run, ML runs as a separate whole-file pass)";
        Console.WriteLine($"[QcRunner] Pass 1 complete: {frameIndex} frames, {completedRuns.Count} raw runs, {editIndices.Count} scene cuts " + $"[role={role}]");

        // The verbose log is flushed and closed before event assembly. A close failure is logged
        // but does not affect the report.
        if (verboseWriter != null)
        {
            try
            {
                verboseWriter.Flush();
                verboseWriter.Dispose();
                Console.WriteLine("[QcRunner] Verbose classification log closed: " + verboseLogPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[QcRunner] Verbose log close failed: " + ex.Message);
            }
        }

        // Only runs that pass the eligibility filter on state (its minimum event frames) become
        // events and get thumbnails.
        var runs = completedRuns.Where(state.IsEligibleRun).ToList();
        Console.WriteLine($"[QcRunner] After MinEventFrames ({options.MinEventFrames}) filter: {runs.Count} runs");

        var thumbnails = new Dictionary<int, string>();
        // The thumbnails are keyed by index in runs and shared through state, so the run event
        // builder can attach each image to its event.
        state.thumbnails = thumbnails;
        if (options.CaptureThumbnails && runs.Count > 0)
        {
            ReportProgress(progress, AnalysisPhase.Assembling, 0, runs.Count, "", stopwatch.Elapsed, options, $"Capturing {runs.Count} thumbnails...", 0f, "", 0d, 0, 0, groupTracker);
            for (var i = 0; i < runs.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var run = runs[i];
                try
                {
                    // Each thumbnail is taken at the run's peak-confidence position. A failed
                    // capture only leaves that run without an image.
                    var thumbFrame = await source.GetFrameAtAsync(run.PeakMs, ct).ConfigureAwait(false);
                    if (thumbFrame.HasValue)
                    {
                        thumbnails[i] = EncodeThumbnail(thumbFrame.Value);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[QcRunner] Thumbnail capture failed for run at {run.PeakMs}ms: {ex.Message}");
                }
            }
            Console.WriteLine($"[QcRunner] Thumbnail pass complete: {thumbnails.Count}/{runs.Count} captured");
        }

        var events = runs.Select(state.BuildRunEvent).OrderBy(ev => ev.StartMs).ToList();

        // Edge readings that fall inside a bars-not-black stretch are reported by that finding instead.
        var barReplaced = new Dictionary<BarStretch, int>();
        state.barReplaced = barReplaced;
        var notBlackBars = barStretches.Where(b => b.Kind == BarStretchKind.NotBlack).ToList();
        if (notBlackBars.Count > 0 && blankingRuns.Count > 0)
        {
            var keptRuns = new List<BlankingRunReport>();
            foreach (var r in blankingRuns)
            {
                // Reference-advisory and unexpected-bar readings are never replaced. Any other
                // reading is replaced when it lies within one frame of a bars-not-black stretch
                // and names one of its edges. For example, a reading over frames 99 to 201 fits a
                // stretch over frames 100 to 200.
                var bar = r.IsReferenceAdvisory || r.IsUnexpectedBar
                    ? null
                    : notBlackBars.FirstOrDefault(b =>
                        r.StartFrameIndex >= b.StartFrame - 1
                        && r.EndFrameIndex - 1 <= b.EndFrame + 1
                        && b.Edges.Any(edge => r.Edge.Contains(edge, StringComparison.Ordinal)));
                if (bar != null)
                {
                    // Replaced readings are counted per bar stretch, and the bar event builder can
                    // read these counts through state.
                    barReplaced[bar] = barReplaced.GetValueOrDefault(bar) + 1;
                }
                else
                {
                    keptRuns.Add(r);
                }
            }
            Console.WriteLine($"[QcRunner] Blanking: {blankingRuns.Count - keptRuns.Count} edge reading(s) replaced by {notBlackBars.Count} bars-not-black finding(s)");
            blankingRuns = keptRuns;
        }

        if (barStretches.Count > 0)
        {
            var barEvents = barStretches.Select(state.BuildBarEventFor).ToList();
            events = events.Concat(barEvents).OrderBy(ev => ev.StartMs).ToList();
            Console.WriteLine($"[QcRunner] Blanking bars: {barEvents.Count} finding(s) added ({string.Join(", ", barStretches.Select(b => b.Kind.ToString() + " " + string.Join("+", b.Edges) + " frames " + b.StartFrame + "-" + b.EndFrame))})");
        }

        if (noiseStretches.Count > 0)
        {
            var noiseEvents = noiseStretches.Select(state.BuildNoiseEventFor).ToList();
            events = events.Concat(noiseEvents).OrderBy(ev => ev.StartMs).ToList();
            Console.WriteLine($"[QcRunner] Blanking not measurable: {noiseEvents.Count} finding(s) added ({string.Join(", ", noiseStretches.Select(n => string.Join("+", n.Edges) + " " + n.Frames + " of " + n.ShotFrames + " frames " + n.StartFrame + "-" + n.EndFrame))})");
        }

        if (blankingRuns.Count > 0)
        {
            // Raw edge readings are first joined into coalesced runs, then fringe runs are
            // aggregated, before each becomes an event.
            var coalesced = BlankingChecker.CoalesceRuns(blankingRuns);
            var aggregated = BlankingChecker.AggregateFringeRuns(coalesced);
            var blankingEvents = aggregated.Select(state.BuildBlankingEventFor).ToList();
            events = events.Concat(blankingEvents).OrderBy(ev => ev.StartMs).ToList();
            Console.WriteLine($"[QcRunner] Blanking: {blankingRuns.Count} raw -> {coalesced.Count} coalesced -> {aggregated.Count} after fringe " + $"aggregation -> {blankingEvents.Count} event(s) added");
        }

        if (framing.HasValue)
        {
            var (segments, excursions) = framing.Value;
            // Framing events are built only when framing is enabled and at least one segment was
            // found.
            if (options.BlankingFramingEnabled && segments.Count > 0)
            {
                var framingEvents = BuildFramingEvents(segments, excursions, options, info.Width, info.Height, fps);
                if (framingEvents.Count > 0)
                {
                    events = events.Concat(framingEvents).OrderBy(ev => ev.StartMs).ToList();
                }
                Console.WriteLine($"[QcRunner] Framing: {segments.Count} segment(s), {excursions.Count} excursion(s), {framingEvents.Count} event(s) added");
            }
        }

        if (levelStats != null)
        {
            var levelEvents = levelStats.DrainEvents();
            if (levelEvents.Count > 0)
            {
                events = events.Concat(levelEvents).OrderBy(ev => ev.StartMs).ToList();
                Console.WriteLine($"[QcRunner] Signal stats: {levelEvents.Count} breach event(s) added " + $"(MergeCloseRuns will coalesce consecutive same-class runs)");
            }
        }

        if (pse != null)
        {
            var pseEvents = pse.DrainEvents();
            if (pseEvents.Count > 0)
            {
                events = events.Concat(pseEvents).OrderBy(ev => ev.StartMs).ToList();
                Console.WriteLine($"[QcRunner] PSE: {pseEvents.Count} flash-rate breach event(s) added");
            }
        }

        // Finish must run before DrainEvents so detections still open at the end are closed.
        if (qr != null)
        {
            qr.Finish();
            var qrEvents = qr.DrainEvents();
            if (qrEvents.Count > 0)
            {
                events = events.Concat(qrEvents).OrderBy(ev => ev.StartMs).ToList();
                Console.WriteLine($"[QcRunner] QR codes: {qrEvents.Count} detection event(s) added");
            }
        }

        IReadOnlyList<TextOccurrence> textTrack = Array.Empty<TextOccurrence>();
        // The OCR analyzer is finished before its text track and events are drained, then
        // disposed, since nothing uses it afterwards.
        if (urlOcr != null)
        {
            urlOcr.Finish();
            textTrack = urlOcr.DrainTextTrack();
            var ocrEvents = urlOcr.DrainEvents();
            if (ocrEvents.Count > 0)
            {
                events = events.Concat(ocrEvents).OrderBy(ev => ev.StartMs).ToList();
                Console.WriteLine($"[QcRunner] URL OCR: {ocrEvents.Count} detection event(s) added");
            }
            urlOcr.Dispose();
        }

        if (hdrLight != null)
        {
            var hdrEvents = hdrLight.DrainEvents();
            if (hdrEvents.Count > 0)
            {
                events = events.Concat(hdrEvents).OrderBy(ev => ev.StartMs).ToList();
                Console.WriteLine($"[QcRunner] HDR: {hdrEvents.Count} measured light-level event(s) added");
            }
        }

        // Black-frame events are finished early because they are needed to suppress classification
        // and freeze findings inside black ranges.
        IReadOnlyList<QcEvent> blackFrameEvents = Array.Empty<QcEvent>();
        if (blackFrames != null)
        {
            blackFrameEvents = blackFrames.Finish();
            if (blackFrameEvents.Count > 0)
            {
                Console.WriteLine($"[QcRunner] Black frames: {blackFrameEvents.Count} run(s) drained");
            }
        }

        if (blackFrameEvents.Count > 0)
        {
            state.blackFrameEvents = blackFrameEvents;
            var suppression = new BlackFrameSuppression { state = state };
            // The suppression filter is built around the shared state and counts the
            // classification events it drops. Events it keeps pass through unchanged.
            events = events.Where(suppression.KeepEvent).ToList();
            if (suppression.suppressedCls > 0)
            {
                Console.WriteLine($"[QcRunner] Black-vs-Classification overlap suppression: " + $"dropped {suppression.suppressedCls} classification event(s) fully contained " + $"within a black-frames range");
            }
        }

        if (freeze != null)
        {
            var freezeEvents = freeze.Finish();
            IReadOnlyList<QcEvent> keptFreezes;
            // A freeze is dropped only when a single black-frame event covers its whole frame
            // range. For example, black frames 100 to 300 drop a freeze over 150 to 200 but keep
            // one over 250 to 350.
            if (freezeEvents.Count > 0 && blackFrameEvents.Count > 0)
            {
                var kept = new List<QcEvent>(freezeEvents.Count);
                var dropped = 0;
                foreach (var freezeEvent in freezeEvents)
                {
                    var inside = false;
                    foreach (var black in blackFrameEvents)
                    {
                        if (black.StartFrame <= freezeEvent.StartFrame && black.EndFrame >= freezeEvent.EndFrame)
                        {
                            inside = true;
                            dropped++;
                            break;
                        }
                    }
                    if (!inside)
                    {
                        kept.Add(freezeEvent);
                    }
                }
                keptFreezes = kept;
                if (dropped > 0)
                {
                    Console.WriteLine($"[QcRunner] Black-vs-Freeze overlap suppression: " + $"dropped {dropped} freeze event(s) fully contained " + $"within a black-frames range");
                }
            }
            else
            {
                keptFreezes = freezeEvents;
            }

            if (keptFreezes.Count > 0)
            {
                events = events.Concat(keptFreezes).OrderBy(ev => ev.StartMs).ToList();
                Console.WriteLine($"[QcRunner] Temporal freeze: {keptFreezes.Count} run(s) added " + $"(post-suppression)");
            }
        }

        // Black-frame events are added only after both suppression steps, so they are never
        // filtered against themselves.
        if (blackFrameEvents.Count > 0)
        {
            events = events.Concat(blackFrameEvents).OrderBy(ev => ev.StartMs).ToList();
            Console.WriteLine($"[QcRunner] Black frames: {blackFrameEvents.Count} run(s) added");
        }

        if (interlace != null)
        {
            var interlaceEvents = interlace.Finish();
            if (interlaceEvents.Count > 0)
            {
                events = events.Concat(interlaceEvents).OrderBy(ev => ev.StartMs).ToList();
                Console.WriteLine($"[QcRunner] Interlace artifacts: {interlaceEvents.Count} event(s) added");
            }
        }

        if (deadPixels != null)
        {
            var deadPixelEvents = deadPixels.Finish();
            if (deadPixelEvents.Count > 0)
            {
                events = events.Concat(deadPixelEvents).OrderBy(ev => ev.StartMs).ToList();
                Console.WriteLine($"[QcRunner] Dead pixels: {deadPixelEvents.Count} finding(s) added");
            }
        }

        if (banding != null)
        {
            var bandingEvents = banding.Finish();
            if (bandingEvents.Count > 0)
            {
                events = events.Concat(bandingEvents).OrderBy(ev => ev.StartMs).ToList();
                Console.WriteLine($"[QcRunner] Banding: {bandingEvents.Count} event(s) added");
            }
        }

        if (macroblock != null)
        {
            var macroblockEvents = macroblock.Finish();
            if (macroblockEvents.Count > 0)
            {
                events = events.Concat(macroblockEvents).OrderBy(ev => ev.StartMs).ToList();
                Console.WriteLine($"[QcRunner] Macroblocking: {macroblockEvents.Count} event(s) added");
            }
        }

        var captionTracks = new List<TimedTextTrack>();
        FileIntegrityRecord? fileIntegrity = null;

        // Whole-file probes run after the frame loop. Each one appends its events and re-sorts by
        // start time.
        if (options.RunWholeFileProbes)
        {
            groupTracker.Begin(new[] { "container", "hdr" });
            ReportProgress(progress, AnalysisPhase.Assembling, 0, 0, "", stopwatch.Elapsed, options, "Reading the container and HDR metadata...", 0f, "", 0d, 0, 0, groupTracker);

            var containerEvents = ContainerProbeAnalyzer.Run(options, mediaProbe, info.Width, durationMs, fps, SmpteTimecode.FromSeconds(0d, fps), SmpteTimecode.FromSeconds(durationMs / 1000d, fps));
            if (containerEvents.Count > 0)
            {
                events = events.Concat(containerEvents).OrderBy(ev => ev.StartMs).ToList();
                Console.WriteLine($"[QcRunner] Container probe: {containerEvents.Count} event(s) added");
            }

            if (options.ContainerProbeEnabled && options.ContainerCheckFrameTiming && info != null && !string.IsNullOrEmpty(info.FilePath))
            {
                // Frame timing is judged from the presentation times of every video frame read
                // from the file. Gaps larger than DropFrameGapFactor intervals become events.
                var timingEvents = FrameTimingAnalyzer.AnalyzePtsSeries(source.ReadVideoFramePtsMs(info.FilePath), fps, options.DropFrameGapFactor, state.ToTimecode);
                if (timingEvents.Count > 0)
                {
                    events = events.Concat(timingEvents).OrderBy(ev => ev.StartMs).ToList();
                    Console.WriteLine($"[QcRunner] Frame timing: {timingEvents.Count} event(s) added");
                }
            }

            if (options.ContainerProbeEnabled && options.ContainerCheckTimecode && info != null && !string.IsNullOrEmpty(info.FilePath))
            {
                try
                {
                    ReportProgress(progress, AnalysisPhase.Assembling, 0, 0, "", stopwatch.Elapsed, options, "Reading the timecode...", 0f, "", 0d, 0, 0, groupTracker);
                    // A timecode failure is recorded as a failed analyzer instead of ending the
                    // run. Only cancellation propagates.
                    var timecodeProbe = TimecodeProbe.Read(mediaProbe, fps, null, ct);
                    var timecodeEvents = TimecodeAnalyzer.Analyze(timecodeProbe, fps, durationMs);
                    var timecodeSummary = !timecodeProbe.HasTimecode
                        ? "none"
                        : $"start {timecodeProbe.Start} ({(timecodeProbe.DropFrame ? "drop frame" : "non-drop")}) from {timecodeProbe.Source}; {timecodeProbe.Samples.Count} sample(s) of {(timecodeProbe.SampleKind.Length > 0 ? timecodeProbe.SampleKind : "nothing per frame")}";
                    Console.WriteLine("[QcRunner] Timecode: " + timecodeSummary + $"; {timecodeEvents.Count} event(s)");
                    if (timecodeEvents.Count > 0)
                    {
                        events = events.Concat(timecodeEvents).OrderBy(ev => ev.StartMs).ToList();
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[QcRunner] Timecode check failed: " + ex.Message);
                    failedAnalyzers.Add("Timecode (start and continuity): " + ex.Message);
                }
            }

            if (hashTask != null)
            {
                try
                {
                    // The wait loop wakes at least every 250 ms to report the hash percentage. A
                    // cancelled delay ends WhenAny, and the next line then throws the
                    // cancellation.
                    while (!hashTask.IsCompleted)
                    {
                        ReportProgress(progress, AnalysisPhase.Assembling, 0, 0, "", stopwatch.Elapsed, options, $"Hashing the file for its integrity check: {(int)(hashFraction[0] * 100d)}%...", 0f, "", 0d, 0, 0, groupTracker);
                        await Task.WhenAny(hashTask, Task.Delay(250, ct));
                        ct.ThrowIfCancellationRequested();
                    }
                    var hash = await hashTask;
                    // The digest is compared against the sidecar checksums. This yields both
                    // events and the integrity record stored on the report.
                    var (integrityEvents, integrityRecord) = FileIntegrityCheck.Analyze(hash, checksums, fps, durationMs);
                    fileIntegrity = integrityRecord;
                    Console.WriteLine($"[QcRunner] File integrity: {hash.SizeBytes:N0} bytes, SHA-256 {hash.Sha256}; {integrityRecord.Verdict}; {integrityEvents.Count} event(s)");
                    if (integrityEvents.Count > 0)
                    {
                        events = events.Concat(integrityEvents).OrderBy(ev => ev.StartMs).ToList();
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[QcRunner] File integrity failed: " + ex.Message);
                    failedAnalyzers.Add("File integrity (hash against a manifest): " + ex.Message);
                }
            }

            if (options.ContainerCheckPacketNoise && info != null && !string.IsNullOrEmpty(info.FilePath))
            {
                var noiseWatch = Stopwatch.StartNew();
                // The progress reporter keeps its own stopwatch. lastNoiseReport starts at -1 so
                // the first callback can report at once.
                var noiseProgress = new NoiseProgressReporter { noiseWatch = noiseWatch, lastNoiseReport = -1L, state = state };
                ReportProgress(progress, AnalysisPhase.Assembling, 0, 0, "", stopwatch.Elapsed, options, "Checking every frame for decode errors...", 0f, "", 0d, 0, 0, groupTracker);
                var corruptFrames = source.ReadCorruptFramePtsMs(info.FilePath, noiseProgress.ReportNoiseProgress);
                Console.WriteLine($"[QcRunner] Decode-error pass: {corruptFrames.Count} corrupt frame(s) in {noiseWatch.ElapsedMilliseconds}ms");
                // Runs of corrupt frames shorter than PacketNoiseMinFrames are not reported.
                var noiseEvents = PacketNoiseAnalyzer.AnalyzeCorruptSeries(corruptFrames, fps, options.PacketNoiseMinFrames, state.ToTimecode);
                if (noiseEvents.Count > 0)
                {
                    events = events.Concat(noiseEvents).OrderBy(ev => ev.StartMs).ToList();
                    Console.WriteLine($"[QcRunner] Packet noise: {noiseEvents.Count} event(s) added");
                }
            }

            var conformanceEvents = HdrConformanceAnalyzer.Run(options, mediaProbe, info!.Width, durationMs, fps, SmpteTimecode.FromSeconds(0d, fps), SmpteTimecode.FromSeconds(durationMs / 1000d, fps));
            if (conformanceEvents.Count > 0)
            {
                events = events.Concat(conformanceEvents).OrderBy(ev => ev.StartMs).ToList();
                Console.WriteLine($"[QcRunner] HDR conformance: {conformanceEvents.Count} event(s) added");
            }

            if (options.HdrEnabled && mediaProbe != null)
            {
                var doviTool = FfmpegLocator.ResolveDoviTool(null);
                // The RPU probe runs for HEVC files whose probe reports the matching metadata flag
                // or a PQ or HLG transfer, and only when the needed external tool resolves to a
                // bundled copy. The call blocks on the async probe.
                if ((mediaProbe.HasDolbyVision
                        || string.Equals(mediaProbe.ColorTransfer, "smpte2084", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(mediaProbe.ColorTransfer, "arib-std-b67", StringComparison.OrdinalIgnoreCase))
                    && string.Equals(mediaProbe.VideoCodec, "hevc", StringComparison.OrdinalIgnoreCase)
                    && FfmpegLocator.IsBundledTool(doviTool))
                {
                    try
                    {
                        var ffmpeg = FfmpegLocator.ResolveFfmpeg(null);
                        var rpu = DoviRpuProbe.ProbeAsync(info.FilePath, doviTool, ffmpeg, default).GetAwaiter().GetResult();
                        if (rpu is not null && rpu.HasData)
                        {
                            var cm = string.IsNullOrEmpty(rpu.CmVersion) ? "" : " (CM v" + rpu.CmVersion + ")";
                            var l1 = rpu.RpuL1MaxCllNits.HasValue && rpu.RpuL1MaxFallNits.HasValue
                                ? $" RPU L1 MaxCLL {rpu.RpuL1MaxCllNits:0.##} / MaxFALL {rpu.RpuL1MaxFallNits:0.##} nits;"
                                : "";
                            var l6 = rpu.L6MaxCll.HasValue && rpu.L6MaxFall.HasValue
                                ? $" L6 MaxCLL {rpu.L6MaxCll} / MaxFALL {rpu.L6MaxFall} nits;"
                                : "";
                            var mastering = rpu.RpuMasteringMinNits.HasValue && rpu.RpuMasteringMaxNits.HasValue
                                ? $" mastering {rpu.RpuMasteringMinNits:0.####}-{rpu.RpuMasteringMaxNits:0} nits;"
                                : "";
                            var l9 = string.IsNullOrEmpty(rpu.L9MasteringPrimaries) ? "" : " L9 " + rpu.L9MasteringPrimaries + ";";
                            var description = $"Dolby Vision RPU present: profile {rpu.Profile}{cm}, {rpu.Frames} frame(s), {rpu.SceneCount.GetValueOrDefault()} scene(s).{l1}{l6}{mastering}{l9} "
                                + "Parsed via dovi_tool (advisory metadata, not a conformance pass/fail).";
                            // The advisory event spans the whole file. For example, a 60000 ms
                            // file at 25 fps ends at frame 1500; the Max calls keep at least one
                            // frame and 1 ms.
                            var endFrame = Math.Max(1, (int)Math.Round(durationMs / 1000d * Math.Max(0.001, fps)));
                            var rpuEvent = new QcEvent
                            {
                                CheckId = "hdr.dovi_rpu",
                                CheckName = QcSeverityMap.LabelForClass("hdr_dovi_rpu"),
                                ClassName = "hdr_dovi_rpu",
                                Severity = QcSeverityMap.ForClass("hdr_dovi_rpu"),
                                StartMs = 0L,
                                EndMs = Math.Max(1L, durationMs),
                                StartFrame = 0,
                                EndFrame = endFrame,
                                StartTimecode = SmpteTimecode.FromSeconds(0d, fps),
                                EndTimecode = SmpteTimecode.FromSeconds(durationMs / 1000d, fps),
                                PeakConfidence = 1f,
                                AvgConfidence = 1f,
                                Description = description,
                                ThumbnailBase64 = "",
                                PrecededByEdit = false,
                            };
                            events = events.Concat(new[] { rpuEvent }).OrderBy(ev => ev.StartMs).ToList();
                            Console.WriteLine($"[QcRunner] Dolby Vision RPU: profile {rpu.Profile}, {rpu.Frames} frames -> event added");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[QcRunner] DV RPU probe error: " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
            }

            if (options.HdrEnabled && mediaProbe != null)
            {
                var hdr10PlusTool = FfmpegLocator.ResolveHdr10PlusTool(null);
                // Dynamic metadata is probed for HEVC files flagged with it or using a PQ
                // transfer, again only with a bundled tool.
                if ((mediaProbe.HasHdr10Plus
                        || string.Equals(mediaProbe.ColorTransfer, "smpte2084", StringComparison.OrdinalIgnoreCase))
                    && string.Equals(mediaProbe.VideoCodec, "hevc", StringComparison.OrdinalIgnoreCase)
                    && FfmpegLocator.IsBundledTool(hdr10PlusTool))
                {
                    try
                    {
                        var ffmpeg = FfmpegLocator.ResolveFfmpeg(null);
                        var dynamicMeta = Hdr10PlusProbe.ProbeAsync(info.FilePath, hdr10PlusTool, ffmpeg, 0, default).GetAwaiter().GetResult();
                        if (dynamicMeta is not null && dynamicMeta.HasData)
                        {
                            var peak = dynamicMeta.PeakMaxScl.HasValue ? $" peak MaxScl {dynamicMeta.PeakMaxScl};" : "";
                            var mean = dynamicMeta.AvgAverageRgb.HasValue ? $" mean AverageRGB {dynamicMeta.AvgAverageRgb:0};" : "";
                            var description = $"HDR10+ (SMPTE 2094-40) dynamic metadata present: profile {dynamicMeta.Profile}, {dynamicMeta.SceneCount} scene(s) over {dynamicMeta.FrameCount} metadata frame(s).{peak}{mean} "
                                + "Parsed via hdr10plus_tool (advisory metadata, not a conformance pass/fail).";
                            var endFrame = Math.Max(1, (int)Math.Round(durationMs / 1000d * Math.Max(0.001, fps)));
                            var dynamicEvent = new QcEvent
                            {
                                CheckId = "hdr.hdr10plus_dynamic",
                                CheckName = QcSeverityMap.LabelForClass("hdr_hdr10plus_dynamic"),
                                ClassName = "hdr_hdr10plus_dynamic",
                                Severity = QcSeverityMap.ForClass("hdr_hdr10plus_dynamic"),
                                StartMs = 0L,
                                EndMs = Math.Max(1L, durationMs),
                                StartFrame = 0,
                                EndFrame = endFrame,
                                StartTimecode = SmpteTimecode.FromSeconds(0d, fps),
                                EndTimecode = SmpteTimecode.FromSeconds(durationMs / 1000d, fps),
                                PeakConfidence = 1f,
                                AvgConfidence = 1f,
                                Description = description,
                                ThumbnailBase64 = "",
                                PrecededByEdit = false,
                            };
                            events = events.Concat(new[] { dynamicEvent }).OrderBy(ev => ev.StartMs).ToList();
                            Console.WriteLine($"[QcRunner] HDR10+ dynamic: profile {dynamicMeta.Profile}, {dynamicMeta.SceneCount} scenes -> event added");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[QcRunner] HDR10+ probe error: " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
            }

            var captionPresenceEvents = CaptionProbeAnalyzer.Run(options, mediaProbe, durationMs, fps, SmpteTimecode.FromSeconds(0d, fps), SmpteTimecode.FromSeconds(durationMs / 1000d, fps));
            if (captionPresenceEvents.Count > 0)
            {
                events = events.Concat(captionPresenceEvents).OrderBy(ev => ev.StartMs).ToList();
                Console.WriteLine($"[QcRunner] Captions: {captionPresenceEvents.Count} presence event(s) added");
            }

            // captionTracks is reset here and filled only when captions are read, so the report
            // carries an empty list otherwise.
            captionTracks = new List<TimedTextTrack>();
            groupTracker.Done(new[] { "container", "hdr" });

            if (options.CaptionEnabled)
            {
                groupTracker.Begin(new[] { "caption" });
                ReportProgress(progress, AnalysisPhase.Assembling, 0, 0, "", stopwatch.Elapsed, options, "Checking captions...", 0f, "", 0d, 0, 0, groupTracker);
            }

            if (options.CaptionEnabled && info != null && !string.IsNullOrEmpty(info.FilePath))
            {
                // Sidecar files next to the media come first. Embedded tracks from the extractor
                // are appended, and an extractor failure leaves just the sidecars.
                var sidecars = await CaptionSourceDiscovery.LoadSidecarsAsync(info.FilePath, ct, null).ConfigureAwait(false);
                var tracks = new List<TimedTextTrack>(sidecars);
                if (captionExtractor != null)
                {
                    try
                    {
                        tracks.AddRange(captionExtractor.Extract(info.FilePath, ct));
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[QcRunner] Embedded CC extraction failed: " + ex.Message);
                    }
                }
                captionTracks = tracks;

                var contentCount = 0;
                foreach (var track in tracks)
                {
                    var trackEvents = CaptionQcAnalyzer.Analyze(track, fps, CaptionQcThresholds.Default);
                    if (trackEvents.Count > 0)
                    {
                        events = events.Concat(trackEvents).OrderBy(ev => ev.StartMs).ToList();
                        contentCount += trackEvents.Count;
                    }
                }
                if (contentCount > 0)
                {
                    Console.WriteLine($"[QcRunner] Captions: {contentCount} content event(s) from {tracks.Count} sidecar track(s)");
                }

                // The transcript is made once and compared with every caption track. A
                // transcription failure skips only this advisory tier.
                if (options.CaptionWhisperEnabled && speechTranscriber != null && tracks.Count > 0)
                {
                    try
                    {
                        var transcript = await speechTranscriber.TranscribeAsync(info.FilePath, options.WhisperModelSize, null, ct).ConfigureAwait(false);
                        var accuracyCount = 0;
                        foreach (var track in tracks)
                        {
                            var accuracyEvents = CaptionAccuracyAnalyzer.Analyze(track, transcript, fps, CaptionAccuracyThresholds.Default);
                            if (accuracyEvents.Count > 0)
                            {
                                events = events.Concat(accuracyEvents).OrderBy(ev => ev.StartMs).ToList();
                                accuracyCount += accuracyEvents.Count;
                            }
                        }
                        Console.WriteLine($"[QcRunner] Captions: Whisper advisory pass added {accuracyCount} event(s) ({transcript.Segments.Length} speech segments)");
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[QcRunner] Whisper transcription failed: " + ex.Message + ". Skipping caption-accuracy tier.");
                    }
                }

                // A caption-absent finding is added only when the probe saw no subtitle streams
                // and no track was loaded.
                if ((mediaProbe?.SubtitleStreams?.Count ?? 0) == 0 && tracks.Count == 0)
                {
                    var absent = CaptionProbeAnalyzer.AbsentEvent(durationMs, fps, SmpteTimecode.FromSeconds(0d, fps), SmpteTimecode.FromSeconds(durationMs / 1000d, fps));
                    events = events.Concat(new[] { absent }).OrderBy(ev => ev.StartMs).ToList();
                }
            }

            groupTracker.Done(new[] { "caption" });

            if (options.AudioLevelEnabled || options.AudioLanguageEnabled)
            {
                groupTracker.Begin(new[] { "audio" });
                ReportProgress(progress, AnalysisPhase.Assembling, 0, 0, "", stopwatch.Elapsed, options, "Measuring the audio...", 0f, "", 0d, 0, 0, groupTracker);
            }

            // Audio windows are read once and shared by every audio level check. The click
            // analyzer is handed to the reader so samples can be inspected during the same read.
            if (options.AudioLevelEnabled && audioWindowReader != null && info != null && !string.IsNullOrEmpty(info.FilePath) && info.AudioChannels > 0)
            {
                try
                {
                    var clicks = AudioClickAnalyzer.FromOptions(options);
                    var audioRead = audioWindowReader.ReadAll(info.FilePath, options.AudioWindowMs, ct, clicks);
                    var windows = audioRead.Windows;
                    // The compared channel pairs are taken from the first window that has any. The
                    // log shows them 1-based.
                    var firstWithPairs = windows.FirstOrDefault(w => w.Pairs != null && w.Pairs.Count > 0);
                    var pairs = firstWithPairs.Pairs;
                    Console.WriteLine($"[QcRunner] Audio: {windows.Count} window(s) read{(audioRead.Channels <= 0 ? "" : " over " + audioRead.Channels + " channel(s)")}; channel pairs compared: {(pairs != null ? string.Join(", ", pairs.Select(x => (x.A + 1) + "-" + (x.B + 1))) : "none")}");

                    if (windows.Count > 0 && audioRead.StreamsNotRead.Count > 0)
                    {
                        foreach (var notRead in audioRead.StreamsNotRead)
                        {
                            Console.WriteLine("[QcRunner] Audio: not read: " + notRead);
                        }
                        failedAnalyzers.Add("Audio levels (silence, clipping and dual mono): " + string.Join("; ", audioRead.StreamsNotRead) + ", so its channels were not checked");
                    }

                    // With no windows the audio group is marked failed. The level checks below
                    // still run on the empty list.
                    if (windows.Count == 0)
                    {
                        groupTracker.Fail("audio");
                        failedAnalyzers.Add("Audio levels (silence, clipping and dual mono): the audio stream could not be decoded"
                            + (string.IsNullOrEmpty(info.AudioCodec) ? "" : " (" + info.AudioCodec + ")")
                            + " (this build does not carry Dolby AC-3, E-AC-3, TrueHD or DTS), so the audio was not checked");
                    }

                    var levelEvents = AudioLevelAnalyzer.Analyze(windows, new AudioLevelThresholds(options.AudioSilenceRmsDbfs, options.AudioMinSilenceMs, options.AudioClipPeakThreshold, options.AudioMinClipMs), fps);
                    if (levelEvents.Count > 0)
                    {
                        events = events.Concat(levelEvents).OrderBy(ev => ev.StartMs).ToList();
                        Console.WriteLine($"[QcRunner] Audio levels: {levelEvents.Count} event(s) over {windows.Count} window(s)");
                    }

                    if (options.DualMonoEnabled)
                    {
                        foreach (var pair in DualMonoAnalyzer.Measure(windows))
                        {
                            Console.WriteLine($"[QcRunner] Dual mono: channels {pair.A + 1}-{pair.B + 1} near-identical {pair.NearIdentical}/{pair.Seconds} s ({100d * pair.Share:0.0}%), median correlation {pair.MedianCorrelation:0.0000}");
                        }
                        var dualMonoEvents = DualMonoAnalyzer.Analyze(windows, options.DualMonoMinShare, options.DualMonoSeverity, fps, info.DurationMs, null);
                        if (dualMonoEvents.Count > 0)
                        {
                            events = events.Concat(dualMonoEvents).OrderBy(ev => ev.StartMs).ToList();
                        }
                    }

                    if (options.PolarityEnabled)
                    {
                        var polarityEvents = PolarityAnalyzer.Analyze(windows, options.PolarityMinCorrelation, options.PolaritySeverity, fps, info.DurationMs, audioRead.Identities);
                        if (polarityEvents.Count > 0)
                        {
                            events = events.Concat(polarityEvents).OrderBy(ev => ev.StartMs).ToList();
                        }
                    }

                    if (options.SilentChannelEnabled)
                    {
                        var silentEvents = SilentChannelAnalyzer.Analyze(windows, audioRead.Identities, options.AudioSilenceRmsDbfs, options.AudioMinSilenceMs, options.SilentChannelSeverity, fps, info.DurationMs);
                        if (silentEvents.Count > 0)
                        {
                            events = events.Concat(silentEvents).OrderBy(ev => ev.StartMs).ToList();
                        }
                    }

                    if (clicks != null && windows.Count > 0)
                    {
                        // A sample rate of zero means the reader did not pass the samples on, so
                        // clicks are reported as not checked rather than as clean.
                        if (clicks.SampleRate <= 0)
                        {
                            Console.WriteLine("[QcRunner] Clicks and pops: not measured (this audio reader does not hand over the samples)");
                            failedAnalyzers.Add("Clicks and pops: this audio reader does not hand over the samples, so clicks were not checked");
                        }
                        else
                        {
                            var clickEvents = clicks.Finish(fps, info.DurationMs);
                            Console.WriteLine($"[QcRunner] Clicks and pops: {clicks.Hits.Count} candidate(s) over {clicks.FramesSeen} frame(s) of {clicks.Channels} channel(s) at {clicks.SampleRate} Hz; {clickEvents.Count} finding(s) at ratio {options.AudioClickRatio:0.#}, width {options.AudioClickMaxWidth}, prominence {options.AudioClickMinProminence:0.#}");
                            if (clickEvents.Count > 0)
                            {
                                events = events.Concat(clickEvents).OrderBy(ev => ev.StartMs).ToList();
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[QcRunner] Audio level pass failed: " + ex.Message);
                    groupTracker.Fail("audio");
                    failedAnalyzers.Add("Audio levels (silence and clipping): " + ex.Message);
                }
            }

            // Language detection runs when either audio language or caption transcription is
            // enabled, provided a detector, file path and audio channels exist.
            if (options.AudioLanguageEnabled || options.CaptionWhisperEnabled)
            {
                if (audioLanguageDetector != null && info != null && !string.IsNullOrEmpty(info.FilePath) && info.AudioChannels > 0)
                {
                    try
                    {
                        var languageWindows = audioLanguageDetector.DetectLanguages(info.FilePath, options.AudioLanguageWindowMs, ct);
                        var languageEvents = AudioLanguageAnalyzer.Analyze(languageWindows, new AudioLanguageThresholds(options.AudioLanguageMinProbability, options.AudioLanguageMinSpanMs), fps);
                        if (languageEvents.Count > 0)
                        {
                            events = events.Concat(languageEvents).OrderBy(ev => ev.StartMs).ToList();
                            Console.WriteLine($"[QcRunner] Audio language: {languageEvents.Count} event(s) over {languageWindows.Count} window(s)");
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[QcRunner] Audio language pass failed: " + ex.Message);
                    }
                }
            }

            // Audio checks are requested for a file that has audio, but the reader is missing or
            // the channel count is unknown. This is recorded so the report does not read as clean
            // audio.
            if (options.AudioLevelEnabled && info != null && info.HasAudio)
            {
                if (audioWindowReader == null || info.AudioChannels <= 0)
                {
                    Console.WriteLine("[QcRunner] Audio level pass could not run: " + (audioWindowReader == null ? "no audio reader was supplied" : "the audio stream's channel count is unknown"));
                    groupTracker.Fail("audio");
                    failedAnalyzers.Add("Audio levels (silence, clipping and dual mono): the audio stream could not be read, so the audio was not checked");
                }
            }

            groupTracker.Done(new[] { "audio" });
        }

        // Line-up runs whether or not the whole-file probes ran. It uses the per-frame classes
        // gathered in the loop, plus audio when the reader can read per channel.
        if (lineUpWanted)
        {
            try
            {
                AudioChannelWindows? lineUpAudio = null;
                if (info!.AudioChannels > 0 && audioWindowReader is IAudioChannelReader channelReader)
                {
                    lineUpAudio = channelReader.Read(info.FilePath, 0L, 0L, 100, ct);
                }
                var lineUp = LineUpCheck.Analyze(as11, lineUpFrames, lineUpAudio, fps, options.LineUpPreset, options.AudioSilenceRmsDbfs, options.AudioMinSilenceMs);
                Console.WriteLine($"[LineUp] {lineUpFrames.Count} frame(s): black {lineUpFrames.Count(x => x == LineUpFrame.Black)}, bars 100 % {lineUpFrames.Count(x => x == LineUpFrame.Bars100)}, "
                    + $"other bars {lineUpFrames.Count(x => x == LineUpFrame.BarsOther)}, unknown {lineUpFrames.Count(x => x == LineUpFrame.Unknown)}; sound {(lineUpAudio != null ? $"{lineUpAudio.Channels} channel(s), {lineUpAudio.Count} window(s)" : "not read")}");
                foreach (var line in lineUp.Log)
                {
                    Console.WriteLine("[LineUp] " + line);
                }
                if (lineUp.Events.Count > 0)
                {
                    events = events.Concat(lineUp.Events).OrderBy(ev => ev.StartMs).ToList();
                }
                // Parts of the line-up that could not be checked are added to the failed-analyzer
                // list rather than dropped.
                foreach (var notChecked in lineUp.NotChecked)
                {
                    failedAnalyzers.Add(notChecked);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LineUp] failed: " + ex.Message);
                failedAnalyzers.Add("Line-up and AS-11 declarations: " + ex.Message);
            }
        }

        // Events of the same kind closer than the tolerance (three frame durations) are merged.
        // The edit indices are passed so merging can respect scene cuts.
        var merged = MergeCloseRuns(events, mergeToleranceMs, editIndices, fps);
        Console.WriteLine($"[QcRunner] After gap-merge (tolerance={mergeToleranceMs}ms): {merged.Count} events");

        // Findings from the non-ML checks carry no thumbnail yet; grab one at each start.
        phaseWatch.Restart();
        var thumbsCaptured = 0;
        var thumbsWanted = 0;
        if (!options.CaptureThumbnails)
        {
            Console.WriteLine("[QcRunner] Thumbnail post-pass: SKIPPED (CaptureThumbnails=false; operator opted out via SettingsDialog 'Skip thumbnails').");
        }
        else
        {
            // Events that still lack a thumbnail get one from the frame at their start. Each is
            // replaced by a record copy with the image, since events are not changed in place.
            var sorted = merged.OrderBy(ev => ev.StartMs).ToList();
            for (var i = 0; i < sorted.Count; i++)
            {
                var item = sorted[i];
                if (!string.IsNullOrEmpty(item.ThumbnailBase64))
                {
                    continue;
                }
                thumbsWanted++;
                try
                {
                    ct.ThrowIfCancellationRequested();
                    var thumbFrame = await source.GetFrameAtAsync(item.StartMs, ct).ConfigureAwait(false);
                    if (thumbFrame.HasValue)
                    {
                        var encoded = EncodeThumbnail(thumbFrame.Value);
                        sorted[i] = item with { ThumbnailBase64 = encoded };
                        thumbsCaptured++;
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[QcRunner] Post-pass thumbnail failed for event at {item.StartMs}ms " + $"({item.CheckId}): {ex.Message}");
                }
            }
            merged = sorted;
        }

        var thumbnailMs = phaseWatch.ElapsedMilliseconds;
        if (thumbsWanted > 0)
        {
            Console.WriteLine($"[QcRunner] Thumbnail post-pass: {thumbsCaptured}/{thumbsWanted} " + $"non-ML events captured in {thumbnailMs}ms");
        }

        stopwatch.Stop();
        // The summary counts merged events, edit frames, elapsed time and frames read, and reports
        // the sampling mode and classification rate used.
        var summary = QcReport.BuildSummary(merged, state.framesWithEdits, stopwatch.Elapsed, frameIndex, options.SamplingMode, classifyFps);
        if (failedFrames > 0)
        {
            // The decode-failure note goes first so it heads the list of checks that did not fully
            // run.
            failedAnalyzers.Insert(0, $"Picture checks: {failedFrames} of {sampledFrames} sampled frames could not be decoded");
        }

        var report = new QcReport
        {
            FilePath = info!.FilePath,
            RunAt = runAt,
            Video = info,
            RunRecords = PartitionByDomain(merged, options, runAt),
            Summary = summary,
        };
        report.EnabledChecks = new EnabledChecksAudit
        {
            Classification = options.ClassificationEnabled,
            EditDetection = options.EditDetectionEnabled,
            BlankingPreset = options.BlankingArPreset,
            LevelStats = options.LevelStatsEnabled,
        };
        report.Options = options;
        report.EditPoints = editPointRecords;
        // The cache key holds the thresholds and in/out points that the recorded cuts depend on,
        // so cached cuts can be matched to a later run with the same settings.
        report.EditCacheKey = new EditCacheKey(options.EditMadThreshold, options.InPointMs, options.OutPointMs, options.EditChromaMadThreshold);
        report.Levels = levels;
        report.BlankingProgram = programHistograms;
        report.FramingSegments = framing?.Item1;
        // An empty list is stored as null so the report shows no failed analyzers.
        report.FailedAnalyzers = failedAnalyzers.Count > 0 ? failedAnalyzers : null;
        report.FileIntegrity = fileIntegrity;
        report.PseLevels = pseLevels;
        report.CaptionTracks = captionTracks;
        report.TextTrack = textTrack;
        // Without PSE, an empty array is stored instead of null.
        report.PseChangeFrames = pse?.ChangeFrames ?? Array.Empty<int>();

        ReportProgress(progress, AnalysisPhase.Complete, frameIndex, frameIndex, "", stopwatch.Elapsed, options, $"Done -- {merged.Count} events in {stopwatch.Elapsed.TotalSeconds:F1}s", 0f, "", 0d, 0, 0, groupTracker);
        return report;
    }
}

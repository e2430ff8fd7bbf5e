/*
 * Runs Pass-1 classification over batches of pending frames and folds each frame's class into runs
 * of consecutive same-class frames, kept in activeRun and completedRuns. FlushPendingIfStarted
 * moves pendingFrames into inflightBatch and, when it can, starts a background ClassifyBatch task
 * in inflightTask. WaitForInflightBatch waits for that task and passes its results to
 * ProcessPendingFrameBatch. A flush overwrites inflightBatch, so the earlier batch must be drained
 * before the next flush. The rest are helpers for edit points, lap metrics and event building,
 * plus small holder classes used as filters, a hash job and a throttled progress callback.
 */
using System.Diagnostics;
using SelreRa.Core.Decode;
using SelreRa.Core.Diagnostics;
using SelreRa.Core.Imaging;
using SelreRa.Core.Inference;
using SelreRa.Core.Tiling;
using SelreRa.Core.Reports;
using SelreRa.Core.Timecode;

namespace SelreRa.Core.QC;

public sealed partial class QcRunner
{
    private sealed partial class RunContext
    {
        /// <summary>
        /// precomputed is indexed over eligible frames only, in frame order. For example, with
        /// frames [A(image), B(no image), C(image)], eligible is [A, C] and eligibleOrigIdx is [0,
        /// 2], so result 1 belongs to frame 2.
        /// </summary>
        internal void ProcessPendingFrameBatch(List<PendingFrame> frames,
        IReadOnlyList<ClassificationResult>? precomputed)
        {
            // An empty batch changes no run state and reports no progress.
            if (frames.Count == 0) return;

            // Bundle the eligible subset (entries with non-null ClassifyImage)
            // into a single _classifier.ClassifyBatch call.
            //
            // When a pre-computed batch result is available (precomputed != null),
            // we use it index-by-index instead of calling ClassifyBatch inline.
            // Tile-enabled QC still takes the per-frame ClassifyFrame path.
            List<RaldenixImage>? eligible = null;
            // Maps each eligible position back to its index in frames. Both lists stay null when
            // no frame has an image.
            List<int>? eligibleOrigIdx = null;
            for (int k = 0; k < frames.Count; k++)
            {
                if (frames[k].ClassifyImage is { } img)
                {
                    eligible ??= new List<RaldenixImage>(frames.Count);
                    eligibleOrigIdx ??= new List<int>(frames.Count);
                    eligible.Add(img);
                    eligibleOrigIdx.Add(k);
                }
            }

            // A null from a failed background batch also reaches the inline call below, so such a
            // batch is classified again here when tiling is off.
            IReadOnlyList<ClassificationResult>? batchResults = precomputed;
            // If no pre-computed results but classifier is available and no tiling,
            // call batch inline.
            if (batchResults == null && eligible is { Count: > 0 } && runner._classifier is not null && options.Tiling is null)
            {
                // The elapsed time is added even when the call throws.
                var clSw = Stopwatch.StartNew();
                try
                {
                    batchResults = runner._classifier.ClassifyBatch(eligible);
                }
                catch (Exception ex)
                {
                    // Per-batch isolation: log and let classification fold to "normal"
                    // for the whole batch; Pass-1 continues on the next frames.
                    Console.WriteLine($"[QcRunner] ClassifyBatch failed for {eligible.Count} frames " +
                        $"(treating all as 'normal'): {ex.GetType().Name}: {ex.Message}");
                    // With no results, every frame in the batch keeps the "normal" default with
                    // confidence 0.
                    batchResults = null;
                }
                // These counters feed FormatLapMetric when it is asked for per-eligible-frame
                // figures.
                _msClassifyBatch += clSw.ElapsedMilliseconds;
                _classifyEligibleCount += eligible.Count;
            }

            // Walks batchResults in step with eligibleOrigIdx. It advances only when frame k is
            // the next eligible index, so frames without an image use up no result.
            int classifierResultPtr = 0;
            for (int k = 0; k < frames.Count; k++)
            {
                var f = frames[k];

                // These defaults stand when the frame has no image, there is no classifier,
                // classification failed or no result matched.
                string cn = "normal";
                float cf = 0f;
                TileBox? peakTileBox = null;
                ClassificationResult? res = null;

                if (f.ClassifyImage is not null && runner._classifier is not null)
                {
                    if (options.Tiling is not null)
                    {
                        // Tiled path: keeps per-frame classification.
                        try
                        {
                            // ClassifyImage is nullable, so the value is copied to a local that
                            // can be passed by in.
                            var image = f.ClassifyImage.Value;
                            (res, peakTileBox) = runner.ClassifyFrame(in image, options);
                        }
                        catch (Exception qf)
                        {
                            Console.WriteLine(
                                $"[QcRunner] Classify (tiled) failed at {f.PosMs}ms: {qf.Message}");
                            res = null;
                        }
                    }
                    else if (batchResults is not null
                        && eligibleOrigIdx is not null
                        && classifierResultPtr < eligibleOrigIdx.Count
                        && eligibleOrigIdx[classifierResultPtr] == k)
                    {
                        var raw = batchResults[classifierResultPtr];
                        classifierResultPtr++;
                        // A result below its class threshold becomes "normal" with confidence 0
                        // but keeps AllScores for the verbose log. For example, with a threshold
                        // of 0.6 and a raw confidence of 0.45, the frame counts as normal.
                        if (raw.Confidence < ResolveConfidenceThreshold(options, raw.ClassName))
                        {
                            res = new ClassificationResult
                            {
                                ClassName = "normal",
                                Confidence = 0f,
                                AllScores = raw.AllScores
                            };
                        }
                        else
                        {
                            res = raw;
                        }
                    }

                    if (res is not null)
                    {
                        cn = res.ClassName;
                        cf = res.Confidence;
                    }
                }

                // Optional verbose classification log — per-frame trace.
                if (verboseWriter is not null && res is not null)
                {
                    // A failed log write is reported and does not stop run tracking for this
                    // frame.
                    try { WriteVerboseClassificationLine(verboseWriter, f.PosMs, f.Tc, res); }
                    catch (Exception qf)
                    {
                        Console.WriteLine(
                            $"[QcRunner] Verbose log write failed at {f.PosMs}ms: {qf.Message}");
                    }
                }

                // activeRun/completedRuns transition + progress report per frame.
                if (activeRun is null && cn != "normal")
                {
                    // The first non-normal frame opens a run, with the peak and the sum seeded
                    // from this frame.
                    activeRun = new ActiveRun(cn, f.PosMs, f.FrameIndex, f.Tc,
                        PeakConf: cf, PeakMs: f.PosMs, PeakTileBox: peakTileBox,
                        ConfSum: cf, FrameCount: 1);
                }
                else if (activeRun is not null && cn == "normal")
                {
                    // A normal frame closes the run, and this frame's position, index and timecode
                    // are passed as the end.
                    completedRuns.Add(CloseRun(activeRun, f.PosMs, f.FrameIndex, f.Tc));
                    activeRun = null;
                }
                else if (activeRun is not null && cn == activeRun.ClassName)
                {
                    // Peak fields move only on a strictly greater confidence, so a tie keeps the
                    // earlier peak time and tile box. For example, with PeakConf 0.8 and cf 0.8,
                    // PeakMs stays the same.
                    activeRun = activeRun with
                    {
                        PeakConf = Math.Max(activeRun.PeakConf, cf),
                        PeakMs = cf > activeRun.PeakConf ? f.PosMs : activeRun.PeakMs,
                        PeakTileBox = cf > activeRun.PeakConf ? peakTileBox : activeRun.PeakTileBox,
                        ConfSum = activeRun.ConfSum + cf,
                        FrameCount = activeRun.FrameCount + 1
                    };
                }
                else if (activeRun is not null && cn != activeRun.ClassName)
                {
                    // A switch to another non-normal class closes the current run at this frame
                    // and opens a new one here.
                    completedRuns.Add(CloseRun(activeRun, f.PosMs, f.FrameIndex, f.Tc));
                    activeRun = new ActiveRun(cn, f.PosMs, f.FrameIndex, f.Tc,
                        PeakConf: cf, PeakMs: f.PosMs, PeakTileBox: peakTileBox,
                        ConfSum: cf, FrameCount: 1);
                }

                // The total is at least FrameIndex + 1, so progress never exceeds the total even
                // when totalFrames is 0 or too small.
                ReportProgress(progress, AnalysisPhase.Pass1Classification,
                    f.FrameIndex + 1, Math.Max(totalFrames, f.FrameIndex + 1),
                    f.Tc, stopwatch.Elapsed, options,
                    null, cf, cn, f.LatestMad, f.LatestBlankingMaxDev,
                    editIndices.Count, groupTracker);
            }
        }
        internal void FlushPendingIfStarted()
        {
            if (pendingFrames.Count == 0) return;

            // Hand the pending frames to a background ClassifyBatch task. Frames
            // whose ClassifyImage is null are excluded from the batch; results are
            // mapped back to frames index-by-index when the batch is drained.
            var toFlush = new List<PendingFrame>(pendingFrames);
            // The copy is taken before clearing, so pendingFrames can fill again while this batch
            // is in flight.
            pendingFrames.Clear();

            List<RaldenixImage>? asyncImgs = null;
            // With tiling on or no classifier, no task is started. The drain then passes null, and
            // frames take the tiled path or stay normal.
            if (runner._classifier is not null && options.Tiling is null)
            {
                for (int k = 0; k < toFlush.Count; k++)
                    if (toFlush[k].ClassifyImage is { } img)
                        (asyncImgs ??= new List<RaldenixImage>(toFlush.Count)).Add(img);
            }

            // Any batch still held here is replaced, so WaitForInflightBatch must run before each
            // flush.
            inflightBatch = toFlush;
            inflightTask = asyncImgs is not null && asyncImgs.Count > 0
                ? Task.Run(() => runner._classifier.ClassifyBatch(asyncImgs))
                : null;
        }
        /// <summary>
        /// The task's exception surfaces through GetResult and is caught. Both fields are cleared
        /// after processing, so a second call returns at once.
        /// </summary>
        internal void WaitForInflightBatch()
        {
            if (inflightBatch is null) return;
            IReadOnlyList<ClassificationResult>? res = null;
            try
            {
                res = inflightTask?.GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[QcRunner] pipelined ClassifyBatch failed " +
                    $"(treating batch as 'normal'): {ex.GetType().Name}: {ex.Message}");
                res = null;
            }
            ProcessPendingFrameBatch(inflightBatch, res);
            inflightBatch = null;
            inflightTask = null;
        }
        /// <summary>
        /// An edit point spans one frame interval, rounded up to whole milliseconds. For example,
        /// cutPosMs 1000 with intervalMs 41.7 gives EndMs 1042.
        /// </summary>
        internal void RecordEditPoint(int cutFrame, long cutPosMs, double cutMad, double cutChromaMad)
        {
            editIndices.Add(cutFrame);
            framesWithEdits++;
            editPointRecords.Add(new EditPoint
            {
                StartMs = cutPosMs,
                EndMs = cutPosMs + (long)Math.Ceiling(intervalMs),
                Timecode = SmpteTimecode.FromSeconds(cutPosMs / 1000.0, fps),
                FrameNumber = cutFrame,
                Mad = cutMad,
                ChromaMad = cutChromaMad
            });
        }
        /// <summary>
        /// Both denominators are clamped to at least 1. For example, ms 500, frameIndex 100 and
        /// totalMs 2000 give "name=5.0ms (25%)".
        /// </summary>
        internal string FormatLapMetric(string name, long ms, double totalMs, bool perEligibleFrame = false)
        {
            int denom = perEligibleFrame
                ? Math.Max(1, _classifyEligibleCount)
                : Math.Max(1, frameIndex);
            double perFrame = ms / (double)denom;
            double pct = ms / Math.Max(1.0, totalMs) * 100.0;
            return $"{name}={perFrame:F1}ms ({pct:F0}%)";
        }
        internal string FormatLapAlloc(string name, long bytes, long totalAllocDelta)
        {
            // Bytes are converted to MiB per frame, so 10,485,760 bytes over 100 frames gives
            // 0.10MB.
            double mbPerFrame = bytes / 1_048_576.0 / Math.Max(1, frameIndex);
            // The percentage is 0 when the total allocation delta is zero or negative.
            double pct = totalAllocDelta > 0 ? (bytes / (double)totalAllocDelta) * 100.0 : 0;
            return $"{name}={mbPerFrame:F2}MB ({pct:F0}%)";
        }
        internal bool IsEligibleRun(CompletedRun r)
        {
            return r.FrameCount >= options.MinEventFrames;
        }
        /// <summary>
        /// The thumbnail is keyed by the run's index i, and an empty string is used when none
        /// exists.
        /// </summary>
        internal QcEvent BuildRunEvent(CompletedRun r, int i)
        {
            return BuildEvent(r, editIndices, fps,
                thumbnails.GetValueOrDefault(i, ""));
        }
        internal QcEvent BuildBarEventFor(BarStretch b)
        {
            // A bar with no entry in barReplaced counts as 0 replaced.
            return BuildBarEvent(b, barReplaced.GetValueOrDefault(b, 0), fps);
        }
        internal QcEvent BuildNoiseEventFor(NoiseStretch n)
        {
            return BuildNoiseEvent(n, fps);
        }
        internal QcEvent BuildBlankingEventFor(BlankingRunReport r)
        {
            // Blanking margins are passed as a tuple ordered top, bottom, left, right.
            return BuildBlankingEvent(r, editIndices, fps,
                info.Width, info.Height,
                (options.BlankingTop, options.BlankingBottom,
                 options.BlankingLeft, options.BlankingRight));
        }
        internal string ToTimecode(long ms)
        {
            return SmpteTimecode.FromSeconds(ms / 1000.0, fps);
        }
    }
    /// <summary>
    /// The public fields must be set before ComputeHash. Progress is written into the first slot of
    /// state.hashFraction, and state.ct lets the hash be cancelled.
    /// </summary>
    private sealed class FileHashJob
    {
        public string hashPath;
        public List<string> wanted;
        public RunContext state;
        public FileHashJob() {}
        internal FileHashResult ComputeHash()
        {
            return FileHasher.Compute(hashPath, wanted,
                new FractionProgress(v => state.hashFraction[0] = v), state.ct);
        }
    }
    /// <summary>
    /// Tests membership by frame index. An edit point counts as a flash edit when its FrameNumber
    /// is in the set.
    /// </summary>
    private sealed class FlashFrameFilter
    {
        public HashSet<int> flashFrames;
        public FlashFrameFilter() {}
        internal bool IsFlashFrame(int f)
        {
            return flashFrames.Contains(f);
        }
        internal bool IsFlashEdit(EditPoint ep)
        {
            return flashFrames.Contains(ep.FrameNumber);
        }
    }
    private sealed class BlankingBarMatch
    {
        public BlankingRunReport r;
        public BlankingBarMatch() {}
        /// <summary>
        /// The blanking run must sit inside the bar stretch with one frame of slack on each side,
        /// after one is taken from its end index. For example, with a bar from 10 to 20, a run from
        /// 9 to 22 passes (9 &gt;= 9, 21 &lt;= 21), and the edge check then decides; a run starting
        /// at 8 fails.
        /// </summary>
        internal bool OverlapsBar(BarStretch b)
        {
            return r.StartFrameIndex >= b.StartFrame - 1
                && r.EndFrameIndex - 1 <= b.EndFrame + 1
                && b.Edges.Any(EdgeMatches);
        }
        internal bool EdgeMatches(string e)
        {
            // This is an ordinal substring test on the run's Edge string.
            return r.Edge.Contains(e, StringComparison.Ordinal);
        }
    }
    private sealed class BlackFrameSuppression
    {
        public int suppressedCls;
        public RunContext state;
        public BlackFrameSuppression() {}
        /// <summary>
        /// Only events whose CheckId starts with "classification." can be dropped. One is dropped
        /// when any black-frame event fully covers its frame range, and each drop is counted. For
        /// example, black frames 100–200 remove a classification event at 120–180 but keep one at
        /// 90–150.
        /// </summary>
        internal bool KeepEvent(QcEvent e)
        {
            if (!e.CheckId.StartsWith("classification.", StringComparison.Ordinal))
                return true;
            foreach (var blackFrame in state.blackFrameEvents)
            {
                if (blackFrame.StartFrame <= e.StartFrame
                    && blackFrame.EndFrame >= e.EndFrame)
                {
                    suppressedCls++;
                    return false;
                }
            }
            return true;
        }
    }
    private sealed class NoiseProgressReporter
    {
        public Stopwatch noiseWatch;
        public long lastNoiseReport;
        public RunContext state;
        public NoiseProgressReporter() {}
        internal void ReportNoiseProgress(long done, long total)
        {
            // Progress is reported at most once per 250 ms, but the final call with done equal to
            // total is always reported.
            if (noiseWatch.ElapsedMilliseconds - lastNoiseReport < 250 && done != total)
                return;
            lastNoiseReport = noiseWatch.ElapsedMilliseconds;
            // With a known total, 500 done of 2000 reads "25% (500 of 2,000 frames)". A total of 0
            // shows only the count.
            var counted = total > 0
                ? $"{100.0 * done / total:0}% ({done:N0} of {total:N0} frames)"
                : $"{done:N0} frames";
            ReportProgress(state.progress, AnalysisPhase.Assembling, 0, 0, "",
                state.stopwatch.Elapsed, state.options,
                "Checking every frame for decode errors: " + counted,
                0f, "", 0, 0, 0, state.groupTracker);
        }
    }
}

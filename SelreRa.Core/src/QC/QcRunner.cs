using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using SelreRa.Core.Decode;
using SelreRa.Core.Inference;
using SelreRa.Core.Imaging;
using SelreRa.Core.Reports;
using SelreRa.Core.Timecode;

namespace SelreRa.Core.QC
{
    /// <summary>
    /// Runs the QC orchestrator checks (currently: per-frame classification
    /// detection over sampled frames) against a single <see cref="IFrameSource"/>
    /// and produces a structured <see cref="QcReport"/>.
    /// </summary>
    /// <remarks>
    /// This is the engine foundation for the QC/Fixes pipeline. Per-frame
    /// detection events are noisy at single-frame granularity, so we merge
    /// consecutive matching frames per class into "runs" before producing
    /// <see cref="QcEvent"/> records. Confidence is the max of the per-frame
    /// detections (80% threshold means at least one frame in the run cleared
    /// it). <c>AvgConfidence</c> is the mean across the run.
    /// </remarks>
    public sealed partial class QcRunner
    {
        private readonly OnnxClassifier _classifier;

        /// <summary>
        /// Construct a runner bound to a specific ONNX classifier instance.
        /// The caller retains ownership of the classifier and is responsible
        /// for disposing it.
        /// </summary>
        public QcRunner(OnnxClassifier classifier)
        {
            _classifier = classifier;
        }

        /// <summary>
        /// Captions-only QC entry. Runs only the caption pipeline
        /// (Layer-0 PTS-gap analyzer, sidecar and embedded caption extraction
        /// via CaptionSourceDiscovery and the caption track extractor,
        /// CaptionQcAnalyzer structural checks, Whisper-driven
        /// CaptionAccuracyAnalyzer when
        /// <see cref="AnalysisOptions.CaptionWhisperEnabled"/> is set). Skips every video / audio frame analyser — classification,
        /// edit detection, BT.709 pixel range, IMF/IAB structural,
        /// VirtualDub filters, stereoscopic 3D, HDR, Dolby Vision, media
        /// audit, audio levels, audio forensics, audio EBU.
        /// </summary>
        /// <remarks>
        /// Used by the Captions &amp; Subtitles QC bench entry when there's
        /// no video / audio track to decode — typically a standalone
        /// .srt / .sup / .idx / .sub file dropped directly. The
        /// EnabledChecks audit has every check switched off so downstream
        /// UI shows "captions only — no video/audio checks ran".
        /// </remarks>
        public async Task<QcReport> RunCaptionsOnlyAsync(
            SessionInfo info,
            AnalysisOptions options,
            MediaProbeResult probe,
            ISpeechTranscriber? speechTranscriber = null,
            TimedText.ICaptionTrackExtractor? captionExtractor = null,
            CancellationToken ct = default)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var startedAt = DateTime.Now;
            // When the frame rate is missing or not positive, 25 fps is assumed for timecodes; a
            // missing or negative duration is treated as 0, so tcEnd equals tc0.
            double fps = info.Fps > 0 ? info.Fps : 25.0;
            long durationMs = info.DurationMs > 0 ? info.DurationMs : 0L;
            string tc0 = SmpteTimecode.FromSeconds(0, fps);
            string tcEnd = SmpteTimecode.FromSeconds(durationMs / 1000.0, fps);

            var events = new List<QcEvent>();

            // ---- Layer-0 PTS-gap analyzer (container-level caption) ----
            events.AddRange(CaptionProbeAnalyzer.Run(options, probe, durationMs, fps, tc0, tcEnd));

            // ---- CaptionSourceDiscovery — sidecars + embedded ----
            var capTracks = new List<TimedText.TimedTextTrack>(
                await TimedText.CaptionSourceDiscovery.LoadSidecarsAsync(
                    info.FilePath, ct).ConfigureAwait(false));
            // Sidecar loading sits outside any try, so a failure there ends the run. A failure in
            // embedded extraction is only logged, and the sidecar tracks found so far are still
            // checked.
            if (captionExtractor is not null)
            {
                try
                {
                    capTracks.AddRange(captionExtractor.Extract(
                        info.FilePath, ct));
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    Console.WriteLine(
                        "[QcRunner] (captions-only) embedded CC extraction failed: " + ex.Message);
                }
            }
            foreach (var track in capTracks)
            {
                events.AddRange(CaptionQcAnalyzer.Analyze(track, fps, CaptionQcThresholds.Default));
            }

            // Whisper-driven caption accuracy on the captions-only
            // path — opt-in via CaptionWhisperEnabled, so a standalone-file
            // QC actually names a dropped/greedy cue span.
            if (options.CaptionWhisperEnabled
                    && speechTranscriber is not null
                    && capTracks.Count > 0)
            {
                try
                {
                    var transcript = await speechTranscriber.TranscribeAsync(
                        info.FilePath,
                        options.WhisperModelSize,
                        progress: null,
                        ct).ConfigureAwait(false);
                    // One transcript serves every track. If transcription fails, no accuracy
                    // events are added, and the structural events already collected are kept.
                    foreach (var track in capTracks)
                    {
                        events.AddRange(CaptionAccuracyAnalyzer.Analyze(
                            track, transcript, fps, CaptionAccuracyThresholds.Default));
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    Console.WriteLine(
                        "[QcRunner] (captions-only) Whisper failed: " + ex.Message);
                }
            }

            // ---- "captions absent" event (mirrors RunAsync)
            if ((probe?.SubtitleStreams?.Count ?? 0) == 0 && capTracks.Count == 0)
            {
                events.Add(CaptionProbeAnalyzer.AbsentEvent(durationMs, fps, tc0, tcEnd));
            }

            // The stopwatch stops before sorting and building the report, so the elapsed time in
            // the summary covers only the analysis steps.
            sw.Stop();

            // Events from the several analyzers are merged into one list sorted by start time
            // before the summary and domain split are built.
            var ordered = events.OrderBy(e => e.StartMs).ToList();
            var summary = QcReport.BuildSummary(
                ordered, editsDetected: 0, sw.Elapsed, framesSampled: 0,
                options.SamplingMode, classifyFps: 0.0);

            return new QcReport
            {
                FilePath = info.FilePath,
                RunAt = startedAt,
                Video = info,
                RunRecords = PartitionByDomain(ordered, options, startedAt),
                Summary = summary,
                // All checks default to off in this path — UI reads this
                // audit and shows the captions-only banner accordingly.
                EnabledChecks = new EnabledChecksAudit
                {
                    Classification = false,
                    EditDetection  = false,
                    BlankingPreset = ArPreset.None,
                    LevelStats     = false
                },
                Options = options,
                EditCacheKey = new EditCacheKey(
                    options.EditMadThreshold,
                    options.InPointMs,
                    options.OutPointMs,
                    options.EditChromaMadThreshold),
                CaptionTracks = capTracks
            };
        }

        /// <summary>
        /// Native BGRA → Luma extraction (BT.601 weighted sum).
        ///   Y = 0.299*R + 0.587*G + 0.114*B
        ///   (R, G, B extracted from BGRA byte layout: [B, G, R, A])
        /// Buffer is reusable across calls — pass the same buffer for
        /// sequential frames to avoid 70–80 KB/frame heap churn. The
        /// returned array is at least Width*Height long; a reused buffer
        /// that was already larger is returned as is.
        /// </summary>
        internal static float[] ExtractLuma(in RaldenixImage image, float[]? buffer = null)
        {
            int width = image.Width;
            int height = image.Height;
            // Width*Height is computed in int; this assumes the frame is small enough that the
            // product does not overflow.
            int needed = width * height;

            // Reuse buffer if large enough, otherwise allocate.
            if (buffer is null || buffer.Length < needed)
                buffer = new float[needed];

            // Row-major iteration over the image preserves cache locality.
            for (int y = 0; y < height; y++)
            {
                var rowSpan = image.RowSpan(y);
                // The output is packed at exactly width per row, while the source row is read
                // through RowSpan, so any row padding in the source is not copied.
                int rowStart = y * width;

                for (int x = 0; x < width; x++)
                {
                    // Source pixel byte layout in MF BGRA32: [B, G, R, A]
                    float b = rowSpan[x * 4 + 0];
                    float g = rowSpan[x * 4 + 1];
                    float r = rowSpan[x * 4 + 2];
                    // A (alpha at byte [x*4 + 3]) is not extracted — luma is independent of it.

                    float Y = 0.299f * r + 0.587f * g + 0.114f * b;
                    buffer[rowStart + x] = Y;
                }
            }

            return buffer;
        }

        /// <summary>
        /// BT.601 YCbCr extraction from FFmpeg's BGRA32
        /// frame layout. Required for motion-gate JUMP-T / JUMP-B detection:
        /// blanking motion vectors track chrominance transitions (pillar-bar
        /// colour change), not luma transitions (luma of pillarbox
        /// black is zero on both sides). Uses the same per-pixel luma
        /// weights as <see cref="ExtractLuma"/>; the YCbCr values are full-range
        /// 0..255 (Cb/Cr offset by 128) and are intended for motion-gate or
        /// chroma analysis.
        /// </summary>
        internal static void ExtractYCbCr(
            in RaldenixImage image, ref float[]? y, ref float[]? cb, ref float[]? cr)
        {
            int width = image.Width;
            int height = image.Height;
            int needed = width * height;
            if (y is null || y.Length < needed) y = new float[needed];
            if (cb is null || cb.Length < needed) cb = new float[needed];
            if (cr is null || cr.Length < needed) cr = new float[needed];
            var yArr = y; var cbArr = cb; var crArr = cr;
            var img = image;
            // Each row writes only to its own part of the output arrays, so rows can run in
            // parallel with no locking.
            System.Threading.Tasks.Parallel.For(0, height, row =>
            {
                ExtractRowYCbCr(in img, row, yArr, cbArr, crArr);
            });
        }

        private static void ExtractRowYCbCr(
            in RaldenixImage img, int row, float[] y, float[] cb, float[] cr)
        {
            var rowSpan = img.RowSpan(row);
            int width = img.Width;
            int rowStart = row * width;
            for (int x = 0; x < width; x++)
            {
                float b = rowSpan[x * 4 + 0];
                float g = rowSpan[x * 4 + 1];
                float r = rowSpan[x * 4 + 2];
                // BT.601 YCbCr full-range (0..255)
                y[rowStart + x]  =  0.299f * r + 0.587f * g + 0.114f * b;
                // Cb and Cr are shifted by 128, so a neutral grey or black pixel gives 128 on
                // both, not 0. Example: pure black, R=G=B=0, gives Y=0, Cb=128, Cr=128.
                cb[rowStart + x] = -0.169f * r - 0.331f * g + 0.500f * b + 128f;
                cr[rowStart + x] =  0.500f * r - 0.419f * g - 0.081f * b + 128f;
            }
        }

        /// <summary>
        /// Single-walk variant: extract YCbCr AND accumulate per-plane
        /// absolute deltas against the prior frame in the same pixel loop.
        /// Eliminates one full BGRA read of every frame in the edit-detection
        /// walk vs the previous two-pass approach (extract + ComputeMad).
        /// </summary>
        internal static void ExtractYCbCrAndComputeMad(
            in RaldenixImage image,
            ref float[]? y, ref float[]? cb, ref float[]? cr,
            float[]? prevY, float[]? prevCb, float[]? prevCr,
            out double madY, out double madCb, out double madCr)
        {
            int width = image.Width;
            int height = image.Height;
            int needed = width * height;
            if (y is null || y.Length < needed) y = new float[needed];
            if (cb is null || cb.Length < needed) cb = new float[needed];
            if (cr is null || cr.Length < needed) cr = new float[needed];

            // A previous plane shorter than the current frame, for example after a resolution
            // change, counts as missing, and that plane's MAD is reported as 0 rather than reading
            // past its end.
            bool hasPrevY  = prevY  is not null && prevY.Length  >= needed;
            bool hasPrevCb = prevCb is not null && prevCb.Length >= needed;
            bool hasPrevCr = prevCr is not null && prevCr.Length >= needed;

            // A sum array is made only for planes with a usable previous buffer; the row method
            // uses a zero length as the signal to skip the store, so it never writes into the
            // empty arrays.
            var rowSumY  = hasPrevY  ? new double[height] : Array.Empty<double>();
            var rowSumCb = hasPrevCb ? new double[height] : Array.Empty<double>();
            var rowSumCr = hasPrevCr ? new double[height] : Array.Empty<double>();

            // A lambda cannot capture ref or in parameters, so the ref arrays and the image are
            // copied into locals before Parallel.For. After the resizing above, each local points
            // to the same array as the caller's ref.
            var yArr = y; var cbArr = cb; var crArr = cr;
            var pY = hasPrevY  ? prevY!  : null;
            var pCb = hasPrevCb ? prevCb! : null;
            var pCr = hasPrevCr ? prevCr! : null;
            var img = image;

            System.Threading.Tasks.Parallel.For(0, height, row =>
            {
                ExtractRowYCbCrAndComputeMad(
                    in img, row, yArr, cbArr, crArr,
                    pY, pCb, pCr, rowSumY, rowSumCb, rowSumCr);
            });

            if (hasPrevY)
            {
                double s = 0;
                for (int r = 0; r < height; r++) s += rowSumY[r];
                // The sum is divided by the full pixel count, so the result is the mean absolute
                // difference per pixel for the whole frame.
                madY = s / needed;
            }
            else madY = 0;

            if (hasPrevCb)
            {
                double s = 0;
                for (int r = 0; r < height; r++) s += rowSumCb[r];
                madCb = s / needed;
            }
            else madCb = 0;

            if (hasPrevCr)
            {
                double s = 0;
                for (int r = 0; r < height; r++) s += rowSumCr[r];
                madCr = s / needed;
            }
            else madCr = 0;
        }

        private static void ExtractRowYCbCrAndComputeMad(
            in RaldenixImage img, int row,
            float[] y, float[] cb, float[] cr,
            float[]? prevY, float[]? prevCb, float[]? prevCr,
            double[] rowSumY, double[] rowSumCb, double[] rowSumCr)
        {
            var rowSpan = img.RowSpan(row);
            int width = img.Width;
            int rowStart = row * width;
            // Each row is summed on its own and stored at its own index; the totals are added up
            // after the parallel loop, so no two threads write to the same value.
            double sY = 0, sCb = 0, sCr = 0;
            for (int x = 0; x < width; x++)
            {
                float b = rowSpan[x * 4 + 0];
                float g = rowSpan[x * 4 + 1];
                float r = rowSpan[x * 4 + 2];
                float yv  =  0.299f * r + 0.587f * g + 0.114f * b;
                float cbv = -0.169f * r - 0.331f * g + 0.500f * b + 128f;
                float crv =  0.500f * r - 0.419f * g - 0.081f * b + 128f;
                int idx = rowStart + x;
                y[idx] = yv;
                cb[idx] = cbv;
                cr[idx] = crv;
                if (prevY is not null) sY += Math.Abs(yv - prevY[idx]);
                if (prevCb is not null) sCb += Math.Abs(cbv - prevCb[idx]);
                if (prevCr is not null) sCr += Math.Abs(crv - prevCr[idx]);
            }
            if (rowSumY.Length  > 0) rowSumY[row] = sY;
            if (rowSumCb.Length > 0) rowSumCb[row] = sCb;
            if (rowSumCr.Length > 0) rowSumCr[row] = sCr;
        }

        /// <summary>
        /// Mean Absolute Difference between two luma frames.
        /// MAD = Σ|a[i] - b[i]| / N. Both buffers must be the same shape;
        /// when sizes differ we walk the smaller length and ignore the
        /// tail (uniform padding by the caller). Empty returns zero.
        /// </summary>
        internal static double ComputeMad(float[] lumaA, float[] lumaB)
        {
            // The empty check covers only lumaA; an empty lumaB makes n zero and the division
            // below gives NaN.
            if (lumaA.Length == 0) return 0.0;
            int n = Math.Min(lumaA.Length, lumaB.Length);
            // Single-threaded for small frames (avoid sync overhead);
            // Parallel.For over chunks for large frames. Threshold: ~64K
            // pixels per worker — below that, sequential is used.
            int maxWorkers = Math.Min(Environment.ProcessorCount, Math.Max(1, n / 65_536));
            if (maxWorkers <= 1)
            {
                double sum1 = 0.0;
                for (int i = 0; i < n; i++)
                    sum1 += Math.Abs(lumaA[i] - lumaB[i]);
                return sum1 / n;
            }
            var partials = new double[maxWorkers];
            // Ceiling division, so the last worker may get a short chunk; end is clamped to n.
            // Each worker writes only its own slot in partials, so there is no shared sum to lock.
            int chunk = (n + maxWorkers - 1) / maxWorkers;
            Parallel.For(0, maxWorkers,
                worker =>
                {
                    int start = worker * chunk;
                    int end = Math.Min(start + chunk, n);
                    double s = 0.0;
                    for (int i = start; i < end; i++)
                        s += Math.Abs(lumaA[i] - lumaB[i]);
                    partials[worker] = s;
                });
            double total = 0.0;
            for (int i = 0; i < maxWorkers; i++) total += partials[i];
            return total / n;
        }

        /// <summary>Per-field MAD — mean |a-b| over only the even
        /// rows (top/A field) or only the odd rows (bottom/B field). For an
        /// interlaced frame, a true scene cut displaces BOTH fields; an
        /// over/under fade or a title animation displaces only the field that
        /// contains the moving edge, leaving the other field near zero. Stands
        /// in for FFmpeg's per-field <c>lavfi.scdet</c> measurements
        /// (<c>lavfi.scd.scorefieldTop</c>/<c>scorefieldBottom</c>), which the
        /// Media Foundation frame path does not surface, so the scene-cut
        /// detector applies the same both-fields test against this metric.</summary>
        internal static double ComputeFieldMad(float[] a, float[] b,
                                                int width, int height, bool topField)
        {
            if (a.Length == 0 || width <= 0 || height <= 0) return 0.0;
            int n = Math.Min(a.Length, b.Length);
            double sum = 0.0;
            long count = 0;
            // top field = even rows (0, 2, …); bottom field = odd rows (1, 3, …).
            for (int row = topField ? 0 : 1; row < height; row += 2)
            {
                int off = row * width;
                // Rows run top to bottom, so once one row falls past the shorter buffer every
                // later row of the field would too; stopping here keeps indexing in bounds when
                // the buffers are shorter than width*height.
                if (off + width > n) break;
                for (int x = 0; x < width; x++)
                    sum += Math.Abs(a[off + x] - b[off + x]);
                count += width;
            }
            // Count is zero when the chosen field has no complete row, for example a one-row frame
            // asked for the bottom field; zero is returned instead of dividing by zero.
            return count == 0 ? 0.0 : sum / count;
        }

        // ============================================================
        //  Flash-cluster preflatten + scene-cut-vs-flash classify
        // ============================================================

        /// <summary>
        /// Find cuts that belong to temporal flash clusters — runs of
        /// <c>minCuts+</c> cuts with consistent MAD within <c>madTolerance</c>
        /// separated by gaps ≤ <c>maxGapFrames</c>. Used by the two-pass
        /// orchestrator to pre-classify flash regions BEFORE per-frame ONNX
        /// runs so those frames stay unknown (filling residual UNKNOWN gaps
        /// via temporal filter) instead of producing false high-confidence
        /// per-frame background labels through the temporal filter or
        /// classifier output. Returns the set of frame indices that belong
        /// to flash clusters.
        /// </summary>
        internal static HashSet<int> FindFlashClusterFrames(
            IReadOnlyList<EditPoint>? cuts,
            int minCuts,
            int maxGapFrames,
            double madTolerance)
        {
            var result = new HashSet<int>();
            // A null list, minCuts below 1, or fewer cuts than minCuts gives an empty set, with no
            // sorting done.
            if (cuts is null || minCuts < 1 || cuts.Count < minCuts) return result;
            var byFrame = cuts.OrderBy(c => c.FrameNumber).ToList();
            int i = 0;
            while (i < byFrame.Count)
            {
                // Build a cluster: first i, extend while consecutive cuts
                // are within maxGapFrames AND MAD within tolerance.
                int start = i;
                double anchorMad = byFrame[i].Mad;
                int end = i;
                while (end + 1 < byFrame.Count)
                {
                    var next = byFrame[end + 1];
                    var curFrame = byFrame[end].FrameNumber;
                    // The gap is measured from the last accepted cut, so a cluster can span far
                    // more than maxGapFrames in total. Cuts on the same frame have a gap of 0 and
                    // always pass this test.
                    if (next.FrameNumber - curFrame > maxGapFrames) break;
                    // Each cut is compared with the first cut of the cluster, not the one before
                    // it, so a slow drift in MAD can't keep stretching the cluster.
                    if (!MadWithin(next.Mad, anchorMad, madTolerance)) break;
                    end++;
                }
                int clusterSize = end - start + 1;
                if (clusterSize >= minCuts)
                {
                    for (int k = start; k <= end; k++)
                        result.Add(byFrame[k].FrameNumber);
                }
                // Clusters never overlap: scanning starts again right after the end of the current
                // cluster, whether or not that cluster was big enough to keep.
                i = end + 1;
            }
            return result;
        }

        private static bool MadWithin(double m, double anchor, double tol)
        {
            // When the anchor MAD is near zero the relative test would divide by about zero, so
            // the tolerance is used as an absolute limit instead. Otherwise, with anchor 10 and
            // tol 0.2, any m from 8 to 12 passes.
            if (anchor <= 0.0001) return Math.Abs(m) <= 0.0001 + tol;
            return Math.Abs(m - anchor) / anchor <= tol;
        }

        // ============================================================
        //  gap-merge after per-class run finalization.
        // ============================================================

        /// <summary>
        /// Adaptive cut test against a rolling neighbourhood.
        ///   - A current MAD below <c>minFloor</c> never counts as a cut.
        ///   - Empty neighbour list = cold start = always accept.
        ///   - Otherwise the cut fires when the current MAD divided by the
        ///     neighbours' mean MAD reaches <c>ratioThreshold</c>; a
        ///     near-zero neighbour mean always accepts.
        /// </summary>
        internal static bool IsAdaptiveCut(double currentMad, double[] neighbourMads,
            double ratioThreshold, double minFloor)
        {
            // The floor comes before the cold-start rule, so even the first cut with no neighbours
            // has to reach minFloor.
            if (currentMad < minFloor) return false;
            if (neighbourMads is null || neighbourMads.Length == 0) return true;
            double avg = 0;
            for (int i = 0; i < neighbourMads.Length; i++) avg += neighbourMads[i];
            avg /= neighbourMads.Length;
            if (avg <= 1e-9) return true;
            // Example: neighbours 2, 4 and 6 average 4; a current MAD of 12 gives a ratio of 3 and
            // fires when ratioThreshold is at most 3.
            return (currentMad / avg) >= ratioThreshold;
        }

        /// <summary>
        /// GAP-MERGE: after per-class run finalization,
        /// coalesce consecutive events of the same class when the
        /// inter-event frame gap is at most the frame equivalent of
        /// <c>gapToleranceMs</c> AND no scene cut falls in the
        /// gap. Severity stays the first event's; PeakConfidence
        /// is the max; AvgConfidence is the duration-weighted mean.
        /// Description and EndMs are recomputed; the first event's
        /// thumbnail is preserved (preserved identity matching the
        /// run-start representative frame).
        /// Scene cuts in the gap suppress the merge — a hard cut is
        /// the boundary of two distinct runs by definition. Without
        /// this gate, merging would discard legitimate cut metadata.
        /// </summary>
        internal static List<QcEvent> MergeCloseRuns(
            List<QcEvent> events,
            long gapToleranceMs,
            HashSet<int> sceneCuts,
            double fps)
        {
            // The input list itself is returned on this path, with its order unchanged; every
            // other path returns a new list sorted by StartMs.
            if (gapToleranceMs <= 0 || events.Count < 2) return events;
            // The tolerance is turned into frames and floored at 1. Example: 500 ms at 25 fps
            // gives round(12.5) = 12 frames, since Math.Round rounds halves to even; 10 ms at 25
            // fps gives 0, raised to 1.
            int gapFrames = Math.Max(1, (int)Math.Round(gapToleranceMs * fps / 1000.0));
            var sorted = events.OrderBy(e => e.StartMs).ToList();
            // Per-class index of the most-recent accepted (surviving) event so the
            // single-pass merge decision is O(1) instead of scanning backward.
            var lastByClass = new Dictionary<string, int>(StringComparer.Ordinal);
            var outKept = new List<QcEvent>(sorted.Count);
            // Callers must not pass a null list; a list of zero or one event has already returned
            // unchanged, so index 0 exists here.
            lastByClass[sorted[0].ClassName] = 0;
            outKept.Add(sorted[0]);
            for (int i = 1; i < sorted.Count; i++)
            {
                var cur = sorted[i];
                if (!lastByClass.TryGetValue(cur.ClassName, out int prevIdx))
                {
                    // First event of this class — always kept.
                    lastByClass[cur.ClassName] = outKept.Count;
                    outKept.Add(cur);
                    continue;
                }
                var prev = outKept[prevIdx];
                int gapU = cur.StartFrame - prev.EndFrame;
                // Flash clusters carry their own frame text in their
                // Description — merging two flashes would splice the texts
                // together. Flash-class events are never gap-merged.
                bool sameFrame = cur.StartFrame == prev.EndFrame
                    && !cur.ClassName.StartsWith("temporal_", StringComparison.Ordinal);
                // Blanking events carry per-run measured edge text — a gap-merge would
                // fabricate a bogus span. Blanking and temporal events are never gap-merged.
                bool isBlanking = cur.ClassName == "blanking_violation"
                    || cur.ClassName.StartsWith("temporal_", StringComparison.Ordinal);
                // Combing is likewise per-run measured (run frames + peak-frame thumbnail);
                // a gap-merge fabricates a span + text containing frames where combing stopped.
                bool isCombing  = cur.ClassName == "artifact_combing";
                // A negative gap means the events overlap, which happens when a same-class event
                // started before the previous survivor ended; overlapping events are kept as
                // separate events, not merged.
                if (isBlanking || isCombing || gapU < 0 || gapU > gapFrames
                    || (!sameFrame && SceneCutInGap(prev.EndFrame, cur.StartFrame, sceneCuts)))
                {
                    // Boundary: this event becomes the class's new surviving event.
                    lastByClass[cur.ClassName] = outKept.Count;
                    outKept.Add(cur);
                    continue;
                }
                // Merge into prev. Duration of each side is frameCount /
                // fps so the avg_conf weighting is exact (any frame in
                // the run is the same fps).
                double msPerFrame = 1000.0 / fps;
                // Frame counts come from the rounded duration and are floored at 1, so a
                // zero-length event still carries weight. At 25 fps, 40 ms per frame, a 200 ms run
                // weighs 5 frames.
                int prevFrames = Math.Max(1, (int)Math.Round(prev.DurationMs / msPerFrame));
                int curFrames  = Math.Max(1, (int)Math.Round(cur.DurationMs  / msPerFrame));
                int totalFrames = prevFrames + curFrames;
                float peak = Math.Max(prev.PeakConfidence, cur.PeakConfidence);
                // Example: prev avg 0.90 over 5 frames and cur avg 0.60 over 15 frames gives (4.5
                // + 9.0) / 20 = 0.675.
                float avg = (prev.AvgConfidence * prevFrames + cur.AvgConfidence * curFrames)
                            / totalFrames;
                long newEndMs = cur.EndMs;
                int newEndFrame = cur.EndFrame;
                double durSec = (newEndMs - prev.StartMs) / 1000.0;
                // A merged temporal_ event keeps the previous text; every other class gets a new
                // duration text measured from the previous start to the current end, so the gap
                // counts toward the stated seconds.
                string newDesc = prev.ClassName.StartsWith("temporal_", StringComparison.Ordinal)
                    ? prev.Description
                    : $"{QcSeverityMap.LabelForClass(prev.ClassName)} detected for {durSec:F1}s";
                // The previous event's start, severity, thumbnail and TileBox stay as they are;
                // only the end fields, confidences and description change.
                outKept[prevIdx] = prev with
                {
                    EndMs = newEndMs, EndFrame = newEndFrame,
                    EndTimecode = cur.EndTimecode,
                    PeakConfidence = peak,
                    AvgConfidence = avg,
                    Description = newDesc
                };
            }
            var final = outKept.OrderBy(e => e.StartMs).ToList();
            Console.WriteLine($"[QcRunner] mergeCloseRuns: {events.Count} events -> {final.Count} "
                + $"after gap-merge (tolerance={gapToleranceMs}ms)");
            return final;
        }

        private static bool SceneCutInGap(int prevEndFrame, int curStartFrame, HashSet<int> sceneCuts)
        {
            // The scan includes both end frames, so a cut that lands exactly on the previous run's
            // last frame or on the new run's first frame still blocks the merge.
            for (int f = prevEndFrame; f <= curStartFrame; f++)
                if (sceneCuts.Contains(f)) return true;
            return false;
        }

        // ============================================================
        // Internal helpers
        // ============================================================

        /// <summary>
        /// Close an open run into a <see cref="CompletedRun"/>, averaging its
        /// confidence over the run's frames.
        /// </summary>
        private static CompletedRun CloseRun(ActiveRun run,
            long endMs, int endIndex, string endTc)
        {
            // A run with no frames gets an average of 0 instead of a division by zero.
            float avg = run.FrameCount > 0
                ? (float)(run.ConfSum / run.FrameCount)
                : 0f;
            return new CompletedRun(
                run.ClassName, run.StartMs, endMs,
                run.StartIndex, endIndex,
                run.StartTimecode, endTc,
                run.PeakConf, run.PeakMs, run.PeakTileBox,
                avg, run.FrameCount);
        }

        private static QcEvent BuildEvent(CompletedRun run, HashSet<int> sceneCuts,
            double fps, string thumbnailBase64 = "")
        {
            var severity = QcSeverityMap.ForClass(run.ClassName);
            var checkName = QcSeverityMap.LabelForClass(run.ClassName);
            var dur = (run.EndMs - run.StartMs) / 1000.0;
            // The description must keep the same wording as the text MergeCloseRuns rebuilds, so
            // merged and unmerged events read alike.
            var description = $"{checkName} detected for {dur:F1}s";
            // Only a cut on the run's exact first frame marks it as preceded by an edit; a cut one
            // frame earlier does not.
            var precededByEdit = sceneCuts.Contains(run.StartIndex);
            return new QcEvent
            {
                CheckId = "classification." + run.ClassName,
                CheckName = checkName,
                ClassName = run.ClassName,
                Severity = severity,
                StartMs = run.StartMs,
                EndMs = run.EndMs,
                StartFrame = run.StartIndex,
                EndFrame = run.EndIndex,
                StartTimecode = run.StartTimecode,
                EndTimecode = run.EndTimecode,
                PeakConfidence = run.PeakConf,
                AvgConfidence = run.AvgConf,
                Description = description,
                PrecededByEdit = precededByEdit,
                ThumbnailBase64 = thumbnailBase64,
                TileBox = run.PeakTileBox
            };
        }

        /// <summary>
        /// Emits a BLACKING-domain <c>blanking.not_measurable</c> event for a shot whose
        /// crop edge could not be measured on part of its frames (regression 88 — rain /
        /// grain rips over black bars). It documents the coverage gap so the operator
        /// does not mistake the stretch for a clean frame: no blanking fault is
        /// asserted.
        /// </summary>
        internal static QcEvent BuildNoiseEvent(NoiseStretch n, double fps)
        {
            // Guard against fps == 0 (raw streams can report no frame rate).
            double msPerFrame = 1000.0 / Math.Max(0.001, fps);
            // The edges are joined with "+" for the BlankingEdge field and, separately, put into
            // prose for the description.
            string edge = string.Join("+", n.Edges);
            string edgeText = n.Edges.Count == 1
                ? "the " + n.Edges[0].ToLowerInvariant() + " edge"
                : "the " + string.Join(" and ", n.Edges.Select(e => e.ToLowerInvariant())) + " edges";
            // Frames is the number of unmeasurable frames in the shot, so this is the measured
            // remainder; it is clamped at 0 if Frames is larger than ShotFrames.
            int covered = Math.Max(0, n.ShotFrames - n.Frames);
            string why = $"The picture edge could not be measured on {n.Frames}"
                       + $" of the {n.ShotFrames} frames of this shot"
                       + $" (frames {n.StartFrame} to {n.EndFrame}): the band at {edgeText}"
                       + " reads as scattered noise, not a line "
                       + "(heavy grain, or a picture too dark to show its edge). No blanking"
                       + " fault is asserted. Those frames are left out of the blanking"
                       + " measurement";
            string coverage = covered > 0
                ? $"; the shot's other {covered} frame{(covered == 1 ? "" : "s")}"
                  + $" were measured."
                : ".";
            string desc = why + coverage;
            // The end is pushed out by one frame, rounded up, so the event covers all of its last
            // frame and matches the exclusive EndFrame. At 25 fps that adds 40 ms; at 29.97 fps,
            // 33.37 is rounded up to 34 ms.
            long endMs = n.EndMs + (long)Math.Ceiling(msPerFrame);
            return new QcEvent
            {
                CheckId = "blanking.not_measurable",
                CheckName = "Blanking Not Measurable",
                ClassName = "blanking_not_measurable",
                Severity = QcSeverity.Info,
                StartMs = n.StartMs,
                EndMs = endMs,
                StartFrame = n.StartFrame,
                EndFrame = n.EndFrame + 1, // exclusive end
                StartTimecode = SelreRa.Core.Timecode.SmpteTimecode.FromSeconds(n.StartMs / 1000.0, fps),
                EndTimecode = SelreRa.Core.Timecode.SmpteTimecode.FromSeconds(endMs / 1000.0, fps),
                PeakConfidence = 1f,
                AvgConfidence = 1f,
                Description = desc,
                ThumbnailBase64 = "",
                BlankingEdge = edge
            };
        }

        /// <summary>
        /// A shot-local blanking-BAR carriage defect — a bar that is not black
        /// for a few hundred frames somewhere in the middle of the timeline (the
        /// BLACKING_MASTER case, regression 66). Same domain as
        /// <see cref="BuildNoiseEvent"/>: the box-scan fallback replaced suspect
        /// edge readings while the bar was grey, and its carriage is named as a
        /// BLACKING fault here. <see cref="BarStretch.Kind"/> selects the class:
        /// the default kind = flat grey/video black (<c>blanking.bar_not_black</c>);
        /// any other kind = coloured speckle over a black bar base
        /// (<c>blanking.bar_noise</c>).
        /// </summary>
        internal static QcEvent BuildBarEvent(BarStretch b, int replaced, double fps)
        {
            // See BuildNoiseEvent — same fps == 0 guard.
            double msPerFrame = 1000.0 / Math.Max(0.001, fps);
            // StartFrame and EndFrame are both inclusive here, so a stretch from frame 100 to 100
            // counts as 1 frame; the event itself stores EndFrame + 1.
            int frames = b.EndFrame - b.StartFrame + 1;
            string edge = string.Join("+", b.Edges);
            string edgeText = b.Edges.Count == 1
                ? b.Edges[0].ToLowerInvariant() + " bar"
                : string.Join(" and ", b.Edges.Select(e => e.ToLowerInvariant())) + " bars";
            string verb = b.Edges.Count == 1 ? "is" : "are";
            string desc;
            if (b.Kind != default)
            {
                // Coloured-noise carriage (regression 73).
                desc = $"The {edgeText} carr{(b.Edges.Count == 1 ? "ies" : "y")} colour noise for "
                     + $"{frames} frame{(frames == 1 ? "" : "s")}: {b.Level:0.00}% of "
                     + $"{(b.Edges.Count == 1 ? "its" : "their")} pixels are coloured specks "
                     + $"(up to {b.LevelMax:0.00}%), though the bar"
                     + $"{(b.Edges.Count == 1 ? " is" : "s are")} black in luma. Typical of heavy"
                     + " colour grain over the bars; the picture edges are measured past it.";
            }
            else
            {
                desc = $"The {edgeText} {verb} not black for {frames} frame{(frames == 1 ? "" : "s")}: "
                     + $"a flat level at luma {b.Level:0} (full range; black is 16 or below)"
                     + (b.LevelMax - b.Level >= 1 ? $", up to {b.LevelMax:0}" : "")
                     + ". A blanking bar should be black."
                     + (replaced <= 0 ? ""
                        : $" This replaces {replaced} edge reading"
                          + $"{(replaced == 1 ? "" : "s")} in the stretch, which saw the grey bar as picture.");
            }
            long endMs = b.EndMs + (long)Math.Ceiling(msPerFrame);
            // Kind at its default value means a flat non-black bar, reported as Fail; any other
            // kind is colour noise, reported as Warning. Both use the blanking_violation class,
            // and MergeCloseRuns never gap-merges that class.
            bool notBlack = b.Kind == default;
            return new QcEvent
            {
                CheckId = notBlack ? "blanking.bar_not_black" : "blanking.bar_noise",
                CheckName = notBlack ? "Blanking Bar Not Black" : "Blanking Bar Noise",
                ClassName = "blanking_violation",
                Severity = notBlack ? QcSeverity.Fail : QcSeverity.Warning,
                StartMs = b.StartMs,
                EndMs = endMs,
                StartFrame = b.StartFrame,
                EndFrame = b.EndFrame + 1,
                StartTimecode = SelreRa.Core.Timecode.SmpteTimecode.FromSeconds(b.StartMs / 1000.0, fps),
                EndTimecode = SelreRa.Core.Timecode.SmpteTimecode.FromSeconds(endMs / 1000.0, fps),
                PeakConfidence = 1f,
                AvgConfidence = 1f,
                Description = desc,
                ThumbnailBase64 = "",
                BlankingEdge = edge
            };
        }
    }
}

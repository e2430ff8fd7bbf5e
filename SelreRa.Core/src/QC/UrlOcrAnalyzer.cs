using SelreRa.Core.Decode;
using SelreRa.Core.Imaging;
using SelreRa.Core.Ocr.Detection;
using SelreRa.Core.Reports;
using SkiaSharp;
using RapidOcrNet; // PP-OCRv5 models in the app dir

namespace SelreRa.Core.QC;

/// <summary>
/// URL detection via frame-level OCR (RapidOcrNet/PP-OCRv5). Samples frames at
/// OcrDetectFps; for each frame OCRs it, matches the recognised text against the
/// compiled URL patterns, and tracks per-text-run persistence. A URL that
/// persists for at least OcrMinRegionPersistenceFrames emits one
/// url_detected event spanning min(firstSeen) -> max(lastSeen).
/// </summary>
public sealed class UrlOcrAnalyzer : IDisposable
{
    private readonly RapidOcr _ocr;
    private readonly UrlPatternMatcher _matcher;
    private readonly bool _urlEnabled;
    // Caption adjudication (detection only, no URL, no QC finding): when set, EVERY spatially
    // coherent, certain line of text is tracked and emitted as a source-grounded
    // TextOccurrence (timecode in/out, frame range, region, text, confidence) for the report.
    private readonly bool _captureAllText;
    private readonly double _captureMinBoxScore;
    private readonly TextOccurrenceTracker _textTracker;
    private readonly long _scanIntervalMs;
    private readonly int _minPersistFrames;
    private readonly int _maxSideLen;
    // Change gate: when the frame at a detection tick is pixel-near-identical to the
    // last one OCR'd (mean |dLuma| below threshold), reuse the link candidates instead
    // of re-OCRing. 64x64 mean-luma sample is negligible cost and reliably detects any
    // appreciable on-screen change.
    private const int SkipSampleDim = 64;
    private readonly double _skipMadThreshold;
    private float[]? _lastOcrSampledLuma;
    private readonly List<QcEvent> _events = new();
    /// <summary>
    /// One entry per URL text currently on screen, keyed case-insensitively, so "Example.com" and
    /// "example.com" share one run.
    /// </summary>
    private readonly Dictionary<string, Cand> _cands = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// MinValue marks "never scanned", so the first frame is always OCR'd.
    /// </summary>
    private long _lastScanMs = long.MinValue;

    private UrlOcrAnalyzer(RapidOcr ocr, UrlPatternMatcher matcher,
                           double detectFps, int minPersistFrames, int maxSideLen, double skipMadThreshold,
                           bool urlEnabled, bool captureAllText, double captureMinBoxScore, double dedupMinTextScore)
    {
        _ocr = ocr;
        _matcher = matcher;
        _urlEnabled = urlEnabled;
        _captureAllText = captureAllText;
        _captureMinBoxScore = captureMinBoxScore;
        // The tracker exists only with caption capture on. Every use is guarded by _captureAllText
        // or the null-conditional operator.
        _textTracker = captureAllText
            ? new TextOccurrenceTracker(Math.Max(1, minPersistFrames), dedupMinTextScore)
            : null!;
        // The detect rate is floored at 0.5 fps, so the interval is at most 2000 ms. Example: 2
        // fps gives 500 ms.
        _scanIntervalMs = (long)(1000.0 / Math.Max(0.5, detectFps));
        _minPersistFrames = Math.Max(1, minPersistFrames);
        // OCR resize side is at least 256 px.
        _maxSideLen = Math.Max(256, maxSideLen);
        // Zero (or negative, clamped to zero) turns the change gate off, so every tick is OCR'd.
        _skipMadThreshold = Math.Max(0.0, skipMadThreshold);
    }

    /// <summary>Factory: returns null when URL OCR is disabled or models missing. The
    /// caller then omits URL detection from the pipeline silently (matches the
    /// other analyzers' "nothing lost on a missing input" pattern).</summary>
    public static UrlOcrAnalyzer? FromOptions(AnalysisOptions options, MediaProbeResult probe, double sampleFps)
    {
        // Run the analyzer (model init included) when EITHER URL detection OR caption capture
        // needs it; both share the one OCR pass.
        if (!options.UrlOcrEnabled && !options.OcrCaptureAllText)
            return null;

        string modelsDir = System.IO.Path.Combine(AppContext.BaseDirectory, "models", "v5");
        string det = System.IO.Path.Combine(modelsDir, "ch_PP-OCRv5_mobile_det.onnx");
        string cls = System.IO.Path.Combine(modelsDir, "ch_ppocr_mobile_v2.0_cls_infer.onnx");
        string rec = System.IO.Path.Combine(modelsDir, "latin_PP-OCRv5_rec_mobile_infer.onnx");
        string dic = System.IO.Path.Combine(modelsDir, "ppocrv5_latin_dict.txt");
        if (!System.IO.File.Exists(det) || !System.IO.File.Exists(cls) ||
            !System.IO.File.Exists(rec) || !System.IO.File.Exists(dic))
        {
            Console.WriteLine($"[UrlOcrAnalyzer] PP-OCRv5 models not found under '{modelsDir}' -- URL OCR DISABLED. Stage the RapidOcrNet models in this app's build/portable output.");
            return null;
        }

        RapidOcr? ocr = null;
        try
        {
            ocr = new RapidOcr();
            // A single thread is used. CheckFrame is driven from one handler thread.
            ocr.InitModels(det, cls, rec, dic, numThread: 1);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[UrlOcrAnalyzer] InitModels failed -- URL OCR DISABLED: {ex.GetType().Name}: {ex.Message}");
            // A partly initialised engine is freed before returning null, so a failed init does
            // not hold model memory.
            ocr?.Dispose();
            return null;
        }

        return new UrlOcrAnalyzer(
            ocr,
            new UrlPatternMatcher(options.UrlMatcherPatternsCsv),
            options.OcrDetectFps,
            options.OcrMinRegionPersistenceFrames,
            options.OcrMaxSideLen,
            options.OcrSkipMadThreshold,
            options.UrlOcrEnabled,
            options.OcrCaptureAllText,
            options.OcrCaptureMinBoxScore,
            options.OcrCaptureDedupMinTextScore);
    }

    /// <summary>Drive per-frame OCR. Called from the SampledFrameReader handler thread.
    /// We sample at OcrDetectFps internally; intervening calls return immediately.</summary>
    public void CheckFrame(in RaldenixImage frame, int frameIndex, long posMs, string timecode)
    {
        if (frame.IsEmpty) return;

        // Detection cadence: skip if we haven't passed the next scan tick.
        if (_lastScanMs != long.MinValue && posMs - _lastScanMs < _scanIntervalMs)
            return;
        // The tick is stamped before any OCR or gate decision, so a skipped or failed frame still
        // consumes its slot.
        _lastScanMs = posMs;

        // Change gate: compare a small luma sample against the last frame we OCR'd. When
        // the picture has not changed, the URL candidates are reused and the whole OCR is skipped.
        float[]? sample = null;
        bool skipOcr = false;
        // A sampling failure leaves sample null, which forces a full OCR instead of a wrong skip.
        if (_skipMadThreshold > 0)
        {
            try { sample = ExtractSampledLuma(frame, SkipSampleDim); }
            catch (Exception ex)
            {
                Console.WriteLine($"[UrlOcrAnalyzer] Sampled-luma failed at frame {frameIndex}: {ex.GetType().Name}: {ex.Message}. Falling through to OCR.");
                sample = null;
            }
            // A length mismatch happens when frame size changes (dim is capped by the shorter
            // edge). Such frames are never compared.
            if (sample != null && _lastOcrSampledLuma != null
                && sample.Length == _lastOcrSampledLuma.Length
                && MeanAbsDiff(sample, _lastOcrSampledLuma) < _skipMadThreshold)
            {
                skipOcr = true;
            }
        }

        if (skipOcr)
        {
            // On a skip, every live candidate counts as seen again, so a static URL keeps growing
            // toward the persistence threshold.
            foreach (var c in _cands.Values)
            {
                c.LastMs = posMs;
                c.LastFrame = frameIndex;
                c.LastTc = timecode;
                c.Consecutive++;
            }
            // CreditSkip keeps the caption track extended through long static
            // captions WITHOUT emitting a duplicate occurrence (the change gate stands).
            _textTracker?.CreditSkip(posMs, frameIndex, timecode);
            return;
        }

        HashSet<string> urlsThisFrame = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            using SKBitmap? bmp = SkiaImageBridge.ToSKBitmap(frame);
            if (bmp != null)
            {
                var opts = RapidOcrOptions.Default with { ImgResize = _maxSideLen };
                var result = _ocr.Detect(bmp, opts);

                // Caption candidates (every certain text line), collected independent of the URL
                // pattern sweep so the caption track sees all text, not only URLs.
                List<TextDetection>? captions = _captureAllText ? new List<TextDetection>() : null;

                if (result?.TextBlocks != null)
                {
                    foreach (var block in result.TextBlocks)
                    {
                        if (_urlEnabled && !string.IsNullOrWhiteSpace(block.Text))
                        {
                            foreach (var m in _matcher.FindMatches(block.Text))
                                urlsThisFrame.Add(m);
                        }

                        if (_captureAllText)
                        {
                            // The box score is compared against _captureMinBoxScore, so only
                            // blocks at or above it reach the caption track.
                            double score = Convert.ToDouble(block.BoxScore);
                            // CERTAINTY GATE: keep only text the model read as certain (high
                            // box confidence). Lower-confidence detections are discarded.
                            if (score >= _captureMinBoxScore)
                            {
                                double meanChar = 0;
                                if (block.CharScores != null)
                                {
                                    double s = 0; int n = 0;
                                    foreach (float c in block.CharScores) { s += c; n++; }
                                    if (n > 0) meanChar = s / n;
                                }
                                // These start at the sentinel extremes. If there are no box
                                // points, bx stays MaxValue and the region becomes "nobox".
                                int bx = int.MaxValue, by = int.MaxValue, bx2 = int.MinValue, by2 = int.MinValue;
                                if (block.BoxPoints != null)
                                {
                                    foreach (var p in block.BoxPoints)
                                    {
                                        int px = p.X, py = p.Y;
                                        if (px < bx) bx = px; if (py < by) by = py;
                                        if (px > bx2) bx2 = px; if (py > by2) by2 = py;
                                    }
                                }
                                // Coarse /32 region signature: bins this text's spot so an
                                // occurrence stays spatially coherent and a lower third and a
                                // centre title are recorded apart.
                                string region = bx == int.MaxValue
                                    ? "nobox"
                                    : $"{bx / 32}_{by / 32}_{(bx2 - bx) / 32}_{(by2 - by) / 32}";
                                // Null text is stored as the empty string.
                                captions!.Add(new TextDetection(block.Text ?? "", meanChar, score, region));
                            }
                        }
                    }
                }

                // Observe runs even when no line passed, so the tracker sees an empty frame and
                // can close open runs.
                if (_captureAllText)
                    _textTracker!.Observe(captions!, posMs, frameIndex, timecode);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[UrlOcrAnalyzer] OCR failed at frame {frameIndex}: {ex.GetType().Name}: {ex.Message}");
        }

        // Update the OCR memo so the next change-gate compare is relative to this OCR'd frame.
        if (sample != null) _lastOcrSampledLuma = sample;

        // Update candidate state.
        foreach (var u in urlsThisFrame)
        {
            if (_cands.TryGetValue(u, out var existing))
            {
                existing.LastMs = posMs;
                existing.LastFrame = frameIndex;
                existing.LastTc = timecode;
                existing.Consecutive++;
            }
            else
            {
                _cands[u] = new Cand
                {
                    FirstMs = posMs,
                    LastMs = posMs,
                    FirstFrame = frameIndex,
                    LastFrame = frameIndex,
                    FirstTc = timecode,
                    LastTc = timecode,
                    Consecutive = 1
                };
            }
        }

        // Anything not seen this frame is broken: emit (if persisted enough) and drop.
        foreach (var key in _cands.Keys.Where(k => !urlsThisFrame.Contains(k)).ToList())
        {
            // A run below the persistence count is dropped silently and gives no event.
            if (_cands[key].Consecutive >= _minPersistFrames)
                Emit(key, _cands[key]);
            _cands.Remove(key);
        }
    }

    /// <summary>End of clip: flush any candidate still in flight.</summary>
    public void Finish()
    {
        // Settle caption runs still open at the end of the clip first.
        _textTracker?.Finish();
        // Same persistence rule as mid-clip, applied to runs still open at the end.
        foreach (var kv in _cands)
        {
            if (kv.Value.Consecutive >= _minPersistFrames)
                Emit(kv.Key, kv.Value);
        }
        _cands.Clear();
    }

    /// <summary>
    /// Returns the live list, not a copy; later Emit calls add to it.
    /// </summary>
    public IReadOnlyList<QcEvent> DrainEvents() => _events;

    /// <summary>Caption-adjudication occurrences observed across the clip (the object the
    /// report's caption track consumes). Empty when caption capture is off.</summary>
    public IReadOnlyList<TextOccurrence> DrainTextTrack() =>
        _textTracker?.Occurrences ?? (IReadOnlyList<TextOccurrence>)Array.Empty<TextOccurrence>();

    public void Dispose() => _ocr?.Dispose();

    private sealed class Cand
    {
        public long FirstMs;
        public long LastMs;
        public int FirstFrame;
        public int LastFrame;
        public int Consecutive;
        public string FirstTc = "";
        public string LastTc = "";
    }

    private void Emit(string url, Cand c)
    {
        // Confidence is fixed at 1: the event rests on a pattern match, not a model score.
        _events.Add(new QcEvent
        {
            CheckId = "url.detected",
            CheckName = QcSeverityMap.LabelForClass("url_detected"),
            ClassName = "url_detected",
            Severity = QcSeverityMap.ForClass("url_detected"),
            StartMs = c.FirstMs,
            EndMs = c.LastMs,
            StartFrame = c.FirstFrame,
            EndFrame = c.LastFrame,
            StartTimecode = c.FirstTc,
            EndTimecode = c.LastTc,
            PeakConfidence = 1.0f,
            AvgConfidence = 1.0f,
            Description = "On-screen URL detected (OCR): " + url,
            ThumbnailBase64 = "",
            PrecededByEdit = false,
        });
    }

    // ---- change gate ---------------------------------------------------------

    /// <summary>
    /// Sample a DIM × DIM mean-luma grid from the frame. Cheap (no SKBitmap
    /// allocation) and used as the change-gate signature: if next frame's grid
    /// is pixel-near-identical to this one, the OCR can be skipped and the prior
    /// URL candidates reused.
    /// </summary>
    internal static float[] ExtractSampledLuma(in RaldenixImage img, int dim)
    {
        if (img.IsEmpty || dim <= 0) return Array.Empty<float>();
        int w = img.Width, h = img.Height;
        // Grid size is capped at the shorter frame edge. Example: a 48x40 frame with dim 64 gives
        // a 40x40 grid.
        dim = Math.Min(dim, Math.Min(w, h));
        var luma = new float[dim * dim];
        for (int dy = 0; dy < dim; dy++)
        {
            // Samples the centre of each grid cell. Example: h=1080, dim=64, dy=0 gives y=8.
            int y = (int)((dy + 0.5) * h / dim);
            if (y >= h) y = h - 1;
            var row = img.RowSpan(y);
            int rowBase = dy * dim;
            for (int dx = 0; dx < dim; dx++)
            {
                int x = (int)((dx + 0.5) * w / dim);
                if (x >= w) x = w - 1;
                // Assumes 4 bytes per pixel in B, G, R order; the weights are the BT.601 luma
                // coefficients.
                int i = x * 4;
                byte b = row[i], g = row[i + 1], r = row[i + 2];
                luma[rowBase + dx] = 0.299f * r + 0.587f * g + 0.114f * b;
            }
        }
        return luma;
    }

    /// <summary>Mean absolute difference between two same-size luma arrays.</summary>
    internal static double MeanAbsDiff(float[] a, float[] b)
    {
        // An empty array gives 0. The caller guards equal lengths first, so 0 is never reached
        // from an empty grid there.
        if (a.Length == 0 || b.Length == 0) return 0;
        int n = Math.Min(a.Length, b.Length);
        double acc = 0;
        for (int i = 0; i < n; i++) acc += Math.Abs(a[i] - b[i]);
        return acc / n;
    }
}

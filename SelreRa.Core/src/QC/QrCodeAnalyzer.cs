using System.Text.RegularExpressions;
using SelreRa.Core.Decode;
using SelreRa.Core.Imaging;
using SelreRa.Core.Reports;
using ZXing;
using ZXing.Common;

namespace SelreRa.Core.QC;

/// <summary>
/// Detects QR codes (and optionally other barcode formats) in video frames using ZXing.Net.
/// Emits <c>qr.detected</c> events so QC reports show the exact frame range where a code was
/// visible and the decoded payload. QR presence is typically informational — it means a graphic
/// with a QR code was in the show — but may be significant for compliance or content-dating
/// checks.
/// </summary>
public sealed class QrCodeAnalyzer
{
    /// <summary>
    /// Built once per analyzer and reused for every scanned frame; options are fixed at
    /// construction.
    /// </summary>
    private readonly ZXing.BarcodeReaderGeneric _reader;
    private readonly long _scanIntervalMs;
    /// <summary>
    /// Sentinel for the first call, so the very first non-empty frame is always scanned regardless
    /// of its position.
    /// </summary>
    private long _lastScanMs = long.MinValue;               // long.MinValue = "never scanned yet"

    /// <summary>
    /// Accumulates one event per closed run, in the order runs close. Nothing ever removes entries.
    /// </summary>
    private readonly List<QcEvent> _events = [];

    /// <summary>
    /// Tracks the current open run per decoded payload, keyed by the decoded text.
    /// </summary>
    private readonly Dictionary<string, OpenRun> _openRuns = new(StringComparer.Ordinal);

    /// <summary>
    /// Example: detectFps 2 gives a 500 ms interval; detectFps 0 or anything below 0.5 is clamped
    /// to 0.5 and gives 2000 ms. A negative or NaN rate also lands on the floor through Math.Max.
    /// </summary>
    private QrCodeAnalyzer(double detectFps, bool tryHarder, bool includeOtherBarcodes)
    {
        // Minimum spacing between scans; the detection rate is floored at 0.5 fps.
        _scanIntervalMs = (long)(1000.0 / Math.Max(0.5, detectFps));

        // AutoRotate is tied to tryHarder, so rotated codes are only sought in the slower mode.
        // Inverted (light-on-dark) codes are always tried.
        _reader = new BarcodeReaderGeneric
        {
            AutoRotate = tryHarder,
            Options = new DecodingOptions
            {
                TryHarder = tryHarder,
                TryInverted = true,
                PureBarcode = false,
                PossibleFormats = includeOtherBarcodes
                    ? null
                    : [BarcodeFormat.QR_CODE],
            }
        };
    }

    /// <summary>
    /// Factory that returns <c>null</c> when QR detection is disabled so the runner can skip
    /// creating the analyzer entirely.
    /// </summary>
    public static QrCodeAnalyzer? FromOptions(
        AnalysisOptions options,
        MediaProbeResult probe,
        double sampleFps)
    {
        // Returning null when disabled means callers must null-check rather than call into a no-op
        // analyzer; probe and sampleFps are accepted but not used here.
        if (!options.QrEnabled) return null;
        return new QrCodeAnalyzer(options.QrDetectFps, options.QrTryHarder, options.QrIncludeOtherBarcodes);
    }

    /// <summary>
    /// Decode one sampled frame and update open-run tracking. Call this from the video sampler
    /// loop for every frame the sampler emits (the analyzer self-throttles internally).
    /// </summary>
    public void CheckFrame(in RaldenixImage frame, int frameIndex, long posMs, string timecode)
    {
        // Empty frames are skipped before the throttle, so they neither advance the scan clock nor
        // close any open runs.
        if (frame.IsEmpty) return;

        // Throttle: skip frames that arrive before the next scan interval.
        if (_lastScanMs != long.MinValue && posMs - _lastScanMs < _scanIntervalMs)
            return;
        // Frames in between are ignored completely; a code visible only between two scans is never
        // seen, and run bounds are accurate only to the scan interval.
        _lastScanMs = posMs;

        // Stays null on a failed conversion or decode, which then reads the same as "nothing
        // decoded" and closes every open run for this scan.
        Result[]? results = null;
        try
        {
            // ZXing processes LuminanceSource internally (grayscale); we give it the packed
            // pixels and let it fold the luma. pure_barcode = false allows a QR code embedded in
            // broadcast graphics (with surrounding text, backgrounds etc.) to be decoded rather
            // than rejected as an isolated symbol.
            var luma = ImageToLuminance(in frame);
            if (luma is not null)
                results = _reader.DecodeMultiple(luma);
        }
        catch (Exception ex)
        {
            // Log and swallow so one failing frame does not abort the run.
            System.Console.WriteLine($"[QrCodeAnalyzer] decode failed at frame {frameIndex}: {ex.GetType().Name}: {ex.Message}");
            results = null;
        }

        // A set, so a payload appearing twice in one frame still tracks as a single run. Runs are
        // keyed by exact text, so two identical codes on screen merge.
        var decodedNow = new HashSet<string>(StringComparer.Ordinal);
        if (results is not null)
        {
            foreach (var r in results)
            {
                // Empty or null payloads are dropped; an empty string is never used as a run key.
                if (r?.Text is null || r.Text.Length == 0) continue;
                decodedNow.Add(r.Text);
            }
        }

        // Close any runs whose payload is no longer decoded, and start runs for new payloads.
        var toClose = new List<string>();
        // Closing runs are collected first because the dictionary cannot be modified while it is
        // being enumerated.
        foreach (var (text, run) in _openRuns)
        {
            if (decodedNow.Contains(text))
            {
                run.LastSeenMs  = posMs;
                run.LastFrameIndex   = frameIndex;
                run.LastTimecode = timecode;
            }
            else
            {
                toClose.Add(text);
            }
        }
        foreach (var text in toClose)
        {
            // A run ends at the last scan where the payload was seen, not at the current frame, so
            // EndMs never extends into the gap where it vanished.
            EmitEventForRun(text, _openRuns[text]);
            _openRuns.Remove(text);
        }

        // Runs start only after closing, so a payload that disappears and returns on a later scan
        // yields two separate events.
        foreach (var text in decodedNow)
        {
            if (!_openRuns.ContainsKey(text))
                _openRuns[text] = new OpenRun
                {
                    FirstSeenMs  = posMs,
                    LastSeenMs   = posMs,
                    FirstFrameIndex    = frameIndex,
                    LastFrameIndex     = frameIndex,
                    FirstTimecode = timecode,
                    LastTimecode  = timecode,
                };
        }
    }

    /// <summary>
    /// Close every open run. Call after the file's analysis pass completes so payloads still
    /// visible on the last scanned frame are flushed.
    /// </summary>
    public void Finish()
    {
        // Without this call, runs still open at end of file would never be emitted.
        foreach (var (text, run) in _openRuns)
            EmitEventForRun(text, run);
        _openRuns.Clear();
    }

    /// <summary>
    /// The events emitted so far.
    /// </summary>
    public IReadOnlyList<QcEvent> DrainEvents() => _events;

    /// <summary>
    /// Convert a <see cref="RaldenixImage"/> frame to a ZXing luminance source. The rows are packed
    /// four bytes per pixel in the BGRA layout ZXing's <see cref="RGBLuminanceSource"/> expects,
    /// and it folds luma internally.
    /// </summary>
    private static RGBLuminanceSource? ImageToLuminance(in RaldenixImage img)
    {
        if (img.IsEmpty) return null;
        var w = img.Width;
        var h = img.Height;

        // Copies row by row because the source rows are read through RowSpan, so any row stride is
        // dropped into a tightly packed w*4 buffer. Example: 1920x1080 allocates 8,294,400 bytes
        // per scan.
        var raw = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            img.RowSpan(y).CopyTo(raw.AsSpan(y * w * 4, w * 4));

        return new RGBLuminanceSource(raw, w, h, RGBLuminanceSource.BitmapFormat.BGRA32);
    }

    /// <summary>
    /// One event per run. Confidence is fixed at 1.0 because a decode either succeeds or yields
    /// nothing; there is no score to carry.
    /// </summary>
    private void EmitEventForRun(string decodedText, OpenRun run)
    {
        // Heuristic: flag the output if the decoded text resembles a URL.
        bool isUrl = Regex.IsMatch(decodedText, @"^(https?://|www\.|[a-zA-Z0-9-]+\.[a-z]{2,})", RegexOptions.IgnoreCase);

        _events.Add(new QcEvent
        {
            CheckId        = "qr.detected",
            CheckName      = QC.QcSeverityMap.LabelForClass("qr_detected"),
            ClassName      = "qr_detected",
            Severity       = QC.QcSeverityMap.ForClass("qr_detected"),
            StartMs        = run.FirstSeenMs,
            EndMs          = run.LastSeenMs,
            StartFrame     = run.FirstFrameIndex,
            EndFrame       = run.LastFrameIndex,
            StartTimecode  = run.FirstTimecode,
            EndTimecode    = run.LastTimecode,
            PeakConfidence = 1.0f,
            AvgConfidence  = 1.0f,
            Description    = isUrl
                ? $"QR code decoded as URL: {decodedText}"
                : $"QR code decoded: {decodedText}",
            ThumbnailBase64 = "",
            PrecededByEdit  = false,
        });
    }

    private sealed class OpenRun
    {
        public long   FirstSeenMs;
        public long   LastSeenMs;
        public int    FirstFrameIndex;
        public int    LastFrameIndex;
        public string FirstTimecode = "";
        public string LastTimecode = "";
    }
}

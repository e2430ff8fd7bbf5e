/*
 * Finds sustained runs of black or near-black frames. CheckFrame scores each sampled BGRA frame by
 * the share of pixels that are both dark and near-neutral, extends an open run while that share
 * meets the picture ratio, and closes the run on the first frame that misses it. A closed run
 * becomes one temporal.black_frames event only if it reached the minimum frame count. Finish must
 * be called after the last frame to close a run still open at the end and return the collected
 * events. Run state lives in the instance, so frames must arrive in time order.
 */
using SelreRa.Core.Decode;
using SelreRa.Core.Imaging;
using SelreRa.Core.Reports;

namespace SelreRa.Core.QC;

/// <summary>
/// Detects black (or near-black) frames over sustained runs.
/// </summary>
public sealed class BlackFrameAnalyzer
{
    // Rec.709 luma weights; /1024 keeps result in 0..255 without a float divide per pixel.
    private const int LumaWeightR = 306;
    /// <summary>
    /// The weights sum to 1024, so pure white (255,255,255) maps to exactly 255.
    /// </summary>
    private const int LumaWeightG = 601;
    private const int LumaWeightB = 117;

    private readonly int _lumaThreshold;
    private readonly int _minFrames;
    private readonly double _pictureBlackRatio;
    /// <summary>
    /// Length of one sampled frame, used to push a run's end past the start of its last frame; 25
    /// fps gives 40 ms.
    /// </summary>
    private readonly double _frameDurMs;

    // Contiguous-run tracking
    private int _runStartFrameIdx;
    private long _runLastPosMs;
    private int _runLastFrameIdx;
    private int _runFrameCount;
    private double _runLumaSum;
    /// <summary>
    /// long.MinValue marks "no open run", because 0 is a valid position for the first frame.
    /// </summary>
    private long _runStartPosMs = long.MinValue;
    private string _runStartTimecode = "";
    private string _runLastTimecode = "";
    private readonly List<QcEvent> _events = new();

    private BlackFrameAnalyzer(int lumaThreshold, int minFrames,
        double pictureBlackRatio, double sampleFps)
    {
        _lumaThreshold     = lumaThreshold;
        _minFrames         = minFrames;
        _pictureBlackRatio = pictureBlackRatio;
        // The floor keeps a zero or negative rate from dividing by zero; it then yields 1,000,000
        // ms.
        _frameDurMs        = 1000.0 / Math.Max(0.001, sampleFps);
    }

    /// <summary>
    /// Builds an instance from caller options, or <c>null</c> when the analyzer is disabled.
    /// </summary>
    public static BlackFrameAnalyzer? FromOptions(AnalysisOptions options,
        MediaProbeResult probe, double sampleFps)
    {
        if (!options.BlackFrameEnabled) return null;

        int lumaThr = options.BlackFrameLumaThreshold;
        // Clamped to the 0..255 range a byte luma can take.
        if (lumaThr < 0) lumaThr = 0; if (lumaThr > 255) lumaThr = 255;

        int minFrames = options.BlackFrameMinFrames;
        // A minimum of 1 lets a single qualifying frame raise an event.
        if (minFrames < 1) minFrames = 1;

        double picRatio = options.BlackFramePictureRatio;
        if (picRatio < 0) picRatio = 0; if (picRatio > 1) picRatio = 1;

        return new BlackFrameAnalyzer(lumaThr, minFrames, picRatio, sampleFps);
    }

    public void CheckFrame(in RaldenixImage frame, int frameIndex,
        long posMs, string timecode)
    {
        if (frame.IsEmpty) return;

        int w = frame.Width, h = frame.Height;

        // Single-pass: compute luma mean and black-pixel fraction simultaneously
        long lumaSum = 0;          // luma mean accumulator
        long blackCounted = 0;     // pixels passing black gate
        long pixels = (long)w * h;

        for (int yRow = 0; yRow < h; yRow++)
        {
            var row = frame.RowSpan(yRow);
            for (int xCol = 0; xCol < w; xCol++)
            {
                // Pixels are read as 4 bytes in B, G, R, A order; alpha is ignored.
                byte blue  = row[xCol * 4 + 0];
                byte green = row[xCol * 4 + 1];
                byte red   = row[xCol * 4 + 2];
                int luma = (LumaWeightR * red + LumaWeightG * green + LumaWeightB * blue) >> 10;
                if (luma > 255) luma = 255;
                lumaSum += luma;
                // Chroma spread: a near-black pixel must also be near-neutral
                int maxComp = red > green ? red : green;
                if (blue > maxComp) maxComp = blue;
                int minComp = red < green ? red : green;
                if (blue < minComp) minComp = blue;
                int range = maxComp - minComp;
                // Example: R=20, G=10, B=5 gives luma (6120+6010+585)>>10 = 12 and a spread of 15,
                // so it counts as black when the threshold is 12 or more.
                if (luma <= _lumaThreshold && range <= 16) blackCounted++;
            }
        }

        // A zero-size frame leaves the run untouched, neither extending nor breaking it.
        if (pixels == 0) return;
        double lumaMean = (double)lumaSum / pixels;
        double blackPixelFraction = (double)blackCounted / pixels;
        // With a ratio of 0.98, a 1920x1080 frame needs at least 2,032,128 qualifying pixels.
        bool isBlackish = blackPixelFraction >= _pictureBlackRatio;

        if (isBlackish)
        {
            if (_runStartPosMs == long.MinValue)
            {
                _runStartPosMs = posMs;
                _runStartFrameIdx = frameIndex;
                _runStartTimecode = timecode;
                _runFrameCount = 1;
                _runLumaSum = lumaMean;
            }
            else
            {
                _runFrameCount++;
                _runLumaSum += lumaMean;
            }
            _runLastPosMs = posMs;
            _runLastFrameIdx = frameIndex;
            _runLastTimecode = timecode;
        }
        else
        {
            // A single non-black frame ends the run, so a short flash splits black into two
            // separate runs.
            CloseOpenRunIfQualifies();
        }
    }

    public IReadOnlyList<QcEvent> Finish()
    {
        CloseOpenRunIfQualifies();
        return _events;
    }

    private void CloseOpenRunIfQualifies()
    {
        if (_runStartPosMs == long.MinValue) return;

        if (_runFrameCount >= _minFrames)
        {
            // Last frame's start plus one frame, rounded up: at 24 fps a run whose last frame
            // starts at 5000 ms ends at 5042 ms.
            long durMs = _runLastPosMs + (long)Math.Ceiling(_frameDurMs);
            int runLen = _runLastFrameIdx + 1;
            double avgLuma = _runFrameCount > 0
                ? _runLumaSum / _runFrameCount
                : 0;

            _events.Add(new QcEvent
            {
                CheckId = "temporal.black_frames",
                CheckName = QcSeverityMap.LabelForClass("temporal_black_frames"),
                ClassName = "temporal_black_frames",
                Severity = QcSeverityMap.ForClass("temporal_black_frames"),
                StartMs = _runStartPosMs,
                EndMs = durMs,
                StartFrame = _runStartFrameIdx,
                EndFrame = runLen,
                StartTimecode = _runStartTimecode,
                EndTimecode = _runLastTimecode,
                PeakConfidence = 1.0f,
                AvgConfidence = 1.0f,
                Description = $"Black/near-black run: {_runFrameCount} frames " +
                              $"({_runStartTimecode} -> {_runLastTimecode}). " +
                              $"Mean luma {avgLuma:F1}; >= {_pictureBlackRatio:P0} of pixels " +
                              $"at or below threshold {_lumaThreshold}.",
                ThumbnailBase64 = "",
                PrecededByEdit = false
            });
        }

        // State is reset whether or not an event was added, so a run shorter than the minimum is
        // dropped.
        _runStartPosMs = long.MinValue;
        _runStartFrameIdx = 0;
        _runStartTimecode = "";
        _runLastPosMs = 0;
        _runLastFrameIdx = 0;
        _runLastTimecode = "";
        _runFrameCount = 0;
        _runLumaSum = 0;
    }
}

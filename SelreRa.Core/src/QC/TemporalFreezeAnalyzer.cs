/*
 * Finds frozen stretches in a stream of decoded frames. Each call to CheckFrame turns the frame
 * into an 8-bit luma plane, compares it with the plane kept from the previous call, and then grows
 * or closes a run of near-identical frames. The previous plane and the open run's first and last
 * frame are state shared across calls, so one instance must be fed frames in order. A run becomes
 * a QcEvent only when it is closed by a differing frame, a size change or Finish, and only if it
 * reaches the minimum frame count.
 */
using SelreRa.Core.Decode;
using SelreRa.Core.Imaging;
using SelreRa.Core.Reports;

namespace SelreRa.Core.QC;

/// <summary>
/// Temporal freeze detector. Computes mean-abs-diff YDIF on the
/// luma plane of each sampled frame, and reports runs of
/// consecutive identical frames as a single event.
/// </summary>
public sealed class TemporalFreezeAnalyzer
{
    private const int LumaWeightR = 0x132;
    private const int LumaWeightG = 0x259;
    private const int LumaWeightB = 0x75;

    private readonly double _epsilon;
    private readonly int _minIdenticalFrames;

    private readonly List<QcEvent> _events = new();

    private byte[]? _prevLuma;
    private int _prevWidth,
        _prevHeight;
    private long _prevPosMs;
    private int _prevFrameIndex;
    private string _prevTimecode = "";

    /// <summary>
    /// long.MinValue marks that no run is open; CloseOpenRunIfQualifies sets it back to this after
    /// each run.
    /// </summary>
    private long _runStartPosMs = long.MinValue;
    private int _runStartFrameIdx;
    private string _runStartTimecode = "";
    private long _runLastPosMs;
    private readonly double _frameDurMs;
    private int _runLastFrameIdx;
    private string _runLastTimecode = "";
    private int _runIdenticalFrameCount;

    private TemporalFreezeAnalyzer(double epsilon, int minIdenticalFrames, double sampleFps)
    {
        _epsilon = epsilon;
        _minIdenticalFrames = minIdenticalFrames;
        // The 0.001 floor keeps a zero or negative rate from dividing by zero; 25 fps gives 40 ms,
        // the span added past a run's last frame.
        _frameDurMs = 1000.0 / Math.Max(0.001, sampleFps);
    }

    /// <summary>
    /// Returns null when the check is disabled. Epsilon is clamped to 0..1 to match the normalised
    /// YDIF, and the minimum run is raised to at least 2 because a run opens with a pair of frames.
    /// </summary>
    public static TemporalFreezeAnalyzer? FromOptions(
        AnalysisOptions options,
        MediaProbeResult probe,
        double sampleFps
    )
    {
        if (!options.TemporalFreezeEnabled)
            return null;

        var eps = options.TemporalFreezeYdifEpsilon;
        eps = Math.Max(0.0, Math.Min(1.0, eps));
        var run = options.TemporalFreezeMinFrames;
        run = Math.Max(2, run);
        return new TemporalFreezeAnalyzer(eps, run, sampleFps);
    }

    /// <summary>
    /// Process one decoded frame. <paramref name="posMs"/> is the
    /// presentation timestamp; <paramref name="frameIndex"/> is the
    /// 0-based sample counter and <paramref name="timecode"/> is the
    /// already-formatted SMPTE string.
    /// </summary>
    public void CheckFrame(in RaldenixImage frame, int frameIndex, long posMs, string timecode)
    {
        if (frame.IsEmpty)
            return;

        var w = frame.Width;
        var h = frame.Height;
        var pixels = w * h;

        // A first frame or a new size cannot be compared with the stored plane, so any open run is
        // closed first and a fresh buffer is made; that frame then only seeds the buffer.
        var dimsChanged = _prevLuma is null || w != _prevWidth || h != _prevHeight;
        if (dimsChanged)
        {
            CloseOpenRunIfQualifies();
            _prevLuma = new byte[pixels];
            _prevWidth = w;
            _prevHeight = h;
        }

        long sumAbsDiff = 0;
        var first = dimsChanged;

        var prev = _prevLuma!;
        for (var y = 0; y < h; y++)
        {
            var rowSpan = frame.RowSpan(y);
            var rowOffset = y * w;
            for (var x = 0; x < w; x++)
            {
                // Each pixel is read as 4 bytes in B, G, R order, and the fourth byte is ignored.
                var b = rowSpan[x * 4 + 0];
                var g = rowSpan[x * 4 + 1];
                var r = rowSpan[x * 4 + 2];
                // The weighted sum is shifted right by 10 and clamped so the result fits in a
                // byte.
                var luma = (LumaWeightR * r + LumaWeightG * g + LumaWeightB * b) >> 10;
                if (luma > 255)
                    luma = 255;

                var l = (byte)luma;
                if (!first)
                {
                    byte prevL = prev[rowOffset + x];
                    var d = l - prevL;
                    if (d < 0)
                        d = -d;
                    sumAbsDiff += d;
                }

                // The stored plane is overwritten in place, so after the loop it holds this frame
                // for the next call.
                prev[rowOffset + x] = l;
            }
        }

        if (first)
        {
            _prevPosMs = posMs;
            _prevFrameIndex = frameIndex;
            _prevTimecode = timecode;
            return;
        }

        // YDIF is normalised to 0..1. For example, a 1920x1080 frame where every pixel differs by
        // 1 gives 2,073,600 / (2,073,600 × 255) ≈ 0.0039.
        var ydif = sumAbsDiff / (pixels * 255.0);
        var isIdentical = ydif <= _epsilon;

        if (isIdentical)
        {
            // A new run starts at the previous frame, so it counts two frames at once. With a
            // minimum of 3, two identical comparisons in a row are enough.
            if (_runStartPosMs == long.MinValue)
            {
                _runStartPosMs = _prevPosMs;
                _runStartFrameIdx = _prevFrameIndex;
                _runStartTimecode = _prevTimecode;
                _runIdenticalFrameCount = 2;
            }
            else
            {
                _runIdenticalFrameCount++;
            }

            _runLastPosMs = posMs;
            _runLastFrameIdx = frameIndex;
            _runLastTimecode = timecode;
        }
        else
        {
            CloseOpenRunIfQualifies();
        }

        _prevPosMs = posMs;
        _prevFrameIndex = frameIndex;
        _prevTimecode = timecode;
    }

    /// <summary>
    /// Closes a run still open at the end of the stream and returns all events gathered so far.
    /// </summary>
    public IReadOnlyList<QcEvent> Finish()
    {
        CloseOpenRunIfQualifies();
        return _events;
    }

    private void CloseOpenRunIfQualifies()
    {
        if (_runStartPosMs == long.MinValue)
            return;

        if (_runIdenticalFrameCount >= _minIdenticalFrames)
        {
            // The end time reaches one frame duration, rounded up, past the last frame. A last
            // frame at 10,000 ms at 25 fps ends at 10,040, while the end timecode stays that of
            // the last frame.
            var endMs = _runLastPosMs + (long)Math.Ceiling(_frameDurMs);
            var endFrameIdx = _runLastFrameIdx + 1;

            _events.Add(
                new QcEvent
                {
                    CheckId = "temporal.freeze",
                    CheckName = QcSeverityMap.LabelForClass("temporal_freeze"),
                    ClassName = "temporal_freeze",
                    Severity = QcSeverityMap.ForClass("temporal_freeze"),
                    StartMs = _runStartPosMs,
                    EndMs = endMs,
                    StartFrame = _runStartFrameIdx,
                    EndFrame = endFrameIdx,
                    StartTimecode = _runStartTimecode,
                    EndTimecode = _runLastTimecode,
                    PeakConfidence = 1.0f,
                    AvgConfidence = 1.0f,
                    Description =
                        $"Frozen frame run: {_runIdenticalFrameCount} identical frames "
                        + $"({_runStartTimecode} -> {_runLastTimecode}). "
                        + $"YDIF stayed at or below epsilon {_epsilon:F3}.",
                    ThumbnailBase64 = "",
                    PrecededByEdit = false,
                }
            );
        }

        // The run state is reset even when the run was too short, so the next identical pair
        // starts a new count.
        _runStartPosMs = long.MinValue;
        _runStartFrameIdx = 0;
        _runStartTimecode = "";
        _runLastPosMs = 0;
        _runLastFrameIdx = 0;
        _runLastTimecode = "";
        _runIdenticalFrameCount = 0;
    }
}

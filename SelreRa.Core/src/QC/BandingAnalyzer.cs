using SelreRa.Core.Decode;
using SelreRa.Core.Imaging;
using SelreRa.Core.Reports;

namespace SelreRa.Core.QC;

/// <summary>
/// Color banding / contouring: quantization steps visible in smooth gradients.
/// <para>
/// <list type="number">
/// <item>Operates on <b>luma</b>, the signal that carries the body of a gradient and so
/// shows a contour.</item>
/// <item>The score is the fraction of <b>local 32×32 blocks that are themselves smooth</b> and
/// that step across their range in few, widely-spaced levels.</item>
/// <item>The alarm is <b>temporal</b>: a run must persist for several consecutive sampled
/// frames before one event is raised, spanning the whole run.</item>
/// </list>
/// </para>
/// </summary>
public sealed class BandingAnalyzer
{
    /// <summary>
    /// Minimum average spacing, in 8-bit luma codes, between populated levels in a block; clamped
    /// to 1..64.
    /// </summary>
    private readonly double _stepCodes;
    private readonly double _areaFraction;
    private readonly int _minFrames;
    /// <summary>
    /// The length of one sampled frame, added to the last sampled position to close an event's time
    /// span.
    /// </summary>
    private readonly double _frameDurMs;

    // Contiguous-run tracking
    private int _runStartFrameIdx;
    private long _runLastPosMs;
    private int _runLastFrameIdx;
    private int _runLen;
    private double _runPeakFraction;
    /// <summary>
    /// long.MinValue marks "no open run"; the other run fields are meaningful only while this is
    /// set.
    /// </summary>
    private long _runStartPosMs = long.MinValue;
    private string _runStartTimecode = "";
    private string _runLastTimecode = "";
    private readonly List<QcEvent> _events = new();

    private BandingAnalyzer(double stepCodes, double areaFraction, int minFrames, double sampleFps)
    {
        _stepCodes = stepCodes;
        _areaFraction = areaFraction;
        _minFrames = minFrames;
        // A rate floor of 0.001 fps avoids dividing by zero; at 25 fps this gives 40 ms.
        _frameDurMs = 1000.0 / Math.Max(0.001, sampleFps);
    }

    /// <summary>
    /// Returns null when banding is disabled, so callers must null-check. Out-of-range options are
    /// clamped rather than rejected.
    /// </summary>
    public static BandingAnalyzer? FromOptions(AnalysisOptions options, MediaProbeResult probe,
        double sampleFps)
    {
        if (!options.BandingEnabled) return null;

        double step = options.BandingStepCodes;
        if (step < 1) step = 1;
        if (step > 64) step = 64;

        double share = options.BandingAreaFraction;
        if (share < 0) share = 0;
        if (share > 1) share = 1;

        int minFrames = options.BandingMinFrames;
        if (minFrames < 1) minFrames = 1;

        return new BandingAnalyzer(step, share, minFrames, sampleFps);
    }

    /// <summary>
    /// Feeds one sampled frame into run tracking. Frames must arrive in time order. An empty frame,
    /// or one smaller than a block, leaves any open run untouched instead of closing it.
    /// </summary>
    public unsafe void CheckFrame(in RaldenixImage frame, int frameIndex, long posMs, string timecode,
        byte[]? sharedLuma = null)
    {
        if (frame.IsEmpty) return;

        int w = frame.Width, h = frame.Height;
        if (w < BlockPx || h < BlockPx) return;

        // Rec.709 luma from the shared helper, or the caller's shared luma plane when it
        // matches the frame size.
        byte[] lumaBuf;
        // A shared plane is used only when its length equals w*h. A size mismatch falls back to
        // computing luma privately.
        if (sharedLuma != null && sharedLuma.Length == w * h) { lumaBuf = sharedLuma; }
        else
        {
            // The private buffer is reused across frames and reallocated only when the frame size
            // changes.
            if (_luma == null || _w != w || _h != h) { _luma = new byte[w * h]; _w = w; _h = h; }
            lumaBuf = _luma;
            FrameLuma.Fill(in frame, lumaBuf);
        }

        double areaFraction;
        fixed (byte* luma = lumaBuf) { areaFraction = ScoreBlocks(luma, w, h); }

        // At least the configured fraction of the frame's blocks must be banded for the frame to
        // extend or start a run.
        if (areaFraction >= _areaFraction)
        {
            if (_runStartPosMs == long.MinValue)
            {
                _runStartPosMs = posMs;
                _runStartFrameIdx = frameIndex;
                _runStartTimecode = timecode;
                _runLen = 1;
                _runPeakFraction = areaFraction;
            }
            else
            {
                _runLen++;
                if (areaFraction > _runPeakFraction) _runPeakFraction = areaFraction;
            }
            _runLastPosMs = posMs;
            _runLastFrameIdx = frameIndex;
            _runLastTimecode = timecode;
        }
        else
        {
            CloseRunIfQualifies();
        }
    }

    /// <summary>
    /// Per-block scorer over a Rec.709 luma plane: the fraction of local smooth blocks whose
    /// populated levels are spaced at least the configured step apart.
    /// </summary>
    private unsafe double ScoreBlocks(byte* lp, int w, int h)
    {
        // Edge pixels past the last whole block are ignored: a 1920x1080 frame gives 60x33 blocks,
        // leaving 24 rows unscored.
        int blocksX = w / BlockPx, blocksY = h / BlockPx;
        if (blocksX == 0 || blocksY == 0) return 0;

        int total = blocksX * blocksY;
        int plateau = 0;
        Span<bool> seenLocal = stackalloc bool[256];

        for (int by = 0; by < blocksY; by++)
        {
            int y0 = by * BlockPx;
            for (int bx = 0; bx < blocksX; bx++)
            {
                int x0 = bx * BlockPx;
                byte min = 255, max = 0;
                long gradSum = 0;
                int gradCount = 0;
                // 256-bool array allocated once per frame (not per block)
                for (int i = 0; i < 256; i++) seenLocal[i] = false;

                for (int yy = y0; yy < y0 + BlockPx; yy++)
                {
                    int rowOff = yy * w;
                    for (int xx = x0; xx < x0 + BlockPx; xx++)
                    {
                        byte v = lp[rowOff + xx];
                        if (v < min) min = v;
                        if (v > max) max = v;
                        // Track which pixel values appear so we can count
                        // actual unique values, not just levels between min and max
                        seenLocal[v] = true;
                        // Local roughness: compare with right and below neighbors
                        if (xx + 1 < x0 + BlockPx)
                        {
                            // Only right and below neighbours inside the block are compared, so
                            // block borders never add roughness.
                            gradSum += Math.Abs(v - lp[rowOff + xx + 1]);
                            gradCount++;
                        }
                        if (yy + 1 < y0 + BlockPx)
                        {
                            gradSum += Math.Abs(v - lp[rowOff + w + xx]);
                            gradCount++;
                        }
                    }
                }

                int range = max - min;
                // Nearly flat blocks (range under 3) and edge-like blocks (range over 64) are
                // skipped, but they still count in the total, which lowers the fraction.
                if (range < MinRange || range > MaxRange) continue;

                // Roughness cutoff: blocks whose average adjacent-pixel difference exceeds
                // RoughnessMax are treated as texture or noise, not a smooth gradient.
                double avgGrad = gradCount > 0 ? (double)gradSum / gradCount : 0;
                if (avgGrad > RoughnessMax) continue;

                // Count the populated levels: a plateau steps across its range in few,
                // widely-spaced levels, while texture populates most levels in between.
                int uniqueV = 0;
                for (int i = 0; i < 256; i++) if (seenLocal[i]) uniqueV++;

                // Average gap between populated levels. A range of 12 with 4 distinct values gives
                // 12/3 = 4 codes. A single value is guarded against by the Max(1, ...) below the
                // range filter.
                double stepSize = (double)range / Math.Max(1, uniqueV - 1);
                // _stepCodes is the minimum average spacing between populated levels.
                if (stepSize >= _stepCodes) plateau++;
            }
        }

        return total > 0 ? (double)plateau / total : 0;
    }

    /// <summary>
    /// Closes any run still open at end of stream and returns every event collected so far.
    /// </summary>
    public IReadOnlyList<QcEvent> Finish()
    {
        CloseRunIfQualifies();
        return _events;
    }

    /// <summary>
    /// The finding's prose.
    /// </summary>
    internal static string Describe(int frames, string startTimecode, string endTimecode,
        double peakFraction, double stepCodes)
    {
        return $"Color banding: {frames} frame(s) with visible quantization contours " +
               $"({startTimecode} -> {endTimecode}); peak {peakFraction:P1} of the " +
               $"frame in smooth gradients stepping by >= {stepCodes:F0} codes. Common on 8-bit " +
               $"SDR gradients (skies, fades) -- consider higher bit depth, dithering, or a grain pass.";
    }

    private void CloseRunIfQualifies()
    {
        if (_runStartPosMs == long.MinValue) return;

        if (_runLen >= _minFrames)
        {
            // The end is one frame past the last sampled position, rounded up. A last position of
            // 2000 ms at 25 fps gives EndMs 2040.
            long end = _runLastPosMs + (long)Math.Ceiling(_frameDurMs);
            // One event per qualifying run. Shorter runs are discarded silently.
            _events.Add(new QcEvent
            {
                CheckId = "artifact.banding",
                CheckName = QcSeverityMap.LabelForClass("artifact_banding"),
                ClassName = "artifact_banding",
                Severity = QcSeverityMap.ForClass("artifact_banding"),
                StartMs = _runStartPosMs,
                EndMs = end,
                StartFrame = _runStartFrameIdx,
                EndFrame = _runLastFrameIdx + 1,
                StartTimecode = _runStartTimecode,
                EndTimecode = _runLastTimecode,
                PeakConfidence = 1.0f,
                AvgConfidence = 1.0f,
                Description = Describe(_runLen, _runStartTimecode, _runLastTimecode,
                    _runPeakFraction, _stepCodes),
                ThumbnailBase64 = "",
                PrecededByEdit = false
            });
        }

        // The reset happens whether or not an event was added, so the next banded frame starts a
        // fresh run.
        _runStartPosMs = long.MinValue;
        _runStartFrameIdx = 0;
        _runStartTimecode = "";
        _runLastPosMs = 0;
        _runLastFrameIdx = 0;
        _runLastTimecode = "";
        _runLen = 0;
        _runPeakFraction = 0;
    }

    // Rec.709 luma weights; /1024 keeps result in 0..255 without a float divide per pixel.
    private const int LumaWeightR = 306;
    private const int LumaWeightG = 601;
    private const int LumaWeightB = 117;

    // Subdivide the frame into 32×32 luma blocks. Small enough that a contour does not average
    // away, large enough that a single noisy pixel does not read as a staircase.
    private const int BlockPx = 32;

    // Low contrast range filter: excludes blocks whose entire luma span is only a few codes.
    private const int MinRange = 3;
    // Upper bound on a block's luma range; wider spans are edges, not gradients.
    private const int MaxRange = 64;

    // Per-block roughness cutoff on the average adjacent-pixel luma difference.
    private const double RoughnessMax = 2.0;

    private byte[]? _luma;
    private int _w, _h;
}

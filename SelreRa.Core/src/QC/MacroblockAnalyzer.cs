using SelreRa.Core.Decode;
using SelreRa.Core.Imaging;
using SelreRa.Core.Reports;

namespace SelreRa.Core.QC;

/// <summary>
/// Scores a frame for visible DCT block structure ("macroblocking").
///
/// The metric is purely spatial: at every 8th pixel boundary (columns and
/// rows) the absolute luma step across the boundary is compared with the
/// mean of the neighbouring steps on either side; the positive excess is
/// averaged per axis and the two axes are averaged, in units of luma
/// codes. A clean picture has block-edge steps about as large as ordinary
/// detail, so the excess sits near 0. A visibly blocky frame shows clear
/// steps exactly on the DCT grid that the intra-block gradients do not
/// show, and the excess rises well past 0. Frames at or above the
/// configured strength count toward a run.
///
/// Luma-only because macroblocking is always visible in the luma plane.
/// The caller may pass the luma it already computed for the other
/// analyzers, so this analyzer shares that pass instead of computing its own.
/// </summary>
public sealed class MacroblockAnalyzer
{
    /// <summary>
    /// Fixed-point weights sum to 1024, so a weighted sum shifted right by 10 keeps white at 255.
    /// </summary>
    private const int LumaWeightR = 306; // 0.2990 * 1024 (PAL/JPEG-style luma weights)
    private const int LumaWeightG = 601; // 0.5870 * 1024
    private const int LumaWeightB = 117; // 0.1140 * 1024
    private const int BlockPx = 8;

    private readonly double _strength;
    private readonly int _minFrames;
    private readonly double _frameDurMs;

    private byte[] _luma;
    private int _w;
    private int _h;

    private int _runStartFrameIdx;
    private long _runLastPosMs;
    private int _runLastFrameIdx;
    private int _runLen;
    private double _runPeakBlockiness;
    /// <summary>
    /// long.MinValue is the "no open run" sentinel; every run check tests it, not _runLen.
    /// </summary>
    private long _runStartPosMs = long.MinValue;
    private string _runStartTimecode = "";
    private string _runLastTimecode = "";

    private readonly List<QcEvent> _events = new();

    private MacroblockAnalyzer(double strength, int minFrames, double sampleFps)
    {
        _strength = strength;
        _minFrames = minFrames;
        // Clamping the fps avoids division by zero; at 25 fps a frame lasts 40 ms.
        _frameDurMs = 1000.0 / Math.Max(0.001, sampleFps);
    }

    /// <summary>
    /// Builds from <see cref="AnalysisOptions"/>. Returns null when the
    /// analyzer is switched off.
    /// </summary>
    public static MacroblockAnalyzer? FromOptions(AnalysisOptions options, MediaProbeResult probe, double sampleFps)
    {
        // Strength is clamped to 0..64 luma codes, and minFrames is at least 1, so a single frame
        // can make an event.
        if (!options.MacroblockEnabled) return null;
        double strength = options.MacroblockStrength;
        if (strength < 0) strength = 0;
        if (strength > 64) strength = 64;
        int minFrames = options.MacroblockMinFrames;
        if (minFrames < 1) minFrames = 1;
        return new MacroblockAnalyzer(strength, minFrames, sampleFps);
    }

    /// <summary>
    /// Scores one frame. <paramref name="sharedLuma"/> is the luma already
    /// computed by the caller for the other analyzers, when there is one;
    /// otherwise this fills its own buffer.
    /// </summary>
    public unsafe void CheckFrame(in RaldenixImage frame, int frameIndex, long posMs, string timecode, byte[]? sharedLuma = null)
    {
        if (frame.IsEmpty) return;
        int w = frame.Width, h = frame.Height;
        // Block-structure math wants at least one full 8x8 block AND one
        // in-block sample on each axis.
        if (w < 16 || h < 16) return;

        byte[] luma;
        // The shared buffer is only used when its size matches w*h exactly; otherwise the private
        // buffer is reused and reallocated only when the dimensions change.
        if (sharedLuma != null && sharedLuma.Length == w * h)
        {
            luma = sharedLuma;
        }
        else
        {
            if (_luma == null || _w != w || _h != h)
            {
                _luma = new byte[w * h];
                _w = w;
                _h = h;
            }
            luma = _luma;
            FrameLuma.Fill(in frame, luma);
        }

        double blockiness;
        // Pinning the buffer lets the scorer use raw pointers with no bounds checks; every index
        // stays inside w*h by the loop limits.
        fixed (byte* lp = luma) blockiness = ScoreBlockiness(lp, w, h);

        // Consecutive qualifying calls extend one run; frames skipped by the caller still count as
        // contiguous, because only the call order matters.
        if (blockiness >= _strength)
        {
            if (_runStartPosMs == long.MinValue)
            {
                _runStartPosMs = posMs;
                _runStartFrameIdx = frameIndex;
                _runStartTimecode = timecode;
                _runLen = 1;
                _runPeakBlockiness = blockiness;
            }
            else
            {
                _runLen++;
                if (blockiness > _runPeakBlockiness) _runPeakBlockiness = blockiness;
            }
            _runLastPosMs = posMs;
            _runLastFrameIdx = frameIndex;
            _runLastTimecode = timecode;
            return;
        }

        // Any frame below the threshold ends the current run, and the event is emitted only if the
        // run was long enough.
        CloseRunIfQualifies();
    }

    /// <summary>
    /// DC-step blockiness of one luma plane. For every interior 8x8 grid
    /// line the absolute luma step across it (pixel x/x-1 for columns, row
    /// y/y-1 for rows) minus the mean of the two neighbouring steps is
    /// taken; positive excesses are averaged per axis, and the score is the
    /// mean of the two axes. It is 0 for a clean picture and rises with the
    /// strength of the grid relative to the intra-block detail.
    /// </summary>
    private static unsafe double ScoreBlockiness(byte* lp, int w, int h)
    {
        double colSum = 0; long colCount = 0;
        double rowSum = 0; long rowCount = 0;

        for (int y = 0; y < h; y++)
        {
            int row = y * w;
            // Stops at w-2 so x+1 stays in the row; x starts at 8 so x-2 is never negative.
            for (int x = BlockPx; x <= w - 2; x += BlockPx)
            {
                int step = lp[row + x] - lp[row + x - 1];
                if (step < 0) step = -step;
                int prevStep = lp[row + x - 1] - lp[row + x - 2];
                if (prevStep < 0) prevStep = -prevStep;
                int nextStep = lp[row + x + 1] - lp[row + x];
                if (nextStep < 0) nextStep = -nextStep;
                // A lone hard edge on the grid counts fully, while a smooth ramp with steps 2, 2,
                // 2 gives an excess of 0.
                double excess = step - 0.5 * (prevStep + nextStep);
                if (excess > 0) colSum += excess;
                colCount++;
            }
        }
        // Same bounds on rows: y-2 and y+1 always stay inside the plane.
        for (int y = BlockPx; y <= h - 2; y += BlockPx)
        {
            int row = y * w;
            int prevRow = row - w;
            int rowPlus = row + w;
            int row2Minus = row - 2 * w;
            for (int x = 0; x < w; x++)
            {
                int step = lp[row + x] - lp[prevRow + x];
                if (step < 0) step = -step;
                int prevStep = lp[prevRow + x] - lp[row2Minus + x];
                if (prevStep < 0) prevStep = -prevStep;
                int nextStep = lp[rowPlus + x] - lp[row + x];
                if (nextStep < 0) nextStep = -nextStep;
                double excess = step - 0.5 * (prevStep + nextStep);
                if (excess > 0) rowSum += excess;
                rowCount++;
            }
        }

        double colMean = colCount > 0 ? colSum / colCount : 0;
        double rowMean = rowCount > 0 ? rowSum / rowCount : 0;
        // Averaging the two axes means a grid visible on only one axis scores half.
        return 0.5 * (colMean + rowMean);
    }

    internal static string Describe(int frames, string startTimecode, string endTimecode, double peak, double strength)
        => $"Macroblocking: {frames} frame(s) with a visible DCT block grid " +
           $"({startTimecode} -> {endTimecode}); peak block-edge excess {peak:F2} luma codes above the intra-block gradient (>= {strength:F2} threshold). " +
           $"Typical of low-bitrate / heavily quantized encodes -- raise the bitrate or " +
           $"re-encode with a stronger deblocking filter.";

    public IReadOnlyList<QcEvent> Finish()
    {
        // Flushes a run still open at end of stream, since no later clean frame will close it.
        CloseRunIfQualifies();
        return _events;
    }

    private void CloseRunIfQualifies()
    {
        if (_runStartPosMs == long.MinValue) return;
        if (_runLen >= _minFrames)
        {
            // The end time covers the last frame's duration; at 25 fps that adds 40 ms. EndFrame
            // is exclusive for the same reason.
            long endMs = _runLastPosMs + (long)Math.Ceiling(_frameDurMs);
            _events.Add(new QcEvent
            {
                CheckId = "artifact.macroblocking",
                CheckName = QcSeverityMap.LabelForClass("artifact_macroblocking"),
                ClassName = "artifact_macroblocking",
                Severity = QcSeverityMap.ForClass("artifact_macroblocking"),
                StartMs = _runStartPosMs,
                EndMs = endMs,
                StartFrame = _runStartFrameIdx,
                EndFrame = _runLastFrameIdx + 1,
                StartTimecode = _runStartTimecode,
                EndTimecode = _runLastTimecode,
                PeakConfidence = 1f,
                AvgConfidence = 1f,
                Description = Describe(_runLen, _runStartTimecode, _runLastTimecode, _runPeakBlockiness, _strength),
                ThumbnailBase64 = "",
                PrecededByEdit = false
            });
        }
        // The state is reset whether or not an event was added, so short runs are dropped
        // silently.
        _runStartPosMs = long.MinValue;
        _runStartFrameIdx = 0;
        _runStartTimecode = "";
        _runLastPosMs = 0;
        _runLastFrameIdx = 0;
        _runLastTimecode = "";
        _runLen = 0;
        _runPeakBlockiness = 0;
    }
}

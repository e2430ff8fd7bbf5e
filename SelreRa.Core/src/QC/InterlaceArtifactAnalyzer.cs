using System;
using System.Collections.Generic;
using SelreRa.Core.Decode;
using SelreRa.Core.Imaging;
using SelreRa.Core.Reports;

namespace SelreRa.Core.QC;

/// <summary>
/// Interlace / field / pulldown detection. A progressive deliverable caught with fields still
/// woven together -- its fields taken from TWO different moments -- is reported as combing, and
/// the per-frame combing series is checked for a regular telecine cadence.
/// </summary>
/// <remarks>
/// <para>
/// <b>Combing.</b> Per sample frame, the fraction of pixels where the two fields disagree is
/// measured on the full-resolution luma plane: a pixel counts as combed when
/// <c>(px - up) × (px - dn) > combPixelDelta²</c>, i.e. it differs from BOTH the line above and
/// the line below in the same direction. Only frames with motion against the previous sample
/// count towards a combing run.
/// </para>
/// <para>
/// <b>Cadence.</b> On the binary "this frame is combed" series, the mean-centred
/// autocorrelation at lags 2–6. A clean <c>2:2</c> series peaks at lag 2; a <c>3:2</c> series
/// peaks at lag 5.
/// </para>
/// <para>
/// <b>The scan-state question</b> is not decided here — the description only states what the
/// stream header claims beside what the pixels show.
/// </para>
/// </remarks>
public sealed class InterlaceArtifactAnalyzer
{
    // Rec.601 luma weights scaled by 1024.
    private const int LumaWeightR = 306, LumaWeightG = 601, LumaWeightB = 117;

    private readonly bool _combingEnabled;
    private readonly bool _cadenceEnabled;
    private readonly double _combRatioThreshold;
    /// <summary>
    /// The comb test multiplies two signed differences, so squaring the threshold keeps it an
    /// integer comparison.
    /// </summary>
    private readonly int _combPixelDelta2;     // delta² so the hot loop never takes a root or branches on sign
    private readonly double _motionEpsilon;
    private readonly int _combMinFrames;
    private readonly double _frameDurMs;       // 1000/sampleFps — converts "frames" to time

    // Stream-header claim, used for the wording of the combing description.
    private readonly bool _taggedInterlaced;
    private readonly string _fieldOrder;

    private byte[]? _prevLuma;
    private int _prevWidth, _prevHeight;
    private long _prevPosMs;
    private int _prevFrameIndex;
    private bool _havePrev;
    private byte[]? _scratch;

    // The combing run currently being extended
    private int _runStartFrameIdx, _runLastFrameIdx, _runLen;
    private long _runStartPosMs = long.MinValue, _runLastPosMs;
    private string _runStartTimecode = "", _runLastTimecode = "";
    private double _runPeakComb;

    // The combing-fraction series, one value per sample frame, for the cadence check.
    private readonly List<double> _combSeries = new();
    private long _lastPosMs;              // posMs of the LAST accepted sample
    private long _firstPosMs = long.MinValue;
    // Timecode strings matching _firstPosMs/_lastPosMs so the cadence event can carry real tc.
    private string _firstTimecode = "";
    private string _lastTimecode = "";

    private readonly List<QcEvent> _events = new();

    private InterlaceArtifactAnalyzer(bool combingEnabled, bool cadenceEnabled,
        double combRatioThreshold, int combPixelDelta, double motionEpsilon, int combMinFrames,
        double sampleFps, bool taggedInterlaced, string fieldOrder)
    {
        _taggedInterlaced = taggedInterlaced;
        _fieldOrder = string.IsNullOrEmpty(fieldOrder) ? "progressive" : fieldOrder;
        _combingEnabled = combingEnabled;
        _cadenceEnabled = cadenceEnabled;
        _combRatioThreshold = combRatioThreshold;
        _combPixelDelta2 = combPixelDelta * combPixelDelta;
        _motionEpsilon = motionEpsilon;
        _combMinFrames = combMinFrames;
        // The floor of 0.001 fps keeps a zero or negative rate from dividing by zero; it then
        // gives a 1,000,000 ms frame.
        _frameDurMs = 1000.0 / Math.Max(0.001, sampleFps);
    }

    /// <summary>Null when neither check is enabled, so an off analyzer does zero work.</summary>
    public static InterlaceArtifactAnalyzer? FromOptions(AnalysisOptions options, Decode.MediaProbeResult? probe, double sampleFps)
    {
        if (!options.CombingEnabled && !options.CadenceEnabled)
            return null;
        double ratio = options.CombRatioThreshold;
        // The ratio and motion epsilon are fractions, so both are clamped to 0..1; the delta to
        // 1..255 and the minimum run to at least 1.
        if (ratio < 0.0) ratio = 0.0;
        if (ratio > 1.0) ratio = 1.0;
        int delta = options.CombPixelDelta;
        if (delta < 1) delta = 1;
        if (delta > 255) delta = 255;     // beyond this no pixel pair can differ by >255, so it never combs
        double eps = options.CombMotionEpsilon;
        if (eps < 0.0) eps = 0.0;
        if (eps > 1.0) eps = 1.0;
        int minFrames = options.CombMinFrames;
        if (minFrames < 1) minFrames = 1;
        return new InterlaceArtifactAnalyzer(options.CombingEnabled, options.CadenceEnabled,
            ratio, delta, eps, minFrames, sampleFps,
            probe?.IsInterlaced ?? false, probe?.FieldOrder ?? "progressive");
    }

    /// <summary>
    /// Feed one decoded sample frame, in ascending timestamp order. A luma plane already computed
    /// for this exact frame may be offered as <paramref name="sharedLuma"/> so the raster transform
    /// is not run again; a wrong-sized one is ignored and the plane is computed here.
    /// </summary>
    public void CheckFrame(in RaldenixImage frame, int frameIndex, long posMs, string timecode, byte[]? sharedLuma = null)
    {
        if (frame.IsEmpty)
            return;
        int width = frame.Width, height = frame.Height;
        if (width <= 2 || height <= 2)   // no interior rows to compare
            return;

        int pixelCount = width * height;
        // A resolution change is handled like the first frame: no previous plane of that size
        // exists to measure motion against.
        bool seedingFirstFrame = _prevLuma is null || width != _prevWidth || height != _prevHeight;
        if (seedingFirstFrame)
        {
            // Before re-allocating, close any combing run that was still open against the OLD
            // dimensions.
            CloseCombingRunIfQualifies();
            _prevLuma = new byte[pixelCount];
            _prevWidth = width;
            _prevHeight = height;
            _havePrev = false;
        }

        // The scratch plane is reused between frames. The first frame after a resolution switch
        // skips the motion sum below, so whatever the scratch still holds is never read then.
        byte[] curLuma;
        if (_scratch is null || _scratch.Length != pixelCount)
        {
            curLuma = _scratch = new byte[pixelCount];
        }
        else
        {
            curLuma = _scratch;
        }
        // A shared plane is used only when its length matches width*height; any other length falls
        // back to computing luma from the frame.
        if (sharedLuma is not null && sharedLuma.Length == pixelCount)
        {
            Buffer.BlockCopy(sharedLuma, 0, curLuma, 0, pixelCount);
        }
        else
        {
            FrameLuma.Fill(in frame, curLuma);
        }

        long motionSumAbsDiff = 0;
        byte[] prevLuma = _prevLuma!;
        // Skipped on the first frame and after a resize, leaving the sum at 0 so the frame never
        // counts as moving.
        if (_havePrev)
        {
            for (int i = 0; i < pixelCount; i++)
            {
                int d = curLuma[i] - prevLuma[i];
                motionSumAbsDiff += d < 0 ? -d : d;
            }
        }

        // THE HOT LOOP. Each pixel is compared with the row above and the row below (the other
        // field); it counts as combed only when it differs from both in the same direction.
        long combedPixels = 0;
        // The top and bottom rows have no neighbour on one side, so only height-2 rows are
        // analysed; long keeps large frames from overflowing.
        long analysedPixels = (long)(height - 2) * width;
        for (int yy = 1; yy < height - 1; yy++)
        {
            int row = yy * width;
            int rowUp = row - width, rowDn = row + width;
            for (int x = 0; x < width; x++)
            {
                byte c = curLuma[row + x];
                int forgPix = c - curLuma[rowUp + x];
                int backPix = c - curLuma[rowDn + x];
                // The product is positive only when both differences share a sign; 255*255 fits in
                // an int, so it cannot overflow.
                if (forgPix * backPix > _combPixelDelta2)
                    combedPixels++;
            }
        }

        double combRatio = analysedPixels > 0 ? (double)combedPixels / analysedPixels : 0.0;
        double lumaMeanAbsDiff = seedingFirstFrame || !_havePrev
            ? 0.0
            : motionSumAbsDiff / (pixelCount * 255.0);

        ProcessFrame(combRatio, lumaMeanAbsDiff, frameIndex, posMs, timecode, seedingFirstFrame);

        // Rotate the two planes' roles instead of copying: curLuma becomes next frame's
        // _prevLuma and the outgoing _prevLuma becomes next frame's _scratch, so neither
        // steady-state frame allocates or copies a plane.
        byte[] restored = _prevLuma!;
        _prevLuma = curLuma;
        _scratch = restored;
        _havePrev = true;
        _prevPosMs = posMs;
        _prevFrameIndex = frameIndex;
        _prevTimecode = timecode;
    }

    private string _prevTimecode = "";

    private void ProcessFrame(double combRatio, double lumaMeanAbsDiff, int frameIndex, long posMs, string timecode, bool seedingFirstFrame)
    {
        if (_cadenceEnabled)
        {
            // Every sample frame enters the cadence series, moving or not; the motion gate applies
            // only to combing runs.
            _combSeries.Add(combRatio);
            if (_firstPosMs == long.MinValue)
            {
                _firstPosMs = posMs;
                _firstTimecode = timecode;
            }
            _lastPosMs = posMs;
            _lastTimecode = timecode;
        }

        if (!_combingEnabled)
            return;

        // Still frames are left out of runs because weave shows no tearing without motion, so a
        // static interlaced picture cannot look combed.
        bool moving = !seedingFirstFrame && _havePrev && lumaMeanAbsDiff > _motionEpsilon;
        bool combed = combRatio > _combRatioThreshold && moving;

        if (combed)
        {
            if (_runStartPosMs == long.MinValue)
            {
                _runStartPosMs = posMs;
                _runStartFrameIdx = frameIndex;
                _runStartTimecode = timecode;
                _runLen = 1;
                _runPeakComb = combRatio;
            }
            else
            {
                _runLen++;
                if (combRatio > _runPeakComb)
                    _runPeakComb = combRatio;
            }
            _runLastPosMs = posMs;
            _runLastFrameIdx = frameIndex;
            _runLastTimecode = timecode;
            return;
        }

        // A frame that is not combed, including a still one, ends the current run.
        CloseCombingRunIfQualifies();
    }

    /// <summary>Call once after the last frame. Returns the full event list, combing runs in the
    /// order they were encountered followed by at most one shared cadence event.</summary>
    public IReadOnlyList<QcEvent> Finish()
    {
        // Closes a run still open at the last frame, which no later uncombed frame would end.
        CloseCombingRunIfQualifies();
        if (_cadenceEnabled)
            EmitCadence();
        return _events;
    }

    private void CloseCombingRunIfQualifies()
    {
        // long.MinValue marks "no open run"; the reset below restores it.
        if (_runStartPosMs == long.MinValue)
            return;
        // Run-length gate: only runs of at least _combMinFrames consecutive combed frames are
        // reported.
        if (_runLen >= _combMinFrames)
        {
            // The event ends one sample frame after the last combed one
            long evEndMs = _runLastPosMs + (long)Math.Ceiling(_frameDurMs);
            int evEndFrame = _runLastFrameIdx + 1;
            _events.Add(new QcEvent
            {
                CheckId = "artifact.combing",
                CheckName = QcSeverityMap.LabelForClass("artifact_combing"),
                ClassName = "artifact_combing",
                Severity = QcSeverityMap.ForClass("artifact_combing"),
                StartMs = _runStartPosMs,
                EndMs = evEndMs,
                StartFrame = _runStartFrameIdx,
                EndFrame = evEndFrame,
                StartTimecode = _runStartTimecode,
                EndTimecode = _runLastTimecode,
                PeakConfidence = 1.0f,   // a fraction of pixels is not a 0..1 confidence
                AvgConfidence = 1.0f,
                Description =
                    $"Interlace combing: {_runLen} moving frame(s) with woven fields " +
                    $"({_runStartTimecode} -> {_runLastTimecode}); peak comb ratio {_runPeakComb:P1} of pixels. " +
                    ScanSentence(),
                ThumbnailBase64 = "",
                PrecededByEdit = false,
            });
        }

        _runStartPosMs = long.MinValue;
        _runStartFrameIdx = 0;
        _runStartTimecode = "";
        _runLastPosMs = 0;
        _runLastFrameIdx = 0;
        _runLastTimecode = "";
        _runLen = 0;
        _runPeakComb = 0.0;
    }

    // ------------------------------------------------------------------
    // Scan state: the stream header's claim, worded for the combing description.
    // ------------------------------------------------------------------
    internal string ScanSentence()
    {
        if (!_taggedInterlaced)
        {
            return "Source tagged progressive but shows interlace tearing on motion -- check deinterlace / field handling.";
        }
        return $"Source tagged interlaced (field_order '{_fieldOrder}'): woven fields on motion are what an interlaced picture shows; a fault only if the delivery was to be progressive.";
    }

    // ------------------------------------------------------------------
    // Cadence: autocorrelation over the binary "this frame is combed" series, at lags 2-6.
    // ------------------------------------------------------------------
    private void EmitCadence()
    {
        int n = _combSeries.Count;
        if (n < 10)   // too little to estimate a period; a handful of samples says nothing
            return;

        var binary = new bool[n];
        int combed = 0;
        for (int i = 0; i < n; i++)
        {
            // Cadence uses the same ratio threshold as combing but without the motion gate, so
            // combed still frames count here.
            if (_combSeries[i] > _combRatioThreshold)
            {
                binary[i] = true;
                combed++;
            }
        }

        double combedFraction = (double)combed / n;
        // Below 2% combed frames, for example 1 in 60, no cadence event is emitted at all.
        if (combedFraction < 0.02)    // essentially progressive throughout — no cadence to describe
            return;

        double mean = combedFraction;
        double denom = 0.0;
        for (int i = 0; i < n; i++)
        {
            double dev = (binary[i] ? 1.0 : 0.0) - mean;
            denom += dev * dev;
        }
        // When every frame is combed the deviations are all zero and the denominator vanishes, so
        // no event is emitted.
        if (denom <= 1e-9)   // constant series — autocorrelation is undefined
            return;

        int bestLag = 0;
        double bestAuto = 0.0;
        for (int lag = 2; lag <= 6; lag++)
        {
            double sum = 0.0;
            // Each lag sums only its n-lag overlapping pairs but divides by the full variance, so
            // longer lags score slightly lower.
            for (int i = 0; i + lag < n; i++)
                sum += ((binary[i] ? 1.0 : 0.0) - mean) * ((binary[i + lag] ? 1.0 : 0.0) - mean);
            double auto = sum / denom;
            // Only strictly positive correlations are kept; if none is positive, bestLag stays 0
            // and the cadence-break event is emitted instead.
            if (auto > bestAuto)
            {
                bestAuto = auto;
                bestLag = lag;
            }
        }

        long evEndMs = _lastPosMs + (long)Math.Ceiling(_frameDurMs);
        // A correlation of at least 0.5 at some lag counts as regular; anything weaker is reported
        // as a broken cadence.
        if (bestLag > 0 && bestAuto >= 0.5)
        {
            string cadenceName = bestLag switch
            {
                2 => "2:2 cadence (PAL / 25p)",
                5 => "3:2 pulldown (24p -> 29.97i telecine)",
                _ => $"period-{bestLag} cadence",
            };
            _events.Add(new QcEvent
            {
                CheckId = "artifact.cadence",
                CheckName = QcSeverityMap.LabelForClass("artifact_cadence"),
                ClassName = "artifact_cadence",
                Severity = QcSeverityMap.ForClass("artifact_cadence"),
                StartMs = _firstPosMs >= 0 ? _firstPosMs : 0,
                EndMs = evEndMs,
                StartFrame = 0,
                EndFrame = n,
                StartTimecode = _firstTimecode,
                EndTimecode = _lastTimecode,
                PeakConfidence = (float)bestAuto,
                AvgConfidence = (float)bestAuto,
                Description =
                    $"Regular telecine cadence detected: {cadenceName}. " +
                    $"{combed} combed frame(s) ({combedFraction:P1}) recur with period {bestLag} " +
                    $"(autocorrelation {bestAuto:F2}). Informational -- hard " +
                    $"telecine in a progressive container is common and may be intentional.",
                ThumbnailBase64 = "",
                PrecededByEdit = false,
            });
            return;
        }

        // Combing present but no lag in 2-6 stands out: a broken 2:2 is the classic
        // bad-inverse-telecine symptom. Lag 2 is reported when no lag correlated positively.
        _events.Add(new QcEvent
        {
            CheckId = "artifact.cadence_break",
            CheckName = QcSeverityMap.LabelForClass("artifact_cadence_break"),
            ClassName = "artifact_cadence_break",
            Severity = QcSeverityMap.ForClass("artifact_cadence_break"),
            StartMs = _firstPosMs >= 0 ? _firstPosMs : 0,
            EndMs = evEndMs,
            StartFrame = 0,
            EndFrame = n,
            StartTimecode = _firstTimecode,
            EndTimecode = _lastTimecode,
            PeakConfidence = 1.0f,
            AvgConfidence = 1.0f,
            Description =
                $"Irregular combing / broken cadence: {combed} combed frame(s) " +
                $"({combedFraction:P1}) with no regular pulldown period (best autocorrelation {bestAuto:F2} at lag {Math.Max(2, bestLag)}). " +
                $"Likely a bad inverse-telecine, a field-order error, or mixed-cadence editing -- review field handling.",
            ThumbnailBase64 = "",
            PrecededByEdit = false,
        });
    }
}

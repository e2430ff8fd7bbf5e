using SelreRa.Core.Decode;
using SelreRa.Core.Reports;

namespace SelreRa.Core.QC;

/// <summary>
/// Per-frame HDR content-light-level analyzer. Computes a PQ-decoded luminance
/// estimate from the sampled YUV frames and produces a measured MaxCLL / MaxFALL
/// alongside the container-declared SEI values, so the reviewer sees both
/// "what the encoder claimed" and "what the pixels actually contain".
///
/// Methodology (simplified ITU-R BT.2408 §A.2.4 / SMPTE ST 2086):
///   For each sampled frame:
///     1. Convert the YUV 4:2:0 / 4:2:2 / 4:4:4 limited-or-full-range sample to
///        non-linear RGB via BT.2020 YUV→RGB matrix (bit-depth normalized first).
///     2. PQ-EOTF the NL RGB to linear light.
///        Each channel is converted independently.
///     3. Scale linear-light by 10000 → luminance in cd/m2.
///     4. MaxCLL_measured = 99.9th percentile over all pixels of max(R,G,B);
///        MaxFALL_measured = per-frame mean of max(R,G,B), then max over frames.
///
/// Compare against the container SEI and emit events alongside measured values:
///   * measured.MaxCLL > declared * 1.05  → [hdr.cll_under_declared]
///   * measured.MaxFALL > declared * 1.05 → [hdr.fall_under_declared]
///   * Always emit [hdr.measured_light_level] with both measured + declared,
///     and [hdr.gamut_measured] with the out-of-Rec.709 share.
///   * [hdr.wcg_underused] when a declared wide gamut is barely used.
///
/// Only PQ sources are measured; for any other transfer <see cref="FromOptions"/>
/// returns null.
/// </summary>
public sealed class HdrLightLevelAnalyzer
{
    // ---- SMPTE ST 2084 PQ EOTF constants (per spec) ----
    private const double M1 = 0.1593017578125;     // 2610 / 16384
    /// <summary>
    /// The EOTF in PqEotfExact uses the inverses 1/M2 and 1/M1 of these exponents.
    /// </summary>
    private const double M2 = 78.84375;             // 2523 / 32
    private const double C1 = 0.8359375;            // 3424 / 4096
    private const double C2 = 18.8515625;           // 2413 / 128
    private const double C3 = 18.6875;              // 2392 / 128
    private const string TransferPq    = "smpte2084";

    // LUT covers the full PQ NL [0, 1] domain at 1/4096 precision. Pre-computed
    // once at construction so the per-pixel hot path becomes a linear
    // interpolation instead of a Math.Pow.
    private const int LutSize = 4096;

    // ---- CLL histogram bins ----
    // Per-pixel CLL (max of R, G, B) goes into a histogram of 1 cd/m2 bins
    // covering 0..10000 cd/m2, matching the SEI metadata resolution. MaxCLL is
    // reported as the 99.9th percentile of this histogram rather than a raw max,
    // so single hot pixels don't set it.
    //
    // FALL is computed separately as the per-frame mean over the active pixels
    // (its own accumulator in the hot path).
    private const int CllHistogramBins      = 1 + 10000;       // index 0..10000 cd/m2
    /// <summary>
    /// With 10000 pixels the MaxCLL is the 9990th-ranked value, so the 10 brightest pixels cannot
    /// set it.
    /// </summary>
    private const double MaxCllPercentile   = 0.999;            // p99.9

    // Margin above a declared value that still counts as matching.
    private const double Tolerance = 0.05;

    // Share of pixels outside Rec.709 below which a declared wide gamut counts as unused.
    private const double WcgUnderusedFrac = 5e-05;

    /// <summary>
    /// LutSize + 1 entries, so index LutSize holds the value at exactly 1.0 and the lerp's idx + 1
    /// never overruns.
    /// </summary>
    private readonly double[] _pqLut;

    // Container-declared HDR metadata (read once from probe).
    private readonly bool _hasDeclaredCll;
    private readonly int  _declaredMaxCll;
    private readonly int  _declaredMaxFall;
    private readonly bool _isLimitedRange;
    private readonly int  _bitDepth;
    private readonly double _frameDurMs;
    private readonly bool _isWideGamutDeclared;

    // Accumulators.
    private long _totalPixels;
    private readonly long[] _cllHistogram = new long[CllHistogramBins]; // per-pixel CLL counts; source of the MaxCLL percentile
    private double _maxFall;                                           // tracked separately (per-frame mean)
    private long _framesSeen;
    // Out-of-Rec.709 gamut utilization: count of pixels whose BT.2020 → BT.709
    // conversion falls outside gamut, plus the worst per-pixel excursion (fraction
    // of pixel level by which an out-of-gamut channel went negative pre-clamp).
    private long _outOf709;
    private double _maxExcursion;

    private readonly List<QcEvent> _events = new();

    // Active-picture matte (the blanking margins) applied only to the luminance
    // measurement: burned-in letterbox/pillarbox bars are near-black and would
    // pull FALL down if averaged in.
    private readonly int _matteTop, _matteBottom, _matteLeft, _matteRight;

    private HdrLightLevelAnalyzer(
        bool hasDeclaredCll, int declaredMaxCll, int declaredMaxFall,
        bool isLimitedRange, int bitDepth, double sampleFps, bool isWideGamutDeclared,
        int matteTop, int matteBottom, int matteLeft, int matteRight)
    {
        _isWideGamutDeclared = isWideGamutDeclared;
        _hasDeclaredCll = hasDeclaredCll;
        _declaredMaxCll = declaredMaxCll;
        _declaredMaxFall = declaredMaxFall;
        _isLimitedRange = isLimitedRange;
        _bitDepth = bitDepth;
        // The rate is floored at 0.001 so a zero or negative rate cannot divide by zero.
        _frameDurMs = 1000.0 / Math.Max(0.001, sampleFps);
        // Negative margins are treated as zero, so the matte never grows the measured area beyond
        // the frame.
        _matteTop = Math.Max(0, matteTop); _matteBottom = Math.Max(0, matteBottom);
        _matteLeft = Math.Max(0, matteLeft); _matteRight = Math.Max(0, matteRight);

        // Pre-compute the PQ EOTF LUT once per analyzer; the per-pixel hot path
        // fetches via 2 array reads + lerp instead of a Math.Pow call.
        _pqLut = new double[LutSize + 1];
        for (int i = 0; i <= LutSize; i++)
            _pqLut[i] = PqEotfExact((double)i / LutSize);
    }

    /// <summary>
    /// Build an analyzer if the probe indicates a PQ source.
    /// Returns null otherwise — caller hooks are null-tolerant.
    /// </summary>
    public static HdrLightLevelAnalyzer? FromOptions(
        AnalysisOptions options,
        MediaProbeResult? probe,
        double sampleFps)
    {
        if (!options.HdrEnabled) return null;
        if (probe is null) return null;

        // The measurement decodes through the PQ EOTF LUT, so only PQ transfers
        // are measured; HLG and everything else is skipped.
        string transfer = (probe.ColorTransfer ?? "").Trim().ToLowerInvariant();
        // The tag is trimmed and lower-cased first, so both the ffmpeg token and a plain "pq" are
        // accepted.
        bool isPq  = transfer == TransferPq || transfer == "pq";
        if (!isPq) return null;

        // ColorRange defaults to limited (broadcast HDR is normally limited range).
        bool isLimited = (probe.ColorRange ?? "limited") != "full";

        // BitDepth defaults to 10 for HDR PQ (the only meaningful default).
        int bitDepth = probe.BitDepth > 0 ? probe.BitDepth : 10;

        // Wide-gamut declaration (BT.2020 / DCI-P3 primaries) — the measured gamut
        // utilization is compared against this.
        var primaries = (probe.ColorPrimaries ?? "").Trim().ToLowerInvariant();
        // Substring matching, so any primaries tag containing 2020 or p3 counts as wide gamut.
        bool isWide = primaries.Contains("2020") || primaries.Contains("p3")
                      || primaries.Contains("smpte431") || primaries.Contains("smpte432")
                      || primaries.Contains("display-p3");

        return new HdrLightLevelAnalyzer(
            probe.HasContentLightLevel, probe.MaxCll, probe.MaxFall,
            isLimited, bitDepth, sampleFps, isWide,
            options.BlankingTop, options.BlankingBottom, options.BlankingLeft, options.BlankingRight);
    }

    /// <summary>
    /// Active-picture bounds for the luminance measurement: the blanking margins
    /// clamped inside the frame.
    /// </summary>
    internal static (int topY, int bottomY, int leftX, int rightX) ActiveBounds(
        int w, int h, int top, int bottom, int left, int right)
    {
        // Margins larger than the frame clamp to its edges, and the two checks below collapse
        // crossed bounds to an empty range, so the walk loops never run backwards.
        int topY     = Math.Clamp(top, 0, h);
        int bottomY  = Math.Clamp(h - bottom, 0, h);
        int leftX    = Math.Clamp(left, 0, w);
        int rightX   = Math.Clamp(w - right, 0, w);
        if (bottomY < topY) bottomY = topY;
        if (rightX < leftX) rightX  = leftX;
        return (topY, bottomY, leftX, rightX);
    }

    /// <summary>
    /// Hot path: per-frame YUV → PQ-EOTF luminance accumulation. Must remain
    /// allocation-free; the orchestrator calls this per sampled frame.
    /// </summary>
    public void CheckYuvFrame(YuvFrame yuv, int frameIndex, long posMs, string timecode)
    {
        if (yuv is null) return;
        // RGB-native frames are skipped entirely and never count toward frames seen.
        if (yuv.IsRgbNative) return;  // RGB24 source — no chroma; out of scope here.

        // A frame without its own bit depth falls back to the probe's, which itself defaults to
        // 10.
        int bd = yuv.BitDepth > 0 ? yuv.BitDepth : _bitDepth;
        int bps = yuv.BytesPerSample;
        int subX = Math.Max(1, yuv.ChromaSubsampleX);
        int subY = Math.Max(1, yuv.ChromaSubsampleY);

        int w = yuv.Width;
        int h = yuv.Height;
        if (w <= 0 || h <= 0) return;

        // Active-picture matte: the walk covers the rectangle inside the blanking
        // margins, the chroma walk follows the same columns and rows, and FALL is
        // averaged over those pixels only.
        var (topY, bottomY, leftX, rightX) = ActiveBounds(
            w, h, _matteTop, _matteBottom, _matteLeft, _matteRight);

        byte[] y = yuv.YPlane;
        byte[] cb = yuv.CbPlane;
        byte[] cr = yuv.CrPlane;
        int yStride = yuv.YStride;
        int cStride = yuv.CStride;

        // Size of one 8-bit code step at this bit depth: 8-bit -> 1, 10-bit -> 4, 12-bit -> 16.
        double blackScale = 1 << (bd - 8);
        // Limited range: Y' = (Y - 16*2^(bd-8)) / (219*2^(bd-8)).
        double m = 16.0 * blackScale;
        // At 10-bit: black is 64, luma span 876, chroma bias 512, chroma span 896.
        double n = 219.0 * blackScale;        // luma  range (235-16)
        double cm = 128.0 * blackScale;       // chroma bias
        double cn = 224.0 * blackScale;       // chroma range (240-16)
        // Full-range normalisation uses the full code span, e.g. 1023 at 10-bit.
        double maxVal = (1 << bd) - 1.0;

        double maxFallThisFrame = 0.0;
        // Per-frame sum of the per-pixel CLL bins and the pixel count; FALL is
        // their mean over the active picture.
        long frameFallSum = 0;
        long framePixels = 0;

        // Limited range pixel scaling (BT.2020 YUV 4:2:0 / 4:2:2 / 4:4:4):
        //   Y'=(Y - 16 * 2^(bd-8)) / (219 * 2^(bd-8))
        //   Cb'=(Cb - 128 * 2^(bd-8)) / (224 * 2^(bd-8))
        //   Cr'=(Cr - 128 * 2^(bd-8)) / (224 * 2^(bd-8))
        for (int yy = topY; yy < bottomY; yy++)
        {
            int rowOff = yy * yStride;
            // Chroma rows and columns are the luma ones divided by the subsampling factor, so
            // 4:2:0 shares one chroma sample across a 2×2 block.
            int cRowOff = (yy / subY) * cStride;
            for (int xx = leftX; xx < rightX; xx++)
            {
                int yVal = ReadSample(y, rowOff + xx * bps, bps);
                int cXOffset = (xx / subX) * bps;
                int cVal_b = ReadSample(cb, cRowOff + cXOffset, bps);
                int cVal_r = ReadSample(cr, cRowOff + cXOffset, bps);

                double Yp, Cbp, Crp;
                if (_isLimitedRange)
                {
                    // Sub-black or super-white codes give values outside [0, 1]; PqLut clamps
                    // them.
                    Yp  = (yVal   - m)  / n;
                    Cbp = (cVal_b - cm) / cn;
                    Crp = (cVal_r - cm) / cn;
                }
                else
                {
                    Yp  = yVal   / maxVal;
                    Cbp = cVal_b / maxVal - 0.5;
                    Crp = cVal_r / maxVal - 0.5;
                }

                // BT.2020 YUV → R'G'B' (matrix coefficients from BT.2020 spec).
                double Rp = Yp + 1.4746 * Crp;
                double Gp = Yp - 0.16455 * Cbp - 0.57135 * Crp;
                double Bp = Yp + 1.8814 * Cbp;

                // PQ-EOTF per-channel via LUT (lerp of 2 lookups instead of a
                // Math.Pow per channel).
                double R = PqLut(Rp);
                double G = PqLut(Gp);
                double B = PqLut(Bp);

                // Per-pixel max-of-RGB for MaxCLL accumulation.
                double pxMax = R;
                if (G > pxMax) pxMax = G;
                if (B > pxMax) pxMax = B;

                // Convert cd/m2 → integer histogram bin (0..10000). Same
                // units the SEI reports, so p99.9 reads in the same units.
                int pxBin = (int)(pxMax + 0.5);
                if (pxBin < 0) pxBin = 0; else if (pxBin > 10000) pxBin = 10000;

                _cllHistogram[pxBin]++;
                // FALL sums the rounded bins, so the frame average is in whole cd/m2 steps before
                // division.
                frameFallSum += pxBin;
                framePixels++;

                // Out-of-Rec.709 excursion: the pixel's BT.2020 linear-light RGB
                // expressed in BT.709 primaries (BT.2020→BT.709 matrix). Any channel
                // that lands below 0 was outside Rec.709 before the clamp a display
                // would apply; ratio the most-negative channel against the pixel max.
                double r7 =  1.6605 * R - 0.5876 * G - 0.0728 * B;
                double g7 = -0.1246 * R + 1.1329 * G - 0.0083 * B;
                double b7 = -0.0182 * R - 0.1006 * G + 1.1187 * B;
                double minC = r7 < g7 ? r7 : g7;
                if (b7 < minC) minC = b7;
                // Noise guard: a fixed 0.1 cd/m2 floor plus 0.05% of the pixel max,
                // so quantization noise on in-gamut pixels doesn't count as out.
                double guard = 0.1 + 0.0005 * pxMax;
                // E.g. for a 1000 cd/m2 pixel a channel must drop below −0.6 cd/m2 to count as out
                // of gamut.
                if (minC < -guard)
                {
                    _outOf709++;
                    // Pixels at or below 1 cd/m2 count as out of gamut but add no excursion,
                    // avoiding huge ratios from tiny denominators.
                    double excursion = pxMax > 1.0 ? -minC / pxMax : 0.0;
                    if (excursion > _maxExcursion) _maxExcursion = excursion;
                }
            }
        }

        // A frame whose active area is empty adds nothing and is not counted as seen.
        if (framePixels == 0) return;
        _totalPixels += framePixels;
        _framesSeen++;

        double fall = (double)frameFallSum / framePixels;
        if (fall > maxFallThisFrame) maxFallThisFrame = fall;
        if (maxFallThisFrame > _maxFall) _maxFall = maxFallThisFrame;
    }

    /// <summary>
    /// Emit the measurement events plus any under-declared comparisons.
    /// Called once after the decode loop completes.
    /// </summary>
    public IReadOnlyList<QcEvent> DrainEvents()
    {
        // With no data the event list comes back empty, and repeated calls return the same list
        // with new events appended.
        if (_framesSeen == 0 || _totalPixels == 0) return _events;

        int measuredMaxCll = MeasuredMaxCll;
        int measuredMaxFall = MeasuredMaxFall;
        // The range spans one sampled-frame duration from zero, not the whole program.
        long endMs = (long)Math.Ceiling(_frameDurMs);
        int endFrame = 1;

        // Always emit the measured-content estimate so reviewers can see both
        // values side-by-side.
        _events.Add(Make("hdr.measured_light_level",
            "hdr_measured_light_level",
            $"Measured HDR10 light level ({(_matteTop + _matteBottom + _matteLeft + _matteRight > 0 ? $"active picture, matte T{_matteTop}/B{_matteBottom}/L{_matteLeft}/R{_matteRight}px" : "full frame")}, {_framesSeen} frames): " +
            $"MaxCLL ~{measuredMaxCll} cd/m2 (99.9th percentile of per-pixel maxRGB), MaxFALL ~{measuredMaxFall} cd/m2 (peak frame-average); " +
            $"{(_hasDeclaredCll ? $"declared MaxCLL {_declaredMaxCll}, MaxFALL {_declaredMaxFall} cd/m2" : "no declared MaxCLL/MaxFALL to compare")}.",
            startMs: 0, endMs: endMs, startFrame: 0, endFrame: endFrame));

        // Compare measured vs declared. More than 5 % above declared counts as
        // under-declared.
        if (_hasDeclaredCll && _declaredMaxCll > 0
            && measuredMaxCll > _declaredMaxCll * (1.0 + Tolerance))
        {
            _events.Add(Make("hdr.cll_under_declared",
                "hdr_cll_under_declared",
                $"Declared MaxCLL ({_declaredMaxCll} cd/m2) is below the measured content peak (~{measuredMaxCll} cd/m2, 99.9th percentile). A too-low MaxCLL makes displays tone-map against a false ceiling and clip highlights; re-measure the master and re-stamp the metadata.",
                startMs: 0, endMs: endMs, startFrame: 0, endFrame: endFrame));
        }
        if (_hasDeclaredCll && _declaredMaxFall > 0
            && measuredMaxFall > _declaredMaxFall * (1.0 + Tolerance))
        {
            _events.Add(Make("hdr.fall_under_declared",
                "hdr_fall_under_declared",
                $"Declared MaxFALL ({_declaredMaxFall} cd/m2) is below the measured peak frame-average (~{measuredMaxFall} cd/m2). Measured over the active picture (letterbox/pillarbox matte excluded when blanking margins are set); the declared value is too low.",
                startMs: 0, endMs: endMs, startFrame: 0, endFrame: endFrame));
        }

        // Out-of-Rec.709 gamut utilization — a measured wide-gamut utilization
        // signal, always emitted so the number is shown regardless of whether
        // any under-declared classification fires.
        double outOf709Frac = (double)_outOf709 / _totalPixels;
        string gamutKind = _isWideGamutDeclared ? "wide-gamut (BT.2020/P3)" : "Rec.709-class";
        _events.Add(Make("hdr.gamut_measured",
            "hdr_gamut_measured",
            $"Wide-gamut utilization: {outOf709Frac * 100.0:0.###}% of pixels fall outside Rec.709 " +
            $"(max excursion {_maxExcursion * 100.0:0.#}% of pixel level). The container declares {gamutKind} primaries.",
            startMs: 0, endMs: endMs, startFrame: 0, endFrame: endFrame));

        // Container declares wide-gamut but the measured content barely uses it — the
        // signature of a Rec.709 master re-tagged as BT.2020/PQ. Below WcgUnderusedFrac
        // of pixels out of Rec.709 counts as effectively none.
        if (_isWideGamutDeclared && outOf709Frac < WcgUnderusedFrac)
        {
            _events.Add(Make("hdr.wcg_underused",
                "hdr_wcg_underused",
                $"Container declares wide-gamut (BT.2020/P3) primaries but effectively no pixel ({outOf709Frac * 100.0:0.####}%) " +
                $"exceeds Rec.709 across the whole program. The wide-gamut tag appears unjustified -- the signature of " +
                $"Rec.709 content delivered in a WCG/HDR container.",
                startMs: 0, endMs: endMs, startFrame: 0, endFrame: endFrame));
        }

        return _events;
    }

    /// <summary>True when at least one sampled frame produced any pixel data. Returns
    /// false for zero-frame runs (dry-run, probe error, decoder failure) so the
    /// orchestrator can suppress the measured-light-level event and avoid emitting
    /// meaningless MaxCLL/MaxFALL = 0 cd/m² statistics.</summary>
    public bool HasData => _framesSeen > 0 && _totalPixels > 0;

    /// <summary>Measured MaxCLL (99.9th percentile); 0 without data.</summary>
    public int MeasuredMaxCll => HasData ? Percentile(MaxCllPercentile) : 0;
    /// <summary>Measured MaxFALL (peak frame-average); 0 without data.</summary>
    public int MeasuredMaxFall => HasData ? (int)(_maxFall + 0.5) : 0;

    /// <summary>The p-th percentile of the per-pixel CLL histogram, in cd/m2.</summary>
    private int Percentile(double p)
    {
        // 1-based nearest-rank target: ceil(total*p) gives 9990 for 10000
        // pixels at p=0.999.
        long target = (long)Math.Ceiling(_totalPixels * p);
        // At least the first pixel is always the target, so a tiny total never asks for rank 0.
        if (target < 1) target = 1;     // round-down protection

        long cumulative = 0;
        for (int i = 0; i <= CllHistogramBins - 1; i++)
        {
            cumulative += _cllHistogram[i];
            if (cumulative >= target) return i;
        }
        // Unreachable when the histogram holds data, since the cumulative count reaches the total.
        return CllHistogramBins - 1;
    }

    /// <summary>
    /// Hot-path PQ EOTF via pre-computed LUT: fetches the nearest sample + lerps
    /// toward the next sample for sub-bin precision. NL clamping mirrors
    /// <see cref="PqEotfExact"/>'s [0, 1] range so out-of-range callers see
    /// consistent behavior.
    /// </summary>
    private double PqLut(double n)
    {
        // Out-of-range inputs clamp to the table ends: 0 cd/m2 below and the peak at or above 1.
        if (n <= 0) return 0;
        if (n >= 1) return _pqLut[LutSize];
        double scaled = n * LutSize;
        int idx = (int)scaled;
        double frac = scaled - idx;
        // LUT[idx] + frac * (LUT[idx+1] − LUT[idx]) — linear interp.
        return _pqLut[idx] + frac * (_pqLut[idx + 1] - _pqLut[idx]);
    }

    /// <summary>
    /// Exact SMPTE ST 2084 EOTF — used at construction to fill the LUT.
    /// </summary>
    public static double PqEotfExact(double n)
    {
        if (n <= 0) return 0;
        double nm2 = Math.Pow(n, 1.0 / M2);
        double numer = Math.Max(nm2 - C1, 0.0);
        double denom = Math.Max(C2 - C3 * nm2, 0.0);
        // Unreachable for n within (0, 1], since C2 − C3 stays positive; it guards inputs above
        // the PQ domain.
        if (denom <= 0) return 10000.0; // saturated highlight — clamp to PQ peak

        double tosmpte2084 = Math.Pow(numer / denom, 1.0 / M1);
        // 10000 * PQ-EOTF gives cd/m2; the MaxCLL percentile and the static-metadata
        // comparison both expect absolute luminance in [0, 10000].
        double linear = 10000.0 * tosmpte2084;
        return Math.Clamp(linear, 0.0, 10000.0);
    }

    /// <summary>
    /// Generic sample reader: handles 1- and 2-byte (little-endian) samples, returns 0 for
    /// out-of-range reads. Hot path — kept inlinable.
    /// </summary>
    private static int ReadSample(byte[] plane, int offset, int bytesPerSample)
    {
        // Out-of-bounds offsets read as 0, so a short plane gives black samples rather than an
        // exception.
        if (offset < 0 || offset >= plane.Length) return 0;
        if (bytesPerSample >= 2)
        {
            // A 2-byte sample cut off at the plane's end returns only its low byte.
            if (offset + 1 >= plane.Length) return plane[offset];
            return plane[offset] | (plane[offset + 1] << 8);
        }
        return plane[offset];
    }

    private static QcEvent Make(string checkId, string className, string description,
                                  long startMs, long endMs, int startFrame, int endFrame)
        => new()
        {
            CheckId           = checkId,
            CheckName         = QcSeverityMap.LabelForClass(className),
            ClassName         = className,
            Severity          = QcSeverityMap.ForClass(className),
            StartMs           = startMs,
            EndMs             = endMs,
            StartFrame        = startFrame,
            EndFrame          = endFrame,
            StartTimecode     = "00:00:00:00",
            EndTimecode       = "00:00:00:00",
            PeakConfidence    = 1f,
            AvgConfidence     = 1f,
            Description       = description,
            ThumbnailBase64   = "",
            PrecededByEdit    = false,
        };
}

using SelreRa.Core.Decode;
using SelreRa.Core.Imaging;
using SelreRa.Core.Reports;

namespace SelreRa.Core.QC;

/// <summary>
/// Per-frame signal levels: luma, Cb/Cr, saturation and R'G'B' statistics in code values
/// normalised to 0..1, against broadcast-legal limits (luma 16-235, chroma 16-240 at 8 bit).
/// Each frame becomes a <see cref="LevelSample"/>; frames whose out-of-range share exceeds the
/// area tolerance become breach runs for the enabled signal checks. A decoded bitmap carries
/// no out-of-range codes, so only the native YUV path can find luma or chroma excursions.
/// </summary>
public sealed class SignalStatsAnalyzer
{
    /// <summary>
    /// Limits as fractions of the 8-bit scale: 16/255 ≈ 0.0627, 235/255 ≈ 0.9216 and 240/255 ≈
    /// 0.9412. Deeper codes are normalised to the same 0..1 scale before they are compared.
    /// </summary>
    private const double YMin = 16.0 / 255, YMax = 235.0 / 255, CMin = 16.0 / 255, CMax = 240.0 / 255;
    /// <summary>
    /// At 8 bit, codes 0 and 1 count as clipped low and codes 254 and 255 as clipped high.
    /// </summary>
    private const double ClipLow = 1.0 / 255, ClipHigh = 254.0 / 255;

    private readonly AnalysisOptions _o;
    private readonly LegalityLimits _limits;
    private readonly List<LevelSample> _samples = new();
    private readonly BreachRuns _runs;

    private SignalStatsAnalyzer(AnalysisOptions o, int bitDepth, double fps)
    {
        _o = o;
        _limits = new LegalityLimits(YMin, YMax, 0.05, "luma", o.LumaPeakAreaPct, bitDepth);
        _runs = new BreachRuns("signal", fps);
    }

    /// <summary>
    /// Returns null when level stats are off, so callers must skip the analyzer. A probe without a
    /// positive bit depth is taken as 8 bit.
    /// </summary>
    public static SignalStatsAnalyzer? FromOptions(AnalysisOptions o, MediaProbeResult? probe, double fps)
        => o.LevelStatsEnabled ? new SignalStatsAnalyzer(o, probe?.BitDepth > 0 ? probe.BitDepth : 8, fps) : null;

    public void CheckFrame(in RaldenixImage frame, int frameIndex, long posMs, string timecode)
    {
        if (frame.IsEmpty) return;
        var acc = new Acc();
        // Only every second row and column is sampled, so a 1920x1080 frame gives 960 x 540 =
        // 518,400 points.
        for (int y = 0; y < frame.Height; y += 2)
        {
            var row = frame.RowSpan(y);
            for (int x = 0; x < frame.Width; x += 2)
            {
                // Each pixel is four bytes in B, G, R order.
                double b = row[x * 4] / 255.0, g = row[x * 4 + 1] / 255.0, r = row[x * 4 + 2] / 255.0;
                // The bitmap is full range: its picture maps into the legal code range.
                double yFull = 0.2126 * r + 0.7152 * g + 0.0722 * b;
                // The divisors are 2(1 - 0.0722) and 2(1 - 0.2126). This keeps Cb and Cr within
                // 0..1 for any R'G'B' in 0..1.
                double cb = 0.5 + (b - yFull) / 1.8556, cr = 0.5 + (r - yFull) / 1.5748;
                acc.Add(YMin + yFull * (YMax - YMin), CMin + cb * (CMax - CMin), CMin + cr * (CMax - CMin), r, g, b);
            }
        }
        Finish(acc, frameIndex, posMs);
    }

    public void CheckYuvFrame(YuvFrame yuv, int frameIndex, long posMs, string timecode)
    {
        if (yuv is null || yuv.Width <= 0 || yuv.Height <= 0) return;
        int bps = Math.Max(1, yuv.BytesPerSample);
        // Codes are divided by the full code range of at least 8 bits, which is 255 at 8 bit and
        // 1023 at 10 bit.
        double max = (1 << Math.Max(8, yuv.BitDepth)) - 1;
        int sx = Math.Max(1, yuv.ChromaSubsampleX), sy = Math.Max(1, yuv.ChromaSubsampleY);
        // A sample that would reach past the plane's end gives NaN. Two-byte samples are read
        // little-endian.
        double Code(byte[] plane, int off) => off + bps > plane.Length ? double.NaN
            : (bps == 1 ? plane[off] : plane[off] | (plane[off + 1] << 8)) / max;
        var acc = new Acc();
        for (int y = 0; y < yuv.Height; y += 2)
        {
            for (int x = 0; x < yuv.Width; x += 2)
            {
                double yc = Code(yuv.YPlane, y * yuv.YStride + x * bps);
                // Chroma is read at the subsampled position. With sx = sy = 2, luma point (100,
                // 50) reads chroma (50, 25).
                int cOff = (y / sy) * yuv.CStride + (x / sx) * bps;
                double cb = Code(yuv.CbPlane, cOff), cr = Code(yuv.CrPlane, cOff);
                // A point is skipped when any plane cannot be read there. A frame where no point
                // can be read adds no sample.
                if (double.IsNaN(yc) || double.IsNaN(cb) || double.IsNaN(cr)) continue;
                if (!yuv.IsLimitedRange)
                {
                    // Full-range codes are placed on the legal scale so the limits mean the same.
                    yc = YMin + yc * (YMax - YMin);
                    cb = CMin + cb * (CMax - CMin);
                    cr = CMin + cr * (CMax - CMin);
                }
                // This reverses the bitmap path's matrix: legal luma goes back to 0..1, and chroma
                // to -0.5..0.5 around the 0.5 midpoint.
                double yl = (yc - YMin) / (YMax - YMin);
                double u = (cb - 0.5) / (CMax - CMin), v = (cr - 0.5) / (CMax - CMin);
                double r = yl + 1.5748 * v, g = yl - 0.1873 * u - 0.4681 * v, b = yl + 1.8556 * u;
                acc.Add(yc, cb, cr, r, g, b);
            }
        }
        Finish(acc, frameIndex, posMs);
    }

    /// <summary>The series of the frames seen so far; open breach runs are closed.</summary>
    public LevelSeries Finish()
    {
        _runs.Flush();
        return new LevelSeries(_samples.ToList(), _limits);
    }

    public IReadOnlyList<QcEvent> DrainEvents() => _runs.Drain();

    private void Finish(Acc a, int frameIndex, long posMs)
    {
        // A frame without points adds no sample and does not advance the breach runs.
        if (a.N == 0) return;
        double n = a.N;
        a.Luma.Sort();
        // Nearest rank by truncation. With 518,400 points, P(0.10) reads index (int)(0.1 x
        // 518,399) = 51,839.
        double P(double q) => a.Luma[Math.Clamp((int)(q * (a.Luma.Count - 1)), 0, a.Luma.Count - 1)];
        double brng = 100.0 * (a.Below + a.Above) / n;
        _samples.Add(new LevelSample(posMs, frameIndex, a.YSum / n, a.YMinV, a.YMaxV, P(0.10), P(0.90), brng,
            CbMean: a.CbSum / n, CbMin: a.CbMin, CbMax: a.CbMax,
            CrMean: a.CrSum / n, CrMin: a.CrMin, CrMax: a.CrMax,
            SatMean: a.SatSum / n, SatMin: a.SatMin, SatMax: a.SatMax,
            RgbClipFrac: a.RgbOut / n,
            RMean: a.RSum / n, RMin: a.RMin, RMax: a.RMax,
            GMean: a.GSum / n, GMin: a.GMin, GMax: a.GMax,
            BMean: a.BSum / n, BMin: a.BMin, BMax: a.BMax));

        // A negative tolerance counts as zero, so then any single breaching point exceeds it.
        double area = Math.Max(0.0, _o.LumaPeakAreaPct);
        // Every class goes to the runs on every frame; it is passed false when its check is off or
        // under the tolerance.
        void Check(bool enabled, string cls, double share, string what)
            => _runs.Frame(cls, enabled && share > area, frameIndex, posMs, share, $"{share * 100:0.##}% of the picture {what}");
        Check(_o.SignalLumaSuperwhiteEnabled, "signal_luma_superwhite", a.Above / n, "above legal white");
        Check(_o.SignalLumaSuperblackEnabled, "signal_luma_superblack", a.Below / n, "below legal black");
        Check(_o.SignalLumaSuperwhiteClippedEnabled, "signal_luma_superwhite_clipped", a.HighClipped / n, "clipped at the top code");
        Check(_o.SignalLumaSuperblackClippedEnabled, "signal_luma_superblack_clipped", a.LowClipped / n, "clipped at the bottom code");
        Check(_o.SignalChromaIllegalEnabled, "signal_chroma_illegal", a.ChromaOut / n, "with chroma outside 16-240");
        Check(_o.SignalChromaIllegalClippedEnabled, "signal_chroma_illegal_clipped", a.ChromaClip / n, "with chroma clipped at a code extreme");
        Check(_o.SignalRgbIllegalEnabled, "signal_rgb_illegal", a.RgbOut / n, "outside the legal R'G'B' range");
        Check(_o.SignalRgbIllegalClippedEnabled, "signal_rgb_illegal_clipped", a.RgbClip / n, "with R'G'B' clipped hard");
        _runs.Frame("signal_brng", _o.SignalBrngEnabled && brng / 100.0 > _limits.BrngWarnPct,
            frameIndex, posMs, brng, $"{brng:0.##}% of the picture outside broadcast range");
    }

    private sealed class Acc
    {
        public int N, Below, Above, LowClipped, HighClipped, ChromaOut, ChromaClip, RgbOut, RgbClip;
        public double YSum, CbSum, CrSum, SatSum, RSum, GSum, BSum;
        /// <summary>
        /// Minima start at MaxValue and maxima at MinValue, so the first point replaces both.
        /// </summary>
        public double YMinV = double.MaxValue, YMaxV = double.MinValue, CbMin = double.MaxValue, CbMax = double.MinValue,
            CrMin = double.MaxValue, CrMax = double.MinValue, SatMin = double.MaxValue, SatMax = double.MinValue,
            RMin = double.MaxValue, RMax = double.MinValue, GMin = double.MaxValue, GMax = double.MinValue,
            BMin = double.MaxValue, BMax = double.MinValue;
        /// <summary>
        /// Keeps every point's luma until Finish, because the percentiles need the sorted list.
        /// </summary>
        public readonly List<double> Luma = new();

        public void Add(double y, double cb, double cr, double r, double g, double b)
        {
            N++;
            Luma.Add(y);
            YSum += y; YMinV = Math.Min(YMinV, y); YMaxV = Math.Max(YMaxV, y);
            CbSum += cb; CbMin = Math.Min(CbMin, cb); CbMax = Math.Max(CbMax, cb);
            CrSum += cr; CrMin = Math.Min(CrMin, cr); CrMax = Math.Max(CrMax, cr);
            // Distance from the neutral 0.5 point in the Cb/Cr plane.
            double sat = Math.Sqrt((cb - 0.5) * (cb - 0.5) + (cr - 0.5) * (cr - 0.5));
            SatSum += sat; SatMin = Math.Min(SatMin, sat); SatMax = Math.Max(SatMax, sat);
            RSum += r; RMin = Math.Min(RMin, r); RMax = Math.Max(RMax, r);
            GSum += g; GMin = Math.Min(GMin, g); GMax = Math.Max(GMax, g);
            BSum += b; BMin = Math.Min(BMin, b); BMax = Math.Max(BMax, b);
            if (y < YMin) Below++;
            if (y > YMax) Above++;
            if (y <= ClipLow) LowClipped++;
            if (y >= ClipHigh) HighClipped++;
            if (cb < CMin || cb > CMax || cr < CMin || cr > CMax) ChromaOut++;
            if (cb <= ClipLow || cb >= ClipHigh || cr <= ClipLow || cr >= ClipHigh) ChromaClip++;
            const double tol = 0.01;
            // An R'G'B' value more than 1% outside 0..1 counts as out. More than 10% outside
            // counts as clipped hard.
            if (r < -tol || g < -tol || b < -tol || r > 1 + tol || g > 1 + tol || b > 1 + tol) RgbOut++;
            if (r < -0.1 || g < -0.1 || b < -0.1 || r > 1.1 || g > 1.1 || b > 1.1) RgbClip++;
        }
    }
}

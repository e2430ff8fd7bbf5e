/*
 * Turns one image into a ScopeFrame in a single pass. The output columns are split into up to
 * eight contiguous bands that run in parallel. Each band writes waveform counts straight into the
 * frame's shared per-column arrays, which is safe because bands own disjoint columns. Vector,
 * chromaticity and histogram counts, which are shared across columns, go into the band's own Part
 * together with running statistics. After the parallel loop the parts are merged sequentially into
 * the frame and its ScopeStats, and stats stay unset when no pixel was sampled.
 */
using System.Collections.Concurrent;
using SelreRa.Core.Imaging;

namespace SelreRa.Core.Scopes;

/// <summary>
/// One render pass → a ScopeFrame. Everything a scope needs: the
/// waveform (luma + per-channel columns), the vectorscope (Cb/Cr
/// point cloud), per-channel histograms, the CIE 1931 plane, and the
/// clipping/range numbers a colorist reads before touching a wheel.
///
/// Chroma decomposition runs in normalised space (Cb ∈ −.5..+.5,
/// Cr ∈ −.5..+.5) under the interpretation's matrix, so the same
/// pass reads Rec.709, P3 and Rec.2020 by changing one parameter.
/// Parallel by image band, merged sequentially.
/// </summary>
public static class ScopeAnalyzer
{
    public const int MaxColumns = 1024;

    public static ScopeFrame Analyze(RaldenixImage image, ScopeInterpretation interp,
                                     ScopeChannels channels = ScopeChannels.All,
                                     int rowStep = 1, int colStep = 1,
                                     int maxColumns = MaxColumns)
    {
        if (image.IsEmpty)
            return new ScopeFrame(0, 0, 0, interp, channels);
        rowStep = Math.Max(1, rowStep);
        colStep = Math.Max(1, colStep);

        int w = image.Width, h = image.Height;
        // Never more columns than pixels and never above MaxColumns, whatever the caller passes; a
        // 1920-wide image at the default gets 1024 columns of about 1.875 pixels each.
        int cols = Math.Clamp(Math.Min(maxColumns, w), 1, MaxColumns);
        var frame = new ScopeFrame(cols, w, h, interp, channels);

        // Each waveform array is cols×256 bins, one row of 256 levels per column; a channel not
        // requested has no array and is read back as null below, so its counting is skipped.
        foreach (var c in new[] { ScopeChannels.Luma, ScopeChannels.Red, ScopeChannels.Green,
                                  ScopeChannels.Blue, ScopeChannels.Cb, ScopeChannels.Cr })
            if (channels.HasFlag(c)) frame._wave[c] = new uint[cols * 256];
        bool wantVector = channels.HasFlag(ScopeChannels.Vector);
        bool wantHist = channels.HasFlag(ScopeChannels.Histogram);
        if (wantVector) frame.Vector = new uint[512 * 512];
        bool wantChroma = channels.HasFlag(ScopeChannels.Chromaticity);
        if (wantChroma) frame.Chromaticity = new uint[512 * 512];
        ScopeChannels[] rgb4 = { ScopeChannels.Luma, ScopeChannels.Red, ScopeChannels.Green, ScopeChannels.Blue };
        if (wantHist)
            foreach (var hc in rgb4) frame._hist[hc] = new uint[256];

        var (kr, kg, kb) = interp.Weights;
        // These scales bring B−Y and R−Y to −0.5..+0.5; with kb = 0.0722, B−Y spans ±0.9278 and
        // 1/(2·0.9278) maps that to ±0.5.
        double cbScale = 1d / (2 * (1 - kb)), crScale = 1d / (2 * (1 - kr));

        // byte→coefficient tables: luma weights and linearisation are lookups, no per-pixel ^2.4
        var yr = new double[256]; var yg = new double[256]; var yb = new double[256];
        for (int b = 0; b < 256; b++) { yr[b] = kr * b / 255; yg[b] = kg * b / 255; yb[b] = kb * b / 255; }
        // The sRGB decoding curve to linear light, used only by the CIE chromaticity plot.
        var lin = new double[256];
        for (int b = 0; b < 256; b++)
        {
            double v = b / 255.0;
            lin[b] = v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }

        int bands = Math.Clamp(Environment.ProcessorCount, 1, 8);
        var parts = new Part[bands];
        var px = image.Pixels;
        int stride = image.Stride;

        Parallel.For(0, bands, new ParallelOptions { MaxDegreeOfParallelism = bands }, band =>
        {
            // Band boundaries by integer division, so columns are covered exactly once; with 1024
            // columns and 8 bands, band 3 takes columns 384..511.
            int c0 = band * cols / bands, c1 = (band + 1) * cols / bands;
            var p = new Part
            {
                Chroma = wantChroma ? new uint[512 * 512] : null,
                Vector = wantVector ? new uint[512 * 512] : null,
                Hist = wantHist ? new uint[4][] : null
            };
            if (wantHist) for (int k = 0; k < 4; k++) p.Hist[k] = new uint[256];
            var wY = frame._wave.GetValueOrDefault(ScopeChannels.Luma);
            var wR = frame._wave.GetValueOrDefault(ScopeChannels.Red);
            var wG = frame._wave.GetValueOrDefault(ScopeChannels.Green);
            var wB = frame._wave.GetValueOrDefault(ScopeChannels.Blue);
            var wCb = frame._wave.GetValueOrDefault(ScopeChannels.Cb);
            var wCr = frame._wave.GetValueOrDefault(ScopeChannels.Cr);
            // Minima start high and maxima low so the first sample replaces them; YMax relies on
            // its default of 0.
            p.YMin = 1; p.CbMin = 1; p.CrMin = 1; p.CbMax = -1; p.CrMax = -1;

            for (int c = c0; c < c1; c++)
            {
                // Pixel span of column c, computed in long to avoid overflow; with w = 1920 and
                // 1024 columns, column 1 covers x = 1..2.
                int x0 = (int)((long)c * w / cols), x1 = (int)((long)(c + 1) * w / cols);
                if (x1 <= x0) x1 = x0 + 1;
                for (int x = x0; x < x1; x++)
                {
                    // The skip is measured from the column's first pixel, so every column still
                    // samples at least one pixel.
                    if (colStep > 1 && (x - x0) % colStep != 0) continue;
                    int col = c * 256;
                    for (int y = 0; y < h; y += rowStep)
                    {
                        int i = y * stride + x * 4;
                        int b = px[i], g = px[i + 1], r = px[i + 2];
                        double Y = yr[r] + yg[g] + yb[b];
                        double cb = (b / 255d - Y) * cbScale;
                        double cr = (r / 255d - Y) * crScale;
                        // Rounded 8-bit luma, shared by the luma waveform and the luma histogram.
                        int yq = (int)(Y * 255 + 0.5); if (yq > 255) yq = 255;
                        if (wY != null) wY[col + yq]++;
                        if (wR != null) wR[col + r]++;
                        if (wG != null) wG[col + g]++;
                        if (wB != null) wB[col + b]++;
                        // Cb and Cr move from −.5..+.5 to 0..255 with rounding, and out-of-range
                        // values are clamped to the end bins.
                        if (wCb != null) wCb[col + (int)Math.Clamp((cb + .5) * 255 + .5, 0, 255)]++;
                        if (wCr != null) wCr[col + (int)Math.Clamp((cr + .5) * 255 + .5, 0, 255)]++;
                        if (p.Vector != null)
                        {
                            int vx = (int)Math.Clamp((cb + .5) * 511 + .5, 0, 511);
                            // Cr is flipped so positive Cr plots toward the top of the grid.
                            int vy = (int)Math.Clamp((.5 - cr) * 511 + .5, 0, 511);
                            p.Vector[vy * 512 + vx]++;
                        }
                        if (p.Chroma != null)
                        {
                            double lr = lin[r], lg = lin[g], lb = lin[b];
                            double X = 0.4124 * lr + 0.3576 * lg + 0.1805 * lb;
                            double Yy = 0.2126 * lr + 0.7152 * lg + 0.0722 * lb;
                            double Z = 0.0193 * lr + 0.1192 * lg + 0.9505 * lb;
                            double s = X + Yy + Z;
                            // Near-black pixels are skipped because their chromaticity is
                            // undefined when X+Y+Z is close to zero.
                            if (s > 1e-4)
                            {
                                // xy is scaled so 0..0.8 and 0..0.9 fill 512 cells with y flipped,
                                // matching ScopeGamuts.XMax/YMax; D65 white (0.3127, 0.3290) lands
                                // at cx 200, cy 324. The uint casts also reject negative indices.
                                int cx = (int)(X / s / 0.8 * 512), cy = (int)((1 - Yy / s / 0.9) * 512);
                                if ((uint)cx < 512 && (uint)cy < 512) p.Chroma[cy * 512 + cx]++;
                            }
                        }
                        if (p.Hist != null)
                        {
                            p.Hist[0][yq]++; p.Hist[1][r]++; p.Hist[2][g]++; p.Hist[3][b]++;
                        }

                        p.N++; p.YSum += Y;
                        if (Y < p.YMin) p.YMin = Y; if (Y > p.YMax) p.YMax = Y;
                        if (cb < p.CbMin) p.CbMin = cb; if (cb > p.CbMax) p.CbMax = cb;
                        if (cr < p.CrMin) p.CrMin = cr; if (cr > p.CrMax) p.CrMax = cr;
                        // Chroma magnitude doubled, so a pixel at the ±0.5 edge on one axis reads
                        // 1.
                        double sat = Math.Sqrt(cb * cb + cr * cr) * 2;
                        if (sat > p.Sat) p.Sat = sat;
                        // Floor and ceiling count only pixels with all three channels at the
                        // extreme, while the per-channel clip counts are independent of each
                        // other.
                        if (r == 0 && g == 0 && b == 0) p.Floor++;
                        if (r == 255 && g == 255 && b == 255) p.Ceiling++;
                        if (r == 255) p.RClip++;
                        if (g == 255) p.GClip++;
                        if (b == 255) p.BClip++;
                    }
                }
            }
            // Each band writes only its own slot, so the array needs no locking.
            parts[band] = p;
        });

        long n = 0, floor = 0, ceil = 0, rc = 0, gc = 0, bc = 0;
        double ySum = 0;
        double yMin = 1, yMax = 0, cbLo = 1, cbHi = -1, crLo = 1, crHi = -1, satMax = 0;
        foreach (var p in parts)
        {
            // A band whose column range was empty contributes nothing and is skipped.
            if (p == null || p.N == 0) continue;
            n += p.N; ySum += p.YSum; floor += p.Floor; ceil += p.Ceiling;
            rc += p.RClip; gc += p.GClip; bc += p.BClip;
            yMin = Math.Min(yMin, p.YMin); yMax = Math.Max(yMax, p.YMax);
            cbLo = Math.Min(cbLo, p.CbMin); cbHi = Math.Max(cbHi, p.CbMax);
            crLo = Math.Min(crLo, p.CrMin); crHi = Math.Max(crHi, p.CrMax);
            satMax = Math.Max(satMax, p.Sat);
            if (p.Chroma != null)
            {
                var ch = frame.Chromaticity;
                for (int i = 0; i < ch.Length; i++) ch[i] += p.Chroma[i];
            }
            if (p.Vector != null)
            {
                var vec = frame.Vector;
                for (int i = 0; i < vec.Length; i++) vec[i] += p.Vector[i];
            }
            if (p.Hist != null) for (int k = 0; k < 4; k++)
                {
                    var dst = frame._hist[rgb4[k]];
                    for (int i = 0; i < 256; i++) dst[i] += p.Hist[k][i];
                }
        }
        // With no samples, the frame keeps its grids but gets no Stats or RowsPerColumn.
        if (n == 0) return frame;

        // Rounded up so a partial step still counts; 1080 rows at rowStep 2 gives 540.
        frame.RowsPerColumn = (h + rowStep - 1) / rowStep;
        frame.Stats = new ScopeStats(
            yMin, ySum / n, yMax, cbLo, cbHi, crLo, crHi, satMax,
            100d * floor / n, 100d * ceil / n,
            100d * rc / n, 100d * gc / n, 100d * bc / n, n);
        return frame;
    }

    /// <summary>
    /// One band's private accumulator: grids that several columns write to, plus counts and
    /// extremes that are combined after the parallel loop.
    /// </summary>
    private sealed class Part
    {
        public uint[] Vector, Chroma;
        public uint[][] Hist;
        public long N, Floor, Ceiling, RClip, GClip, BClip;
        public double YSum, YMin, YMax, CbMin, CbMax, CrMin, CrMax, Sat;
    }
}

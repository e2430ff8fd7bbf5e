using SelreRa.Core.Decode;

namespace SelreRa.Core.QC;

/// <summary>
/// Pure-function classifier for the colour bar test patterns that broadcast
/// delivery files start with: 100% bars, 75% bars, or some other legacy
/// test pattern. Samples 8 vertical stripes across the width of the
/// picture, checks per-stripe mean luma + chroma + standard deviation, and
/// decides whether the signal has the flat, stair-stepped shape of the
/// standard patterns (and which colour level: 100 % vs. other).
///
/// Black (Y &lt;= 32) takes priority: it is the cheapest check, so the
/// common case never even looks at the chroma stripes.
///
/// Why flat stripes and not just "is the frame flat"? Synthetic patterns
/// put nearly all of each stripe's mass at one (Y, Cb, Cr) value, while
/// content spreads across many distinct shades per stripe.
/// </summary>
public static class LineUpFrameClass
{
    /// <summary>Mean luma at or below this is black regardless of chroma. Y=16 is BT.709 TV-range black; smpte-bars.mov shows a constant Y=0 mean. 32 catches both.</summary>
    public const int BlackMaxY = 32;

    /// <summary>Per-stripe std (Y or C) above this is content, not a flat stripe. Tuned at 4.0 to absorb the codec ringing measured on real bars (smpte-bars.mov reports 2.73 std in Y).</summary>
    public const double StripeMaxStd = 4.0;

    /// <summary>Minimum mean-Y drop from the first stripe to the last. Bars stair-step from white down to black -- a 150-code drop is comfortably above any flat-content clip's noise.</summary>
    public const double BarsMinRange = 150.0;

    /// <summary>Minimum mean-Cb deviation from 128 (the chroma-neutral level) in stripe 1 that marks the pattern as 100 % bars.</summary>
    public const double Bars100MinYellowCb = 98.0;

    /// <summary>
    /// Discards the per-stripe measurements; callers that only need the class use this overload.
    /// </summary>
    public static LineUpFrame Classify(YuvFrame f) => Classify(f, out _);

    /// <summary>
    /// Same classifier as <see cref="Classify(YuvFrame)"/>, additionally
    /// returning the 8 per-stripe (Y, Cb, Cr, StdY, StdC) measurements the
    /// classifier saw.
    /// </summary>
    public static LineUpFrame Classify(YuvFrame f, out Stripe[] stripes)
    {
        // Early returns leave stripes empty, so callers must not index it unless the result is a
        // bars class or Other from the flatness gates.
        stripes = Array.Empty<Stripe>();
        // RGB-native frames have no Y/Cb/Cr planes to sample, and below 64x32 a stripe is too
        // narrow for the central-half sampling.
        if (f.IsRgbNative || f.Width < 64 || f.Height < 32 || f.YPlane.Length == 0)
            return LineUpFrame.Unknown;

        // Scales higher bit depths down to 8-bit codes so every threshold stays in 0..255 terms;
        // for example a 10-bit sample of 940 becomes 235.
        int shift = Math.Max(0, f.BitDepth - 8);
        int Y(int x, int y) { int r = Sample(f.YPlane, f.YStride, f.BytesPerSample, x, y) >> shift; return r; }
        // Chroma coordinates are divided by the subsampling factor; Math.Max guards against a
        // factor of 0.
        int Cb(int cx, int cy) { int r = Sample(f.CbPlane, f.CStride, f.BytesPerSample, cx / Math.Max(1, f.ChromaSubsampleX), cy / Math.Max(1, f.ChromaSubsampleY)) >> shift; return r; }
        int Cr(int cx, int cy) { int r = Sample(f.CrPlane, f.CStride, f.BytesPerSample, cx / Math.Max(1, f.ChromaSubsampleX), cy / Math.Max(1, f.ChromaSubsampleY)) >> shift; return r; }

        // ---- Black check (cheapest path) ----
        // One sample every 16 px on both axes; >= 98 % at or below BlackMaxY is enough.
        int p = 0, blackCount = 0;
        // Starts at 8 so each sample sits at the centre of a 16 px cell; a 1920x1080 frame gives
        // 120 x 68 = 8160 samples.
        for (int yy = 8; yy < f.Height; yy += 16)
            for (int xx = 8; xx < f.Width; xx += 16)
            {
                p++;
                if (Y(xx, yy) <= BlackMaxY) blackCount++;
            }
        // Requiring p > 0 keeps a frame with no samples from being called black by 0 >= 0.
        if (p > 0 && blackCount >= 0.98 * p)
            return LineUpFrame.Black;

        // ---- 8-stripe Y/Cb/Cr sample (bars classifier) ----
        stripes = new Stripe[8];
        // Integer division drops the remainder columns on the right; with a width of 1000, sw is
        // 125 and the last 0 columns are skipped, and with 1001 one column is ignored.
        int sw = f.Width / 8;
        for (int si = 0; si < 8; si++)
        {
            // Central 50 % of each stripe: avoids the samples sitting on the
            // stripe boundary where the codec draws a ramp between adjacent
            // levels.
            int x0 = si * sw + sw / 4, x1 = si * sw + 3 * sw / 4;
            // Running sums of value and square give mean and variance in one pass, using var =
            // E[x^2] - mean^2.
            double sy = 0, syy = 0, scb = 0, scbscb = 0, scr = 0, scrscr = 0;
            int n = 0;
            // 12 rows starting at a tenth of the picture height, spread over
            // the next 80 %, every 4th column inside the stripe.
            for (int bi = 0; bi < 12; bi++)
            {
                // Rows span from 10 % to roughly 83 % of the height, staying clear of the top and
                // bottom edges; for h=1080 they are 108, 180, ... 900.
                int yy = f.Height / 10 + bi * (f.Height * 8 / 10) / 12;
                for (int xx = x0; xx < x1; xx += 4)
                {
                    double y = Y(xx, yy);
                    double cbv = Cb(xx, yy);
                    double crv = Cr(xx, yy);
                    sy += y; syy += y * y;
                    scb += cbv; scbscb += cbv * cbv;
                    scr += crv; scrscr += crv * crv;
                    n++;
                }
            }
            // StdC is the max of the Cb and Cr per-sample std, so a single
            // flatness gate covers both chroma planes.
            double mean = sy / n;
            // Math.Max clamps a tiny negative variance from floating-point cancellation, so Sqrt
            // never returns NaN.
            double sigmaY = Math.Sqrt(Math.Max(0, syy / n - mean * mean));
            double cbMean = scb / n;
            double crMean = scr / n;
            double cbStd = Math.Sqrt(Math.Max(0, scbscb / n - cbMean * cbMean));
            double crStd = Math.Sqrt(Math.Max(0, scrscr / n - crMean * crMean));
            double stdC = Math.Max(cbStd, crStd);
            stripes[si] = new Stripe(mean, cbMean, crMean, sigmaY, stdC);
        }

        // ---- A: every stripe is FLAT (low std in Y AND in C) ----
        // Synthetic patterns keep every stripe within a few codes of its
        // mean; real content spreads far wider. StripeMaxStd is the gate.
        bool allFlat = true;
        for (int si = 0; si < 8; si++)
            if (stripes[si].StdY > StripeMaxStd || stripes[si].StdC > StripeMaxStd)
                allFlat = false;
        // One busy stripe is enough to reject the frame as a test pattern.
        if (!allFlat) return LineUpFrame.Other;

        // ---- B: spatial descent (next stripe distinctly darker) ----
        // Bars descend strictly from white to black: each stripe darker than
        // the one before, and the total drop at least BarsMinRange.
        bool descending = true;
        // The comparison is strict, so two equal neighbouring stripes fail the descent as well.
        for (int si = 1; si < 8; si++)
            if (stripes[si].Y >= stripes[si - 1].Y) descending = false;
        // Both the per-step order and the total drop must hold; for example, a white-to-black drop
        // from Y 235 to 16 is 219, which is at least 150.
        if (!descending || stripes[0].Y - stripes[7].Y < BarsMinRange)
            return LineUpFrame.Other;

        // ---- C: 100 % vs other bars ----
        // Stripe 1 is yellow; its Cb distance from the neutral 128 decides
        // the level. At or above Bars100MinYellowCb the pattern is 100 % bars.
        bool is100 = Math.Abs(stripes[1].Cb - 128) >= Bars100MinYellowCb;
        // This is reached only for flat, strictly descending frames, and the Cb deviation alone
        // separates the two bar levels.
        return is100 ? LineUpFrame.Bars100 : LineUpFrame.BarsOther;
    }

    /// <summary>
    /// Reads one sample, little-endian when bps is 2; any out-of-range offset yields 0 instead of
    /// throwing.
    /// </summary>
    private static int Sample(byte[] plane, int stride, int bps, int x, int y)
    {
        int o = y * stride + x * bps;
        if (o < 0 || o + bps > plane.Length) return 0;
        return bps == 1 ? plane[o] : plane[o] | (plane[o + 1] << 8);
    }

    /// <summary>
    /// Per-stripe stats from one classifier pass.
    /// </summary>
    public readonly record struct Stripe(double Y, double Cb, double Cr, double StdY, double StdC);
}

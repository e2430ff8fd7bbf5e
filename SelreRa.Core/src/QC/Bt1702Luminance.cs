using System;

namespace SelreRa.Core.QC;

/// <summary>The brightness of the light that reaches a person's eye.
/// <para>ITU-R BT.1702 defines which level changes can trigger photosensitive epilepsy:
/// a change whose contrast (Michelson) exceeds <see cref="MichelsonHazard"/> when the darker
/// level is at least <see cref="DarkBoundaryCdM2"/>, or any
/// change of <see cref="AbsDiffCdM2"/> cd/m2 or more in a dark scene. The standard works in
/// cd/m2, so this samples the signal through the display's curve first: a change that is
/// small in code values is often large in light once PQ or HLG reaches the panel.</para></summary>
public static class Bt1702Luminance
{
    /// <summary>Michelson contrast above which a bright flash is a hazard: 1/17.</summary>
    public const double MichelsonHazard = 1.0 / 17.0;

    /// <summary>Darker luminance at or above which only Michelson contrast applies, in cd/m2.</summary>
    public const double DarkBoundaryCdM2 = 160.0;

    /// <summary>Absolute change that counts in a dark scene, in cd/m2.</summary>
    public const double AbsDiffCdM2 = 20.0;

    /// <summary>
    /// Table rows are 10-bit limited-range code values, matched index for index with each display
    /// table below.
    /// </summary>
    static readonly int[] Cv = { 64, 80, 100, 120, 140, 160, 180, 200, 220, 240, 260, 280, 300, 320, 340, 360, 380, 400, 420, 440, 460, 480, 500, 520, 540, 560, 580, 600, 620, 640, 660, 680, 700, 720, 740, 760, 780, 800, 820, 840, 860, 880, 900, 920, 940 };
    static readonly double[] Sdr = { 0.00, 0.01, 0.09, 0.27, 0.57, 0.99, 1.56, 2.29, 3.18, 4.25, 5.50, 6.95, 8.59, 10.44, 12.51, 14.80, 17.31, 20.06, 23.04, 26.27, 29.75, 33.48, 37.48, 41.74, 46.27, 51.07, 56.15, 61.52, 67.17, 73.12, 79.36, 85.90, 92.75, 99.91, 107.37, 115.15, 123.26, 131.68, 140.43, 149.52, 158.93, 168.69, 178.78, 189.22, 200.00 };
    static readonly double[] Pq = { 0.00, 0.01, 0.04, 0.11, 0.22, 0.41, 0.70, 1.11, 1.68, 2.47, 3.52, 4.91, 6.73, 9.09, 12.12, 15.98, 20.88, 27.05, 34.80, 44.48, 56.55, 71.56, 90.16, 113.17, 141.60, 176.66, 219.85, 273.03, 338.45, 418.90, 517.82, 639.46, 789.06, 973.13, 1199.76, 1479.00, 1823.40, 2248.67, 2774.49, 3425.63, 4233.32, 5237.10, 6487.17, 8047.52, 10000.00 };
    static readonly double[] Hlg = { 0.00, 0.02, 0.13, 0.36, 0.76, 1.33, 2.09, 3.06, 4.26, 5.68, 7.36, 9.29, 11.49, 13.97, 16.74, 19.79, 23.16, 26.83, 30.83, 35.15, 39.80, 44.80, 50.14, 56.04, 62.87, 70.77, 79.94, 90.57, 102.91, 117.23, 133.86, 153.18, 175.64, 201.74, 232.10, 267.41, 308.49, 356.30, 411.94, 476.71, 552.13, 639.93, 742.19, 861.28, 1000.00 };

    /// <summary>The transfer the decoded stream is in, from its <c>color_transfer</c>.</summary>
    public static PseTransfer ResolveTransfer(string? colorTransfer)
    {
        string t = (colorTransfer ?? "").Trim().ToLowerInvariant();
        return t switch
        {
            "smpte2084" or "pq" => PseTransfer.Pq,
            "arib-std-b67" or "hlg" => PseTransfer.Hlg,
            _ => PseTransfer.Sdr,
        };
    }

    /// <summary>Code value to 0..1 display signal, either range.</summary>
    public static double NormalizedV(int code, int bitDepth, bool limitedRange)
    {
        // Depths under 8 are treated as 8-bit.
        if (bitDepth < 8)
            bitDepth = 8;
        // Scale lifts 8-bit range limits to the stream depth: at 10 bits the limited range is 64
        // to 940.
        int scale = 1 << (bitDepth - 8);
        double v;
        if (limitedRange)
        {
            double lo = 16 * scale, hi = 235 * scale;
            v = (code - lo) / (hi - lo);
        }
        else
        {
            double max = (1 << bitDepth) - 1;
            v = code / max;
        }
        // Clamping keeps footroom and headroom codes on the table instead of extrapolating past
        // it.
        if (v < 0)
            v = 0;
        if (v > 1)
            v = 1;
        return v;
    }

    /// <summary>0..1 signal to cd/m2 on the measurement display, by linear interpolation of the display table.</summary>
    public static double ScreenCdM2(double v, PseTransfer transfer)
    {
        // Zero and below is black on every curve, so no lookup is needed.
        if (v <= 0)
            return 0;
        if (v >= 1)
            v = 1;

        double[] disp = transfer switch
        {
            PseTransfer.Pq => Pq,
            PseTransfer.Hlg => Hlg,
            _ => Sdr,
        };

        for (int i = 1; i < Cv.Length; i++)
        {
            // The signal here is normalized on the 10-bit limited-range scale, so 0 is code 64 and
            // 1 is code 940.
            double sig = (Cv[i] - 64) / 876.0;
            // The last segment also catches any value the earlier checks missed through rounding.
            if (v <= sig || i == Cv.Length - 1)
            {
                double lo = (Cv[i - 1] - 64) / 876.0;
                double span = sig - lo;
                double f = span > 1e-9 ? (v - lo) / span : 0;
                if (f < 0)
                    f = 0;
                if (f > 1)
                    f = 1;
                // A signal halfway between codes 160 and 180 on SDR gives 0.99 + 0.5 × 0.57, about
                // 1.28 cd/m2.
                return disp[i - 1] + f * (disp[i] - disp[i - 1]);
            }
        }
        return disp[^1];
    }

    public static double ScreenCdM2(int code, int bitDepth, bool limitedRange, PseTransfer transfer)
        => ScreenCdM2(NormalizedV(code, bitDepth, limitedRange), transfer);

    /// <summary>Michelson contrast of two luminances, 0..1, zero when both are black.</summary>
    public static double Michelson(double a, double b)
    {
        double hi = a > b ? a : b, lo = a > b ? b : a;
        double sum = hi + lo;
        if (sum <= 1e-9)
            return 0;
        return (hi - lo) / sum;
    }

    /// <summary>Whether going from one luminance to the other is a transition BT.1702 lists as able to trigger.</summary>
    public static bool IsHarmfulTransition(double nitsA, double nitsB)
    {
        double hi = nitsA > nitsB ? nitsA : nitsB, lo = nitsA > nitsB ? nitsB : nitsA;
        // Below 160 cd/m2 only the absolute change counts: 100 to 120 is harmful, 100 to 119 is
        // not.
        if (lo < DarkBoundaryCdM2)
            return hi - lo >= AbsDiffCdM2;
        // From 160 up only contrast counts: 160 to 180 gives 20/340, which is just under 1/17.
        return Michelson(nitsA, nitsB) > MichelsonHazard;
    }

    /// <summary>Whether a transition reaches this fraction (0..1) of a hazard threshold: the calling filter's headroom for its own measurement tolerances.</summary>
    public static bool IsHarmfulTransitionRelaxed(double nitsA, double nitsB, double marginFactor = 0.8)
    {
        double hi = nitsA > nitsB ? nitsA : nitsB, lo = nitsA > nitsB ? nitsB : nitsA;
        if (lo < DarkBoundaryCdM2)
            return hi - lo >= AbsDiffCdM2 * marginFactor;
        return Michelson(nitsA, nitsB) > MichelsonHazard * marginFactor;
    }
}

using System;
using System.Linq;

namespace SelreRa.Core.Audio;

/// <summary>A direct-form biquad filter.</summary>
public sealed class Biquad
{
    /// <summary>
    /// Coefficients are normalised so a0 is 1; Process and MagnitudeDb both assume that.
    /// </summary>
    private readonly double _b0, _b1, _b2, _a1, _a2;
    /// <summary>
    /// Per-instance history of the last two inputs and outputs, so one Biquad must serve exactly
    /// one channel stream.
    /// </summary>
    private double _x1, _x2, _y1, _y2;

    /// <summary>Creates a biquad with the given coefficients.</summary>
    /// <param name="b0">Numerator coefficient 0.</param>
    /// <param name="b1">Numerator coefficient 1.</param>
    /// <param name="b2">Numerator coefficient 2.</param>
    /// <param name="a1">Denominator coefficient 1.</param>
    /// <param name="a2">Denominator coefficient 2.</param>
    public Biquad(double b0, double b1, double b2, double a1, double a2)
    { _b0 = b0; _b1 = b1; _b2 = b2; _a1 = a1; _a2 = a2; }

    /// <summary>Filters one sample and returns the filtered output.</summary>
    /// <param name="x">Input sample.</param>
    /// <returns>Filtered output sample.</returns>
    public double Process(double x)
    {
        // Difference equation with the denominator terms subtracted, matching the 1 + a1·z^-1 +
        // a2·z^-2 denominator used in MagnitudeDb.
        double y = _b0 * x + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
        // History shifts oldest first; swapping these assignments would overwrite x1 before it
        // reaches x2.
        _x2 = _x1; _x1 = x; _y2 = _y1; _y1 = y;
        return y;
    }

    /// <summary>K-weighting pre-filter: shelf at 1681.97 Hz lifting high frequencies (ITU-R BS.1770).</summary>
    /// <param name="fs">Sample rate [Hz].</param>
    /// <returns>Biquad with K-weighting pre-filter coefficients.</returns>
    public static Biquad KweightingPre(int fs)
    {
        double f0 = 1681.9744509555319, G = 3.99984385397, Q = 0.7071752369554193;
        // Bilinear prewarp: tan(π·f0/fs) maps f0 exactly; as f0 nears fs/2 K grows without bound,
        // so low rates distort the curve.
        double K = Math.Tan(Math.PI * f0 / fs);
        // G is about 4 dB, so Vh is about 1.585, the high-frequency shelf gain.
        double Vh = Math.Pow(10.0, G / 20.0);
        double Vb = Math.Pow(Vh, 0.499666774155);
        double a0 = 1 + K / Q + K * K;
        double b0 = (Vh + Vb * K / Q + K * K) / a0;
        double b1 = 2 * (K * K - Vh) / a0;
        double b2 = (Vh - Vb * K / Q + K * K) / a0;
        double a1 = 2 * (K * K - 1) / a0;
        double a2 = (1 - K / Q + K * K) / a0;
        return new Biquad(b0, b1, b2, a1, a2);
    }

    /// <summary>K-weighting RLB stage: high-pass at 38.1355 Hz (ITU-R BS.1770).</summary>
    /// <param name="fs">Sample rate [Hz].</param>
    /// <returns>Biquad with K-weighting RLB high-pass coefficients.</returns>
    public static Biquad KweightingRlb(int fs)
    {
        double f0 = 38.13547087613982, Q = 0.5003270373253953;
        double K = Math.Tan(Math.PI * f0 / fs);
        double a0 = 1 + K / Q + K * K;
        // Fixed numerator zeros at DC give the high-pass; it is left unscaled by a0, so passband
        // gain is not exactly unity.
        double b0 = 1.0, b1 = -2.0, b2 = 1.0;
        double a1 = 2 * (K * K - 1) / a0;
        double a2 = (1 - K / Q + K * K) / a0;
        return new Biquad(b0, b1, b2, a1, a2);
    }

    /// <summary>Magnitude response |H(e^{jw})| in dB at freqHz for sample rate fs.</summary>
    /// <param name="freqHz">Frequency [Hz].</param>
    /// <param name="fs">Sample rate [Hz].</param>
    /// <returns>Magnitude response [dB].</returns>
    public double MagnitudeDb(double freqHz, int fs)
    {
        double w = 2 * Math.PI * freqHz / fs;
        double c1 = Math.Cos(w), s1 = Math.Sin(w), c2 = Math.Cos(2 * w), s2 = Math.Sin(2 * w);
        double numR = _b0 + _b1 * c1 + _b2 * c2, numI = -(_b1 * s1 + _b2 * s2);
        double denR = 1 + _a1 * c1 + _a2 * c2, denI = -(_a1 * s1 + _a2 * s2);
        // Squared magnitude of numerator over denominator at e^{jw}; at DC (w = 0) this is
        // (b0+b1+b2)²/(1+a1+a2)².
        double mag2 = (numR * numR + numI * numI) / (denR * denR + denI * denI);
        // Floor at 1e-30 keeps Log10 finite at a response zero, giving at least -300 dB.
        return 10 * Math.Log10(Math.Max(mag2, 1e-30));
    }

    /// <summary>ITU-R BS.468 M-weighting as a cascade of biquads. Coefficient bank only (48k / 96k);
    /// other sample rates report unavailable.</summary>
    /// <param name="fs">Sample rate [Hz].</param>
    /// <returns>Biquad cascade implementing the BS.468 M-weighting network, or null if unavailable.</returns>
    public static Biquad[]? MweightingCascade(int fs)
    {
        // Coefficients are tied to exact sample rates; callers must handle null for any other fs.
        return fs switch
        {
            48000 => new[]
            {
                new Biquad(0.0168909503856757, 0.123318112548325, 0.0168909503675455, -0.450904931347829, -0.0886131138194328),
                new Biquad(0.423541730872481, 2.37583837095067, 0.423104028013785, -0.905006204382791, 0.370650370823953),
                new Biquad(1.14269914314121, -0.431747483798697, -0.710953265954069, -0.374600089435893, 0.449632243448632),
            },
            96000 => new[]
            {
                new Biquad(-0.00737558223990336, 0.0145227229005396, -0.000926863257320603, -1.29830632813318, 0.408174704011005),
                new Biquad(0.826883402127741, 2.15296316531897, 0.826074107345322, -1.45254104129041, 0.610856345453346),
                new Biquad(1.01502715183217, -0.0320788902273872, -0.982948375826924, -1.30871947325087, 0.676171365429544),
                new Biquad(1.00350255055691, -0.0198625413448661, 0.0367725164241951, 0.351689263487465, -0.4231075012744),
            },
            _ => null,
        };
    }
}

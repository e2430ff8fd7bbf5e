namespace SelreRa.Core.Audio;

/// <summary>The live readout: momentary/short-term/integrated LUFS, loudness range, true peak, Leq(M) and running maxima.</summary>
public sealed record LiveLoudness(double MomentaryLufs, double ShortTermLufs, double IntegratedLufs, double LoudnessRangeLu,
                           double TruePeakDbtp, double LeqM, double Seconds,
                           // Running maxima of the momentary and short-term readings.
                           double MaxMomentaryLufs = double.NaN, double MaxShortTermLufs = double.NaN)
{
    /// <summary>
    /// NaN marks every level as not yet measured, and zero seconds as no audio so far; the maxima
    /// default to NaN as well.
    /// </summary>
    public static readonly LiveLoudness None = new(double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, 0);
}

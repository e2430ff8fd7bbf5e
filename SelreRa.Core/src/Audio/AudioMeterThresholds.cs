namespace SelreRa.Core.Audio;

/// <summary>
/// The thresholds the audio meters colour by.
/// </summary>
public static class AudioMeterThresholds
{
    // Programme true peak in dBTP.
    public const double TruePeakWarnDbtp = -1.0;
    /// <summary>
    /// A true peak at or above this level reads as bad; between warn and this level reads as a
    /// warning.
    /// </summary>
    public const double TruePeakBadDbtp = 0.0;

    // Stereo correlation.
    public const double CorrelationWarn = 0.0;
    /// <summary>
    /// Below this level the channels are strongly out of phase; between zero and this level is a
    /// warning.
    /// </summary>
    public const double CorrelationBad = -0.5;

    // Left/right balance, in dB of difference.
    public const double BalanceWarnDb = 3.0;
}

namespace SelreRa.Core.DCP;

using System;

/// <summary>
/// Real-time picks half the linear resolution of 4K until it measures the machine at
/// full speed: half is 4x fewer pixels than full, so it stays at speed even where full
/// cannot. Full is the original material, for proof rather than playback. Measured
/// decode speed decides the hold, not the file shape.
/// </summary>
public static class FourKPolicy
{
    public const double RequiredHeadroom = 1.15;

    /// <summary>
    /// Null, blank or any unknown text reads as Auto, so a bad setting never forces full
    /// resolution.
    /// </summary>
    public static FourKMode Parse(string s) => (s ?? "").Trim().ToLowerInvariant() switch
    {
        "full" => FourKMode.Full,
        "half" => FourKMode.Half,
        _ => FourKMode.Auto,
    };

    public static int Reduction(FourKMode mode, double measuredFps, double fps)
    {
        if (mode == FourKMode.Full) return 0;
        if (mode == FourKMode.Half) return 1;
        if (fps <= 0) fps = 24;
        // Full resolution needs a measured rate at least 15% over the target, for example 27.6 fps
        // for a 24 fps picture. A missing measurement (0 or less) always picks half.
        return measuredFps > 0 && measuredFps >= fps * RequiredHeadroom ? 0 : 1;
    }

    /// <summary>
    /// Only Auto with no measurement yet needs a calibration run. Full and Half never do.
    /// </summary>
    public static bool NeedsCalibration(FourKMode mode, double measuredFps)
        => mode == FourKMode.Auto && measuredFps <= 0;
}

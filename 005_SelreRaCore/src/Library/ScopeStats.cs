namespace SelreRa.Core.Scopes;

/// <summary>
/// One frame's level figures as the scope measured them: luma extremes and mean, the chroma
/// spread, the strongest saturation, the shares (in percent) of pixels at black, at white and with
/// a clipped channel, and the number of pixels sampled. The default value has no samples.
/// </summary>
public readonly record struct ScopeStats(
    double YMin,
    double YAvg,
    double YMax,
    double CbMin,
    double CbMax,
    double CrMin,
    double CrMax,
    double MaxSaturation,
    double PctFloor,
    double PctCeiling,
    double PctRedClipped,
    double PctGreenClipped,
    double PctBlueClipped,
    long Samples);

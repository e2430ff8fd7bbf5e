namespace SelreRa.Core.Audio;

/// <summary>
/// A regulator/exhibition spec the loudness verdict can be judged against: its target level
/// and tolerance, optional short-term and true-peak ceilings, where it applies and its citation.
/// </summary>
public sealed record LoudnessStandard(
    string Id,
    string Name,
    string Family,
    LoudnessMeasure Measure,
    double? Target,
    double Tolerance,
    double? MaxShortTerm,
    double? MaxTruePeak,
    double TruePeakTolerance,
    string Applies,
    string Citation,
    string? Caveat = null,
    LeqMLimit? LeqM = null);

/*
 * Immutable record of five optional loudness figures, where null marks an absent value.
 */
namespace SelreRa.Core.Agent.Dto;

public sealed record LoudnessDto(
    double? IntegratedLufs,
    double? LoudnessRangeLu,
    double? MaxShortTermLufs,
    double? MaxMomentaryLufs,
    double? TruePeakDbtp);

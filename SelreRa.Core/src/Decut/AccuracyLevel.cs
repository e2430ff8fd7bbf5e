/*
 * Maps each accuracy level to one fixed set of hashing and matching parameters through
 * AccuracyPreset.For. The levels are read and written in JSON as their names, not numbers. Each
 * level returns the same shared preset instance on every call.
 */
using System.Text.Json.Serialization;

namespace SelreRa.Core.Decut;

/// <summary>
/// Tradeoff between speed and catching near-identical shots. Drop one step if cleaner
/// material is showing survivors you know are real cuts; raise one if something is
/// slipping through.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AccuracyLevel
{
    Low,
    Medium,
    High,
}

/// <summary>
/// In every preset DHashBits equals (DHashWidth - 1) * DHashHeight: 8 * 8 = 64 for the 9x8 grid and
/// 16 * 16 = 256 for the 17x16 grid.
/// </summary>
public sealed record AccuracyPreset(
    int DHashWidth,
    int DHashHeight,
    int DHashBits,
    bool UsePHash,
    bool UseVHash,
    int VHashThreshold,
    int MatchThreshold,
    int GrayZoneMax,
    int PHashThreshold,
    int MinMatchRun,
    int MinMoveFrames,
    bool SsimBoundary,
    double SsimThreshold)
{
    public static AccuracyPreset Low { get; } = new(
        DHashWidth: 9, DHashHeight: 8, DHashBits: 64,
        UsePHash: false, UseVHash: false, VHashThreshold: 5,
        MatchThreshold: 5, GrayZoneMax: 19, PHashThreshold: 8,
        MinMatchRun: 1, MinMoveFrames: 12,
        SsimBoundary: false, SsimThreshold: 0.85);

    /// <summary>
    /// Medium is Low with UsePHash switched on, and every other value is the same.
    /// </summary>
    public static AccuracyPreset Medium { get; } = new(
        DHashWidth: 9, DHashHeight: 8, DHashBits: 64,
        UsePHash: true, UseVHash: false, VHashThreshold: 5,
        MatchThreshold: 5, GrayZoneMax: 19, PHashThreshold: 8,
        MinMatchRun: 1, MinMoveFrames: 12,
        SsimBoundary: false, SsimThreshold: 0.85);

    /// <summary>
    /// High is the only preset with VHash and SSIM turned on and the larger grid, and it raises
    /// MatchThreshold, GrayZoneMax, MinMatchRun and MinMoveFrames.
    /// </summary>
    public static AccuracyPreset High { get; } = new(
        DHashWidth: 17, DHashHeight: 16, DHashBits: 256,
        UsePHash: true, UseVHash: true, VHashThreshold: 20,
        MatchThreshold: 20, GrayZoneMax: 60, PHashThreshold: 8,
        MinMatchRun: 4, MinMoveFrames: 16,
        SsimBoundary: true, SsimThreshold: 0.85);

    /// <summary>
    /// Any value outside the three named members, such as an integer cast to AccuracyLevel, throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static AccuracyPreset For(AccuracyLevel level) => level switch
    {
        AccuracyLevel.Low => Low,
        AccuracyLevel.Medium => Medium,
        AccuracyLevel.High => High,
        _ => throw new ArgumentOutOfRangeException(nameof(level), level, null),
    };
}

namespace SelreRa.Core.Decut;

/// <summary>
/// Configuration for the decut (duplicate detection and removal) pipeline.
/// </summary>
public sealed record DecutOptions(
    AccuracyLevel Accuracy,
    int MatchThreshold,
    int GrayZoneMax,
    int PHashThreshold,
    int MinMoveFrames,
    bool UseAudioMatch,
    int AudioThreshold)
{
    /// <summary>
    /// Default hamming threshold for audio-based candidate matching.
    /// </summary>
    public const int DefaultAudioThreshold = 4;

    /// <summary>
    /// Default options using the Medium accuracy preset.
    /// </summary>
    public static DecutOptions Default { get; } = ForAccuracy(AccuracyLevel.Medium);

    /// <summary>
    /// Create options based on a preset accuracy level.
    /// </summary>
    /// <param name="level">Desired accuracy level.</param>
    /// <returns>Configured DecutOptions.</returns>
    public static DecutOptions ForAccuracy(AccuracyLevel level)
    {
        // Thresholds come from the preset, so options built here stay consistent with
        // AccuracyPreset; audio matching is always off and its threshold fixed at the default, so
        // callers needing audio must set those afterwards.
        var preset = AccuracyPreset.For(level);
        return new DecutOptions(
            Accuracy: level,
            MatchThreshold: preset.MatchThreshold,
            GrayZoneMax: preset.GrayZoneMax,
            PHashThreshold: preset.PHashThreshold,
            MinMoveFrames: preset.MinMoveFrames,
            UseAudioMatch: false,
            AudioThreshold: DefaultAudioThreshold);
    }
}

namespace SelreRa.Core.Decode;

/// <summary>Parsed `dovi_tool info` summary — headline facts only (not per-frame RPU detail).</summary>
public sealed record DoviRpuSummary
{
    public int? Frames { get; init; }
    public string? Profile { get; init; }
    public string? CmVersion { get; init; }
    public int? SceneCount { get; init; }
    /// <summary>RPU per-frame display mapping metadata: min/max in nits.</summary>
    public double? RpuMasteringMinNits { get; init; }
    public double? RpuMasteringMaxNits { get; init; }
    /// <summary>RPU L1 metadata max_pq converted to nits (L1 applies per-frame within the RPU).</summary>
    public double? RpuL1MaxCllNits { get; init; }
    public double? RpuL1MaxFallNits { get; init; }
    /// <summary>L6 global stream metadata: MaxCLL and MaxFALL in nits.</summary>
    public int? L6MaxCll { get; init; }
    public int? L6MaxFall { get; init; }
    /// <summary>L6 MasteringDisplay min/max in nits.</summary>
    public double? L6MasteringMinNits { get; init; }
    public double? L6MasteringMaxNits { get; init; }
    /// <summary>L5 active area offsets (text summary as printed by dovi_tool).</summary>
    public string? L5Offsets { get; init; }
    /// <summary>L9 MasteringDisplayPrimaries label (P3 etc.).</summary>
    public string? L9MasteringPrimaries { get; init; }
    /// <summary>
    /// RawSummary defaults to an empty string, never null.
    /// </summary>
    public string RawSummary { get; init; } = "";

    /// <summary>
    /// HasData needs both a frame count and a profile; the other fields can be absent and it still
    /// holds.
    /// </summary>
    public bool HasData => Frames.HasValue && !string.IsNullOrEmpty(Profile);
}

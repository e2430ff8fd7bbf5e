using SelreRa.Core.DCP;

namespace SelreRa.Core.Decut;

public readonly record struct FrameRange(long In, long Out)
{
    /// <summary>
    /// Out is exclusive, so In 10 to Out 15 spans 5 frames.
    /// </summary>
    public long Length => Out - In;
}

/// <summary>
/// Consecutive Decut regions stacked into one stretch, with its frame ranges in
/// both clips and the ids of the regions it was built from.
/// </summary>
public sealed record DecutStretch(
    string Id,
    DecutStretchKind Kind,
    FrameRange? A,
    FrameRange? B,
    double? ShiftSeconds,
    double MeanDistance,
    Sureness Sureness,
    StretchTags Tags,
    IReadOnlyList<string> SourceRegionIds,
    IReadOnlyList<string> PassedOver);

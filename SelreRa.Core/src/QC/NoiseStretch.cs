namespace SelreRa.Core.QC;

/// <summary>
/// The frames of one shot on which an edge read as noise: the edges involved, how many
/// frames were noise out of the shot's frames, and where the first and last of them fell.
/// </summary>
public sealed record NoiseStretch(
    IReadOnlyList<string> Edges,
    int Frames,
    int ShotFrames,
    int StartFrame,
    int EndFrame,
    long StartMs,
    long EndMs,
    string StartTimecode,
    string EndTimecode);

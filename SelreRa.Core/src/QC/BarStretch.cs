namespace SelreRa.Core.QC;

/// <summary>
/// One closed stretch of consecutive frames over which the bar watcher flagged
/// at least one edge: the edges involved, where it started and ended, and the
/// mean and highest level read over its life.
/// </summary>
public sealed record BarStretch(
    BarStretchKind Kind,
    IReadOnlyList<string> Edges,
    int StartFrame,
    int EndFrame,
    long StartMs,
    long EndMs,
    string StartTimecode,
    string EndTimecode,
    double Level,
    double LevelMax);

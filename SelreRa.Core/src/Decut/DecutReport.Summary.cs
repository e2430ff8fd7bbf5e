namespace SelreRa.Core.Decut;

/// <summary>
/// Summary statistics for the diff operation.
/// </summary>
public sealed record DecutSummary(
    int TotalRegions,
    long MatchFrames,
    double MatchPct,
    long MoveFrames,
    double MovePct,
    long InsertFrames,
    double InsertPct,
    long DeleteFrames,
    double DeletePct,
    long ReplaceFrames,
    double ReplacePct,
    string? LongestMatchId,
    int TotalMoves);

/// <summary>
/// Complete diff report comparing two clips.
/// </summary>
public sealed record DecutReport(
    ClipInfo ClipA,
    ClipInfo ClipB,
    IReadOnlyList<DecutRegion> Regions,
    DecutSummary Summary,
    double AnalysisMs,
    string HashAlgorithm,
    string CreatedAt,
    bool? AudioAvailableA = null,
    bool? AudioAvailableB = null)
{
    /// <summary>
    /// The schema version of reports this code produces. Changing the shape of DecutReport or its
    /// nested records is the point at which this number would move, so stored reports can be told
    /// apart from new ones.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Defaults to CurrentSchemaVersion when not set. Because it is init, an object initializer can
    /// set a different value, so a report may carry a version other than the current one.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
}

/// <summary>
/// Progress snapshot of a running diff analysis. All fields are
/// point-in-time values.
/// </summary>
public sealed record DecutProgress(
    DecutPhase Phase,
    double Pct,
    double OverallPct,
    long FramesA,
    long FramesB,
    long TotalFramesA,
    long TotalFramesB,
    double ExtractionFps,
    double HashesPerSec,
    double ElapsedMs,
    double EtaMs,
    int CurrentRegionCount);

namespace SelreRa.Core.QC;

/// <summary>
/// Immutable progress snapshot; every field is init-only, so updates are made by building a new
/// instance.
/// </summary>
public sealed class CheckProgress
{
    public AnalysisPhase Phase          { get; init; }
    public int Current                  { get; init; }
    public int Total                    { get; init; }
    public string CurrentTimecode       { get; init; } = "";
    public string Message               { get; init; } = "";
    public TimeSpan Elapsed             { get; init; }
    public TimeSpan? Estimated          { get; init; }

    // Per-check progress: one entry per enabled check, in schedule order. The UI draws
    // a per-check bar from these; the aggregate Current/Total stays for the overall bar.
    public IReadOnlyList<GroupProgress> Groups { get; init; }
    // Latest sampled confidence and active class name, for the "pixel monitor" tiles.
    public float LatestConfidence       { get; init; }
    public string LatestClassName       { get; init; } = "";
    // Latest per-sample scene-cut cumulative score and blanking maxLum deviation, surfaced
    // for the two live instrument strips.
    public double LatestCutScore        { get; init; }
    public int LatestBlankingMaxDev     { get; init; }
    // Total scene cuts found so far this run — drives the small count label under
    // the cuts strip ("3 cuts found").
    public int SceneCutsTotal           { get; init; }

    /// <summary>
    /// Rescales this pass's overall bar to an authoritative frame total for the file and
    /// exposes it as <see cref="Total"/>. Current is re-expressed proportionally so an
    /// estimate that ran high or low snaps to where the work actually is instead of
    /// hanging short or overshooting. A no-op when either value is unavailable.
    /// </summary>
    public CheckProgress OnFileFrames(long fileFrames)
    {
        // Returns the same instance unchanged when there is no file frame count or no total to
        // scale against.
        if (fileFrames <= 0 || Total <= 0) return this;
        // Clamped so an overshooting Current maps to at most the full file length. Example: 150 of
        // 300 against 1000 file frames becomes 500 of 1000.
        double fraction = Math.Clamp((double)Current / Total, 0, 1);
        return new CheckProgress
        {
            Phase                = Phase,
            Current              = (int)Math.Round(fraction * fileFrames),
            Total                = (int)fileFrames,
            CurrentTimecode      = CurrentTimecode,
            Message              = Message,
            Elapsed              = Elapsed,
            Estimated            = Estimated,
            Groups               = Groups,
            LatestConfidence     = LatestConfidence,
            LatestClassName      = LatestClassName,
            LatestCutScore       = LatestCutScore,
            LatestBlankingMaxDev = LatestBlankingMaxDev,
            SceneCutsTotal       = SceneCutsTotal
        };
    }

    /// <summary>
    /// A zero or negative Total reads as 0 rather than dividing by zero.
    /// </summary>
    public double Fraction => Total <= 0 ? 0 : Math.Clamp((double)Current / Total, 0, 1);
    /// <summary>
    /// Truncates rather than rounds, so the label shows 100% only when Fraction is exactly 1.
    /// </summary>
    public string PercentageLabel => $"{(int)(Fraction * 100)}%";
}

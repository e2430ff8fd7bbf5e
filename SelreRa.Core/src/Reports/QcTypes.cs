using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using SelreRa.Core.QC;

namespace SelreRa.Core.Reports;

/// <summary>Rollup summary for the banner / Update button.</summary>
public sealed record QcSummary
{
    public int TotalEvents { get; init; }
    public int CriticalCount { get; init; }
    public int ErrorCount { get; init; }
    public int WarningCount { get; init; }
    public int InfoCount { get; init; }
    public int EditsDetected { get; init; }
    public TimeSpan AnalysisDuration { get; init; }
    public int FramesSampled { get; init; }

    /// <summary>Sampling density applied to this analysis (Quick mode evaluates every
    /// N-th frame). The reducer reads this to scale per-frame-rate thresholds
    /// (Dup / Freeze / ColorSeed) so 2 fps in Quick mode is comparable to 24 fps in
    /// Balanced.</summary>
    public SamplingMode SamplingMode { get; init; }

    /// <summary>Density (fps) of the Classify state machine for this run. Threshold
    /// derivation uses it as the source-of-truth fps rather than
    /// <c>FramesSampled / DurationMs</c>, so DVDs / mezzanines with operator
    /// TotalFramesOverride don't force every time-based threshold off-scale.
    /// Init-only.</summary>
    public double ClassifyFps { get; init; }

    /// <summary>
    /// Derived from the counts on every read, so it is never written to or read from JSON. Critical
    /// outranks Error, then Warning, and Info applies only when events exist but every severity
    /// count is zero.
    /// </summary>
    [JsonIgnore]
    public QcSeverity OverallSeverity =>
        TotalEvents == 0 ? QcSeverity.Ok :
        CriticalCount > 0 ? QcSeverity.Critical :
        ErrorCount > 0   ? QcSeverity.Error :
        WarningCount > 0 ? QcSeverity.Warning :
        QcSeverity.Info;
}

public sealed record EditPoint
{
    public long StartMs { get; init; }
    public long EndMs { get; init; }
    public string Timecode { get; init; } = "";
    public int FrameNumber { get; init; }
    /// <summary>
    /// Picture-change measure at this cut; ChromaMad below holds the U/V counterpart.
    /// </summary>
    public double Mad { get; init; }

    /// <summary>Max U-plane or V-plane delta observed at this cut. Zero on synthetic /
    /// pre-v0.40 fixtures; real cuts in multi-frame window may read as low as 3 (which
    /// fails the default 5.0 floor) due to dissolve-frame averaging.</summary>
    public double ChromaMad { get; init; }
}

/// <summary>
/// Value equality over all four settings, so a change to any threshold or to the in/out range
/// yields a different key and a fresh edit detection.
/// </summary>
public sealed record EditCacheKey(double MadThreshold, double InPointMs, double OutPointMs, double ChromaMadThreshold);

public sealed record RunRecord
{
    public string Domain { get; init; } = "";
    public DateTime RunAt { get; init; }
    /// <summary>
    /// Null-forgiving default; a record built without Options carries null here despite the
    /// non-nullable type.
    /// </summary>
    public AnalysisOptions Options { get; init; } = default!;
    public List<QcEvent> Events { get; init; } = new();
}

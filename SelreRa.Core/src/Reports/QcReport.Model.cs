using System.Text.Json.Serialization;
using SelreRa.Core.QC;
using SelreRa.Core.Decode;
using SelreRa.Core.TimedText;

namespace SelreRa.Core.Reports;

/// <summary>
/// The result of one QC pass over a file: its events, split into per-domain run records, the
/// summary counts, and the measured series and side results the checks produced.
/// </summary>
public sealed record QcReport
{
    public int SchemaVersion { get; set; } = 1;
    public string FilePath { get; set; } = "";
    public DateTime RunAt { get; set; }
    public SessionInfo Video { get; set; }
    public List<RunRecord> RunRecords { get; set; } = new();
    public QcSummary Summary { get; set; } = new();
    public EnabledChecksAudit EnabledChecks { get; set; }
    public AnalysisOptions Options { get; set; }
    public IReadOnlyList<EditPoint> EditPoints { get; set; } = Array.Empty<EditPoint>();
    public EditCacheKey? EditCacheKey { get; set; }
    public LevelSeries? Levels { get; set; }
    public LevelSeries? PseLevels { get; set; }
    public IReadOnlyList<int> PseChangeFrames { get; set; } = Array.Empty<int>();
    public BlankingProgramHistograms? BlankingProgram { get; set; }
    public IReadOnlyList<FramingSegment>? FramingSegments { get; set; }
    public IReadOnlyList<string>? FailedAnalyzers { get; set; }
    public FileIntegrityRecord? FileIntegrity { get; set; }
    public IReadOnlyList<TimedTextTrack> CaptionTracks { get; set; } = Array.Empty<TimedTextTrack>();
    public IReadOnlyList<TextOccurrence> TextTrack { get; set; } = Array.Empty<TextOccurrence>();
    public QcRunSummary? RunSummary { get; set; }

    /// <summary>Every event of every run record, by start time.</summary>
    [JsonIgnore]
    public IReadOnlyList<QcEvent> Events =>
        RunRecords.SelectMany(r => r.Events).OrderBy(e => e.StartMs).ToList();

    /// <summary>Counts the events by severity; Fail counts as an error.</summary>
    public static QcSummary BuildSummary(
        IReadOnlyList<QcEvent> events, int editsDetected, TimeSpan analysisDuration,
        int framesSampled, SamplingMode samplingMode, double classifyFps)
    {
        int critical = 0, error = 0, warning = 0, info = 0;
        foreach (var e in events)
        {
            if (e.Severity == QcSeverity.Critical) critical++;
            else if (e.Severity == QcSeverity.Error || e.Severity == QcSeverity.Fail) error++;
            else if (e.Severity == QcSeverity.Warning) warning++;
            else if (e.Severity == QcSeverity.Info) info++;
        }
        return new QcSummary
        {
            TotalEvents = events.Count,
            CriticalCount = critical,
            ErrorCount = error,
            WarningCount = warning,
            InfoCount = info,
            EditsDetected = editsDetected,
            AnalysisDuration = analysisDuration,
            FramesSampled = framesSampled,
            SamplingMode = samplingMode,
            ClassifyFps = classifyFps,
        };
    }
}

/// <summary>
/// The run verdict a report carries: its badge and sentence, the checks that did not run, the
/// active-picture line and the classifier model line.
/// </summary>
public sealed record QcRunSummary(
    string Badge,
    string Sentence,
    IReadOnlyList<string> NotRun,
    string? Blanking,
    QcRunModel? Model);

/// <summary>What the run summary says about the classifier model.</summary>
public sealed record QcRunModel(string Sentence);

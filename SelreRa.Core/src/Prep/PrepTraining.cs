/*
 * Plain data for a training run: the settings sent to the trainer, one parsed epoch of its
 * progress, the records reporting preflight, class-registry and run outcomes, and a job's verdict.
 */
namespace SelreRa.Core.Prep;

/// <summary>One training run's settings, handed to train.py as camelCase json on stdin.</summary>
public sealed class PrepTrainingConfig
{
    public string DatasetPath { get; set; } = "";
    public string ProjectDir { get; set; } = "";
    public string RunName { get; set; } = "";
    public string? ModelSize { get; set; }
    public string? ModelArchitecture { get; set; }
    public int Imgsz { get; set; }
    public int Epochs { get; set; }
    public int BatchSize { get; set; }
    public int Patience { get; set; }
    public string Device { get; set; } = "auto";
    public string? ResumeFrom { get; set; }
    public double Lr0 { get; set; }

    /// <summary>
    /// MemberwiseClone is a shallow copy, but every property is a string or a value type, so the
    /// clone can be changed without touching the original.
    /// </summary>
    public PrepTrainingConfig Clone() => (PrepTrainingConfig)MemberwiseClone();
}

/// <summary>One EPOCH line of the trainer's output.</summary>
public sealed class PrepTrainingMetrics
{
    public int Epoch { get; set; }
    public int Total { get; set; }
    public double Loss { get; set; }
    public double Top1 { get; set; }
    public double Top5 { get; set; }
    /// <summary>
    /// These two are nullable, unlike the other metrics, so an absent reading stays distinct from
    /// 0.
    /// </summary>
    public double? MinRecall { get; set; }
    public double? ValLoss { get; set; }
}

public enum PrepRunStatus { Done, Cancelled, Error }

public sealed record PrepPreflightResult(
    bool Ok,
    string Layout,
    IReadOnlyList<string> UsableClasses,
    IReadOnlyList<string> Diagnostics);

public sealed record PrepRegistryResult(bool Ok, string? Json, string? Error = null);

/// <summary>
/// A result carries the config the run used and its run name, beside its status, exit code and
/// BestPt path.
/// </summary>
public sealed record PrepTrainingRunResult(
    PrepRunStatus Status,
    int? ExitCode,
    string? BestPt,
    string RunName,
    PrepTrainingConfig Config,
    string? ErrorMessage);

public enum PrepJobVerdict { Complete, Shortfall, NothingWritten }

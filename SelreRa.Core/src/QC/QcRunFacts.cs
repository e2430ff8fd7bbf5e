namespace SelreRa.Core.QC;

/// <summary>
/// The facts recorded about a QC run beside its findings: the profile it ran, whether the model
/// was there, what failed or could not run, and the blanking verdict.
/// </summary>
public sealed record QcRunFacts(
    bool PassCut,
    bool Deep,
    bool ModelAvailable,
    IReadOnlyList<string> FailedAnalyzers,
    IReadOnlyList<string>? UnavailableGroups,
    BlankingVerdictState? Blanking,
    int ExperimentalFindings);

namespace SelreRa.Core.Reports;

/// <summary>
/// What the operator asked SelreRa to look for.
///
/// The presence of a check in the report header says a check was enabled —
/// never that it ran to completion or passed. This audit is the record of the
/// request, kept apart from the record of the result.
/// </summary>
public sealed record EnabledChecksAudit
{
    /// <summary>Classifier-based event detection.</summary>
    public bool Classification { get; init; }

    /// <summary>Edit-decision (cut) detection.</summary>
    public bool EditDetection { get; init; }

    /// <summary>The blanking check's AR preset.</summary>
    public QC.ArPreset BlankingPreset { get; init; }

    /// <summary>The level-statistics check.</summary>
    public bool LevelStats { get; init; }
}

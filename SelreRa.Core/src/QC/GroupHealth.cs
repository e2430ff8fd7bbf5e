namespace SelreRa.Core.QC;

/// <summary>The outcome of one analyzer group, as the dot rail shows it.</summary>
public enum GroupHealth
{
    NotRun,
    Skipped,
    Clean,
    Findings,
    Failed,
}

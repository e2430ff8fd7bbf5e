namespace SelreRa.Core.QC;

/// <summary>Where one analyzer group is in a running pass.</summary>
public enum GroupPhase
{
    Pending,
    Running,
    Done,
    Failed,
    Skipped,
}

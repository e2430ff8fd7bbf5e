namespace SelreRa.Core.QC;

/// <summary>The state of a blanking verdict, overall or per edge.</summary>
public enum BlankingVerdictState
{
    NotChecked,
    Reading,
    Pass,
    Warn,
    Fail,
}

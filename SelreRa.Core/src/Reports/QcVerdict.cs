namespace SelreRa.Core.Reports;

/// <summary>A clip's QC verdict once the reviewer's dispositions are applied.</summary>
public enum QcVerdict
{
    Pass,
    PassWithNotes,
    Fail,
}

namespace SelreRa.Core.Reports;

/// <summary>The reviewer's decision about one finding; <see cref="New"/> means not reviewed yet.</summary>
public enum FindingDisposition
{
    New,
    Confirmed,
    Accepted,
    Waived,
    FalsePositive,
    Approved,
    Skipped,
}

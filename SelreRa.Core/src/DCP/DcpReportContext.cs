
/*
 * Bundles optional report sections and report options into one immutable record.
 */
namespace SelreRa.Core.DCP;

#region Data Records

public sealed record DcpReportContext(
    ReportLoudness? Loudness         = null,
    ReportAssets?   Assets           = null,
    ReportSignatures? Signatures     = null,
    ReportKdm?      Kdm              = null,
    ReportReview?   Review           = null)
{
    /// <summary>
    /// Defaults to Full unless an initializer sets it.
    /// </summary>
    public ReportOptions    Options    { get; init; } = ReportOptions.Full;
    public ReportTimedText? TimedText  { get; init; }

    /// <summary>
    /// Every section is null here, but Options is still Full.
    /// </summary>
    public static readonly DcpReportContext None =
        new(null, null, null, null, null);
}

#endregion

namespace SelreRa.Core.DCP;

/// <summary>
/// Generic metadata about a DCP package (CPL + assets + ASSETMAP).
/// </summary>
public record DcpMetadata(
    string Title,
    string ContentKind,           // "FTR" / "TLR" / "SHR" / ...
    string EditRate,              // "24 1"
    double Fps,
    double DurationMs,
    string DurationDisplay,       // e.g. "61543 frames (2:33:21 @ 24fps)" or "5400 ms"
    string PictureFormat,
    string AudioFormat,
    string TimedTextSummary,
    bool Encrypted,
    string PackageType,           // "DCP Package"
    int ReelCount,
    int CplCount,
    string FolderPath,
    string CplId,
    string IssueDate,
    string Issuer,
    string Creator,
    long PackageSizeBytes,
    int FileCount,
    MxfProbeResult PictureProbe,
    MxfProbeResult AudioProbe,
    /// <summary>
    /// ISDCF / Rec. 709 / picture-frame / three-D descriptor. See
    /// <see cref="IsdcfFields"/>.
    /// </summary>
    IsdcfFields Isdcf,
    /// <summary>
    /// Key IDs of the package's encrypted assets.
    /// </summary>
    IReadOnlyList<string>? KeyIds = null,
    /// <summary>
    /// Text of the CPL's ContentTitleText element. Empty by default.
    /// </summary>
    string ContentTitleText = "",
    /// <summary>
    /// Name of the field the title was taken from. Defaults to <c>"ContentTitleText"</c>.
    /// </summary>
    string TitleSource = "ContentTitleText",
    /// <summary>
    /// Text of the CPL's FullContentTitleText element. Empty by default.
    /// </summary>
    string FullContentTitleText = ""
);

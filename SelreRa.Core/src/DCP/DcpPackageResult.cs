namespace SelreRa.Core.DCP;

/// <summary>
/// Per-package result inside a delivery.
/// Each package gets its own <see cref="DcpCounts"/>,
/// per-check results and skipped checks.
/// </summary>
public record DcpPackageResult(
    string Name,
    string Role,
    string Path,
    int TotalChecks,
    int PassedChecks,
    DcpCounts Counts,
    List<DcpCheckResult> Results,
    List<DcpSkippedCheck>? SkippedChecks = null);

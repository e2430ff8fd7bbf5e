namespace SelreRa.Core.DCP;

/// <summary>Complete DCP check report (aggregate across all checks).</summary>
/// <remarks>
/// Check outcomes live in <see cref="Results"/> (list) and <see cref="PerCheck"/> (dictionary).
/// <see cref="Delivery"/> / <see cref="Packages"/> / <see cref="ReadLoss"/> /
/// <see cref="Conformance"/> are optional structured views of the delivery.
/// </remarks>
public record DcpCheckReport(
    string FolderPath, int CplIndex, int TotalChecks, int PassedChecks,
    List<DcpCheckResult> Results, DcpCounts Counts, DateTime CompletedAt,
    bool? DependenciesOk, string? DependencyError, List<string> EnabledCategories,
    Dictionary<string, DcpCategoryProgress> CheckProgress,
    Dictionary<string, DcpPerCheckRecord> PerCheck,
    List<DcpSkippedCheck> SkippedChecks,
    int? BypassedCount = null,
    int? SilencedCount = null,
    DcpDelivery? Delivery = null,
    IReadOnlyList<DcpPackageResult>? Packages = null,
    string? ReadLoss = null,
    DcpConformance? Conformance = null);

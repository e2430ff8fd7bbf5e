namespace SelreRa.Core.DCP;

/// <summary>
/// One finding of a check: the check, its category and category key, the severity, what was
/// found, and the asset it concerns.
/// </summary>
public record DcpCheckResult(string CheckName, string Category, string CategoryKey, string Severity, string Description, string Asset);

/// <summary>
/// How many findings of each severity a package has.
/// </summary>
public record DcpCounts(int Error, int Warning, int Info);

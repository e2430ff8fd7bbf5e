namespace SelreRa.Core.DCP;

/// <summary>
/// Result returned by DcpDependencyChecker.
/// </summary>
public sealed record DcpDependencyResult(
    DcpDependencyStatus Status,
    string? PythonExe,
    string? ClairmetaVersion,
    string? ScriptPath,
    string? XsdDir,
    string Message);

/*
 * Checks whether the DCP checks can run. It first makes sure the bundled script has been
 * extracted, then probes for a Python interpreter, and turns the probe's status into a dependency
 * result. Every result returned carries the script path and the XSD folder. Extraction has to
 * finish before the file-existence test, and no probe runs when the script is missing.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SelreRa.Core.DCP;

/// <summary>
/// Dependency checker for the DCP checks.
///
/// Ensures the bundled dcp_checks.py exists, then asks DcpPythonFinder for a ready interpreter
/// and maps the probe outcome onto a DcpDependencyResult.
/// </summary>
public sealed class DcpDependencyChecker
{
    private readonly DcpScriptExtractor _extractor;

    public DcpDependencyChecker(DcpScriptExtractor extractor)
    {
        _extractor = extractor;
    }

    public async Task<DcpDependencyResult> CheckAsync(CancellationToken ct = default)
    {
        // Extraction has to complete before ScriptPath and XsdDir are read, because the existence
        // test below depends on its outcome.
        await _extractor.EnsureExtractedAsync(ct);

        string scriptPath = _extractor.ScriptPath;
        string xsdDir = _extractor.XsdDir;

        // A null, empty or missing script path returns ScriptExtractionFailed at once, and Python
        // is never probed.
        if (string.IsNullOrEmpty(scriptPath) || !File.Exists(scriptPath))
        {
            return new DcpDependencyResult(
                Status: DcpDependencyStatus.ScriptExtractionFailed,
                PythonExe: null,
                ClairmetaVersion: null,
                ScriptPath: scriptPath,
                XsdDir: xsdDir,
                Message: "Failed to extract dcp_checks.py from the application bundle. Try restarting the application.");
        }

        var probe = await DcpPythonFinder.ProbeAsync(ct, 8000);
        // Only Ready keeps the probe's Clairmeta version, and MissingClairmeta keeps the
        // interpreter path but no version. Cancelled replaces the probe message with a fixed one,
        // and any status not listed is reported as NoPython.
        return probe.Status switch
        {
            PythonProbeStatus.Ready => new DcpDependencyResult(
                DcpDependencyStatus.Ready,
                probe.PythonExe,
                probe.ClairmetaVersion,
                scriptPath,
                xsdDir,
                probe.Message),

            PythonProbeStatus.MissingClairmeta => new DcpDependencyResult(
                DcpDependencyStatus.MissingClairmeta,
                probe.PythonExe,
                null,
                scriptPath,
                xsdDir,
                probe.Message),

            PythonProbeStatus.NoPython => new DcpDependencyResult(
                DcpDependencyStatus.NoPython,
                null,
                null,
                scriptPath,
                xsdDir,
                probe.Message),

            PythonProbeStatus.Cancelled => new DcpDependencyResult(
                DcpDependencyStatus.Cancelled,
                null,
                null,
                scriptPath,
                xsdDir,
                "Dependency check was canceled."),

            _ => new DcpDependencyResult(
                DcpDependencyStatus.NoPython,
                null,
                null,
                scriptPath,
                xsdDir,
                probe.Message)
        };
    }
}

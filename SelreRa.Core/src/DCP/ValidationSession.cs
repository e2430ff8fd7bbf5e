/*
 * Resolves a Python-based checker engine once through a dependency check, then uses it for
 * validation runs on a package folder. Each run checks that the folder exists and parses the asset
 * map off-thread to list compositions. It then clamps the requested composition index, parses that
 * composition, cleans the OV-folder and disabled-check lists, runs the checker process and
 * computes a verdict. The verdict accounts for turned-off categories and checks. Missing inputs,
 * cancellation and exceptions come back as an outcome with a Failed verdict rather than an
 * exception; only a null request throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SelreRa.Core.DCP;

// A frozen snapshot of the validation engine: the resolved python + bundled checker (from
// DcpDependencyChecker). The app resolves it ONCE and uptakes it here; the session reads it.
public sealed record ValidationEngine(string PythonExe, string ScriptPath, string Version)
{
    /// <summary>
    /// The engine is non-null only when the status is Ready and both paths are present. The
    /// dependency result is returned either way, so the caller can show why resolution failed.
    /// </summary>
    public static async Task<(ValidationEngine? Engine, DcpDependencyResult Deps)> ResolveAsync(
        System.Reflection.Assembly resourceAssembly, CancellationToken ct = default)
    {
        var deps = await new DcpDependencyChecker(new DcpScriptExtractor(resourceAssembly))
            .CheckAsync(ct).ConfigureAwait(false);
        return (deps.Status == DcpDependencyStatus.Ready && deps.PythonExe is { } p && deps.ScriptPath is { } s
            ? new ValidationEngine(p, s, deps.ClairmetaVersion)
            : null, deps);
    }
}

// What to validate and how. Frozen view of the Review screen's current inputs.
public sealed record ValidationRequest(
    string PackagePath,
    int CplIndex = 0,
    IReadOnlyList<string>? EnabledCategories = null,
    IReadOnlyList<string>? DisabledChecks = null,
    IReadOnlyList<string>? OvFolders = null);

// What one run produced: the captured Report for display, the verdict, plus the metadata
// and message the screen shows around it.
public sealed record ValidationOutcome(
    ValidationOutcomeKind Kind,
    RunVerdict Verdict,
    DcpCheckReport? Report,
    DcpMetadata? Metadata,
    int CplIndex,
    string? Message);

// The UI checker pipeline: single-run orchestrator = DcpCheckerProcess + DcpRunProjection.
// Snapshot in (path, CPL, category + per-rule disables, OV folders), busy-work off-thread,
// Captured Report out.
public sealed class ValidationSession
{
    private readonly ValidationEngine _engine;

    public ValidationSession(ValidationEngine engine) =>
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));

    public ValidationEngine Engine => _engine;

    // Calculate how many categories are turned off, so the verdict account
    // for the missing checks.
    public static int DisabledCategoryCount(IReadOnlyList<string>? enabledCategories)
    {
        // A null list yields zero disabled categories; otherwise every known category key absent
        // from the list (compared ordinally, so case matters) counts as disabled.
        if (enabledCategories is null) return 0;

        try
        {
            var enabled = new HashSet<string>(enabledCategories, StringComparer.Ordinal);
            return CheckCategoryService.GetAllCategories()
                .Count(c => !enabled.Contains(c.Key));
        }
        catch
        {
            // Any failure in the category lookup counts as nothing disabled instead of failing the
            // run.
            return 0;
        }
    }

    public async Task<ValidationOutcome> RunAsync(
        ValidationRequest request,
        IProgress<DcpProgressEvent>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A null path is treated as empty, so it fails the check below instead of throwing.
        var packagePath = (request.PackagePath ?? "").Trim();
        if (packagePath.Length == 0 || !Directory.Exists(packagePath))
            return Fail(ValidationOutcomeKind.PackageNotFound, "DCP folder not found: " + packagePath, request.CplIndex);
        // Normalizes to an absolute path without a trailing separator, for example "D:\pkg\"
        // becomes "D:\pkg".
        packagePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(packagePath));

        try
        {
            // The token can stop the parse task before it starts, but does not interrupt a parse
            // already running.
            var (cplPaths, _) = await Task.Run(() => DcpXmlParser.ParseAssetMap(packagePath), ct)
                .ConfigureAwait(false);
            if (cplPaths.Count == 0)
                return Fail(ValidationOutcomeKind.NoComposition,
                    "No composition (CPL) found in this package's asset map.", request.CplIndex);

            // An out-of-range index falls back to the first composition, for example index 5 with
            // 2 compositions becomes 0. The clamped index is what the outcome reports.
            int cplIndex = request.CplIndex < 0 || request.CplIndex >= cplPaths.Count ? 0 : request.CplIndex;

            var meta = await Task.Run(() => DcpXmlParser.ParseCpl(cplPaths[cplIndex], packagePath, cplPaths.Count), ct)
                .ConfigureAwait(false);
            if (meta is null)
                return Fail(ValidationOutcomeKind.CompositionUnreadable,
                    "The composition (CPL) couldn't be read.", cplIndex);

            // Blank entries are dropped and duplicates removed, keeping first-seen order.
            var ovFolders = (request.OvFolders
                ?.Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct()
                .ToList()) ?? new List<string>();
            var disabled = (request.DisabledChecks
                ?.Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct()
                .ToList()) ?? new List<string>();

            // The first OV folder is passed on its own as well as within the full list. Empty
            // lists are passed as null.
            var report = await new DcpCheckerProcess(_engine.PythonExe, _engine.ScriptPath)
                .RunAsync(
                    packagePath,
                    cplIndex,
                    request.EnabledCategories?.ToList(),
                    disabled.Count > 0 ? disabled : null,
                    ovFolders.Count > 0 ? ovFolders[0] : null,
                    ovFolders,
                    progress,
                    ct)
                .ConfigureAwait(false);

            // Turns a cancellation the checker returned from without throwing into the Cancelled
            // outcome below.
            ct.ThrowIfCancellationRequested();

            var verdict = DcpRunProjection.ComputeVerdict(report, DisabledCategoryCount(request.EnabledCategories), disabled.Count);
            // Only an explicit false produces a message; a null DependenciesOk leaves the message
            // empty.
            string? depMessage = report.DependenciesOk == false ? "Dependency error: " + report.DependencyError : null;

            return new ValidationOutcome(
                ValidationOutcomeKind.Completed, verdict, report, meta, cplIndex, depMessage);
        }
        catch (OperationCanceledException)
        {
            // Reports the requested index, since the clamped one may not exist yet.
            return Fail(ValidationOutcomeKind.Cancelled, "The validation was canceled.", request.CplIndex);
        }
        catch (Exception ex)
        {
            return Fail(ValidationOutcomeKind.Failed, "The validation did not complete: " + ex.Message, request.CplIndex);
        }
    }

    /// <summary>
    /// Failure outcomes carry no report or metadata.
    /// </summary>
    private static ValidationOutcome Fail(ValidationOutcomeKind kind, string message, int cplIndex) =>
        new ValidationOutcome(kind, RunVerdict.Failed, null, null, cplIndex, message);
}

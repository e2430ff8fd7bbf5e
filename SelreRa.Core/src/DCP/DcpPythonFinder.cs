using System.Diagnostics;
using SelreRa.Core.Common;

namespace SelreRa.Core.DCP;

// Status the loader can switch on without re-deriving anything from a message string.
public enum PythonProbeStatus
{
    Ready,              // a candidate imports clairmeta; PythonExe/ClairmetaVersion are set
    MissingClairmeta,   // a python exists but does not have clairmeta installed
    NoPython,           // no candidate even ran `--version`
    TimedOut,           // a candidate hung; we killed it and gave up
    Cancelled,          // the caller canceled the probe
}

// One complete preflight outcome. ReportLoader uses this instead of only "null or not" so failed
// imports and batch rows can explain the actual Python/Clairmeta state.
public sealed record PythonProbeResult(
    PythonProbeStatus Status,
    string? PythonExe,
    string? ClairmetaVersion,
    string Message,
    IReadOnlyList<string>? CandidatesTried = null);

// Resolve the Python interpreter that has the `clairmeta` package for the DCP "Validate folders"
// path. Resolution order:
//   1. RALDENIX_CLAIRMETA_PYTHON / RALDENIX_PYTHON when explicitly set and the file exists (not on Windows).
//   2. A venv bundled with the app — on a Windows install this is <AppContext.BaseDirectory>/Python.
//   3. On the Mac, the active VIRTUAL_ENV, then sibling <app dir>/venv, .venv, then membership in a
//      named virtualenv root under $HOME (~/.venvs/*, ~/.virtualenvs/*).
//   4. A bare "python3"/"python" one last fallback.
// The probe then tries each candidate for an `import clairmeta`, so a stale override can't shadow a
// working venv.
// Centralizes the pyvenv.cfg membership rule: a home
// directory merely containing a `bin/python` is not enough, so ambient shells, a GUI-launched app,
// a stale override, or a conda base cannot decide which Python the selected-folder preflight uses.
//
// Mac layout → root/bin/python3 (the ExternalToolLocator contract).
// Windows layout → root/Scripts/python.exe (the same rule ExternalToolLocator encodes).
//
// All path construction goes through ExternalToolLocator.Join so a separator typo can't regress.
public static class DcpPythonFinder
{
    // Exposed so tests can pin the env-var contract instead of hard-coding strings.
    public static readonly IReadOnlyList<string> OverrideVariables =
        new[] { "RALDENIX_CLAIRMETA_PYTHON", "RALDENIX_PYTHON" };

    // Only top-level children of these conventional virtualenv parents are eligible. We do not
    // recurse arbitrary descendants or treat every directory under ~ as a Python environment.
    public static readonly IReadOnlyList<string> VenvRootNames = new[] { ".venvs", ".virtualenvs" };

    // These names are checked only as immediate siblings of the app/repository root.
    // VenvRootNames captures $HOME/.venvs and $HOME/.virtualenvs. "venv" and ".venv" remain
    // as conventional in-tree virtualenv root names.
    public static readonly IReadOnlyList<string> SiblingVenvNames = new[] { "venv", ".venv" };

    // Per-root discovery cap: a pyvenv.cfg marks a managed virtualenv root, but selected-input
    // preflight must never fault an unrelated huge home directory. Deterministic ordinal ordering
    // keeps which subset is probed stable.
    public const int MaxDiscoveredVenvs = 16;

    /// <summary>
    /// Rebuilt on every probe, so environment variables and files changed since the last call are
    /// picked up.
    /// </summary>
    private static IReadOnlyList<string> GetCandidates() => GetCandidatesCore(
        ExternalToolLocator.CurrentOs,
        SafeBaseDirectory(),
        SafeEnv("HOME"),
        SafeEnv("VIRTUAL_ENV"),
        FirstSetOverride(),
        SafeFileExists,
        SafeListSubdirectories);

    // BCL-only helpers that swallow environment and IO failures.
    private static string? SafeBaseDirectory()
    {
        // Any failure becomes an empty string, which the core treats the same as no base
        // directory: every base-relative step is skipped.
        try { return AppContext.BaseDirectory; }
        catch { return string.Empty; }
    }

    private static string? SafeEnv(string name)
    {
        try { return Environment.GetEnvironmentVariable(name); }
        catch { return null; }
    }

    private static string? FirstSetOverride()
    {
        foreach (var name in OverrideVariables)
        {
            var value = SafeEnv(name);
            // A value that is only whitespace counts as unset, so RALDENIX_PYTHON is consulted next.
            if (!string.IsNullOrWhiteSpace(value)) return value;
        }
        return null;
    }

    private static bool SafeFileExists(string path)
    {
        // An access failure counts as "not present", so the candidate is simply not added.
        try { return File.Exists(path); }
        catch { return false; }
    }

    private static IReadOnlyList<string> SafeListSubdirectories(string directory)
    {
        try
        {
            // A missing directory and an unreadable one both yield an empty list, so one bad home
            // root does not stop the other.
            return Directory.Exists(directory)
                ? Directory.GetDirectories(directory)
                : Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    // Testable core: a pure candidate-order function given injected platform and IO. The
    // IO-bearing wrapper builds this from the env vars. Candidates, in order:
    //   1. an explicit override wins (RALDENIX_CLAIRMETA_PYTHON, then RALDENIX_PYTHON as the
    //      documented repo/process alias),
    //   2. the packaged Windows <app>/Python venv,
    //   3. the current VIRTUAL_ENV interpreter (Mac only),
    //   4. the app-root sibling venv and .venv roots,
    //   5. the Mac ~/.venvs/* and ~/.virtualenvs/* visible virtualenv roots,
    //   6. the bare fallback("python3" on Mac, "python" on Windows).
    // Terminal env noise, conda-base Python, arbitrary home subdirectories with Python,
    // and unrelated PATH explosion are deliberately excluded.
    //
    // IO is injected: baseDirectory is allowed to be null/empty (return the fallbacks).
    // fileExists is the file-presence check the core uses (so tests don't have to touch disk).
    // explicitOverride, when set, is examined only for Mac.
    public static IReadOnlyList<string> GetCandidatesCore(
        ToolOs os,
        string? baseDirectory,
        string? homeDirectory,
        string? virtualEnv,
        string? explicitOverride,
        Func<string, bool> fileExists,
        Func<string, IReadOnlyList<string>> listSubdirectories)
    {
        // Both delegates are called unconditionally further down, so they are rejected up front
        // rather than failing partway through building the list.
        ArgumentNullException.ThrowIfNull(fileExists);
        ArgumentNullException.ThrowIfNull(listSubdirectories);
        // Dedup is ordinal and keeps the first position. An override that equals a venv
        // interpreter path is listed once, at the front, and is probed once.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var candidates = new List<string>(8);

        // Blank candidates are dropped, so an empty join result or an empty override can never
        // become a process name.
        void Add(string candidate)
        {
            if (string.IsNullOrWhiteSpace(candidate)) return;
            if (seen.Add(candidate)) candidates.Add(candidate);
        }

        // 1 — explicit override, examined first when the file exists. Scoped to Mac where the
        // override is an absolute path that the loader actually needs; on Windows it is not used.
        if (os != ToolOs.Windows && !string.IsNullOrWhiteSpace(explicitOverride))
            if (fileExists(explicitOverride)) Add(explicitOverride);

        // 2. — Windows Python venv bundled under BaseDirectory (the Windows install).
        if (!string.IsNullOrEmpty(baseDirectory))
        {
            // A bundled venv, not a bare interpreter, so the Python folder
            // becomes the *selected* runtime with its own site-packages (including clairmeta).
            // ExternalToolLocator.Join is the only path builder, so every join goes through the one
            // OS-rule.
            var pyVenv = ExternalToolLocator.Join(os, baseDirectory, "Python");
            if (os == ToolOs.Windows)
            {
                var pyExe = ExternalToolLocator.Join(os, pyVenv, "python.exe");
                if (fileExists(pyExe)) Add(pyExe);
            }
            else
            {
                // On the Mac there is no bundled clairmeta, but the layout still helps when a user
                // vendored one at <app dir>/Python/bin/python3 or <app dir>/Python/python3.
                foreach (var parts in new[]
                {
                    new[] { "bin", "python3" },
                    new[] { "bin", "python" },
                    new[] { "python3" },
                })
                {
                    // Produces e.g. Join(os, <base>/Python, "bin", "python3"). pyVenv must come
                    // first so each relative piece is appended under it.
                    var pieces = new List<string>(parts.Length + 1) { pyVenv };
                    pieces.AddRange(parts);
                    var path = ExternalToolLocator.Join(os, pieces.ToArray());
                    if (fileExists(path)) Add(path);
                }
            }
        }

        // Windows returns here, so VIRTUAL_ENV, the sibling venvs and the home roots are never
        // considered on Windows. The bare fallback order is "python" before "python3".
        if (os == ToolOs.Windows)
        {
            // A user-installed `python.exe` on PATH.
            Add("python");
            Add("python3");
            return candidates;
        }

        // 3 — the active venv's own python, if a shell happened to have one activated.
        if (!string.IsNullOrWhiteSpace(virtualEnv))
        {
            AddVenvInterpreters(virtualEnv, os, fileExists, Add, requirePyvenvCfg: false);
        }

        // 4. the app's pinned venv lives beside AppContext.BaseDirectory as venv or .venv.
        if (!string.IsNullOrEmpty(baseDirectory))
        {
            foreach (var d in SiblingVenvNames)
                AddVenvInterpreters(ExternalToolLocator.Join(os, baseDirectory, d), os,
                    fileExists, Add, requirePyvenvCfg: false);
        }

        // 5 — Mac virtualenv roots under $HOME: ~/.venvs and ~/.virtualenvs. Limiting to these two
        // named roots avoids probing disposable/conda/model virtualenvs while still reaching the
        // common setups. We add <root>/<entry>/bin/python3 (for each immediate, deterministically
        // ordered child entry that holds a pyvenv.cfg) without recursing.
        if (!string.IsNullOrWhiteSpace(homeDirectory))
        {
            foreach (var rootName in VenvRootNames)
            {
                var root = ExternalToolLocator.Join(os, homeDirectory, rootName);
                // Sorting then taking 16 happens before the pyvenv.cfg test. With 20 children,
                // only the first 16 in ordinal order are examined, and children without pyvenv.cfg
                // still use up slots. A null listing is treated as empty.
                foreach (var venvEntry in (listSubdirectories(root) ?? Array.Empty<string>())
                    .Where(d => !string.IsNullOrWhiteSpace(d))
                    .OrderBy(d => d, StringComparer.Ordinal)
                    .Take(MaxDiscoveredVenvs)
                    .ToList())
                    AddVenvInterpreters(venvEntry, os, fileExists, Add, requirePyvenvCfg: true);
            }
        }

        // 6 the bare `python3` as a fallback — the probe will correctly report NoPython if the
        // binary isn't there. If a Python.org install put python3 on PATH, this is what catches it.
        Add("python3");
        // On the Mac the order is reversed: "python3" is tried before "python". Either one is
        // resolved through PATH by Process.Start.
        Add("python");
        return candidates;
    }

    private static void AddVenvInterpreters(string? environmentRoot, ToolOs os, Func<string, bool> fileExists, Action<string> add, bool requirePyvenvCfg)
    {
        if (string.IsNullOrWhiteSpace(environmentRoot)) return;

        // Home-root children must carry pyvenv.cfg to count. VIRTUAL_ENV and the sibling roots
        // skip this test because they are named explicitly rather than discovered.
        if (requirePyvenvCfg && !fileExists(ExternalToolLocator.Join(os, environmentRoot, "pyvenv.cfg")))
            return;

        var scriptsDir = os == ToolOs.Windows ? "Scripts" : "bin";
        var exeNames = os == ToolOs.Windows
            ? new[] { "python.exe" }
            : new[] { "python3", "python" };

        foreach (var exeName in exeNames)
        {
            var candidate = ExternalToolLocator.Join(os, environmentRoot, scriptsDir, exeName);
            if (fileExists(candidate)) add(candidate);
        }
    }

    // Runs each candidate's `-c "import clairmeta; print(clairmeta.__version__)"`, and returns
    // the first one that imports cleanly. Otherwise, probe each for plain `--version` so the
    // distinct "no Python" and "Python found but clairmeta missing" messages are both honest.
    public static async Task<PythonProbeResult> ProbeAsync(CancellationToken ct = default, int timeoutMs = 8000)
    {
        var candidates = GetCandidates();

        foreach (var candidate in candidates)
        {
            if (ct.IsCancellationRequested)
                return Cancelled();

            // Exit code 0 is the only success signal. Start failures, timeouts and cancellations
            // all come back as -1, so the loop simply moves on to the next candidate.
            var (exit, stdout, _) = await RunProcessAsync(candidate, "-c \"import clairmeta; print(clairmeta.__version__)\"", timeoutMs, ct);
            if (exit == 0)
            {
                var version = stdout.Trim();
                return new PythonProbeResult(
                    PythonProbeStatus.Ready,
                    candidate,
                    version,
                    $"clairmeta {version} ready ({candidate})",
                    candidates);
            }
        }

        // This check sits between the two passes so a cancel that arrives during the last import
        // probe yields Cancelled rather than a second round of process launches.
        if (ct.IsCancellationRequested)
            return Cancelled();

        // The second pass only separates MissingClairmeta from NoPython. The first candidate whose
        // `--version` exits 0 is reported, even if a later one would also run.
        foreach (var candidate in candidates)
        {
            if (ct.IsCancellationRequested)
                return Cancelled();

            // A candidate killed by the caller's token also returns -1 here. The check at the top
            // of the next iteration then turns that into Cancelled.
            var (vExit, _, _) = await RunProcessAsync(candidate, "--version", timeoutMs, ct);
            if (vExit == 0)
                return new PythonProbeResult(
                    PythonProbeStatus.MissingClairmeta,
                    candidate,
                    null,
                    $"Python found ({candidate}) but clairmeta is not " +
                    $"installed in it. Run: \"{candidate}\" -m pip install " +
                    $"clairmeta — or set RALDENIX_CLAIRMETA_PYTHON to an interpreter that already has it. " +
                    DescribeCandidates(candidates),
                    candidates);
        }

        return new PythonProbeResult(
            PythonProbeStatus.NoPython,
            null,
            null,
            "Python not found. Install Python 3.8+ and clairmeta, then restart the application — or set " +
            "RALDENIX_CLAIRMETA_PYTHON to an interpreter that has clairmeta. " +
            DescribeCandidates(candidates),
            candidates);
    }

    public static string DescribeCandidates(IReadOnlyList<string> candidates)
    {
        // A null or empty list still yields a sentence, so the probe messages never end on a
        // dangling fragment.
        if (candidates is null || candidates.Count == 0)
            return "No interpreter candidates were generated.";

        // Only the first 8 are listed. For example, 11 candidates give "Tried 11: c1, …, c8, +3
        // more.".
        var shown = string.Join(", ", candidates.Take(8));
        var more = candidates.Count > 8 ? $", +{candidates.Count - 8} more" : string.Empty;
        return $"Tried {candidates.Count}: {shown}{more}.";
    }

    // Spawns `exe ...args` with stdout/stderr redirected, reads both concurrently with the wait
    // (a filled pipe buffer would otherwise dead-lock Process.WaitForExitAsync); kills on timeout
    // and returns (-1,...) if the process can't even start (e.g. the bare "python3" not on PATH).
    private static async Task<(int Exit, string Stdout, string Stderr)> RunProcessAsync(
        string exe, string arguments, int timeoutMs, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(exe, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        Process? process;
        try
        {
            process = Process.Start(psi);
            if (process is null) return (-1, string.Empty, string.Empty);
        }
        catch (Exception)
        {
            return (-1, string.Empty, string.Empty);
        }

        using (process)
        {
            // Both reads start before the wait so the pipes keep draining while the process runs.
            // If they were awaited only after exit, a child that fills its stdout or stderr buffer
            // could block forever.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(ct);
            var stderrTask = process.StandardError.ReadToEndAsync(ct);

            // The linked source fires on either the caller's token or the timeout. A catch below
            // cannot tell the two apart, and both paths return -1.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(timeoutMs);

            try
            {
                await process.WaitForExitAsync(timeoutCts.Token);
            }
            catch (OperationCanceledException)
            {
                // Kills the whole tree so a child process spawned by the interpreter does not
                // outlive the probe. If the process already exited between the timeout and the
                // kill, the exception is ignored.
                try { process.Kill(entireProcessTree: true); } catch { /* already gone */ }
                return (-1, string.Empty, string.Empty);
            }

            // The process has exited, so both reads reach end of stream and these awaits complete.
            var stdout = await stdoutTask;
            var stderr = await stderrTask;
            return (process.ExitCode, stdout, stderr);
        }
    }

    /// <summary>
    /// Carries no candidate list, so callers cannot show which interpreters were reached before the
    /// cancel.
    /// </summary>
    private static PythonProbeResult Cancelled() => new(PythonProbeStatus.Cancelled, null, null, "Python probe was canceled.");
}

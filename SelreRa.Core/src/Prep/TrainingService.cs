/*
 * Drives Python-based image classification training from .NET. It checks a dataset folder for the
 * five expected class folders, then derives an effective config: the architecture comes from a
 * resume checkpoint, the batch size is clamped, the device is resolved and the run name is
 * stamped. It launches train.py with that config as JSON on stdin and turns its EPOCH| lines into
 * metrics callbacks. Every run's log lines are gathered in memory and written to training-log.txt
 * in the run folder once the process ends or fails to start. Separate helpers spawn Python for
 * ONNX export, an environment probe and a model registry query, and the probe result and registry
 * JSON are cached per instance once they succeed.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;


namespace SelreRa.Core.Prep;
/// <summary>
/// Static members are helpers over paths, strings and configs; instance members spawn Python using
/// this instance's PythonPath, ScriptsDir and SpawnEnvironment, and Cancel acts only on the process
/// that this instance's StartAsync started.
/// </summary>
public sealed class TrainingService
{
    /// <summary>
    /// Recomputed on every read by joining the user's profile folder with the relative venv path
    /// from LabScripts.
    /// </summary>
    public static string VenvDir =>
       Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    LabScripts.VenvRelativePath);
    /// <summary>
    /// Canonical class folder names that preflight looks for. The length of this array is the
    /// denominator in the "n/5 classes" messages, and its order sets the order of the usable class
    /// list.
    /// </summary>
    public static readonly string[] PreflightClassNames =
    [
        "countdown_slate", "test_signal", "offline_slug", "artifact", "normal",
    ];

    /// <summary>Maps common alternate folder names to the canonical PreflightClassNames entries.
    /// Checked in order — first match wins for a given canonical class.</summary>
    public static readonly IReadOnlyDictionary<string, string> ClassAliases =
        new Dictionary<string, string>
        {
            // countdown_slate
            ["slate"]         = "countdown_slate",
            ["countdown"]     = "countdown_slate",
            ["countdowns"]    = "countdown_slate",
            ["film_leader"]   = "countdown_slate",
            ["leader"]        = "countdown_slate",
            // test_signal
            ["color_bars"]    = "test_signal",
            ["colour_bars"]   = "test_signal",
            ["bars"]          = "test_signal",
            ["color_bar"]     = "test_signal",
            ["test_pattern"]  = "test_signal",
            ["test_patterns"] = "test_signal",
            ["test_card"]     = "test_signal",
            ["test_cards"]    = "test_signal",
            ["test_signals"]  = "test_signal",
            // offline_slug
            ["offline"]       = "offline_slug",
            ["slug"]          = "offline_slug",
            ["black"]         = "offline_slug",
            ["media_offline"] = "offline_slug",
            // artifact
            ["artifacts"]     = "artifact",
            ["glitch"]        = "artifact",
            ["dropout"]       = "artifact",
        };

    /// <summary>
    /// Matches the extension only at the very end of the path, ignoring case, so "frame_001.JPG"
    /// counts but "frame.png.txt" does not.
    /// </summary>
    private static readonly Regex ImageFileRegex = new("\\.(png|jpg|jpeg|bmp|webp)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Captures the arch token from a run folder name made by BuildRunName, e.g.
    /// "raldenix-v8s-640-11cls-…" gives "v8s"; only the n, s, m and l variants match.
    /// </summary>
    private static readonly Regex ResumeArchRegex = new("raldenix-(v8[nslm])-", RegexOptions.Compiled);
    /// <summary>
    /// Largest batch size allowed per arch token before StartAsync clamps it, halving from 32 for
    /// v8n down to 4 for v8l. StartAsync applies these limits only when no explicit
    /// ModelArchitecture is set.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> SafeBatchLimits = new Dictionary<string, int>
        {
            ["v8n"] = 32,
            ["v8s"] = 16,
            ["v8m"] = 8,
            ["v8l"] = 4,
        };

    /// <summary>
    /// Serializes the effective config for train.py's stdin with camelCase property names and with
    /// null properties left out, so the script receives only values that were set.
    /// </summary>
    private static readonly JsonSerializerOptions StdinJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition =
            System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Raw model_registry.py output, stored once it parses as JSON and never cleared afterwards, so
    /// a changed registry is only seen by a new instance.
    /// </summary>
    private string? _cachedRegistryJson;
    /// <summary>
    /// Written by Cancel, which can run on a cancellation-token callback thread, and read after the
    /// process exits, hence volatile.
    /// </summary>
    private volatile bool _cancelRequested;
    /// <summary>
    /// The running train.py process; StartAsync sets it and clears it once the process exits, and
    /// Cancel kills whatever it holds.
    /// </summary>
    private Process? _process;

    /// <summary>
    /// Returns only the command part of the LabScripts resolution for the given setting.
    /// </summary>
    public static string ResolvePython(string explicitSetting) =>
        LabScripts.ResolvePython(explicitSetting).Command;

    /// <summary>
    /// Passes null as the python setting, so the path is whatever LabScripts resolves for null.
    /// </summary>
    public TrainingService() : this(null, null) { }
    /// <summary>
    /// Extra variables applied to every spawned Python process after the two PYTHON* defaults, so
    /// an entry here overrides those defaults.
    /// </summary>
    public Dictionary<string, string> SpawnEnvironment { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Copies the given variables in; when a key repeats, the later entry in the enumeration
    /// replaces the earlier one.
    /// </summary>
    public TrainingService(string pythonPath, IReadOnlyDictionary<string, string>? environment = null)
    {
        PythonPath = ResolvePython(pythonPath);
        if (environment != null)
            foreach (var kv in environment)
                SpawnEnvironment[kv.Key] = kv.Value;
    }

    /// <summary>
    /// Settable after construction; each spawn reads it at the moment it builds its start info.
    /// </summary>
    public string PythonPath { get; set; }

    /// <summary>
    /// Empty string when LabScripts finds no scripts folder; script paths then become bare file
    /// names resolved against the working directory.
    /// </summary>
    public string ScriptsDir { get; set; } = LabScripts.ResolveScriptsDir() ?? "";

    /// <summary>
    /// Captures the rest of the line after the marker; "." does not cross a newline, so each output
    /// line yields at most one match.
    /// </summary>
    private static readonly Regex OnnxPathRegex =
        new(@"ONNX_PATH:(.+)", RegexOptions.Compiled);

    /// <summary>
    /// Common start info for every Python spawn, with both output streams redirected and decoded as
    /// UTF-8 and no shell or window.
    /// </summary>
    private ProcessStartInfo NewPythonStartInfo()
    {
        var psi = new ProcessStartInfo(PythonPath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = global::System.Text.Encoding.UTF8,
            StandardErrorEncoding = global::System.Text.Encoding.UTF8,
        };
        // Unbuffered output makes the script's lines arrive as they are printed, so epoch progress
        // streams live instead of all at exit. The IO encoding matches the UTF-8 decoding set
        // above.
        psi.Environment["PYTHONUNBUFFERED"] = "1";
        psi.Environment["PYTHONIOENCODING"] = "utf-8";
        // Applied last so that caller-supplied variables win over the two defaults.
        foreach (var kv in SpawnEnvironment)
            psi.Environment[kv.Key] = kv.Value;
        return psi;
    }
    /// <summary>
    /// Parses one progress line into metrics, or returns null for any other line. Example:
    /// "EPOCH|3|TOTAL|50|LOSS|0.4123|TOP1|0.91|TOP5|0.99|VALLOSS|0.38" splits into 12 parts, giving
    /// epoch 3 of 50, loss 0.4123, top1 0.91 and top5 0.99, and the pair at index 10 sets ValLoss
    /// to 0.38.
    /// </summary>
    public static PrepTrainingMetrics? TryParseEpochLine(string line)
    {
        // EPOCH|<n>|TOTAL|<t>|LOSS|<f>|TOP1|<f>|TOP5|<f> [|MINRECALL|<f>] [|VALLOSS|<f>]
        if (!line.StartsWith("EPOCH|", StringComparison.Ordinal)) return null;
        var parts = line.Split('|');
        // Fewer than ten parts means a required field is missing, such as a line cut off before
        // TOP5.
        if (parts.Length < 10) return null;
        // Invariant culture makes "0.4123" parse the same on machines whose decimal separator is a
        // comma.
        var inv = CultureInfo.InvariantCulture;
        try
        {
            // The labels at even indexes are not checked, only positions matter; a non-numeric
            // required value throws FormatException, which is caught below and turned into null.
            var m = new PrepTrainingMetrics
            {
                Epoch = int.Parse(parts[1], inv),
                // parts[2] is the label "TOTAL"; parts[3] is the count.
                Total = int.Parse(parts[3], inv),
                Loss = double.Parse(parts[5], inv),
                Top1 = double.Parse(parts[7], inv),
                Top5 = double.Parse(parts[9], inv),
            };
            // An optional value that fails to parse becomes null instead of rejecting the whole
            // line.
            static double? OptF(string s) =>
                double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                    ? v : (double?)null;
            // Walks name/value pairs from index 10. The condition i + 1 < Length drops a trailing
            // name that has no value, and unknown names are skipped.
            for (var i = 10; i + 1 < parts.Length; i += 2)
            {
                var v = OptF(parts[i + 1]);
                switch (parts[i])
                {
                    case "MINRECALL": m.MinRecall = v; break;
                    case "VALLOSS": m.ValLoss = v; break;
                }
            }
            return m;
        }
        catch (FormatException) { return null; }
    }
    /// <summary>
    /// Shows fractions as percentages, e.g. Top1 0.9123 becomes "top1=91.23%", and appends
    /// min-recall and val-loss only when they are present.
    /// </summary>
    public static string FormatEpochPretty(PrepTrainingMetrics m)
    {
        var inv = CultureInfo.InvariantCulture;
        var extra = m.MinRecall is { } mr ? $"  min-recall={(mr * 100):F1}%" : "";
        var vl = m.ValLoss is { } v ? $"  val-loss={v:F4}" : "";
        return string.Create(inv,
            $"[epoch {m.Epoch}/{m.Total}] loss={m.Loss:F4}  top1={(m.Top1 * 100):F2}%  top5={(m.Top5 * 100):F2}%{extra}{vl}");
    }

    /// <summary>
    /// Cancellation wins over any exit code. Otherwise exit codes 0 and 2 both count as Done, and
    /// any other code or a null code counts as Error.
    /// </summary>
    public static PrepRunStatus MapExitStatus(int? exitCode, bool cancelRequested)
    {
        if (cancelRequested) return PrepRunStatus.Cancelled;
        return exitCode is 0 or 2 ? PrepRunStatus.Done : PrepRunStatus.Error;
    }
    public static string? DetectResumeArch(string resumeFromPath)
    {
        // resumeFromPath = .../runs/raldenix-v8s-640-11cls-…/weights/best.pt
        // The grandparent directory name encodes the architecture:
        // raldenix-<arch>-<imgsz>-<nclasses>cls-<timestamp>
        var weightsDir = Path.GetDirectoryName(resumeFromPath);
        // A path with fewer than two directory levels above the file gives null.
        var runDir = weightsDir is null ? null : Path.GetDirectoryName(weightsDir);
        if (runDir is null) return null;
        var runName = Path.GetFileName(runDir);
        var match = ResumeArchRegex.Match(runName);
        // Turns "v8s" back into "yolov8s-cls", the same form as ModelSize, so StartAsync can
        // compare the two directly.
        return match.Success ? $"yolo{match.Groups[1].Value}-cls" : null;
    }
    public static string BuildRunName(PrepTrainingConfig cfg, string effectiveModelSize, int numClasses, DateTime now)
    {
        // An explicit ModelArchitecture is used as the arch token as-is; otherwise the token is
        // cut from the model size, e.g. "yolov8s-cls" becomes "v8s".
        var arch = !string.IsNullOrWhiteSpace(cfg.ModelArchitecture)
            ? cfg.ModelArchitecture : effectiveModelSize.Replace("yolo", "").Replace("-cls", "");

        var inv = CultureInfo.InvariantCulture;
        // Local time, second resolution, for example raldenix-v8s-224-5cls-yyyyMMdd-HHmmss.
        // DetectResumeArch later reads the arch back out of this name, so the two formats must
        // stay in step.
        return string.Create(inv, $"raldenix-{arch}-{cfg.Imgsz}-{numClasses}cls-{now:yyyyMMdd-HHmmss}");
    }

    /// <summary>
    /// Returns the checkpoint path only when the file exists; blank inputs return null without
    /// touching the disk.
    /// </summary>
    public static string? ProbeBestPt(string projectDir, string runName)
    {
        if (string.IsNullOrWhiteSpace(projectDir) ||
            string.IsNullOrWhiteSpace(runName))
            return null;
        var p = Path.Combine(projectDir, runName, "weights", "best.pt");
        return File.Exists(p) ? p : null;
    }
    /// <summary>
    /// Tries the canonical folder name first, then each alias mapped to that class in dictionary
    /// enumeration order, and returns the first folder that exists. Returns null when none of them
    /// exist.
    /// </summary>
    public static string? FindClassDir(string parent, string cls)
    {
        var primary = Path.Combine(parent, cls);
        if (Directory.Exists(primary)) return primary;
        foreach (var (alt, canonical) in ClassAliases)
        {
            if (canonical != cls) continue;
            var d = Path.Combine(parent, alt);
            if (Directory.Exists(d)) return d;
        }
        return null;
    }
    /// <summary>
    /// Finds which canonical classes have at least one image and builds user-facing messages. Ok is
    /// false only when no class qualifies, so a partial dataset still passes with a warning.
    /// </summary>
    public static PrepPreflightResult RunPreflight(string datasetPath)
    {
        // Any enumeration error, such as denied access, counts as having no images.
        bool ClassHasImages(string dir)
        {
            try { return Directory.EnumerateFiles(dir).Any(q => ImageFileRegex.IsMatch(q)); }
            catch { return false; }
        }

        // A blank or missing root fails early with layout "(invalid)" and no usable classes.
        if (string.IsNullOrWhiteSpace(datasetPath))
            return new PrepPreflightResult(false, "(invalid)", Array.Empty<string>(),
                ["Dataset root is not set.",
                 "Pick a dataset folder in the Training tab before hitting Start Training."]);
        if (!Directory.Exists(datasetPath))
            return new PrepPreflightResult(false, "(invalid)", Array.Empty<string>(),
                ["Dataset root does not exist: " + datasetPath,
                 "Check for typos in the Dataset folder field, or browse to the correct folder."]);
        var trainDir = Path.Combine(datasetPath, "train");
        var valDir = Path.Combine(datasetPath, "val");
        // The layout counts as pre-split only when both train and val exist, and classes are then
        // looked for under train. A dataset with train but no val is treated as flat.
        var preSplit = Directory.Exists(trainDir) && Directory.Exists(valDir);
        var probeRoot = preSplit ? trainDir : datasetPath;

        var usable = new List<string>();
        var emptyClasses = new List<string>();
        foreach (var cls in PreflightClassNames)
        {
            string? classDir = FindClassDir(probeRoot, cls);
            // In a pre-split layout, a class folder sitting directly under the root is still
            // accepted as a fallback.
            if (classDir == null && preSplit) classDir = FindClassDir(datasetPath, cls);
            // Classes with no folder at all go in neither list; only existing folders without
            // images go to emptyClasses.
            if (classDir != null)
            {
                if (ClassHasImages(classDir)) usable.Add(cls);
                else emptyClasses.Add(cls);
            }
        }

        var layout = preSplit ? "pre-split" : "flat";
        // When no class is usable, the diagnostics list the probed folder, the expected names and
        // the subfolders actually found, so folders can be renamed to match.
        if (usable.Count == 0)
        {
            string[] actual;
            try
            {
                // Lists the probed folder's subfolder names; an error leaves the list empty, which
                // the message below reports as an empty folder.
                actual = Directory.GetDirectories(probeRoot)
                    .Select(Path.GetFileName)
                    .Where(n => n != null)
                    .Select(n => n!)
                    .ToArray();
            }
            catch { actual = Array.Empty<string>(); }
            // At most 20 subfolder names are shown, with " ..." appended when there are more.
            var diag = new List<string>
            {
                "No class folders with images were found.",
                "Layout detected: " + (preSplit ? "pre-split (train/ + val/)" : "flat"),
                "Probed folder: " + probeRoot,
                "Expected class names: " + string.Join(", ", PreflightClassNames),
                actual.Length == 0
                    ? "The folder is empty. Run frame extraction in the Batch tab first."
                    : "Actual subfolders found: " + string.Join(", ", actual.Take(20)) +
                      (actual.Length > 20 ? " ..." : ""),
            };
            if (emptyClasses.Count > 0)
                diag.Add("Folders that exist but are empty: " +
                         string.Join(", ", emptyClasses));
            return new PrepPreflightResult(false, layout,
                (IReadOnlyList<string>)usable, (IReadOnlyList<string>)diag);
        }
        // Success returns a single message. When some classes lack images it is a warning naming
        // them in canonical order, e.g. 3/5 with "artifact, normal" missing; otherwise it is an OK
        // line with the layout.
        var ok = new List<string>
        {
            usable.Count < PreflightClassNames.Length
                ? $"[pre-flight] WARNING: only {usable.Count}/{PreflightClassNames.Length} " +
                  $"classes have images. Missing or empty: " +
                  $"{string.Join(", ", PreflightClassNames.Except(usable))}. " +
                  $"Training will proceed with the available classes."
                : $"[pre-flight] OK: {usable.Count}/{PreflightClassNames.Length} classes have " +
                  $"images (layout: {layout}).",
        };
        return new PrepPreflightResult(true, layout,
            (IReadOnlyList<string>)usable, (IReadOnlyList<string>)ok);
    }
    /// <summary>
    /// Builds separate argv items rather than one command string, so paths containing spaces need
    /// no quoting.
    /// </summary>
    public static IReadOnlyList<string> BuildExportArgs(
        string scriptPath, string ckptPath, string outDir, string runName) =>
        [scriptPath, "--ckpt", ckptPath, "--out", outDir, "--run-name", runName];

    /// <summary>
    /// Takes the last ONNX_PATH: marker in the output, trimmed, so a later line overrides an
    /// earlier one; returns null when there is none.
    /// </summary>
    public static string? ParseOnnxPath(string stdout)
    {
        Match? lastMatch = null;
        foreach (Match m in OnnxPathRegex.Matches(stdout))
            lastMatch = m;
        return lastMatch is null ? null : lastMatch.Groups[1].Value.Trim();
    }

    /// <summary>
    /// Exports the run's best.pt through export_onnx.py; success needs both exit code 0 and an
    /// ONNX_PATH line in stdout.
    /// </summary>
    public async Task<PrepOnnxExportResult> ExportOnnxAsync(
        string projectDir,
        string runName,
        string outDir,
        Action<string>? log = null,
        CancellationToken ct = default)
    {
        // Both files are checked before spawning, so a missing file gives a specific message
        // instead of a Python error.
        var ckptPath = Path.Combine(projectDir, runName, "weights", "best.pt");
        if (!File.Exists(ckptPath))
            return new PrepOnnxExportResult(false, null, null,
                "best.pt not found at: " + ckptPath);
        var scriptPath = Path.Combine(ScriptsDir, "export_onnx.py");
        if (!File.Exists(scriptPath))
            return new PrepOnnxExportResult(false, null, null,
                "export_onnx.py not found at: " + scriptPath);
        var psi = NewPythonStartInfo();
        foreach (var a in BuildExportArgs(scriptPath, ckptPath, outDir, runName))
            psi.ArgumentList.Add(a);
        log?.Invoke($"[TrainingService] spawn: {PythonPath} {Path.GetFileName(scriptPath)} " +
                    $"--ckpt {ckptPath} --out {outDir} --run-name {runName}");
        Process exportProc;
        try { exportProc = Process.Start(psi) ?? throw new InvalidOperationException("python failed to start."); }
        catch (Exception ex)
        {
            return new PrepOnnxExportResult(false, null, null,
                "Failed to start python (" + PythonPath + "): " + ex.Message);
        }

        // Cancellation kills the process tree. The wait below ignores the token, so the output is
        // still read to the end and the exit code is reported.
        using var ctReg = ct.Register(() => { try { exportProc.Kill(entireProcessTree: true); } catch { } });

        var stdout = new StringBuilder();
        // Holds the most recent line from either stream that contains "error" in any case, and it
        // is appended to the failure message.
        string? lastErrorLine = null;

        // Both streams are drained at the same time, so neither pipe fills up and blocks the
        // child.
        var stdoutTask = Task.Run(async () =>
        {
            string? line;
            while ((line = await exportProc.StandardOutput.ReadLineAsync()) is not null)
            {
                stdout.AppendLine(line);
                if (line.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0)
                    lastErrorLine = line;
                log?.Invoke(line);
            }
        });
        var stderrTask = Task.Run(async () =>
        {
            string? line;
            while ((line = await exportProc.StandardError.ReadLineAsync()) is not null)
            {
                if (line.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0)
                    lastErrorLine = line;
                log?.Invoke(line);
            }
        });

        await exportProc.WaitForExitAsync(CancellationToken.None);
        // The readers are awaited after exit, so every line is already in stdout before it is
        // parsed.
        await Task.WhenAll(stdoutTask, stderrTask);

        var exitCode = exportProc.ExitCode;
        var onnxPath = ParseOnnxPath(stdout.ToString());
        if (exitCode == 0 && onnxPath is not null)
            return new PrepOnnxExportResult(true, onnxPath, exitCode, null);

        // For example, exit 1 with the last error line "RuntimeError: x" gives "ONNX export failed
        // (exit 1): RuntimeError: x".
        var errDetail = lastErrorLine is not null ? ": " + lastErrorLine : "";
        return new PrepOnnxExportResult(false, null, exitCode,
            $"ONNX export failed (exit {exitCode}){errDetail}");
    }
    /// <summary>
    /// Sets the flag before killing, so when StartAsync sees the exit the status maps to Cancelled;
    /// a failed kill is ignored.
    /// </summary>
    public void Cancel()
    {
        _cancelRequested = true;
        try { _process?.Kill(entireProcessTree: true); } catch { /* race / already gone */ }
    }
    /// <summary>
    /// Runs one training: preflight, derive the effective config, report it through onStarted,
    /// spawn train.py, stream its output, then write the log and return the outcome. Failures
    /// before the spawn return Error without starting Python.
    /// </summary>
    public async Task<PrepTrainingRunResult> StartAsync(
        PrepTrainingConfig cfg,
        Action<string>? log = null,
        Action<PrepTrainingMetrics>? onEpoch = null,
        Action<PrepTrainingConfig>? onStarted = null,
        CancellationToken ct = default)
    {
        // Reset so that a Cancel from a previous run does not mark this run as cancelled.
        _cancelRequested = false;

        var logBuffer = new List<string>();
        // D adds a line to the buffer under a lock, because both stream readers call it from
        // different threads, and forwards the line to the caller's log.
        void D(string line) { lock (logBuffer) logBuffer.Add(line); log?.Invoke(line); }

        var preflight = RunPreflight(cfg.DatasetPath);
        if (!preflight.Ok)
        {
            D("────────── PRE-FLIGHT FAILED ──────────");
            foreach (var line in preflight.Diagnostics) D(line);
            D("────────────────────────────────────────");
            // A preflight failure returns an empty run name and writes no log file, since no run
            // folder name exists yet.
            return new PrepTrainingRunResult(PrepRunStatus.Error, null, null, "",
                cfg.Clone(), preflight.Diagnostics.FirstOrDefault() ?? "Pre-flight failed.");
        }
        foreach (var line in preflight.Diagnostics) D(line);
        // The model size defaults to yolov8s-cls when blank.
        var effectiveModelSize = string.IsNullOrWhiteSpace(cfg.ModelSize) ? "yolov8s-cls" : cfg.ModelSize;
        if (!string.IsNullOrWhiteSpace(cfg.ResumeFrom))
        {
            var resumeArch = DetectResumeArch(cfg.ResumeFrom);
            // The checkpoint's architecture overrides the config. For example, ResumeFrom under
            // "raldenix-v8m-…" with ModelSize "yolov8s-cls" trains as yolov8m-cls.
            if (resumeArch is not null && resumeArch != cfg.ModelSize)
            {
                D($"[pre-flight] NOTE: Checkpoint is {resumeArch} but config says {cfg.ModelSize}. " +
                  $"Using checkpoint architecture ({resumeArch}).");
                effectiveModelSize = resumeArch;
            }
        }

        var effectiveArch = effectiveModelSize.Replace("yolo", "").Replace("-cls", "");
        var effectiveBatch = cfg.BatchSize;
        // Clamp example: yolov8m-cls gives "v8m" with a limit of 8, so a requested batch of 16
        // becomes 8. The clamp is skipped when ModelArchitecture is set or the arch has no entry
        // in SafeBatchLimits.
        if (SafeBatchLimits.TryGetValue(effectiveArch, out var batchLimit)
            && string.IsNullOrWhiteSpace(cfg.ModelArchitecture)
            && effectiveBatch > batchLimit)
        {
            D($"[pre-flight] WARNING: Batch size {effectiveBatch} is too high for {effectiveModelSize} " +
              $"at {cfg.Imgsz}px. Clamping to {batchLimit} to avoid GPU out-of-memory.");
            effectiveBatch = batchLimit;
        }

        // The caller's config is cloned and left unchanged; only the clone carries the derived
        // values.
        var effective = cfg.Clone();
        effective.ModelSize = effectiveModelSize;
        effective.BatchSize = effectiveBatch;
        // The class count in the name is the number of usable classes from preflight, not the full
        // class list.
        effective.RunName = BuildRunName(
            cfg, effectiveModelSize, preflight.UsableClasses.Count, DateTime.Now);

        // Only "auto" triggers the probe, which either spawns Python or reuses the cached result.
        if (string.Equals(effective.Device, "auto", StringComparison.OrdinalIgnoreCase))
        {
            var env = await ProbeEnvironmentAsync(ct);
            effective.Device = ResolveDevice(effective.Device, env, out var deviceNote);
            D("[pre-flight] " + deviceNote);
        }

        // The header goes to the start of the buffer, ahead of preflight lines already logged. It
        // is inserted directly rather than through D, so it reaches only the file and never the
        // live log callback.
        logBuffer.InsertRange(0, new[]
        {
            "════════════════════════════════════════",
            "  RALDENIX PREP — TRAINING LOG",
            "════════════════════════════════════════",
            $"started at:       {DateTime.UtcNow:O}",
            "run name:         " + effective.RunName,
            "project dir:      " + effective.ProjectDir,
            "dataset path:     " + effective.DatasetPath,
            "architecture:     " + (effective.ModelArchitecture ?? effectiveModelSize),
            $"image size:       {effective.Imgsz}",
            $"batch size:       {effective.BatchSize}",
            $"epochs:           {effective.Epochs}",
            $"patience:         {effective.Patience}",
            "device:           " + effective.Device,
            "resume from:      " + (string.IsNullOrEmpty(effective.ResumeFrom) ? "(new run)" : effective.ResumeFrom),
            "────────────────────────────────────────",
            "",
        });
        // A failing onStarted callback is logged and does not stop the run.
        try { onStarted?.Invoke(effective); }
        catch (Exception hx) { D("[run-history] onStarted callback failed: " + hx.Message); }

        var scriptsDir = ScriptsDir;
        var scriptPath = Path.Combine(scriptsDir, "train.py");
        if (!File.Exists(scriptPath))
        {
            D("[spawn-error] train.py not found at " + scriptPath +
              " — check the scripts folder setting.");
            // From here on, every exit path writes the log file because the run name now exists.
            FlushLog(effective, PrepRunStatus.Error, null, logBuffer);
            return new PrepTrainingRunResult(PrepRunStatus.Error, null, null,
                effective.RunName, effective, "train.py not found at " + scriptPath);
        }

        var psi = NewPythonStartInfo();
        // Stdin is redirected only for training, which receives its config as one JSON line.
        psi.RedirectStandardInput = true;
        psi.ArgumentList.Add(scriptPath);

        // Set after SpawnEnvironment has been applied, so this value replaces any entry of the
        // same name there.
        psi.Environment["SELRERA_LAB_WEIGHTS_DIR"] = LabStorage.WeightsDir;

        D($"[TrainingService] spawn: {PythonPath} {scriptPath} (config via stdin)");
        try
        {
            _process = Process.Start(psi)
                      ?? throw new InvalidOperationException("python failed to start.");
        }
        catch (Exception ex)
        {
            D("[spawn-error] " + ex.Message);
            FlushLog(effective, PrepRunStatus.Error, null, logBuffer);
            return new PrepTrainingRunResult(PrepRunStatus.Error, null, null,
                effective.RunName, effective,
                "Failed to start python (" + PythonPath + "): " + ex.Message);
        }

        // Held for the rest of the method, which includes the whole wait for Python to exit.
        using var keepAwake = Common.KeepAwakeScope.Acquire();
        // Token cancellation goes through Cancel, so it also sets _cancelRequested and the run
        // ends as Cancelled.
        using var ctReg = ct.Register(() => Cancel());

        // Hand it its config, then close stdin.
        await _process.StandardInput.WriteLineAsync(
            System.Text.Json.JsonSerializer.Serialize(effective, StdinJson));
        _process.StandardInput.Close();

        // Epoch lines go to onEpoch and are logged in the pretty form instead of raw; blank lines
        // are dropped.
        var stdoutTask = Task.Run(async () =>
        {
            string? line;
            while ((line = await _process.StandardOutput.ReadLineAsync()) is not null)
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0) continue;
                var metrics = TryParseEpochLine(trimmed);
                if (metrics is not null)
                {
                    onEpoch?.Invoke(metrics);
                    D(FormatEpochPretty(metrics));
                }
                else
                {
                    D(trimmed);
                }
            }
        });

        // Stderr lines are logged as they come, interleaved with stdout in arrival order.
        var stderrTask = Task.Run(async () =>
        {
            string? line;
            while ((line = await _process.StandardError.ReadLineAsync()) is not null)
            {
                var trimmed = line.Trim();
                if (trimmed.Length > 0) D(trimmed);
            }
        });

        // Stays null only if waiting throws; the finally block still drains the readers and
        // releases the process.
        int? exitCode = null;
        try
        {
            await _process.WaitForExitAsync(CancellationToken.None);
            exitCode = _process.ExitCode;
        }
        finally
        {
            // The readers are awaited before Dispose, so they finish with the streams first.
            // Clearing _process means a later Cancel has nothing to kill.
            await Task.WhenAll(stdoutTask, stderrTask);
            _process.Dispose();
            _process = null;
        }

        // Through MapExitStatus, exit 2 also counts as Done; best.pt is looked up on disk under
        // the project folder.
        var status = MapExitStatus(exitCode, _cancelRequested);
        var best = ProbeBestPt(effective.ProjectDir, effective.RunName);
        D($"[TrainingService] python exited {exitCode}; status={status}; " +
          $"best.pt={best ?? "(none)"}");
        FlushLog(effective, status, exitCode, logBuffer);

        // After a cancel, a run.json that is still marked running is changed to stopped.
        if (status == PrepRunStatus.Cancelled)
            MarkRunRecordStopped(effective);

        // An error message is set only for Error status; Done and Cancelled carry null.
        return new PrepTrainingRunResult(
            status, exitCode, best, effective.RunName, effective,
            ErrorMessage: status == PrepRunStatus.Error
                ? $"Process exited with code {exitCode}" : null);
    }

    /// <summary>
    /// Changes the status to "stopped" and stamps an end time only when run.json says "running", so
    /// finished or already stopped records stay as they are. Any read, parse or write error is
    /// swallowed.
    /// </summary>
    public static void MarkRunRecordStopped(PrepTrainingConfig cfg)
    {
        if (string.IsNullOrWhiteSpace(cfg.ProjectDir) || string.IsNullOrWhiteSpace(cfg.RunName))
            return;
        var path = Path.Combine(cfg.ProjectDir, cfg.RunName, "run.json");
        try
        {
            if (!File.Exists(path)) return;
            var node = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            if (node is null) return;
            if (node["status"]?.GetValue<string?>() != "running") return;
            node["status"] = "stopped";
            node["ended"] = DateTime.UtcNow.ToString("O");
            // Writes a temp file and moves it over the original, so the original is replaced only
            // once the new text is fully written.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, path, overwrite: true);
        }
        catch { /* best effort */ }
    }
    /// <summary>
    /// Writes the buffered lines plus a footer to training-log.txt in the run folder, creating the
    /// folder if needed. A blank project dir or run name writes nothing.
    /// </summary>
    private static void FlushLog(PrepTrainingConfig cfg, PrepRunStatus status,
        int? exitCode, List<string> buffer)
    {
        if (string.IsNullOrWhiteSpace(cfg.ProjectDir) || string.IsNullOrWhiteSpace(cfg.RunName))
            return;
        try
        {
            var runDir = Path.Combine(cfg.ProjectDir, cfg.RunName);
            Directory.CreateDirectory(runDir);
            var best = ProbeBestPt(cfg.ProjectDir, cfg.RunName);
            // best.pt is checked on disk again here; a null exit code is shown as "(killed —
            // cancelled)".
            string[] footer =
            [
                "",
                "────────────────────────────────────────",
                "  RUN FINISHED",
                "────────────────────────────────────────",
                $"finished at: {DateTime.UtcNow:O}",
                $"status:      {status}",
                "exit code:   " + (exitCode is null ? "(killed — cancelled)" : exitCode.ToString()),
                best is null
                    ? "best.pt:     (not written — training never produced a checkpoint)"
                    : "best.pt:     " + best,
            ];
            // Overwrites any earlier log that has the same run name.
            File.WriteAllLines(Path.Combine(runDir, "training-log.txt"),
                buffer.Concat(footer), global::System.Text.Encoding.UTF8);
        }
        catch { /* non-fatal; the log is still held in memory */ }
    }

    /// <summary>
    /// Returns true only when Python starts, imports ultralytics, exits 0 and prints "ok"; any
    /// exception counts as false.
    /// </summary>
    public async Task<bool> CheckPythonAsync()
    {
        try
        {
            var psi = NewPythonStartInfo();
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add("import ultralytics; print(\"ok\")");
            using var p = Process.Start(psi);
            if (p is null) return false;
            var output = await p.StandardOutput.ReadToEndAsync();
            await p.WaitForExitAsync();
            return p.ExitCode == 0 && output.Contains("ok");
        }
        catch { return false; }
    }

    /// <summary>
    /// Any value other than "auto" passes through unchanged. "auto" becomes "mps" only when a
    /// successful probe reports an Apple GPU; otherwise it stays "auto" for the trainer to pick,
    /// and the note says why.
    /// </summary>
    public static string ResolveDevice(string requested, LabEnvironment? env, out string note)
    {
        if (!string.Equals(requested, "auto", StringComparison.OrdinalIgnoreCase))
        {
            note = "device: " + requested + " (as set).";
            return requested;
        }
        if (env is { Ok: true } && env.Mps)
        {
            note = "device: auto resolved to mps (the probe found an Apple GPU; " +
                "passed to the trainer by name).";
            return "mps";
        }

        // A failed or missing probe puts its Problem text in the note, or "not run" when env is
        // null.
        note = env is not { Ok: true }
            ? "device: auto left to the trainer (the environment probe could not say: " +
              (env?.Problem ?? "not run") + ")."
            : env.Cuda
                ? "device: auto left to the trainer (the probe found CUDA, no Apple GPU)."
                : "device: auto left to the trainer (the probe found no GPU backend; " +
                  "expect cpu).";
        return requested;
    }

    /// <summary>
    /// Returns the cached environment after a successful probe. Failed probes are not cached, so
    /// the next call runs the script again.
    /// </summary>
    public async Task<LabEnvironment> ProbeEnvironmentAsync(CancellationToken ct = default)
    {
        if (_cachedEnvironment is { Ok: true })
            return _cachedEnvironment;

        var script = Path.Combine(ScriptsDir, "probe_env.py");
        // A blank scripts folder or missing script returns Unavailable without starting Python.
        if (string.IsNullOrWhiteSpace(ScriptsDir) || !File.Exists(script))
            return LabEnvironment.Unavailable(
                scriptFound: false, "probe_env.py not found at " + script);
        try
        {
            var psi = NewPythonStartInfo();
            psi.ArgumentList.Add(script);
            psi.ArgumentList.Add("--json");
            using var p = Process.Start(psi);
            if (p is null)
                return LabEnvironment.Unavailable(true,
                    "python failed to start (" + PythonPath + ").");
            // Cancellation kills the probe; the wait ignores the token, so the streams are still
            // read to the end after a kill.
            using var ctReg = ct.Register(() =>
            {
                try { p.Kill(entireProcessTree: true); } catch { }
            });

            // Both streams are read while waiting, so large output cannot block the child on a
            // full pipe.
            var stdoutTask = p.StandardOutput.ReadToEndAsync();
            var stderrTask = p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync(CancellationToken.None);
            var stdout = await stdoutTask;
            var stderr = (await stderrTask).Trim();

            // The error text is capped at the first 400 characters of the trimmed stderr.
            if (p.ExitCode != 0)
                return LabEnvironment.Unavailable(true,
                    $"probe_env.py exited {p.ExitCode}: " +
                    stderr[..Math.Min(stderr.Length, 400)]);

            var env = LabEnvironment.Parse(stdout);
            if (env.Ok) _cachedEnvironment = env;
            return env;
        }
        catch (Exception ex)
        {
            return LabEnvironment.Unavailable(true,
                "The environment probe failed to run (" + PythonPath + "): " + ex.Message);
        }
    }

    /// <summary>
    /// Holds only a probe result whose Ok is true.
    /// </summary>
    private LabEnvironment? _cachedEnvironment;

    /// <summary>
    /// Runs model_registry.py --json once per instance and returns its raw stdout; the cache is set
    /// only after stdout parses as JSON.
    /// </summary>
    public async Task<PrepRegistryResult> GetModelRegistryJsonAsync()
    {
        if (_cachedRegistryJson is not null)
            return new PrepRegistryResult(true, _cachedRegistryJson);
        var scriptsDir = ScriptsDir;
        var script = Path.Combine(scriptsDir, "model_registry.py");
        if (!File.Exists(script))
            return new PrepRegistryResult(false, null,
                "model_registry.py not found at " + script);
        try
        {
            var psi = NewPythonStartInfo();
            psi.ArgumentList.Add(script);
            psi.ArgumentList.Add("--json");
            using var p = Process.Start(psi);
            if (p is null) return new PrepRegistryResult(false, null, "python failed to start.");
            var stdoutTask = p.StandardOutput.ReadToEndAsync();
            var stderrTask = p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            var stdout = await stdoutTask;
            var stderr = await stderrTask;
            // A non-zero exit reports up to the first 400 characters of stderr.
            if (p.ExitCode != 0)
                return new PrepRegistryResult(false, null,
                    $"model_registry.py exited {p.ExitCode}: " +
                    stderr[..Math.Min(stderr.Length, 400)]);
            // Parsed only to check it is JSON; invalid output throws into the catch and leaves the
            // cache empty.
            using var doc = JsonDocument.Parse(stdout);
            _cachedRegistryJson = stdout;
            return new PrepRegistryResult(true, stdout);
        }
        catch (Exception ex)
        {
            return new PrepRegistryResult(false, null, "Registry fetch failed: " + ex.Message);
        }
    }
}

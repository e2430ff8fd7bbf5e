using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelreRa.Core.DCP;

/// <summary>
/// Runs the bundled dcp-checker.py as a subprocess.
/// Serializes a DcpCheckerRequest to stdin, reads progress lines from
/// stdout (prefixed with LOG| / CHECKS| / PROGRESS| / plain text), and
/// parses the final JSON blob as a DcpCheckReport.
/// </summary>
public sealed class DcpCheckerProcess
{
    private readonly string _pythonExe;
    private readonly string _scriptPath;

    /// <param name="pythonExe">Path to the Python executable (venv preferred).</param>
    /// <param name="scriptPath">Path to the dcp-checker.py script.</param>
    public DcpCheckerProcess(string pythonExe, string scriptPath)
    {
        _pythonExe = pythonExe;
        _scriptPath = scriptPath;
    }

    /// <summary>
    /// Runs all enabled checks on the given DCP folder.
    /// ct cancels cooperatively; the subprocess is killed on cancel.
    /// </summary>
    public async Task<DcpCheckReport> RunAsync(
        string folderPath,
        int cplIndex = 0,
        List<string>? enabledCategories = null,
        List<string>? disabledChecks = null,
        string? ovPath = null,
        List<string>? ovFolders = null,
        IProgress<DcpProgressEvent>? progress = null,
        CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo(_pythonExe, $"\"{_scriptPath}\"")
        {
            RedirectStandardInput  = true,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            UseShellExecute        = false,
            CreateNoWindow         = true,
            StandardOutputEncoding = global::System.Text.Encoding.UTF8,
            StandardErrorEncoding  = global::System.Text.Encoding.UTF8,
        };
        // Unbuffered output makes each progress line arrive as it is printed instead of in blocks
        // at exit.
        psi.Environment["PYTHONUNBUFFERED"] = "1";
        // Forces the script's stdin and stdout to UTF-8 so they match the UTF-8 decoding set on
        // the redirected streams above.
        psi.Environment["PYTHONIOENCODING"] = "utf-8";
        // Keep Python from writing __pycache__ next to the bundled script, where
        // stale bytecode could outlive an update of the app folder.
        psi.Environment["PYTHONDONTWRITEBYTECODE"] = "1";

        // Prepend the app folder and its sox and mediainfo folders to PATH so the
        // Python script finds those binaries.
        var exeDir = AppContext.BaseDirectory;
        var soxDir = Path.Combine(exeDir, "sox");
        var mediaInfoDir = Path.Combine(exeDir, "mediainfo");
        // The inherited PATH is taken from the start info first, falling back to the process
        // environment, and to empty if neither has one.
        var existingPath = psi.Environment.TryGetValue("PATH", out var p) ? p : Environment.GetEnvironmentVariable("PATH") ?? "";
        // Bundled folders come first, so the app's sox and mediainfo win over any copies already
        // on PATH.
        psi.Environment["PATH"] = $"{exeDir}{Path.PathSeparator}{soxDir}{Path.PathSeparator}{mediaInfoDir}{Path.PathSeparator}{existingPath}";

        // Encrypted subtitle tracks are unwrapped before the checker runs; the session
        // is disposed when the run ends.
        var encrypted = EncryptedSubtitleUnwrap.Prepare(
            folderPath, ovFolders, msg => progress?.Report(new DcpProgressEvent(DcpProgressKind.LogLine, msg, default, default, default, default, default, default, default, default)));

        var stderrBuilder = new StringBuilder();

        Process process;
        try
        {
            // Process.Start can return null for a reused process; that is turned into the same
            // failure path as a thrown start error.
            process = Process.Start(psi)
                ?? throw new InvalidOperationException("Process.Start returned null.");
        }
        catch (Exception ex)
        {
            // The process never started, so only the unwrap session needs releasing before the
            // error report is returned.
            encrypted.Dispose();
            return ErrorReport(folderPath, cplIndex, $"Failed to start Python: {ex.Message}");
        }

        // Drain stderr asynchronously to avoid blocking the process pipes
        var stderrTask = Task.Run(async () =>
        {
            string? line;
            while ((line = await process.StandardError.ReadLineAsync()) is not null)
                stderrBuilder.AppendLine(line);
        });

        string? resultJson = null;
        // Stays null unless a parsed envelope was found; that is what decides between the report
        // and the error paths below.
        DcpCheckReport? resultReport = null;

        try
        {
            var request = JsonSerializer.Serialize(
                new DcpCheckerRequest(folderPath, cplIndex, enabledCategories, disabledChecks, exeDir, ovPath, ovFolders,
                    encrypted.Decrypted.Count > 0 ? encrypted.Decrypted : null,
                    encrypted.Failed.Count > 0 ? encrypted.Failed : null,
                    DecodedDcncTitles(new[] { folderPath }.Concat(ovFolders ?? new List<string>())),
                    DcncNameNotes(new[] { folderPath }.Concat(ovFolders ?? new List<string>()))));

            // The whole request goes as one line, and stdin is closed right after, so the script
            // sees end of input and does not wait for more.
            await process.StandardInput.WriteLineAsync(request);
            await process.StandardInput.FlushAsync();
            process.StandardInput.Close();

            // Read stdout line by line
            string? line;
            // Passing ct lets a cancel interrupt a read that is blocked on a silent subprocess;
            // the catch below then kills the whole process tree.
            while ((line = await process.StandardOutput.ReadLineAsync(ct)) is not null)
            {
                ct.ThrowIfCancellationRequested();

                // Blank lines carry neither progress nor a report and are skipped before parsing.
                if (string.IsNullOrEmpty(line)) continue;

                var evt = ParseStdoutLine(line);
                // Progress events are relayed and never considered as a report candidate.
                if (evt is not null)
                {
                    progress?.Report(evt);
                    continue;
                }

                // The bundled checker writes exactly one line shaped like the report we
                // request (folderPath == ours). Anything else on stdout is noise - a stray
                // print, a FutureWarning, an XML dump from xmllint, a mediainfo shout -
                // and must never displace the real report, which arrives last and would
                // otherwise look like malformed normal output.
                if (IsReportEnvelope(line, folderPath))
                    resultJson = line;
                else if (line.Contains('{'))
                    progress?.Report(new DcpProgressEvent(
                        DcpProgressKind.LogLine,
                        "WARN: ignored output that is not the validation report: " +
                        line[..Math.Min(line.Length, 200)],
                        default, default, default, default, default, default, default, default));
            }

            // Waiting for exit comes after stdout hits end of stream, and stderr is awaited too,
            // so ExitCode and the collected stderr are complete before they are read.
            await process.WaitForExitAsync(ct);
            await stderrTask;

            // A report followed by a nonzero exit is rejected outright rather than parsed, so a
            // script that crashed after printing its envelope never yields a passing result;
            // stderr is clipped to 500 characters.
            if (resultJson is not null && process.ExitCode != 0)
            {
                var stderr = stderrBuilder.ToString().Trim();
                return ErrorReport(folderPath, cplIndex,
                    $"Check script exited with code {process.ExitCode} after writing its report, " +
                    "so the report is not trusted." +
                    (stderr.Length > 0 ? "\n" + stderr[..Math.Min(stderr.Length, 500)] : ""));
            }

            // Parse result JSON
            if (!string.IsNullOrEmpty(resultJson))
            {
                try
                {
                    // A parse failure is turned into an error report with up to 500 characters of
                    // stderr, so the caller always gets a report rather than an exception.
                    resultReport = ParsePythonReport(resultJson, folderPath, cplIndex);
                }
                catch (Exception ex)
                {
                    var stderr = stderrBuilder.ToString();
                    return ErrorReport(folderPath, cplIndex,
                        $"Failed to parse check report JSON: {ex.Message}. " +
                        (stderr.Length > 0 ? $"stderr: {stderr[..Math.Min(stderr.Length, 500)]}" : ""));
                }
            }

            if (resultReport is not null)
            {
                // Package read-loss is observed here, not by the Python subprocess.
                // A probe that did not return comes back null.
                var readLossPaths = new List<string?> { folderPath, ovPath };
                if (ovFolders != null) readLossPaths.AddRange(ovFolders);
                // The probe runs only once a valid report exists; a null result leaves the report
                // as the checker wrote it.
                var readLoss = await PackageReadLoss.CheckAsync(readLossPaths, PackageReadLoss.DefaultTimeout).ConfigureAwait(false);
                // The with-expression copies the record, replacing only ReadLoss.
                return readLoss != null ? resultReport with { ReadLoss = readLoss } : resultReport;
            }

            // Reached when no envelope arrived or it was empty; a clean exit without a report is
            // reported apart from a failing exit.
            var stderrErr = stderrBuilder.ToString().Trim();
            return ErrorReport(folderPath, cplIndex,
                process.ExitCode == 0
                    ? "Check script produced no report."
                    : $"Check script exited with code {process.ExitCode}." +
                      (stderrErr.Length > 0 ? "\n" + stderrErr[..Math.Min(stderrErr.Length, 500)] : ""));
        }
        catch (OperationCanceledException)
        {
            // Kill can throw if the process already exited; that is swallowed so the canceled
            // report is still returned.
            try { process.Kill(entireProcessTree: true); } catch { }
            return ErrorReport(folderPath, cplIndex, "Check run was canceled.");
        }
        catch (Exception ex)
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            return ErrorReport(folderPath, cplIndex, $"Unexpected error: {ex.Message}");
        }
        finally
        {
            process.Dispose();
            // The unwrap session is disposed on every path after a successful start; the
            // failed-start path disposes it separately above, since this finally is not reached
            // then.
            encrypted.Dispose();
        }
    }

    // ── stdout parsing ──────────────────────────────────────────────────

    /// <summary>Maps a stdout line to a DcpProgressEvent, or null if the line is
    /// not a recognised progress signal (e.g. it belongs to the final JSON blob).</summary>
    internal static DcpProgressEvent? ParseStdoutLine(string line)
    {
        // Ordinal prefix tests keep culture rules out of matching the protocol tags.
        if (line.StartsWith("LOG|", StringComparison.Ordinal))
            return new DcpProgressEvent(DcpProgressKind.LogLine, line[4..], default, default, default, default, default, default, default, default);
        if (line.StartsWith("CHECKS|", StringComparison.Ordinal))
        {
            // Empty entries are dropped, so "CHECKS|a,,b," yields just a and b.
            var names = line[7..].Split(',', StringSplitOptions.RemoveEmptyEntries);
            return new DcpProgressEvent(DcpProgressKind.ChecksDiscovered, default, default, default, default, default, names, default, default, default);
        }
        if (line.StartsWith("PROGRESS|", StringComparison.Ordinal))
        {
            var parts = line[9..].Split('|');
            // A PROGRESS line with fewer than two fields, or an unknown kind, returns null and is
            // then treated like any other non-event line.
            if (parts.Length < 2) return null;
            var kind = parts[0];
            // PROGRESS|phase|NAME|done|total — emitted by a single-pass checker
            // between its own subtests, the only ticks it can give one at a time
            if (kind is "phase" && parts.Length >= 4)
            {
                // Failed parses leave 0, so a malformed count shows as no progress rather than
                // ending the read loop.
                int.TryParse(parts.Length > 2 ? parts[2] : "0", out var ph);
                int.TryParse(parts.Length > 3 ? parts[3] : "0", out var pt);
                return new DcpProgressEvent(DcpProgressKind.PhaseProgress,
                    parts[1], default, ph, pt, default, default, default, default, default);
            }
            if (kind is "plan" && parts.Length >= 3)
            {
                int.TryParse(parts[1], out var planned);
                long.TryParse(parts[2], out var totalBytes);
                // Plan carries the planned check count and the total byte budget; the done
                // counters start at zero.
                return new DcpProgressEvent(DcpProgressKind.Plan, default, default, 0, planned, default, default, totalBytes, 0, 0);
            }
            if (kind is "hash" && parts.Length >= 5)
            {
                // PROGRESS|hash|<file>|<bytesDone>|<bytesTotal>|<elapsedMs>
                long.TryParse(parts[2], out var hashed);
                long.TryParse(parts[3], out var hashTotal);
                long.TryParse(parts[4], out var elapsedMs);
                return new DcpProgressEvent(DcpProgressKind.HashProgress,
                    parts[1], default, 0, 0, default, default, hashed, hashTotal, elapsedMs);
            }
            if (kind is "check" && parts.Length >= 5)
            {
                // PROGRESS|check|<check>|<cat>|<status>|<pct>[|<worst>]
                var checkName = parts[1];
                // Any status other than "done" is read as the check having started.
                var status = parts[3] == "done" ? DcpProgressKind.CheckDone : DcpProgressKind.CheckStarted;
                // Invariant culture keeps a decimal point parsing the same on hosts whose locale
                // uses a comma.
                double.TryParse(parts.Length > 4 ? parts[4] : "0", NumberStyles.Any, CultureInfo.InvariantCulture, out var pct);
                return new DcpProgressEvent(status, checkName, parts[2], 0, 0, pct, default, default, default, default);
            }
        }
        return null;
    }

    // ── JSON report parsing ────────────────────────────────────────────

    /// <summary>
    /// True when an stdout line is the one validation-report envelope: JSON that parses, is
    /// an object, carries the report schema marker the bundled checker stamps, and was
    /// produced for the folder under validation. This is what lets the subprocess protocol
    /// - status lines on stdout, a final report - survive a script that also writes XML and
    /// Python tracebacks to stdout: those parse as a different shape, or fail outright.
    /// </summary>
    internal static bool IsReportEnvelope(string line, string folderPath)
    {
        // Null becomes an empty string, so a null path on either side compares equal only to an
        // empty or whitespace-only path.
        static string Norm(string? p) => (p ?? "").Trim().TrimEnd('/', '\\');

        // A cheap first-character test keeps plain text and tracebacks away from the JSON parser,
        // which would otherwise throw for every ordinary stdout line.
        if (string.IsNullOrWhiteSpace(line) || line.TrimStart()[0] != '{') return false;
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            // Only envelopes stamped with reportSchema 2 or higher count; a missing, non-numeric,
            // fractional or lower marker rejects the line as noise.
            if (!root.TryGetProperty("reportSchema", out var schema) ||
                schema.ValueKind != JsonValueKind.Number ||
                !schema.TryGetInt32(out var n) || n < 2)
                return false;
            if (!root.TryGetProperty("folderPath", out var fpEl) || fpEl.ValueKind != JsonValueKind.String)
                return false;
            // Trailing slashes and surrounding whitespace are ignored, so "D:/pkg/" and "D:/pkg"
            // match; case and separator style still have to agree.
            return Norm(fpEl.GetString()) == Norm(folderPath);
        }
        catch (JsonException) { return false; }
    }

    internal static DcpCheckReport ParsePythonReport(string json, string folderPath, int cplIndex)
    {
        // Case-insensitive names let the camelCase wire keys bind to the Pascal-case properties
        // without attributes.
        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var py = JsonSerializer.Deserialize<PyReport>(json, opts)
                 ?? throw new JsonException("Deserialised PyReport was null.");

        var results = (py.Results ?? new()).Select(r => new DcpCheckResult(
            CheckName: r.CheckName,
            Category: r.Category,
            CategoryKey: r.CategoryKey,
            Severity: r.Severity,
            Description: r.Description,
            Asset: r.Asset)).ToList();

        // Counts are recomputed from the rows, not taken from the wire, so they always agree with
        // Results.
        var counts = DeriveCounts(results);

        // dcp-checker.py writes CompletedAt without a timezone suffix, in host-local
        // time, so it is converted to UTC here.
        var completedAt = DateTime.TryParse(py.CompletedAt, out var dt)
            ? dt.ToUniversalTime()
            : DateTime.UtcNow;

        return new DcpCheckReport(
            FolderPath: py.FolderPath ?? folderPath,
            CplIndex: py.CplIndex,
            TotalChecks: py.TotalChecks,
            PassedChecks: py.PassedChecks,
            Results: results,
            Counts: counts,
            CompletedAt: completedAt,
            // No 'dependenciesOk' on the wire counts as set for a report of schema 2
            // or later.
            DependenciesOk: py.DependenciesOk ?? (py.ReportSchema >= 2),
            DependencyError: py.DependencyError,
            EnabledCategories: py.EnabledCategories,
            CheckProgress: py.CheckProgress?.ToDictionary(
                kvp => kvp.Key,
                kvp => new DcpCategoryProgress(
                    Total: kvp.Value.Total,
                    Passed: kvp.Value.Passed,
                    Errors: kvp.Value.Errors,
                    // Absent on a report written by an older checker: zero ticks as
                    // "no timing known", which is all the Progress page needs.
                    Elapsed: kvp.Value.Elapsed),
                StringComparer.Ordinal),
            PerCheck: py.PerCheck?.ToDictionary(
                kvp => kvp.Key,
                kvp => new DcpPerCheckRecord(kvp.Value.Status, kvp.Value.Elapsed, kvp.Value.Worst),
                StringComparer.Ordinal),
            SkippedChecks: py.SkippedChecks?.Select(s => new DcpSkippedCheck(
                s.CheckName, s.Category, s.CategoryKey, s.Reason, s.RanFor, s.AppliesTo)).ToList(),
            // Absent on a report from a checker too old to understand it: null reads
            // as "nothing silenced", which is all the older checker could claim anyway.
            BypassedCount: py.BypassedCount,
            SilencedCount: py.SilencedCount,
            // Null when the top-level folder is not a VF (an OV, or a package of plain
            // DCPs).
            Delivery: py.Delivery == null ? null : new DcpDelivery(
                IsDelivery: py.Delivery.IsDelivery,
                Role: py.Delivery.Role,
                VfName: py.Delivery.VfName,
                OvCount: py.Delivery.OvCount,
                OvsAllSound: py.Delivery.OvsAllSound,
                ExternalRefsResolved: py.Delivery.ExternalRefsResolved,
                Headline: py.Delivery.Headline,
                Ovs: py.Delivery.Ovs?.Select(o => new DcpDeliveryOv(
                    o.Name, o.Path, o.Passed, o.Total, o.Errors, o.Warnings, o.Verdict)).ToList()),
            // Null when the top-level folder was a single DCP (the original behaviour).
            // When present, each entry is a complete nested checker report for one
            // package and the aggregate above carries no per-package top-level detail.
            Packages: py.Packages is { Count: > 0 } ? py.Packages.Select(p =>
            {
                // Nested packages get their own rows and counts derived the same way as the
                // top-level report.
                var pkgResults = (p.Results ?? new()).Select(r => new DcpCheckResult(
                    r.CheckName, r.Category, r.CategoryKey, r.Severity, r.Description, r.Asset)).ToList();
                return new DcpPackageResult(
                    Name: p.Name ?? "", Role: p.Role ?? "", Path: p.Path ?? "",
                    TotalChecks: p.TotalChecks, PassedChecks: p.PassedChecks,
                    Counts: DeriveCounts(pkgResults), Results: pkgResults,
                    SkippedChecks: p.SkippedChecks?.Select(s => new DcpSkippedCheck(
                        s.CheckName, s.Category, s.CategoryKey, s.Reason, s.RanFor, s.AppliesTo)).ToList());
            }).ToList() : null,
            Conformance: py.Conformance);
    }

    /// <summary>Counts Error / Warning / Info rows, case-insensitive.</summary>
    internal static DcpCounts DeriveCounts(IEnumerable<DcpCheckResult> results)
    {
        var errors = 0; var warnings = 0; var infos = 0;
        foreach (var r in results)
        {
            // Severities other than error, warning or info are counted in none of the three
            // totals.
            if (string.Equals(r.Severity, "error",   StringComparison.OrdinalIgnoreCase)) errors++;
            else if (string.Equals(r.Severity, "warning", StringComparison.OrdinalIgnoreCase)) warnings++;
            else if (string.Equals(r.Severity, "info",    StringComparison.OrdinalIgnoreCase)) infos++;
        }
        return new DcpCounts(errors, warnings, infos);
    }

    private static DcpCheckReport ErrorReport(
        string folderPath, int cplIndex, string error) =>
        new(folderPath, cplIndex, 0, 0, new(), new(0, 0, 0),
            DateTime.UtcNow, DependenciesOk: false, DependencyError: error,
            EnabledCategories: new(), CheckProgress: new(), PerCheck: new(), SkippedChecks: new());

    /// <summary>Title texts (ContentTitleText) of every CPL in the package (and its OVs) that
    /// follow the Common DCP Naming Convention, for the checker's naming checks.</summary>
    internal static List<string>? DecodedDcncTitles(IEnumerable<string> folders)
    {
        var titles = new List<string>();
        foreach (var folder in folders)
        {
            if (string.IsNullOrWhiteSpace(folder)) continue;
            try
            {
                // Each folder's ASSETMAP lists the CPLs whose titles are read; duplicates across
                // the package and its OVs are kept once.
                foreach (var cpl in DcpXmlParser.ParseAssetMap(folder).CplPaths)
                {
                    var title = ReadContentTitleText(cpl);
                    // Only titles that decode as naming-convention names are sent; others are left
                    // for the checker's own filename fallback.
                    if (!string.IsNullOrEmpty(title) && !titles.Contains(title) && IsdcfParser.Parse(title).IsDecoded)
                        titles.Add(title);
                }
            }
            // A folder with no readable CPLs contributes nothing; the checker's own
            // read_cpl_naming falls back to the filenames, which covers that case.
            catch { }
        }
        // An empty list becomes null so the request omits the field rather than sending an empty
        // array.
        return titles.Count > 0 ? titles : null;
    }

    /// <summary>For every decoded naming-convention title in the package (and its OVs),
    /// the note on its missing fields, keyed by title. Titles without such a note are
    /// left out.</summary>
    internal static Dictionary<string, string>? DcncNameNotes(IEnumerable<string> folders)
    {
        var notes = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var folder in folders)
        {
            if (string.IsNullOrWhiteSpace(folder)) continue;
            try
            {
                foreach (var cpl in DcpXmlParser.ParseAssetMap(folder).CplPaths)
                {
                    var title = ReadContentTitleText(cpl);
                    // The first CPL with a given title wins; later duplicates are not re-parsed.
                    if (string.IsNullOrEmpty(title) || notes.ContainsKey(title)) continue;
                    var fields = IsdcfParser.Parse(title);
                    if (!fields.IsDecoded) continue;
                    var note = fields.MissingFieldsNote;
                    // Decoded titles with no missing fields produce no entry.
                    if (note != null)
                        notes[title] = note;
                }
            }
            catch { }
        }
        // Null when no title has a note, matching the omission rule for titles above.
        return notes.Count > 0 ? notes : null;
    }

    private static string? ReadContentTitleText(string cplPath)
    {
        try
        {
            // The title is matched by local name, so it is found whatever namespace the CPL schema
            // uses; unreadable XML gives null.
            var root = System.Xml.Linq.XDocument.Load(cplPath).Root;
            return root?.Elements().FirstOrDefault(e => e.Name.LocalName == "ContentTitleText")?.Value.Trim();
        }
        catch { return null; }
    }

    // ── JSON deserialisation types ──────────────────────────────────────
    // These internal types accomodate the JSON. PropertyNameCaseInsensitive
    // on the JsonSerializerOptions handles camelCase without needing
    // explicit JsonPropertyName attributes on every property.

    /// <summary>Per-category progress: how many checks in the category have
    /// finished. Mirrors a checkProgress entry of the report.</summary>
    private sealed class PyCategoryProgress
    {
        public int Total     { get; set; }
        public int Passed    { get; set; }
        public int Errors    { get; set; }
        // Wall seconds the category's checks ran for. Absent from reports written by
        // a checker predating self-timing, so it defaults to 0 rather than failing.
        public double Elapsed { get; set; }
    }

    /// <summary>One per-check record: the status the ledger would write, and how long
    /// the check ran. Mirrors an entry of the report's perCheck map.</summary>
    private sealed class PyPerCheck
    {
        public string Status { get; set; } = "";
        public double Elapsed { get; set; }
        // The worst finding severity the check reported ("none", "info", "warning", "error");
        // absent from a checker that did not report one.
        public string? Worst { get; set; }
    }

    /// <summary>One check withheld because this package cannot be failed by it.
    /// Mirrors a skippedChecks entry from the Python checker's report.</summary>
    private sealed class PySkippedCheck
    {
        public string CheckName { get; set; } = "";
        public string Category { get; set; } = "";
        public string CategoryKey { get; set; } = "";
        public string Reason { get; set; } = "";
        public string? RanFor { get; set; }
        public string AppliesTo { get; set; } = "";
    }

    /// <summary>VF aggregation against its child OVs. Mirrors VfVerdict.to_dict.</summary>
    private sealed class PyDelivery
    {
        public bool IsDelivery { get; set; }
        public string Role { get; set; } = "";
        public string VfName { get; set; } = "";
        public int OvCount { get; set; }
        public bool OvsAllSound { get; set; }
        public bool ExternalRefsResolved { get; set; }
        public string Headline { get; set; } = "";
        public List<PyDeliveryOv>? Ovs { get; set; }
    }

    private sealed class PyDeliveryOv
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        public int Passed { get; set; }
        public int Total { get; set; }
        public int Errors { get; set; }
        public int Warnings { get; set; }
        public string Verdict { get; set; } = "";
    }

    private sealed class PyReport
    {
        /// <summary>
        /// Nullable so a missing marker can be told apart; the DependenciesOk fallback treats it as
        /// below 2.
        /// </summary>
        public int? ReportSchema { get; set; }
        public string? FolderPath { get; set; }
        public int CplIndex { get; set; }
        public int TotalChecks { get; set; }
        public int PassedChecks { get; set; }
        public List<PyCheckResult>? Results { get; set; }
        public string? CompletedAt { get; set; }
        public bool? DependenciesOk { get; set; }
        public string? DependencyError { get; set; }
        public List<string>? EnabledCategories { get; set; }

        // Per-category progress, keyed by CheckCategory name (matching the
        // CHECKS| catalogue). The JSON property is "checkProgress".
        public Dictionary<string, PyCategoryProgress>? CheckProgress { get; set; }

        // Per-check record — status, elapsed seconds, worst measured value — keyed by
        // check name. "perCheck" on the wire. Null on a report from an older checker.
        public Dictionary<string, PyPerCheck>? PerCheck { get; set; }

        // Checks withheld as not applicable to this package, rather than run and allowed
        // to deliver a fault that says nothing about the package. "skippedChecks".
        public List<PySkippedCheck>? SkippedChecks { get; set; }

        // Checks deliberately not run (dcp-checker-state.json) / findings deliberately
        // hidden (dcp-checker-ignore.json) for this package. "bypassedCount" /
        // "silencedCount" on the wire. Null from an older checker - no state or ignore
        // mechanism existed then, so there is nothing to read as zero in that case either.
        public int? BypassedCount { get; set; }
        public int? SilencedCount { get; set; }

        // VF-versus-OV aggregation. Null when this folder is not a VF (an OV needs its
        // VF to evaluate; a package of plain DCPs has no notion of one). "delivery" on
        // the wire.
        public PyDelivery? Delivery { get; set; }

        // Populated only when the top-level folder contains multiple independent DCPs
        // (more than one ASSETMAP). Each entry is a complete nested checker report for
        // one package, labelled by its own ASSETMAP title and delivery role - the
        // Python checker emits this so a package of plain DCPs is audited per package
        // instead of the VF-shaped checks being forced across all of them (reported
        // as CPL-to-OV and subgroup failures that mean nothing for that layout).
        public List<PyPackage>? Packages { get; set; }

        // Conformance summary of the package. "conformance" on the wire.
        public DcpConformance? Conformance { get; set; }
    }

    private sealed class PyPackage
    {
        public string? Name { get; set; }
        public string? Role { get; set; }
        public string? Path { get; set; }
        public int TotalChecks { get; set; }
        public int PassedChecks { get; set; }
        public List<PyCheckResult>? Results { get; set; }

        // Mirrors PyReport.SkippedChecks for a nested package. Null from an older
        // checker, and null on a package with nothing to withhold.
        public List<PySkippedCheck>? SkippedChecks { get; set; }
    }

    private sealed class PyCheckResult
    {
        public string CheckName { get; set; } = "";
        public string Category { get; set; } = "";
        public string CategoryKey { get; set; } = "";
        public string Severity { get; set; } = "";
        public string Description { get; set; } = "";
        public string? Asset { get; set; }
    }
}

/*
 * Validates a DCP folder end to end and projects the outcome into the window's state. After
 * checking the folder and the category selection, it clears everything a previous run left behind,
 * checks the external dependencies, reads the asset map and the chosen CPL in the host, works out
 * which OV folders to pair with, and runs the checker process while its progress events drive the
 * check tiles, the progress bar and the status lines. The returned report then becomes findings,
 * skipped rows, a verdict, summaries and status segments. Cancellation and failure each have their
 * own catch, and the finally block settles the run monitor and the busy flags on every exit path.
 */
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelreRa.Avalonia.Common;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.Core.DCP;

namespace SelreRa.DCP.Host.Avalonia;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Run — called when the shell raises the request.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunAsync()
    {
        // A null or whitespace-only SourcePath becomes empty, so the existence test treats it as
        // not found and the method returns before any UI state is touched.
        string source = SourcePath?.Trim() ?? "";
        if (source.Length == 0 || !Directory.Exists(source))
        {
            Status = "DCP folder not found: " + source;
            return;
        }

        // Later comparisons pass SourcePath through the same FullPathOrEmpty before an ordinal
        // compare, so both sides of each comparison are in the same form.
        source = FullPathOrEmpty(source);
        _runSource = source;
        // Null means no category filter. It is sent to the checker as-is, and later it also makes
        // the user-skipped category count zero and leaves CategoriesOff out of the status summary.
        List<string>? enabledCategories = null;
        // The disabled checks are copied into a list now, so the checker arguments and the
        // verdict's disabled-check count both use the selection as it stood when the run began.
        List<string>? disabledCheckList = _selection.DisabledChecks.ToList();
        // When no categories are loaded, the selection is not consulted and the checker runs
        // unfiltered.
        if (Categories.Count > 0)
        {
            if (!_selection.AnyEnabled)
            {
                Status = "No checks selected — tick at least one check or category.";
                return;
            }

            // Only a partial selection narrows the checker. For example, 5 of 5 categories on
            // leaves null, while 3 of 5 on sends those three.
            if (!_selection.IsFull)
                enabledCategories = _selection.EnabledCategories.ToList();
        }

        // From here the run is committed. Every later exit, including the early returns inside the
        // try, passes through finally, which resets IsBusy, IsOpening and RunProgress.
        IsBusy = true;
        AgentRunBegan();
        IsOpening = true;
        RunProgress = 0;
        Findings.Clear();
        SkippedRows.Clear();
        StartRunFeedback();
        RunMonitorBegin();
        // This count comes from each category's IsOn, not from the selection, and is used only for
        // the log line. For example, 7 categories with 2 off logs "5 of 7 categories (off: A, B)".
        int offCategories = Categories.Count(c => !c.IsOn);
        SessionLog.Boundary("RUN  validation started", new[]
        {
            "package " + source,
            "checks: " + (offCategories == 0
                ? "all " + Categories.Count + " categories"
                : (Categories.Count - offCategories) + " of " + Categories.Count
                  + " categories (off: "
                  + string.Join(", ", Categories.Where(c => !c.IsOn).Select(c => c.Label))
                  + ")")
              + (_selection.IsFull ? "" : ", some checks turned off (the run's end says how many)"),
        });
        SelectTab("Checks");
        LogBuffer.Clear();
        Log("[run] validation started: " + source);
        VisibleFindings.Clear();
        // The pill counters are zeroed so they cannot show the previous run's totals while this
        // run is in progress.
        FindErr = FindWarn = FindInfo = FindNote = 0;
        ResetPillTips();
        ShowAllFindings();
        FindingsSummary = null;
        ResultsPassedLine = null;
        ApplyVerdict(RunVerdict.NotRun);                      // clean slate for this run
        HasSuppressed = false; SuppressedSummary = null;
        HasDelivery = false; DeliveryHeadline = null;
        ClearPackages();
        ConformanceLine = null; ConformanceTip = null;
        // A previous run's skipped-checks banner never outlives it.
        SkippedHeader = "Skipped checks";
        SkippedBanner = null; SkippedIsWarning = false;
        SkippedNote = null;
        ShowSkippedDetail = false;
        // Export stays off until the report has been fully projected near the end of the success
        // path.
        CanExport = false;

        // Re-running on the package that is already loaded clears the info
        // strip first, unless the metadata there was read from this same
        // package without a problem. That metadata is held to one side and
        // put back if the run stops at the dependency check.
        DcpMetadata? priorMeta = _lastMeta;
        string? priorProblem = PackageProblem;
        // Metadata carries over only if it exists, no problem was recorded for it, and it was read
        // from exactly this normalized path. Re-running a cleanly read folder keeps the strip as
        // it is; a different folder clears it.
        bool metaCarriesOver = priorMeta != null
            && string.IsNullOrEmpty(priorProblem)
            && string.Equals(_lastMetaSource, source, StringComparison.Ordinal);
        if (!metaCarriesOver)
        {
            _lastMeta = null;
            _lastMetaSource = null;
            // -1 records that no CPL's metadata is currently rendered.
            _renderedCplIndex = -1;
        }
        // With these cleared, RaiseReportState reports that no report is available while the run
        // is in progress.
        _lastReport = null; _rowsReport = null; _rowsExecCounts = null;
        RaiseReportState();

        // The previous run's token source is disposed before it is replaced. ct is captured
        // locally, so the awaits and the progress callback all observe this run's token.
        _runCts?.Dispose();
        _runCts = new CancellationTokenSource();
        CancellationToken ct = _runCts.Token;
        DepMissingMessage = null;
        BeginDepCheckBanner();
        if (!metaCarriesOver)
            InfoStripLoading(source);
        Status = "Checking dependencies…";

        try
        {
            Assembly hostAssembly = typeof(MainWindowViewModel).Assembly;
            // Both services are initialized with the host assembly before anything else. The
            // progress handler calls GetSlowWarning, and the status summary calls IsNote.
            CheckCategoryService.Initialize(hostAssembly);
            GuidanceService.Initialize(hostAssembly);

            // 1. Dependencies: Python and the checker script.
            var deps = new DcpScriptExtractor(hostAssembly);
            var checker = new DcpDependencyChecker(deps);
            // A cancel during the check may come back as a status rather than an exception. The
            // IsCancellation test below turns such a status into the shared canceled path.
            DcpDependencyResult dep = await checker.CheckAsync(ct);
            EndDepCheckBanner();
            // Any status other than Ready stops the run here. The info strip is restored or cleared
            // first, so it matches what was shown before the run started.
            if (dep.Status != DcpDependencyStatus.Ready)
            {
                // The whole rule lives in the one place that can be tested without a UI.
                bool sameSource = string.Equals(
                    FullPathOrEmpty(SourcePath), source, StringComparison.Ordinal);
                // The strip outcome is decided from the dependency status, whether this package is
                // still loaded, whether a newer package superseded the run, and what the strip
                // showed before the run started.
                switch (DependencyStopRule.Decide(dep.Status,
                            sameSourceStillLoaded: sameSource,
                            supersededByPackageChange: _runSupersededByPackageChange,
                            hadMetadata: priorMeta != null,
                            hadProblem: !string.IsNullOrEmpty(priorProblem)))
                {
                    case DependencyStopStrip.RestorePackage:
                        _lastMeta = priorMeta;               // it never left the strip
                        // _lastMeta was nulled above only when the metadata did not carry over.
                        // Putting priorMeta back and raising report state makes the report state
                        // agree with the restored strip.
                        InfoStripLoaded(priorMeta!);
                        RaiseReportState();
                        break;
                    case DependencyStopStrip.RestoreProblem:
                        InfoStripProblem(source, priorProblem!);
                        break;
                    case DependencyStopStrip.Clear:
                        InfoStripClear();
                        break;
                    case DependencyStopStrip.LeaveAlone:
                        break;   // nothing was shown, nothing to put back
                }
                if (DependencyStopRule.IsCancellation(dep.Status))
                    throw new OperationCanceledException(ct);    // → the shared Canceled path
                // Returning here skips RunMonitorFinish, so finally closes the still-running
                // monitor as "did not start" and writes the matching log boundary.
                DepMissingMessage = "Dependencies not ready (" + dep.Status + "): " + dep.Message;
                Status = DepMissingMessage;
                return;
            }
            // DepVersion is always taken. The export's engine name is overwritten only when a
            // version is known; otherwise the value already set on DcpReportExport.EngineName
            // stays.
            DepVersion = dep.ClairmetaVersion;
            // Stamp the engine version the exported report names.
            if (!string.IsNullOrEmpty(dep.ClairmetaVersion))
                DcpReportExport.EngineName = "ClairMeta " + dep.ClairmetaVersion;
            Status = "Reading the package (ClairMeta " + dep.ClairmetaVersion + ")…";

            // 2. The host reads the asset map and the selected CPL itself.
            var hostDocErrors = new List<DcpDocumentError>();
            // Parsing runs on the thread pool. The token passed to Task.Run only stops the work
            // from starting if cancel has already been requested; it does not interrupt a parse in
            // progress.
            DcpAssetMapRead assetMap = await Task.Run(() => DcpXmlParser.ReadAssetMap(source), ct);
            List<string> cplPaths = assetMap.CplPaths;
            DcpDocumentError? mapError = assetMap.Error;
            // A map error does not end the run. The error is kept for merging into the report, and
            // with no CPL paths the CPL read below is skipped, so meta stays null.
            if (mapError != null)
            {
                hostDocErrors.Add(mapError);
                ShowDocumentProblem(source, mapError);
            }
            else if (cplPaths.Count == 0)
            {
                // Only a readable map that lists no CPL ends the run here. The monitor was never
                // finished, so finally settles it.
                Status = "No composition (CPL) found in this package's asset map.";
                InfoStripClear();
                return;
            }

            // The selected CPL, or the first when the selection is out of range.
            int cplIndex = SelectedCplIndex;
            // For example, a selection of -1, or of 3 when there are two CPLs, falls back to 0.
            // The same cplIndex is later passed to the checker.
            if (cplIndex < 0 || cplIndex >= cplPaths.Count)
                cplIndex = 0;

            DcpMetadata? meta = null;
            if (cplPaths.Count > 0)
            {
                DcpCplRead cplRead = await Task.Run(
                    () => DcpXmlParser.ReadCpl(cplPaths[cplIndex], source, cplPaths.Count), ct);
                DcpDocumentError? cplError = cplRead.Error;
                if (cplError != null)
                {
                    hostDocErrors.Add(cplError);
                    ShowDocumentProblem(source, cplError);
                }
                // Metadata is taken even when an error was recorded, so it may still be null here.
                meta = cplRead.Metadata;
            }

            // An unreadable document does not stop the run: the checker still
            // runs, without package metadata, for the full report.
            if (hostDocErrors.Count > 0)
            {
                // Only the first error's headline goes to the status line; every unreadable file
                // name goes to the log.
                Status = hostDocErrors[0].Headline + " Validating anyway, for the full report…";
                Log("[run] the host could not read "
                    + string.Join(", ", hostDocErrors.Select(e => e.FileName))
                    + "; the checker runs without package metadata");
            }

            if (meta != null)
            {
                // The new metadata is rendered and recorded for this source before the checker
                // starts, so the strip and report state already describe this package during the
                // run.
                RenderMetadata(meta, cplIndex);
                _lastMeta = meta;
                _lastMetaSource = source;
            }
            RaiseReportState();

            // 3. Run the checker with the selected categories.
            int discovered = 0, completed = 0;
            // The progress lambda captures this flag. Progress<T> posts callbacks to the context
            // captured at construction, so events can still arrive after the checker returns; once
            // the flag is set, phase events are only logged.
            bool checkerReturned = false;   // → the remaining phases are reported post hoc
            var discoveredNames = new List<string>();
            // Check names are keyed ordinally, so names differing only in case are counted
            // separately.
            var execCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            var progress = new Progress<DcpProgressEvent>(evt =>
            {
                // The run monitor gets every checker event.
                RunMonitorEvent(evt);
                switch (evt.Kind)
                {
                    case DcpProgressKind.ChecksDiscovered:
                        // The discovered list is replaced, not appended to. Its count becomes the
                        // denominator for RunProgress once CheckDone events arrive.
                        discoveredNames = evt.DiscoveredChecks?.ToList() ?? new List<string>();
                        discovered = discoveredNames.Count;
                        Status = $"{discovered} checks discovered…";
                        ChattyStatus = $"{discovered} checks discovered";
                        Log($"[discovered] {discovered} checks");
                        break;
                    case DcpProgressKind.LogLine:
                        if (!string.IsNullOrWhiteSpace(evt.Text))
                        {
                            Log(evt.Text);
                            ApplyLiveStatus(evt.Text);
                        }
                        break;
                    case DcpProgressKind.CheckStarted:
                        Log("[start] " + evt.CategoryKey + " " + evt.Text);
                        if (!string.IsNullOrEmpty(evt.Text))
                        {
                            // The checker does not say how many times a check ran; the
                            // host counts the starts.
                            execCounts[evt.Text] = execCounts.TryGetValue(evt.Text, out int ec) ? ec + 1 : 1;
                            string activeText = evt.Text;
                            // The previously active tile is switched off unless it is the tile for
                            // this same name. A name that has no tile also switches the old one
                            // off.
                            if (_activeRow != null && _rowByName.GetValueOrDefault(evt.Text) != _activeRow)
                            {
                                _activeRow.IsActive = false;
                                _activeRow.IsIndeterminate = false;
                            }
                            if (_rowByName.TryGetValue(evt.Text, out var row))
                            {
                                row.IsActive = true;
                                row.IsIndeterminate = true;
                                row.ExecCount = execCounts[evt.Text];
                                _activeRow = row;
                                _activeWatch = System.Diagnostics.Stopwatch.StartNew();   // live elapsed on the tile
                                // The tile's description, when a tile exists, replaces the raw
                                // check name in the chatty status.
                                activeText = row.Description;
                            }
                            ActiveCheckName = evt.Text;
                            ChattyStatus = Progressive(activeText, evt.Text) + "   ·   " + completed + "/" + discovered;
                            // An event without a category key clears the advisory, so a previous
                            // check's slow-warning text does not stay on screen.
                            AdvisoryText = evt.CategoryKey != null ? CheckCategoryService.GetSlowWarning(evt.CategoryKey) : null;
                        }
                        break;
                    case DcpProgressKind.CheckDone:
                        // Every CheckDone counts toward progress, including names that have no
                        // tile.
                        completed++;
                        Log($"[done]  {evt.Text}  {evt.ElapsedS.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)}s");
                        if (!string.IsNullOrEmpty(evt.Text) && _rowByName.TryGetValue(evt.Text, out var brow))
                        {
                            brow.IsActive = false;
                            brow.IsIndeterminate = false;
                            brow.RowProgress = 100;
                            // Elapsed time accumulates per check name across repeated runs of that
                            // check. For example, 1.2 s and then 0.8 s shows 2.0 s on the tile.
                            double total = _liveTime.GetValueOrDefault(evt.Text) + evt.ElapsedS;
                            _liveTime[evt.Text] = total;
                            brow.TimeText = RanSecs(total);
                            if (brow == _activeRow)
                            {
                                _activeRow = null;
                                _activeWatch = null;
                            }
                        }
                        // The guard avoids dividing by zero before discovery. For example, 3
                        // completed of 12 discovered gives 25.
                        if (discovered > 0)
                            RunProgress = completed * 100.0 / discovered;
                        break;
                    case DcpProgressKind.PhaseProgress:
                        if (checkerReturned)
                            // Still arriving from the worker: the checker is done and
                            // the run is in its host epilogue.
                            Log($"[phase] {evt.Step}/{evt.TotalSteps} {evt.Text} (after the run)");
                        else
                        {
                            Status = $"{evt.Text} (step {evt.Step} of {evt.TotalSteps})";
                            ChattyStatus = evt.Text;
                            Log($"[phase] {evt.Step}/{evt.TotalSteps} {evt.Text}");
                            // Phase steps drive the bar only until checks are discovered; after
                            // that, the completion count owns it. For example, step 2 of 4 gives
                            // 50.
                            if (discovered == 0 && evt.TotalSteps > 0)
                                RunProgress = evt.Step * 100.0 / evt.TotalSteps;
                        }
                        break;
                }
            });

            // The opening phase ends before OV pairing, and the bar restarts at zero for the
            // checker.
            IsOpening = false;
            RunProgress = 0;
            // The OV folders confirmed by the user, otherwise the pairing
            // computed for the selected CPL, otherwise none.
            string? ovRoot = null;
            var ovFolders = new List<string>();
            // Confirmed OV sources take precedence. Blank folders are dropped, and Distinct keeps
            // the first occurrence of each folder.
            if (_vfOvSources.Count > 0)
            {
                ovFolders = _vfOvSources.Select(s => s.Folder)
                    .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
                Log("[vf] validation against confirmed OV(s): "
                    + string.Join(", ", ovFolders.Select(Path.GetFileName)));
            }
            else
            {
                // The DCP packages in the playlist are the candidates for the pairing.
                int si = SelectedCplIndex < 0 ? 0 : SelectedCplIndex;
                string? cplForOv = si >= 0 && si < _cplPaths.Count ? _cplPaths[si] : null;
                if (cplForOv != null)
                {
                    List<string> ovSeeds = Playlist
                        .Where(i => i.IsDcp && !string.IsNullOrWhiteSpace(i.SourcePath))
                        .Select(i => i.SourcePath).ToList();
                    (string? pairCpl, string pairNote) = await Task.Run(
                        () => ComputeOvPairing(source, cplForOv, ovSeeds));
                    if (pairCpl != null)
                        ovFolders = new List<string> { pairCpl };
                    if (pairNote.Length > 0)
                    {
                        Log("[vf] " + pairNote);
                        Status = pairNote;
                    }
                }
            }
            // Only the first folder becomes the root; the whole list is still passed to the
            // checker.
            ovRoot = ovFolders.Count > 0 ? ovFolders[0] : null;

            // An empty disabled list is sent as null.
            DcpCheckReport report = await new DcpCheckerProcess(dep.PythonExe, dep.ScriptPath)
                .RunAsync(source, cplIndex,
                    enabledCategories, disabledCheckList.Count > 0 ? disabledCheckList : null,
                    ovRoot, ovFolders, progress, ct);
            // The flag is set before the cancel and package-change checks, so phase events that
            // arrive late are only logged whichever way the run ends.
            checkerReturned = true;
            // Honour a cancel that raced the checker's finish.
            ct.ThrowIfCancellationRequested();
            // The package changed while the checker ran: this report belongs
            // to the previous one, so the run ends as canceled.
            if (!string.Equals(FullPathOrEmpty(SourcePath), source, StringComparison.Ordinal))
            {
                // The catch reads this flag to choose its message and then resets it to false.
                // Until then, the flag is also an input to the dependency stop rule.
                _runSupersededByPackageChange = true;
                throw new OperationCanceledException(ct);
            }

            // Such a report is not projected: findings stay empty, Export stays off, and finally
            // closes the monitor as "did not start".
            if (report.DependenciesOk == false)
            {
                Status = "Dependency error: " + report.DependencyError;
                return;
            }

            // Documents the host could not read are merged into the report
            // when the checker did not report them itself.
            if (hostDocErrors.Count > 0)
            {
                // Comparing the result count before and after the merge shows whether any host
                // error was actually added to the report.
                int before = report.Results?.Count ?? 0;
                report = DcpDocumentError.MergeInto(report, hostDocErrors);
                if ((report.Results?.Count ?? 0) > before)
                    Log("[run] added the host's xml_not_well_formed finding(s): "
                        + "the checker did not report them");
            }

            // 4. Build the three buckets + skip banner.
            foreach (string sev in new[] { "error", "warning", "info" })
            {
                foreach (var r in report.Results.Where(x =>
                    string.Equals(x.Severity, sev, StringComparison.OrdinalIgnoreCase)))
                    Findings.Add(MakeFindingRow(r));
            }
            if (report.SkippedChecks is { Count: > 0 } skipped)
            {
                // Skipped rows are sorted by classifier rank, highest first, then by category and
                // name using ordinal order. Null fields appear as empty strings.
                foreach (DcpSkippedCheck s in skipped
                             .OrderByDescending(x => SkipClassifier.Classify(x.Reason))
                             .ThenBy(x => x.CategoryKey, StringComparer.Ordinal)
                             .ThenBy(x => x.CheckName, StringComparer.Ordinal))
                {
                    SkippedRows.Add(new SkippedRow(s.CategoryKey ?? "", s.CheckName ?? "", s.Reason ?? ""));
                }
                SkippedHeader = $"Skipped checks ({skipped.Count})";
                ApplySkippedBanner(skipped);
            }
            // This overwrites any carried-over metadata with this run's read, which is null if the
            // CPL could not be read.
            _lastMeta = meta;
            _lastReport = report;
            LoadReviewForRun(report, meta);
            if (meta != null)
                OnPackageMetaChanged(meta);
            // CheckFinished may have outrun the typed report's arrival; reconcile
            // the checks tab against it directly, then re-project statuses.
            _rowsReport = report;
            // The report and execution counts are stored before the rows are built from them.
            _rowsExecCounts = execCounts;
            BuildCheckRows(report, execCounts);
            ReconcileChecks(discoveredNames, report);
            // Notes are counted separately and FindInfo takes the remainder. For example, 10
            // findings with 2 errors, 3 warnings and 1 note leave 4 info.
            FindErr = Findings.Count(f => SevIs(f.Severity, "error"));
            FindWarn = Findings.Count(f => SevIs(f.Severity, "warning"));
            FindNote = Findings.Count(f => f.IsNote);
            FindInfo = Findings.Count - FindErr - FindWarn - FindNote;   // notes are info-severity; bucket them out
            // Categories count as skipped by the user only when a filter was sent; with a full
            // selection or no categories, the count is 0.
            int checksSkippedByUser = enabledCategories == null ? 0 : Categories.Count(c => !c.IsOn);
            ApplyVerdict(DcpRunProjection.ComputeVerdict(report, checksSkippedByUser, disabledCheckList.Count));
            int brief = FindWarn + FindInfo;
            // For example, 0 errors, 1 warning and 2 info with 40 of 42 runs passed gives "3
            // advisories (1 warning, 2 info) · 40/42 check runs passed".
            FindingsSummary = FindErr > 0
                ? $"{FindErr} error{(FindErr == 1 ? "" : "s")} · {FindWarn} warning{(FindWarn == 1 ? "" : "s")} · {FindInfo} info · {report.PassedChecks}/{report.TotalChecks} check runs passed"
                : brief > 0
                    ? $"{brief} advisor{(brief == 1 ? "y" : "ies")} "
                      + $"({FindWarn} warning{(FindWarn == 1 ? "" : "s")}, {FindInfo} info) · {report.PassedChecks}/{report.TotalChecks} check runs passed"
                    : $"no advisories · {report.PassedChecks}/{report.TotalChecks} check runs passed";
            if (FindNote > 0)
                FindingsSummary += $" · {FindNote} note{(FindNote == 1 ? "" : "s")}";
            // A report with read loss gets a prefix instead of a history entry, and the "since
            // last run" clause is cleared so it is not appended.
            if (!string.IsNullOrEmpty(report.ReadLoss))
            {
                // Not a verdict on the package: a document could not be read
                // when the run ended, so no run history is recorded.
                _sinceLastRun = null;
                FindingsSummary = "not a verdict on the package "
                    + "(it could not be read when the run ended) · " + FindingsSummary;
            }
            else
                _sinceLastRun = RecordRunHistory(report);
            string? sinceClause = _sinceLastRun;
            if (sinceClause is { Length: > 0 })
                FindingsSummary += " · " + sinceClause;
            int suppressedCount = report.SilencedCount ?? 0;
            int bypassedCount = report.BypassedCount ?? 0;
            // Disabled checks alone count only when the verdict is not partial. For example, 0
            // suppressed and 2 bypassed on a full run gives "2 checks disabled".
            HasSuppressed = suppressedCount > 0 || (bypassedCount > 0 && !_verdict.IsPartial);
            SuppressedSummary = !HasSuppressed ? null
                : suppressedCount > 0
                    ? $"{bypassedCount} check{(bypassedCount == 1 ? "" : "s")} disabled · {suppressedCount} suppressed"
                    : $"{bypassedCount} check{(bypassedCount == 1 ? "" : "s")} disabled";
            DcpDelivery? delivery = report.Delivery;
            // The pattern requires a non-null delivery with IsDelivery true and a non-empty
            // headline.
            HasDelivery = delivery is { IsDelivery: true, Headline.Length: > 0 };
            DeliveryHeadline = delivery?.Headline;
            BuildPackageTabs(report);
            (string? confLine, string? confTip) = ConformanceText(report.Conformance);
            ConformanceLine = confLine;
            ConformanceTip = confTip;
            ApplyFindingFilter();
            CanExport = true;
            RaiseReportState();
            // The passed line repeats the tally and appends the since clause when one exists.
            ResultsPassedLine = report.PassedChecks + " of " + report.TotalChecks
                + " check runs passed" + (_sinceLastRun is { Length: > 0 } since ? " · " + since : "");
            // Headline: the run's summary without its check tally; an
            // incomplete or not-validated run takes the verdict's own headline.
            string headline = FindingsSummary ?? "";
            // For example, "1 error · 0 warnings · 0 info · 40/42 check runs passed" is cut to "1
            // error · 0 warnings · 0 info". When a since or note clause follows the tally, the
            // text does not end with "check runs passed" and is kept whole.
            int splitAt = headline.LastIndexOf(" · ", StringComparison.Ordinal);
            if (splitAt > 0 && headline.EndsWith("check runs passed", StringComparison.Ordinal))
                headline = headline[..splitAt];
            if (_verdict.Kind is RunVerdictKind.Incomplete or RunVerdictKind.NotValidated)
                headline = _verdict.HeadlineFor(VerdictSurface.App);
            ScrollToFirstProblem();
            {
                RunOutcome outcome = RunOutcomeStyle.FromVerdict(
                    _verdict.Kind, FindWarn, _verdict.IsPartial);
                // For example, a partial pass with 2 warnings reads "Partial pass with 2
                // warnings", and the partial note is appended below.
                string overview = _verdict.Kind switch
                {
                    RunVerdictKind.Errors => FindErr + (FindErr == 1 ? " error" : " errors") + " found",
                    RunVerdictKind.Incomplete => "Validation incomplete — not a pass",
                    RunVerdictKind.NotValidated => "Nothing was validated",
                    _ => (_verdict.IsPartial ? "Partial pass" : "Validation passed")
                        + (FindWarn > 0
                            ? " with " + FindWarn + (FindWarn == 1 ? " warning" : " warnings")
                            : ""),
                };
                RunMonitorFinish(outcome,
                    overview + (_verdict.IsPartial ? "  ·  " + _verdict.PartialNote : ""),
                    headline,
                    report.PassedChecks + " of " + report.TotalChecks
                        + " check runs passed"
                        + (NotRunText(report) is { Length: > 0 } nr ? "  ·  " + nr : ""));
            }
            // The run's reading, field by field: which slot carries which values lives in the
            // presenter, not here.
            IReadOnlyList<StatusSegment> runSeg = RunStatusSummary.Build(report, _verdict,
                new RunSummaryContext(
                    Duration: _lastRunTook,
                    EngineVersion: DepVersion,
                    CategoriesOff: enabledCategories == null
                        ? null
                        : Categories.Where(c => !c.IsOn).Select(c => c.Label).ToList(),
                    CategoriesTotal: enabledCategories == null ? 0 : Categories.Count),
                isNote: r => GuidanceService.IsNote(r.CheckName, r.Description, r.Severity));
            // The joined text becomes the status line, while the separate segments are kept for
            // the segmented status display.
            _segmentsStatus = RunStatusSummary.Join(runSeg);
            Status = _segmentsStatus;
            StatusSegments = runSeg;
            SetPillTips(report);
            LogRunEnd(report);
            AgentRunCompleted();
            ShowResultsAfterRun(report);
        }
        catch (OperationCanceledException)
        {
            // Both a user cancel and a package change made while the checker ran arrive here. The
            // reset below means the next run starts without the flag set.
            Status = _runSupersededByPackageChange
                ? "Validation of the previous package was canceled — a new package was opened."
                : "Canceled.";
            RunMonitorFinish(RunOutcome.Canceled, "Validation canceled",
                "No report was produced. Checks that finished keep their status on this tab; run again for results.");
            SessionLog.Boundary("RUN END  canceled after " + RunLogDigest.Took(_lastRunTook),
                new[] { Status ?? "" });
            _runSupersededByPackageChange = false;
        }
        catch (Exception ex)
        {
            // The message's trailing spaces and periods are trimmed before a period is added back.
            // For example, "Process exited." becomes "Validation did not complete: Process exited.
            // See the log for details."
            Status = "Validation did not complete: " + ex.Message.TrimEnd().TrimEnd('.') + ". See the log for details.";
            ApplyVerdict(RunVerdict.Failed);
            CanExport = false;
            RaiseReportState();
            // The whole exception, not just its message, goes to the log.
            Log("[run] FAILED: " + ex);
            // A report that might look complete but is not — say so explicitly.
            RunMonitorFinish(RunOutcome.Failed, "Validation did not complete", ex.Message);
            SessionLog.Boundary("RUN END  FAILED after " + RunLogDigest.Took(_lastRunTook),
                new[] { ex.GetType().Name + ": " + ex.Message });
        }
        finally
        {
            // A run that reached neither report nor failure must still leave
            // the monitor settled, and the log must still close the run it opened.
            if (RunMonitor is { running: true })
            {
                // These paths return inside the try without finishing the monitor: dependencies
                // not ready, no CPL in the asset map, or a report that flags a dependency error.
                RunMonitorFinish(RunOutcome.Failed, "Validation did not start", Status ?? "");
                SessionLog.Boundary("RUN END  did not start", new[] { Status ?? "" });
            }
            // These resets run on every exit path, so the window is never left busy or still
            // showing a progress bar.
            StopRunFeedback();
            IsBusy = false;
            IsOpening = false;
            RunProgress = 0;
        }
    }
}

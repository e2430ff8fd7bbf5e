using System.Globalization;
using Avalonia.Media;
using Avalonia.Threading;
using SelreRa.Core.Audio;
using SelreRa.Core.DCP;

namespace SelreRa.DCP.Host.Avalonia;

public partial class MainWindowViewModel
{
    // ---------------------------------------------------------------
    // AGENT CONTROL: which run stands, who started it, whether it was saved
    // ---------------------------------------------------------------

    /// <summary>Set by the agent bridge around the synchronous start of a run it asked for.</summary>
    internal bool AgentStartingRun { get; set; }

    internal long AgentRunSerial => _runSerial;
    internal long AgentCompletedRunSerial => _completedRunSerial;
    internal RunVerdict AgentVerdict => _verdict;
    internal DcpCheckReport? AgentReport => _lastReport;
    internal DcpMetadata? AgentMetadata => _lastMeta;

    /// <summary>The categories the next run sends, as the Run command computes them: null means all.</summary>
    internal IReadOnlyList<string>? AgentEnabledCategories =>
        Categories.Count > 0 && !_selection.IsFull ? _selection.EnabledCategories.ToList() : null;

    internal IReadOnlyList<string> AgentDisabledChecks => _selection.DisabledChecks.ToList();

    internal bool AgentResultsOnScreen => _lastReport is not null;
    internal bool AgentResultsExported => _lastReport is not null && _exportedRunSerial == _completedRunSerial;
    internal bool AgentResultsFromAgentRun => _lastReport is not null && _completedRunByAgent;

    /// <summary>A run has begun: it takes the next serial, and remembers whether the agent asked for it.</summary>
    private void AgentRunBegan()
    {
        _runSerial++;
        _runByAgent = AgentStartingRun;
    }

    /// <summary>The running pass produced the results that now stand.</summary>
    private void AgentRunCompleted()
    {
        _completedRunSerial = _runSerial;
        _completedRunByAgent = _runByAgent;
    }

    /// <summary>The standing results were written out in a report.</summary>
    private void AgentReportExported() => _exportedRunSerial = _completedRunSerial;

    // ---------------------------------------------------------------
    // AUDIO ANALYSIS: which package and composition a result is about
    // ---------------------------------------------------------------

    public string? AudioAnalysisPackage { get; private set; }
    public int AudioAnalysisCplIndex { get; private set; }
    public string? AudioAnalysisTargetPackage { get; private set; }
    public int AudioAnalysisTargetCplIndex { get; private set; }
    public long AudioAnalysisSerial { get; private set; }
    public LeqMVerdict? AudioAnalysisVerdict { get; private set; }

    // ---------------------------------------------------------------
    // VERDICT, PILLS, SKIPPED BANNER
    // ---------------------------------------------------------------

    /// <summary>Raised after the "check for updates at start" preference is stored.</summary>
    public event Action<bool>? CheckUpdatesOnStartupApplied;

    public bool HasStatusSegments => StatusSegments is { Count: > 0 };
    public bool HasSkippedNote => !string.IsNullOrEmpty(SkippedNote);
    public bool HasPartialNote => !string.IsNullOrEmpty(GatePartialNote);
    public bool HasLog => LogBuffer.Count > 0;
    public bool HasSkipped => SkippedRows.Count > 0;

    public IBrush SkippedBannerBg => SkippedIsWarning ? _skipWarnBg : _skipCalmBg;
    public IBrush SkippedBannerBorder => SkippedIsWarning ? _skipWarnEdge : _skipCalmEdge;
    public IBrush SkippedBannerAccent => SkippedIsWarning ? _skipWarnEdge : _skipCalmText;
    public string SkippedBannerGlyph => SkippedIsWarning ? "⚠" : "ⓘ";

    public string EnabledCountText =>
        Categories.Count(c => c.IsOn) + " of " + Categories.Count + " categories on";

    /// <summary>A theme brush by key; a plain grey when the theme does not hold it.</summary>
    private static IBrush ResBrush(string key) => SelreRa.Avalonia.Common.Tok.Brush(key) ?? Brushes.Gray;

    /// <summary>The gate flags and headline for one verdict; exactly one headline stands.</summary>
    private void ApplyVerdict(RunVerdict verdict)
    {
        _verdict = verdict;
        GateClean = verdict.Kind == RunVerdictKind.Pass;
        GateErrors = verdict.Kind == RunVerdictKind.Errors;
        GateFailed = verdict.Kind == RunVerdictKind.RunFailed;
        GateIncomplete = verdict.Kind == RunVerdictKind.Incomplete;
        GateNotValidated = verdict.Kind == RunVerdictKind.NotValidated;
        HasVerdict = verdict.Kind != RunVerdictKind.NotRun;
        GateHeadline = HasVerdict ? verdict.HeadlineFor(VerdictSurface.App) : null;
        GateVerdict = HasVerdict && !string.IsNullOrEmpty(verdict.Badge) ? verdict.Badge : null;
        GatePartialNote = verdict.IsPartial ? verdict.PartialNote : null;
    }

    private void ResetPillTips()
    {
        ErrPillTip = null;
        WarnPillTip = null;
        InfoPillTip = null;
        NotePillTip = null;
    }

    /// <summary>The severity pills' tips over the run's own findings; the note tip only while notes are shown.</summary>
    private void SetPillTips(DcpCheckReport report)
    {
        var results = report.Results ?? new List<DcpCheckResult>();
        bool Note(DcpCheckResult r) => GuidanceService.IsNote(r.CheckName ?? "", r.Description ?? "", r.Severity ?? "");
        List<DcpCheckResult> Of(string sev) => results
            .Where(r => string.Equals(r.Severity, sev, StringComparison.OrdinalIgnoreCase) && !Note(r)).ToList();
        var errors = Of("error");
        var warnings = Of("warning");
        var infos = Of("info");
        var notes = results.Where(Note).ToList();
        ErrPillTip = RunStatusSummary.CountTip(RunStatusSummary.Severity.Error, errors.Count, errors, PillHint);
        WarnPillTip = RunStatusSummary.CountTip(RunStatusSummary.Severity.Warning, warnings.Count, warnings, PillHint);
        InfoPillTip = RunStatusSummary.CountTip(RunStatusSummary.Severity.Info, infos.Count, infos, PillHint);
        NotePillTip = SevNoteOn ? RunStatusSummary.CountTip(RunStatusSummary.Severity.Note, notes.Count, notes, PillHint) : null;
    }

    /// <summary>
    /// The banner above the results names what did not run: warning-tinted, and calm only when the run
    /// was clean (no error or warning, and every applicable check ran).
    /// </summary>
    private void ApplySkippedBanner(IReadOnlyList<DcpSkippedCheck> skipped)
    {
        var tally = SkipClassifier.Tally(skipped, s => s.Reason);
        bool clean = tally.DidNotRun == 0
            && !Findings.Any(f => SevIs(f.Severity, "error") || SevIs(f.Severity, "warning"));
        SkippedIsWarning = !clean;
        var parts = new List<string>();
        if (tally.DidNotRun > 0) parts.Add(tally.DidNotRun + " could not run");
        if (tally.Disabled > 0) parts.Add(tally.Disabled + " disabled");
        if (tally.NotApplicable > 0) parts.Add(tally.NotApplicable + " not applicable");
        SkippedBanner = Plural(skipped.Count, "check") + " not run"
            + (parts.Count > 0 ? ": " + string.Join(", ", parts) : "") + ".";
    }

    /// <summary>"3 checks not run (1 disabled, 2 not applicable)", or null when every check ran.</summary>
    private static string? NotRunText(DcpCheckReport report)
    {
        var skipped = report.SkippedChecks ?? new List<DcpSkippedCheck>();
        if (skipped.Count == 0) return null;
        var tally = SkipClassifier.Tally(skipped, s => s.Reason);
        var parts = new List<string>();
        if (tally.Disabled > 0) parts.Add(tally.Disabled + " disabled");
        if (tally.NotApplicable > 0) parts.Add(tally.NotApplicable + " not applicable");
        if (tally.DidNotRun > 0) parts.Add(tally.DidNotRun + " could not run");
        return Plural(skipped.Count, "check") + " not run" + (parts.Count > 0 ? " (" + string.Join(", ", parts) + ")" : "");
    }

    /// <summary>The Bv2.1 conformance line and its tip, or nulls when the report says nothing of it.</summary>
    private static (string? Line, string? Tip) ConformanceText(DcpConformance? conformance)
    {
        var comps = conformance?.Bv21;
        if (comps is not { Count: > 0 }) return (null, null);
        int declared = comps.Count(c => c.Declared);
        string line = "Bv2.1: " + declared + " of " + Plural(comps.Count, "composition") + " declare the profile";
        string tip = string.Join("\n", comps.Select(c => (c.Cpl ?? "CPL") + ": " + c.StateWords));
        return (line, tip);
    }

    /// <summary>The time a check took, to the hundredth; "—" when it did not run.</summary>
    private static string Secs(double? seconds) =>
        seconds is { } s ? s.ToString("0.00", CultureInfo.InvariantCulture) + "s" : "—";

    /// <summary>The time of a check that ran: never "0.00s", which would read as not run.</summary>
    private static string RanSecs(double? seconds) =>
        seconds is { } s && s < 0.005 ? "<0.01s" : Secs(seconds);

    private static string Plural(int n, string one, string? many = null) =>
        n.ToString(CultureInfo.InvariantCulture) + " " + (n == 1 ? one : many ?? one + "s");

    private void OnGroupExpanded(string key, bool expanded)
    {
        if (expanded) _collapsedCats.Remove(key);
        else _collapsedCats.Add(key);
    }

    /// <summary>
    /// Opens the first category holding a problem and brings its first problem row into view; while the
    /// Checks tab is not showing, it waits until it is.
    /// </summary>
    private void ScrollToFirstProblem()
    {
        if (ActiveTab != "Checks")
        {
            _scrollToProblemPending = true;
            return;
        }
        _scrollToProblemPending = false;
        foreach (var group in CheckGroups)
        {
            var row = group.Checks.FirstOrDefault(r => r.IsFail)
                ?? group.Checks.FirstOrDefault(r => r.IsWarn);
            if (row == null) continue;
            group.IsExpanded = true;
            // The row's TrackActive binding follows IsActive into view.
            row.IsActive = true;
            Dispatcher.UIThread.Post(() => row.IsActive = false, DispatcherPriority.Background);
            return;
        }
    }

    /// <summary>The finished run's results give way to the Results tab after a short hold, if nothing moved meanwhile.</summary>
    private void ShowResultsAfterRun(DcpCheckReport report)
    {
        DispatcherTimer.RunOnce(() =>
        {
            if (ReferenceEquals(_lastReport, report) && ActiveTab == "Checks" && !IsBusy)
                SelectTab("Results");
        }, ResultsHold);
    }

    /// <summary>The review-copy export, as the window's Export button and the agent start it.</summary>
    internal Task RunExportAsync() => ExportAsync();

    private void OnExportProgress(int percent) => ExportProgress = Math.Clamp(percent, 0, 100);

    /// <summary>The letterbox bars of the picture at the export's resolution, or null when nothing could be decoded.</summary>
    private PictureBars? MeasurePictureBarsFromDpx()
    {
        var factory = MxfReaderFactory;
        var pictures = PictureMxfPaths.ToList();
        if (factory is null || pictures.Count == 0) return null;
        return ActivePictureProbe.Detect(factory, pictures, Math.Clamp(ExportResIndex, 0, 5));
    }

    /// <summary>
    /// One export encode: the composition's picture (and sound in the given layout) through the
    /// generator, under the chosen file name, with the compositor's burn-ins and, for a slate, the
    /// recipient's leader.
    /// </summary>
    private async Task<DcpProxyResult> CompressClassicProxyAsync(string outputPath, BurnInCompositor? compositor,
        ProxyAudioLayout audioLayout, string? slateRecipient)
    {
        var gen = NewProxyGenerator();
        gen.Recipe = ExportRecipe ?? EncodeRecipe.Review;
        gen.OutputPathOverride = outputPath;
        if (compositor is { IsEmpty: false })
        {
            gen.FrameCompositor = compositor.ComposeFrame;
            gen.FrameExtraRows = compositor.ExtraRows;
        }
        if (slateRecipient != null)
            gen.PreRoll = ExportPreRollSpec(SlateRenderer(ExportSlateLines(slateRecipient, ReviewTitle)));
        var meta = _lastMeta;
        var pictures = PictureMxfPaths.ToList();
        var sound = audioLayout == ProxyAudioLayout.None ? null : SelectedSoundMxfs();
        string folder = SourcePath?.Trim() ?? "";
        int cpl = Math.Max(0, SelectedCplIndex);
        int lowres = Math.Clamp(ExportResIndex, 0, 5);
        var progress = new Progress<int>(OnExportProgress);
        var ct = _exportCts?.Token ?? CancellationToken.None;
        string dir = Path.GetDirectoryName(Path.GetFullPath(outputPath)) ?? "";
        return await Task.Run(() => gen.GenerateAsync(pictures, folder, cpl, dir, lowres, progress, sound,
            audioLayout, meta?.Title ?? "", meta?.CplId ?? "", ct), ct);
    }

    // ---------------------------------------------------------------
    // DCNC
    // ---------------------------------------------------------------

    public bool HasDcnc => DcncRows.Count > 0;
    public bool HasDcncErrors => DcncErrors.Count > 0;
    public bool HasDcncAdvisories => DcncAdvisories.Count > 0;
    public bool ShowDcncEmpty => !HasDcnc && !ShowLoading;
    public string DcncEmptyText => !HasPackageProblem
        ? "Open or drag a DCP here to read its ISDCF name."
        : PackageProblem + " There is no name to decode.";
}

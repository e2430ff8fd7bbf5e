using Avalonia.Threading;
using SelreRa.Agent;
using SelreRa.Core.DCP;
using SelreRa.Core.Imaging;
using SelreRa.Core.IO;
using System.ComponentModel;

namespace SelreRa.DCP.Host.Avalonia;

/// The Agent Control interface over the Avalonia window's own machinery, the same methods its buttons
/// use, so results, guards, busy state and relay streaming are identical whichever side drove them.
internal sealed class HostAppBridge : IAppBridge, IAppValidationRunner, IAppAudio, IAppViewer,
    IAppTools, IAppInspect, IAppSettings, IAppReview
{
    private readonly MainWindowViewModel _vm;
    private readonly Func<DeckState> _deck;
    private readonly Func<bool> _modal;
    private readonly Action<string> _open;
    private readonly Action<string> _note;
    private readonly IViewerOps? _viewer;

    public HostAppBridge(MainWindowViewModel vm, Func<DeckState> deck, Func<bool> modal,
                         Action<string> open, Action<string> note, IAppPlaylist? playlist = null,
                         IViewerOps? viewer = null)
    {
        _vm = vm;
        _deck = deck;
        _modal = modal;
        _open = open;
        _note = note;
        _playlist = playlist;
        _viewer = viewer;
    }

    /// The Playlist browser's interface, which only a window that brings a playlist engine can provide.
    private readonly IAppPlaylist? _playlist;
    public IAppPlaylist? AppPlaylist => _playlist;

    public bool IsAttached => true;
    public string AppVersion => AboutWindow.Version;
    public string? EngineVersion => OnUi(() => string.IsNullOrEmpty(_vm.DepVersion) ? null : _vm.DepVersion);
    public string ReviewDirectory => MainWindowViewModel.ResolveReviewDir();
    public IAppValidationRunner AppValidation => this;

    public AppSnapshot Snapshot() => OnUi(() => new AppSnapshot(
        _deck().ShowOwnsDeck ? "show on air"
        : _vm.IsBusy ? "validating"
        : _vm.IsOpening ? "opening" : "idle",
        string.IsNullOrWhiteSpace(_vm.SourcePath) ? null : _vm.SourcePath,
        _modal()));

    public DeckState DeckState() => OnUi(() => _deck());

    /// <summary>
    /// Reads of view-model state must happen on the UI thread; when the caller is already there the
    /// function runs inline, because a blocking Invoke from the UI thread onto itself would wait on
    /// itself.
    /// </summary>
    private static T OnUi<T>(Func<T> f) => Dispatcher.UIThread.CheckAccess() ? f() : Dispatcher.UIThread.Invoke(f);

    /// <summary>
    /// Turns a path into a canonical form for ordinal comparison. Null, blank or unresolvable input
    /// gives "", and trailing separators are stripped, so "/a/b/" and "/a/b" compare equal.
    /// </summary>
    internal static string Norm(string? path)
    {
        string p = path?.Trim() ?? "";
        if (p.Length == 0) return "";
        // GetFullPath also resolves relative segments, so two spellings of one folder normalise to
        // the same string. Any exception it throws is swallowed and treated as no path.
        try { return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        catch { return ""; }
    }

    public Task<AppRunStarted> StartAsync(ValidationRequest request,
        Action<double, string> progress, Func<AgentRefusal?> recheck, CancellationToken ct) =>
        Dispatcher.UIThread.InvokeAsync(() => StartOnUiAsync(request, progress, recheck, ct));

    /// <summary>
    /// Runs before every step that changes state. Cancellation wins first, then the person's Agent
    /// Control switch, then any open modal, so a question or dialog in front of the person is never
    /// acted around.
    /// </summary>
    private void Recheck(Func<AgentRefusal?> recheck, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        AgentRefusal? refusal = recheck();
        if (refusal != null) throw refusal;   // the person toggled Agent Control off
        if (_modal()) throw new AgentRefusal("modal_open",
            "SelreRa DCP is waiting for the person at the Mac (a question, a file dialog or the licence window is open); "
            + "try again after they have finished.");
    }

    /// <summary>
    /// Only entered on the UI thread through StartAsync, so the busy flags and commands read here
    /// cannot change between a check and the step that follows it, except across an await.
    /// </summary>
    private async Task<AppRunStarted> StartOnUiAsync(ValidationRequest request,
        Action<double, string> progress, Func<AgentRefusal?> recheck, CancellationToken ct)
    {
        Recheck(recheck, ct);
        if (_vm.IsBusy) throw new AgentRefusal("app_busy",
            "SelreRa DCP is already validating (a run the person started, or an earlier one). Wait until app_status says idle.");

        // Every comparison with the open package uses the normalised form, so the requested path
        // must be normalised the same way first.
        string want = Norm(request.PackagePath);
        await EnsureOpenAsync(want, recheck, ct, "a validation");

        int target = request.CplIndex;
        // The index is checked only after the open, because CplChoices describes whichever package
        // is loaded and is only right for this one once EnsureOpenAsync has returned.
        CheckCompositionIndex(target);
        if (!_vm.RunCommand.CanExecute(null))
            throw new AgentRefusal("app_busy", "SelreRa DCP cannot start a validation now.", _vm.Status);

        bool changed = ChangeCompositionAllowed(target);
        if (changed) _vm.SelectedCplIndex = target;
        // The request that is reported back carries the composition actually selected, clamped to
        // at least 0, and the app's own category and check settings. It does not echo what the
        // agent asked for.
        var effective = new ValidationRequest(want, Math.Max(0, _vm.SelectedCplIndex),
            _vm.AgentEnabledCategories, _vm.AgentDisabledChecks);

        // start it, then watch the same observable state the relay paths already do
        PropertyChangedEventHandler onChange = (_, e) =>
        {
            // The live monitor fraction is already 0..1, and RunProgress is a percentage. For
            // example, RunProgress 45 is reported as 0.45 whenever no running monitor is present.
            if (e.PropertyName is nameof(_vm.RunProgress) or nameof(_vm.Status) or nameof(_vm.RunMonitor))
            {
                RunMonitorSnapshot? m = _vm.RunMonitor;
                progress(m != null && m.running ? m.fraction : _vm.RunProgress / 100.0, _vm.Status);
            }
        };
        // Stamp the run and sample the serial around the call so identity is decided by the invocation's
        // own facts, not by reading shared state afterwards (docs/09-agent-control.md).
        long before = _vm.AgentRunSerial;
        // The handler is attached before the command starts, so progress raised synchronously
        // inside ExecuteAsync is not lost.
        _vm.PropertyChanged += onChange;
        Task run;
        // The flag is set only for the synchronous part of ExecuteAsync, and the finally clears it
        // even if starting throws, so a later run the person starts is not marked as the agent's.
        _vm.AgentStartingRun = true;
        try { run = _vm.RunCommand.ExecuteAsync(null); }
        finally { _vm.AgentStartingRun = false; }
        // Sampling the serial before and after the call ties this run to its own increment. If the
        // serial did not move, no run of ours began.
        long mine = _vm.AgentRunSerial;

        // When no run began, the handler is removed at once and the finished task is drained, so
        // an exception from it is observed rather than left unobserved.
        if (AppRunIdentity.NotStarted(before, mine, _vm.Status) is AgentRefusal busy)
        {
            _vm.PropertyChanged -= onChange;
            try { await run; } catch { /* nothing started; nothing to observe */ }
            _note("[agent] the app did not start a validation: " + (_vm.Status ?? "no reason given"));
            throw busy;
        }
        // Cancelling the token asks the app to stop through its own Cancel command, posted to the
        // UI thread. A run that has already completed is left alone. The registration is disposed
        // in FinishAsync.
        var reg = ct.Register(() => Dispatcher.UIThread.Post(() =>
        {
            if (!run.IsCompleted && _vm.CancelCommand.CanExecute(null))
            {
                _note("[agent] canceled its validation");
                _vm.CancelCommand.Execute(null);
            }
        }));
        // The start is reported at once, and the outcome arrives later through the FinishAsync
        // task. That task owns detaching the handler and disposing the registration.
        return new AppRunStarted(effective, FinishAsync(run, mine, onChange, reg, effective));
    }

    /// <summary>
    /// With a known list, the index must lie in 0..count-1; for example, count 3 accepts 0, 1 and
    /// 2. With an empty list, only 0 passes, because nothing else can be verified.
    /// </summary>
    private void CheckCompositionIndex(int target)
    {
        int count = _vm.CplChoices.Count;
        if (count > 0 && (target < 0 || target >= count))
            throw new AgentRefusal("cpl_index",
                $"cplIndex {target} is out of range; this package has {count} composition(s).");
        if (count == 0 && target != 0)
            throw new AgentRefusal("cpl_index",
                "The app could not list this package's compositions; only cplIndex 0 can be used.");
    }

    /// Whether putting cplIndex `target` is both allowed on the deck and an actual change.
    private bool ChangeCompositionAllowed(int target)
    {
        // Selecting the index that is already selected is not a change, so the show lock is
        // consulted only when the selection would actually move.
        bool changes = _vm.CplChoices.Count > 0 && _vm.SelectedCplIndex != target;
        if (changes && ShowDeckPolicy.Refusal(DeckAction.ChangeComposition, _deck()) is { } lock_)
            throw new AgentRefusal("show_lock", lock_);
        return changes;
    }

    private AgentRefusal? WorkInFlightRefusal()
    {
        // If no package is open, Norm gives "" and the file name in these messages is empty.
        string file = Path.GetFileName(Norm(_vm.SourcePath));
        // Checked in this order: proxy, then audio, then export. Only the first of them that is
        // busy is reported.
        if (_vm.IsGeneratingProxy)
            return new AgentRefusal("proxy_busy",
                $"SelreRa DCP is making a proxy of {file}; opening another package would cancel it. Nothing was opened. "
                + "Call proxy_status until it says done (or the person cancels it), then ask again.");
        if (_vm.IsAnalyzingAudio)
            return new AgentRefusal("audio_busy",
                $"SelreRa DCP is measuring the audio of {file}; opening another package would cancel it. Nothing was opened. "
                + "Call audio_levels_get until it says analyzed, then ask again.");
        if (_vm.IsExporting)
            return new AgentRefusal("export_busy",
                $"SelreRa DCP is exporting {file}; opening another package would interrupt it. Nothing was opened. "
                + "Call export_status until it finishes, then ask again.");
        return null;
    }

    private async Task EnsureOpenAsync(
        string want, Func<AgentRefusal?> recheck, CancellationToken ct, string purpose)
    {
        // Every guard inside this block applies only when a different package would be opened.
        // Asking for the package already open skips straight to the composition-probe wait.
        if (!string.Equals(Norm(_vm.SourcePath), want, StringComparison.Ordinal))
        {
            // Another validation is mid-read. Refuse rather than switch packages under it or cancel it
            // unannounced, so the agent backs off and retries once the run finishes.
            if (_vm.IsBusy) throw new AgentRefusal("app_busy",
                "SelreRa DCP is validating; another package cannot be opened until it finishes.");
            if (ShowDeckPolicy.Refusal(DeckAction.NavigateLibrary, _deck()) is { } lock_)
                throw new AgentRefusal("show_lock", lock_);
            // A proxy, an audio measurement or an export in flight belongs to whatever is open; switching
            // packages would cut it short.
            if (WorkInFlightRefusal() is { } busy) throw busy;
            // Guard before the disk read, not only where it switches: opening over unsaved results must be refused.
            if (AppRunIdentity.ReplacesUnsavedResults(true,
                    _vm.AgentResultsOnScreen, _vm.AgentResultsExported, _vm.AgentResultsFromAgentRun) is { } guarded)
                throw guarded;
            // Detection reads the disk, so it runs on the thread pool to keep the UI thread free.
            // It is bounded at 30 seconds.
            Task<string?> resolve = Task.Run(() => PackageDetector.Resolve(want, PackageKind.Dcp));
            // Task.Delay also ends when the token is cancelled. The check that follows turns a
            // cancellation into cancellation rather than a timeout.
            if (await Task.WhenAny(resolve, Task.Delay(TimeSpan.FromSeconds(30), ct)) != resolve)
            {
                ct.ThrowIfCancellationRequested();
                throw new AgentRefusal("open_timeout", "The package folder did not answer within 30 seconds (an unresponsive volume?); nothing was opened.");
            }
            string? found = await resolve;
            // The resolved folder must be exactly the requested one. A parent or child folder that
            // holds the ASSETMAP is refused, and the found path is returned so the agent can retry
            // with it.
            if (!string.Equals(Norm(found), want, StringComparison.Ordinal))
                throw new AgentRefusal("not_a_package", found == null
                    ? "That folder is not a DCP package (no ASSETMAP found)."
                    : "Give the package folder itself (the one holding the ASSETMAP).", found);

            // The await above released the UI thread, so every earlier guard is taken again before
            // anything is opened.
            Recheck(recheck, ct);
            if (_vm.IsBusy) throw new AgentRefusal("app_busy",
                "SelreRa DCP started validating meanwhile; nothing was opened.");
            // Refuse rather than interrupt a slow render or measurement; re-checked because the opener's disk
            // read above is an await during which one can start.
            if (ShowDeckPolicy.Refusal(DeckAction.NavigateLibrary, _deck()) is { } lock2)
                throw new AgentRefusal("show_lock", lock2);
            if (WorkInFlightRefusal() is { } busy2)
                throw busy2;
            // Re-checked as an observation after that disk read, so a change that landed inside it is still caught.
            if (AppRunIdentity.ReplacesUnsavedResults(
                    !string.Equals(Norm(_vm.SourcePath), want, StringComparison.Ordinal),
                    _vm.AgentResultsOnScreen, _vm.AgentResultsExported, _vm.AgentResultsFromAgentRun) is { } guarded2)
                throw guarded2;

            // Checked once more immediately before opening, since a package may already have been
            // switched to the wanted one in the meantime. In that case nothing is reopened.
            if (!string.Equals(Norm(_vm.SourcePath), want, StringComparison.Ordinal))
            {
                // Opening a package jumps to the Viewer tab; stand the jump down for every purpose but the
                // Viewer's own, so the person is not stranded there.
                _vm.SkipViewerJump = purpose != "the Viewer";
                // The finally resets the jump flag even if opening throws, so the person's own
                // next open still jumps to the Viewer.
                try { _open(want); } finally { _vm.SkipViewerJump = false; }
                // Success is judged by the path the window ends up holding, not by _open
                // returning.
                if (!string.Equals(Norm(_vm.SourcePath), want, StringComparison.Ordinal))
                    throw new AgentRefusal("open_failed",
                        "SelreRa DCP did not open the package.", _vm.Status);
                _note($"[agent] opened {Path.GetFileName(want)} for {purpose}");
            }
        }

        // Runs on both paths, freshly opened or already open, so the caller always sees a
        // composition list that has finished loading.
        var probe = _vm.AgentCplProbe;
        if (!probe.IsCompleted)
        {
            // Bounded at 120 seconds. Cancellation ends the wait through the delay task, and then
            // throws on the next line.
            Task done = await Task.WhenAny(probe, Task.Delay(TimeSpan.FromSeconds(120), ct));
            ct.ThrowIfCancellationRequested();
            if (done != probe)
                throw new AgentRefusal("open_timeout", "The package's compositions did not load within 2 minutes.");
        }
        Recheck(recheck, ct);
        // The last await may have let the person open something else. Continuing would run against
        // a package the agent never named.
        if (!string.Equals(Norm(_vm.SourcePath), want, StringComparison.Ordinal))
            throw new AgentRefusal("package_changed", "Another package was opened in SelreRa DCP meanwhile; nothing was run.");
    }

    public IAppAudio AppAudio => this;

    public AppAudioState Current() => OnUi(CurrentOnUi);

    /// <summary>
    /// With no package open, the package field is null. The index is clamped to at least 0,
    /// matching what StartOnUiAsync reports.
    /// </summary>
    private AppAudioState CurrentOnUi() => new(
        string.IsNullOrWhiteSpace(_vm.SourcePath) ? null : _vm.SourcePath,
        Math.Max(0, _vm.SelectedCplIndex),
        _vm.HasSound, _vm.IsAnalyzingAudio, _vm.AudioAnalysisProgress, _vm.AudioAnalysisStatus,
        // A probe in flight reports its own target and no result yet: a reading already on the model
        // belongs to an earlier measurement. After the run, the last-wins fields are this composition's.
        _vm.IsAnalyzingAudio ? _vm.AudioAnalysisTargetPackage : _vm.AudioAnalysisPackage,
        _vm.IsAnalyzingAudio ? _vm.AudioAnalysisTargetCplIndex : _vm.AudioAnalysisCplIndex,
        _vm.IsAnalyzingAudio ? null : _vm.AudioAnalysis,
        _vm.IsAnalyzingAudio ? null : _vm.AudioAnalysisVerdict);

    public Task<AppAudioState> AnalyzeAsync(string packagePath, int cplIndex, TimeSpan wait,
        Func<AgentRefusal?> recheck, CancellationToken ct) =>
        Dispatcher.UIThread.InvokeAsync(() => AnalyzeOnUiAsync(packagePath, cplIndex, wait, recheck, ct));

    private async Task<AppAudioState> AnalyzeOnUiAsync(string packagePath, int cplIndex, TimeSpan wait,
        Func<AgentRefusal?> recheck, CancellationToken ct)
    {
        Recheck(recheck, ct);
        string want = Norm(packagePath);

        // A probe is still running (one this agent started, or one the person started): join it when it is
        // this one, refuse otherwise.
        if (_vm.IsAnalyzingAudio)
        {
            // Joining is allowed only when both the package and the composition match. A probe of
            // another composition of the same package is refused, not joined.
            if (string.Equals(Norm(_vm.AudioAnalysisTargetPackage), want, StringComparison.Ordinal)
                && _vm.AudioAnalysisTargetCplIndex == cplIndex)
                return await WaitForAudioAsync(wait, ct);
            throw new AgentRefusal("audio_busy",
                "SelreRa DCP is already measuring the audio of another composition; call audio_levels_get until it says analyzed.");
        }

        await EnsureOpenAsync(want, recheck, ct, "an audio analysis");

        // On a package whose media is still loading from the drive there may be no essence yet; give it
        // a moment and refuse if it is still not there, so the agent can retry.
        DateTime essenceBy = DateTime.UtcNow.AddSeconds(30);
        // Polls every 100 ms for up to 30 seconds. Cancellation propagates from Task.Delay.
        while (!_vm.HasEssence && DateTime.UtcNow < essenceBy)
            await Task.Delay(100, ct);
        if (!_vm.HasEssence)
            throw new AgentRefusal("open_timeout",
                "The package's picture and sound did not load within 30 seconds; nothing was measured.");

        Recheck(recheck, ct);
        CheckCompositionIndex(cplIndex);
        if (ChangeCompositionAllowed(cplIndex))
        {
            // A metadata reference that has changed is the signal that the newly selected
            // composition finished loading. The comparison is by identity, not by content.
            DcpMetadata? before = _vm.AgentMetadata;   // replaced once the new composition has loaded
            _vm.SelectedCplIndex = cplIndex;
            DateTime until = DateTime.UtcNow.AddSeconds(30);
            while (ReferenceEquals(_vm.AgentMetadata, before) && DateTime.UtcNow < until)
                await Task.Delay(100, ct);
            if (ReferenceEquals(_vm.AgentMetadata, before))
                throw new AgentRefusal("open_timeout",
                    "The composition's metadata did not load within 30 seconds; nothing was measured.");
            Recheck(recheck, ct);
        }

        // Re-checked after the awaits above: never stack a probe on another.
        if (_vm.IsAnalyzingAudio)
            throw new AgentRefusal("audio_busy",
                "An audio analysis started in SelreRa DCP meanwhile; call audio_levels_get.");

        // Stamp the request and sample the serial around it so identity is decided by its own facts.
        long before2 = _vm.AudioAnalysisSerial;
        // The serial is sampled on either side of the call, as for validation. An unchanged serial
        // means the command declined to start.
        Task run = _vm.AnalyzeAudioCommand.ExecuteAsync(null);
        if (_vm.AudioAnalysisSerial == before2)
        {
            // Nothing started; say so rather than waiting out a reading that will never come.
            try { await run; } catch { /* nothing started; nothing to observe */ }
            // The app's own audio status is passed through as the reason, with a fixed fallback
            // when it is blank.
            string why = string.IsNullOrWhiteSpace(_vm.AudioAnalysisStatus) ? "the app gave no reason" : _vm.AudioAnalysisStatus!;
            _note("[agent] the app did not start an audio analysis: " + why);
            throw new AgentRefusal("not_started", "SelreRa DCP did not start an audio analysis (" + why + "); nothing was measured.", why);
        }

        _note($"[agent] started an audio analysis of {Path.GetFileName(want)}");
        AppAudioState result = await WaitForAudioAsync(wait, ct);
        if (result.Analysis != null)
            _note($"[agent] audio analysis finished in the app: badge={_vm.LeqMBadge ?? "-"} leqm={_vm.MetricLeqMValue ?? "-"}");
        return result;
    }

    private async Task<AppAudioState> WaitForAudioAsync(TimeSpan wait, CancellationToken ct)
    {
        // The wait is a soft limit. When it runs out, the current state is returned while the
        // probe may still be running, and the caller can poll again.
        DateTime until = DateTime.UtcNow + wait;
        try
        {
            while (_vm.IsAnalyzingAudio && DateTime.UtcNow < until)
                await Task.Delay(200, ct);
        }
        catch (OperationCanceledException) { /* the caller's token; the reading stays wherever the probe got to */ }
        // After cancellation or timeout this still reports. A probe still in flight shows its
        // target and no reading.
        return CurrentOnUi();
    }

    private async Task<ValidationOutcome> FinishAsync(Task run, long mine,
        PropertyChangedEventHandler onChange, CancellationTokenRegistration reg, ValidationRequest effective)
    {
        // The run's exception is noted but not rethrown. The outcome is classified from model
        // state, so a throw becomes a failure kind rather than a faulted task.
        try { await run; }
        catch (Exception ex) { _note("[agent] the app's run threw: " + ex.GetType().Name); }
        finally
        {
            // Detached in finally so the progress callback is never invoked once the run is over,
            // whatever way it ended.
            _vm.PropertyChanged -= onChange;
            reg.Dispose();
        }

        RunVerdict verdict = _vm.AgentVerdict;
        DcpCheckReport? report = _vm.AgentReport;
        // The serial check decides whether the verdict on the model is this run's; one that cannot be told
        // for certain is not reported as certain.
        bool runExecuted = report != null;
        bool canceled = _vm.RunMonitor is { } monitor
            && monitor.outcome == SelreRa.Avalonia.Common.Shell.RunOutcome.Canceled;
        // Classification compares this run's serial with the last completed serial. A verdict left
        // on the model by a different run is not attributed to this one.
        ValidationOutcomeKind kind = AppRunIdentity.Classify(
            mine, _vm.AgentCompletedRunSerial, runExecuted, verdict.Kind, canceled);

        // A failure of this very run that gave its reason is kept as it is; anything else that is not a
        // verdict is reported as a plain failure and never as a pass.
        bool known = kind == ValidationOutcomeKind.EngineMissing
            && mine > 0 && _vm.AgentCompletedRunSerial == mine
            && verdict.Kind == RunVerdictKind.RunFailed
            && verdict.Reason is { Length: > 0 };

        // Whatever is not a verdict drops the report and metadata. Only a detector failure of this
        // exact run that gave a reason keeps its verdict, and everything else is reported as
        // Failed, never as a pass.
        if (kind != ValidationOutcomeKind.Completed)
        {
            report = null;
            if (!known) verdict = RunVerdict.Failed;
        }
        _note("[agent] validation finished in the app: badge=" + (_vm.GateVerdict ?? "-")
              + " verdict=" + verdict.Kind + (kind == ValidationOutcomeKind.Completed ? "" : " (" + kind + ")"));
        return new ValidationOutcome(kind, verdict, report,
            kind == ValidationOutcomeKind.Completed ? _vm.AgentMetadata : null,
            effective.CplIndex, _vm.Status);
    }

    // IAppViewer ----------------------------------------------------------------------------------------

    public IAppViewer? AppViewer => _viewer != null ? this : null;

    /// <summary>
    /// Every viewer, tools, inspect, settings and review member reaches the window through this.
    /// Without viewer operations it throws a refusal rather than a null reference.
    /// </summary>
    private IViewerOps Ops => _viewer ?? throw new AgentRefusal("no_app",
        "The Viewer is in the SelreRa DCP window, and no window is attached to this server. Open SelreRa DCP and turn on Agent Control.");

    AppViewerState IAppViewer.Current() => OnUi(() => Ops.ViewerState());

    public Task<AppViewerState> OpenAsync(string packagePath, int cplIndex,
        Func<AgentRefusal?> recheck, CancellationToken ct) =>
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            Recheck(recheck, ct);
            string want = Norm(packagePath);
            await EnsureOpenAsync(want, recheck, ct, "the Viewer");
            CheckCompositionIndex(cplIndex);
            if (ChangeCompositionAllowed(cplIndex))
                _vm.SelectedCplIndex = cplIndex;
            // The composition is selected before the Viewer is shown, so the first thing painted
            // is the requested composition.
            Ops.ShowViewer();
            // The window paints in its own time: after a fresh open the deck may still be loading, so let
            // it settle into something before reporting, so the agent's next frame_save succeeds.
            DateTime until = DateTime.UtcNow.AddSeconds(30);
            AppViewerState state = Ops.ViewerState();
            // Waits up to 30 seconds, polling every 150 ms, until an engine is reported or a
            // blocking reason appears. A block is returned as it is, not waited out.
            while (state.Engine == "none" && state.Blocked == null && DateTime.UtcNow < until)
            {
                await Task.Delay(150, ct);
                state = Ops.ViewerState();
            }
            Recheck(recheck, ct);
            _note($"[agent] opened {Path.GetFileName(want)} in the Viewer ({state.Engine})");
            return state;
        });

    public Task<AppViewerState> TransportAsync(ViewerCommand command, Func<AgentRefusal?> recheck, CancellationToken ct) =>
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            Recheck(recheck, ct);
            // The starting frame is recorded so a step can be detected as movement relative to it.
            long before = Ops.ViewerState().Frame;
            Ops.ViewerCommand(command);
            // The command is queued onto the UI thread; settle so the reported position is its result.
            DateTime until = DateTime.UtcNow.AddSeconds(2);
            // Bounded at 2 seconds. If the command never takes effect, the loop still exits and
            // the current state is returned.
            while (DateTime.UtcNow < until)
            {
                await Task.Delay(50, ct);
                AppViewerState s = Ops.ViewerState();
                // Each action has its own test for having landed. A seek past the end is accepted
                // once playback rests on the last frame, for example frame 99 of 100. A step that
                // is already at frame 0 or at the last frame counts as done. Unknown actions count
                // as done at once.
                bool moved = command.Action switch
                {
                    "seek" => s.Frame == command.Frame || (s.TotalFrames > 0 && command.Frame >= s.TotalFrames && s.Frame == s.TotalFrames - 1),
                    "step" => s.Frame != before || (command.Frames < 0 ? s.Frame == 0 : s.Frame == s.TotalFrames - 1),
                    "play" or "shuttle" => s.Playing,
                    "pause" => !s.Playing,
                    _ => true,
                };
                if (moved) break;
            }
            return Ops.ViewerState();
        });

    public async Task<AppFrame> GrabAsync(int maxWidth, CancellationToken ct)
    {
        (bool ok, RaldenixImage img, long frame, AppViewerState state) =
            await Dispatcher.UIThread.InvokeAsync(() =>
            { bool ok = Ops.TryGrabViewer(out RaldenixImage img, out long frame); return (ok, img, frame, Ops.ViewerState()); });
        // Both branches give the same code. Only the message differs: the blocking reason when one
        // exists, otherwise a hint to open a package.
        if (!ok)
            throw new AgentRefusal(state.Blocked is { Length: > 0 } ? "no_picture" : "no_picture",
                  state.Blocked is { Length: > 0 } ? "There is no picture on screen: " + state.Blocked
                      : "There is no picture on screen in the Viewer. Open a package with viewer_open first.");
        // Full decode and scale off the UI thread.
        return await Task.Run(() => EncodeJpeg(img, frame, state.Timecode, maxWidth), ct);
    }

    internal static AppFrame EncodeJpeg(RaldenixImage img, long frame, string? tc, int maxWidth)
    {
        (byte[] jpeg, int w, int h) = SelreRa.Avalonia.Common.Agent.AgentWindowCapture.EncodeJpeg(img, maxWidth);
        // Carries both the encoded size and the source size, so the agent can map coordinates on
        // the scaled JPEG back to the full frame.
        return new AppFrame(jpeg, w, h, img.Width, img.Height, frame, tc);
    }

    AppPlaybackHealth IAppViewer.Health(double windowSeconds) => OnUi(() => Ops.ViewerHealth(windowSeconds));

    Task<SelreRa.Core.Imaging.FrameSaveOutcome> IAppViewer.SaveFrameAsync(
        SelreRa.Core.Imaging.FrameSaveRequest r, CancellationToken ct) =>
        Dispatcher.UIThread.InvokeAsync(() => Ops.SaveFrameAsync(r));

    public Task<AppPlaybackHealth> TestPlaybackAsync(Func<AgentRefusal?> recheck, CancellationToken ct) =>
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            Recheck(recheck, ct);
            _note("[agent] Test Playback started");
            // The test moves the playhead. The loop below waits up to 3 seconds for it to come
            // back to the frame it started on before reporting.
            long back = Ops.ViewerState().Frame;
            AppPlaybackHealth h = await Ops.ViewerTestAsync(ct);
            DateTime until = DateTime.UtcNow.AddSeconds(3);
            while (Ops.ViewerState().Frame != back && DateTime.UtcNow < until)
                await Task.Delay(50, ct);
            _note($"[agent] Test Playback: {h.Headline}");
            return h;
        });

    // IAppTools -----------------------------------------------------------------------------------------
    // The Proxy Library through the window's own code paths, so the same summaries, guards and progress
    // show on the screen and the agent's readback is identical.

    public IAppTools? AppTools => _viewer != null ? this : null;

    /// <summary>
    /// The first matching flag wins: active, stale, locked, offline, orphaned, then ready. The
    /// detail text follows the same order, and a ready or active row carries no reason.
    /// </summary>
    private static AppProxyRow RowOf(ProxyLibraryRow r) => new(
        r.FilePath, r.Title, r.Detail, r.SizeBytes,
        r.IsActive ? "active" : r.IsStale ? "stale" : r.IsLocked ? "locked" : r.IsOffline ? "offline" : r.IsOrphaned ? "orphaned" : "ready",
        r.CanActivate,
        r.IsStale ? r.StaleReason : r.IsLocked ? r.LockText : r.IsOffline ? r.OfflineReason : r.IsOrphaned ? "Its source package is no longer where it was made." : null);

    private AppProxyList ProxiesOnUi()
    {
        // The library is refreshed from disk before the rows are read, so the listing reflects the
        // folder now and not the last refresh.
        _vm.RefreshProxyLibrary();
        return new AppProxyList(
            string.IsNullOrWhiteSpace(_vm.SourcePath) ? null : _vm.SourcePath,
            MainWindowViewModel.ResolveProxyDir(),
            _vm.ProxyLibrarySummary,
            _vm.IsGeneratingProxy,
            _vm.ProxyRowsCurrent.Select(RowOf).ToList(),
            _vm.ProxyRowsOther.Select(RowOf).ToList());
    }

    public AppProxyList Proxies() => OnUi(ProxiesOnUi);

    /// `done_with_failures`: the run finished and some frames could not be written, which is reported
    /// as failures rather than a refusal. running/done/failed match the export vocabulary.
    private AppProxyRun? RunOnUi()
    {
        ProxyRunSnapshot? s = _vm.ProxyRun;
        if (s == null) return null;
        // Any state not listed here, including one added later, reads as "canceled".
        string state = s.State switch
        {
            ProxyRunState.Running => "running",
            ProxyRunState.Done => "done",
            ProxyRunState.DoneWithFailures => "done_with_failures",
            ProxyRunState.Failed => "failed",
            _ => "canceled",
        };
        var reels = s.Items.Select(i => i.Item2).ToList();
        return new AppProxyRun(state, s.Headline, s.Detail, s.Counts, s.Fraction, s.Remaining,
            _vm.ShowPlaylistProxyRun, reels);
    }

    public AppProxyRun? ProxyRun() => OnUi(RunOnUi);

    public Task<AppProxyRun> CreateProxyAsync(string packagePath, int cplIndex, TimeSpan wait,
        Func<AgentRefusal?> recheck, CancellationToken ct) =>
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            Recheck(recheck, ct);
            // A playlist batch counts as busy too, since a batch also produces proxies.
            if (_vm.IsGeneratingProxy || _vm.IsBatchRunning)
                throw new AgentRefusal("proxy_busy", "SelreRa DCP is already making a proxy; call proxy_status until it finishes.");

            string want = Norm(packagePath);
            await EnsureOpenAsync(want, recheck, ct, "a proxy");
            CheckCompositionIndex(cplIndex);
            if (ChangeCompositionAllowed(cplIndex))
            {
                _vm.SelectedCplIndex = cplIndex;
                // The composition's essence is located asynchronously; give it a moment.
                await Task.Delay(300, ct);
                Recheck(recheck, ct);
            }
            // Wait briefly until a proxy can be made, then report actionable state rather than running a
            // command that would do nothing.
            DateTime ready = DateTime.UtcNow.AddSeconds(15);
            // Polls every 100 ms for up to 15 seconds. Both the view-model flag and the command's
            // own CanExecute must agree.
            while ((!_vm.CanGenerateProxy || !_vm.GenerateProxyCommand.CanExecute(null)) && DateTime.UtcNow < ready)
                await Task.Delay(100, ct);
            Recheck(recheck, ct);
            if (!_vm.CanGenerateProxy || !_vm.GenerateProxyCommand.CanExecute(null))
                throw new AgentRefusal("not_started",
                    _vm.HasEssence
                        ? "SelreRa DCP cannot make a proxy now (a proxy or playlist batch is running, or a show is on air)."
                        : "This composition has no picture essence SelreRa DCP can read, so no proxy can be made.",
                    _vm.ProxyStatus);

            _vm.GenerateProxyCommand.Execute(null);
            // Confirm the render actually started before watching it. It starts asynchronously, and a prior
            // run's terminal snapshot is still on the model until then, so not seeing Generating here means
            // it did not start.
            DateTime started = DateTime.UtcNow.AddSeconds(5);
            // Waits up to 5 seconds for the Generating flag to appear. A render that finishes
            // inside that window is accepted only when its snapshot says done.
            while (!_vm.IsGeneratingProxy && DateTime.UtcNow < started)
                await Task.Delay(50, ct);
            if (!_vm.IsGeneratingProxy)
            {
                AppProxyRun? snap = RunOnUi();
                if (snap == null || snap.State != "done")   // done: an instant run wrote everything already
                    throw new AgentRefusal("not_started",
                        "SelreRa DCP did not start a proxy.", _vm.ProxyStatus);
            }

            _note($"[agent] started a proxy of {Path.GetFileName(want)}");
            DateTime until = DateTime.UtcNow + wait;
            try
            {
                while (_vm.IsGeneratingProxy && DateTime.UtcNow < until)
                    await Task.Delay(250, ct);
            }
            catch (OperationCanceledException) { /* the caller's token */ }
            // A null snapshot is reported as a run that has just begun, so the caller always
            // receives a run state.
            return RunOnUi() ?? new AppProxyRun("running", "Generating proxy", "", "", 0, null, false, Array.Empty<string>());
        });

    /// Publish a proxy from the library through the window's own activation, which refuses whatever
    /// it would refuse the person.
    public Task<AppProxyList> ActivateProxyAsync(string fileName, Func<AgentRefusal?> recheck, CancellationToken ct) =>
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            Recheck(recheck, ct);
            _vm.RefreshProxyLibrary();
            // The current package's rows are searched before the others, and matching is
            // case-sensitive. If both lists hold the same name, the current package's row wins.
            ProxyLibraryRow? row = _vm.ProxyRowsCurrent.FirstOrDefault(r => string.Equals(r.FileName, fileName, StringComparison.Ordinal))
                                   ?? _vm.ProxyRowsOther.FirstOrDefault(r => string.Equals(r.FileName, fileName, StringComparison.Ordinal))
                                   ?? throw new AgentRefusal("not_found", "No proxy of that name is in the proxy folder; call proxy_list.");
            string? refusal = Ops.ActivateProxyRow(row);
            if (refusal != null) throw new AgentRefusal("refused", refusal);
            return ProxiesOnUi();
        }).GetTask();

    // KDM inventory and keys ----------------------------------------------------------------------------
    // The load path is the window's own, and the inventory is read against the open package. A show on
    // the air refuses KDM changes.

    private AppKdmState KdmOnUi()
    {
        // The device certificate is made sure of before the key list is read, so the certificate
        // fields in the state are populated.
        _vm.EnsureDeviceCert();
        var keys = _vm.KdmKeyRows
            .Select(k => new AppKdmKey(k.KeyType, k.KeyId, k.MatchesOpenPackage,
                k.ValidityState.ToString().ToLowerInvariant(), k.ValidityPhrase))
            .ToList();
        return new AppKdmState(
            string.IsNullOrEmpty(_vm.LoadedKdmTitle) ? null : _vm.LoadedKdmTitle,
            _vm.KdmStatus,
            _vm.KdmPackageStatus,
            keys,
            _vm.MissingKeyRows.Select(m => m.KeyId).ToList(),
            _vm.DeviceCertReady && _vm.DeviceCertThumbprint.Length > 0 ? _vm.DeviceCertThumbprint : null,
            _vm.DeviceCertReady ? _vm.DeviceCertValidity : null,
            _vm.HasDeviceCertError ? _vm.DeviceCertError : null)
        { Loaded = _vm.LoadedKdms.ToList(), SignerLink = _vm.KdmSignerLinkValue };
    }

    public AppKdmState Kdm() => OnUi(KdmOnUi);

    public Task<AppKdmState> LoadKdmAsync(string path, Func<AgentRefusal?> recheck, CancellationToken ct) =>
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            Recheck(recheck, ct);
            if (ShowDeckPolicy.Refusal(DeckAction.LoadKdm, _deck()) is { } lock_)
                throw new AgentRefusal("show_lock", lock_);
            // This loads synchronously on the UI thread, so the key rows read just after it
            // already reflect this file.
            Ops.LoadKdmFile(path);
            // A KDM with nothing usable in it is reported as such rather than dressed up as a loaded one.
            if (_vm.KdmKeyRows.Count == 0)
                throw new AgentRefusal("kdm_failed",
                    "The KDM was not loaded; no content key came from it.", _vm.KdmStatus);
            return KdmOnUi();
        }).GetTask();

    public string? DeviceCertificatePem() => OnUi(() => _vm.DeviceCertChainPem());

    // Timed text and cue QC ------------------------------------------------------------------------------
    // Read off the window's own loaded tracks: what is listed here is exactly what cue jumps step among.

    // IAppInspect ---------------------------------------------------------------------------------------

    public IAppInspect? AppInspect => _viewer != null ? this : null;

    private static string Tc(TimeSpan t, double fps)
    {
        // The frames-per-second value is rounded to an integer, with 24 when none is given and
        // never less than 1. For example, 1.5 s at 24 fps is 36 frames, which gives "00:00:01:12".
        int f = Math.Max(1, (int)Math.Round(fps > 0 ? fps : 24));
        long total = (long)Math.Round(t.TotalSeconds * f);
        long seconds = total / f, frames = total % f;
        // Hours are not wrapped at 24, and two digits is only a minimum width.
        return $"{seconds / 3600:00}:{(seconds / 60) % 60:00}:{seconds % 60:00}:{frames:00}";
    }

    public IReadOnlyList<AppTimedTextTrack> TimedText() => OnUi(TimedTextOnUi);

    /// The package currently loaded, and its cues, fetched together on the UI thread: the scan runs off
    /// it and reports into the window later, and a pairing made across the two could name a different
    /// package's tracks in the reply.
    public (string? Package, IReadOnlyList<AppTimedTextTrack> Tracks) LoadedTimedText() => OnUi(() => (_vm.TimedTextFolder, TimedTextOnUi()));

    /// <summary>
    /// The track's index in the list is what identifies a sidecar track, so this projection must
    /// keep the window's track order.
    /// </summary>
    private IReadOnlyList<AppTimedTextTrack> TimedTextOnUi() => _vm.TimedTextTracks
        .Select((t, i) => new AppTimedTextTrack(
            t.DisplayLabel, t.Language, t.Kind.ToString(), t.ReelNumber, t.TimeCodeRateFps,
            t.Events.Length,
            t.Events.Select(e => new AppCue(e.SpotNumber, Tc(e.TimeIn, t.TimeCodeRateFps),
                    Tc(e.TimeOut, t.TimeCodeRateFps), e.Lines.Select(l => l.Text).ToList(), e.IsImage))
                .ToList(),
            t.Warnings.ToList(),
            _vm.IsSidecarTrack(i)))
        .ToList();

    // Diagnostics and window capture ---------------------------------------------------------------------

    /// The tail of the session log, read back from disk so the agent sees the window's own account.
    /// Bounded both ways: only the last 8 MB of the file, at most `lines` lines of it, and `contains`
    /// (a case-insensitive filter) runs over the whole tail.
    public IReadOnlyList<string> LogTail(int lines, string? contains)
    {
        string path = SelreRa.Avalonia.Common.SessionLog.Path;
        if (!File.Exists(path))
            return Array.Empty<string>();
        string text;
        string[] all;
        List<string> hits;
        // The share flags let the log stay readable while the app keeps writing to it, or while it
        // is being rotated away.
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            const long cap = 8L * 1024 * 1024;
            // Files under 8 MB are read whole. Otherwise only the last 8 MB is read, for example
            // starting at 2 MB into a 10 MB file.
            long start = Math.Max(0, fs.Length - cap);
            fs.Seek(start, SeekOrigin.Begin);
            using (var reader = new StreamReader(fs, System.Text.Encoding.UTF8))
            {
                text = reader.ReadToEnd();
                // A seek into the middle of the file almost always lands partway through a line,
                // so everything up to the first newline is dropped.
                if (start > 0)
                { int cut = text.IndexOf('\n'); text = cut >= 0 ? text[(cut + 1)..] : text; }
            }
        }
        all = text.Split('\n');
        hits = new List<string>(lines);
        // Walks from the end, so when the limit is reached the newest matching lines are the ones
        // kept. Blank lines do not count towards the limit. With a lines value of 0, nothing is
        // returned.
        for (int i = all.Length - 1; i >= 0 && hits.Count < lines; i--)
        {
            string line = all[i].TrimEnd('\r');
            if (line.Length == 0)
                continue;
            if (contains != null && line.IndexOf(contains, StringComparison.OrdinalIgnoreCase) < 0)
                continue;
            hits.Add(line);
        }
        // Collected newest first, then reversed so they come back in file order.
        hits.Reverse();
        return hits;
    }

    /// The app window's own surface as a picture, not the screen's: the same pixels the person sees.
    /// It goes through the same downscale and JPEG step as viewer_grab, on a worker thread.
    public async Task<AppFrame> CaptureWindowAsync(int maxWidth, CancellationToken ct)
    {
        // CaptureWindow must run on the UI thread. The JPEG encoding then runs off it.
        RaldenixImage? img = await Dispatcher.UIThread.InvokeAsync(() => Ops.CaptureWindow());
        if (img == null)
            throw new AgentRefusal("no_picture", "The window could not be drawn (it is minimized or not shown).");
        return await Task.Run(() => EncodeJpeg(img.Value, 0, "", maxWidth), ct);
    }

    /// <summary>
    /// The working set is divided by 1 &lt;&lt; 20 to give whole megabytes, with the remainder
    /// truncated.
    /// </summary>
    public (string Player, string Backend, long DroppedFrames) Extra() => OnUi(() => (
        _vm.ActiveTab, AboutWindow.VersionLine, System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 / (1 << 20)));

    // IAppSettings --------------------------------------------------------------------------------------

    public IAppSettings? AppSettings => _viewer != null ? this : null;

    /// Loudness standards as machine id + display text: "auto" first, then every standard.
    private static IReadOnlyList<(string Id, string Display)> LoudnessChoices() =>
        new[] { ("auto", "Auto (by content kind)") }
        .Concat(SelreRa.Core.Audio.LoudnessStandards.All
            .Select(x => (x.Id, $"{x.Family}: {x.Name}")))
        .ToList();

    private AppSettingsState SettingsOnUi()
    {
        var choices = LoudnessChoices();
        // Clamped so a stored index that is out of range still reports a real choice, never an
        // out-of-bounds read.
        int i = Math.Clamp(_vm.LoudnessStandardIndex, 0, choices.Count - 1);
        return new AppSettingsState(choices[i].Id, choices[i].Display, choices, Ops.BufferSetting(),
            Ops.BufferChoices(), _vm.AgentDisabledChecks);
    }
    public AppSettingsState Settings() => OnUi(SettingsOnUi);

    public Task<AppSettingsState> SetAsync(string? loudnessId, int? bufferFrames,
        Func<AgentRefusal?> recheck, CancellationToken ct) =>
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            Recheck(recheck, ct);   // a mutation the person may have turned off after the schema gate ran
            if (loudnessId != null)
            {
                var choices = LoudnessChoices();
                // The match is case-insensitive, and the index stored is the position in this
                // list. Because "auto" is first, 0 means auto.
                int idx = choices.ToList().FindIndex(x => string.Equals(x.Id, loudnessId, StringComparison.OrdinalIgnoreCase));
                if (idx < 0) throw new AgentRefusal("invalid_params", "Unknown loudness standard.");
                _vm.LoudnessStandardIndex = idx;
                _note("[agent] loudness standard set to " + choices[idx].Display);
            }
            if (bufferFrames is { } frames)
                Ops.SetBuffer(frames);
            return SettingsOnUi();
        }).GetTask();

    public Task<string> SupportZipAsync(string? path, CancellationToken ct) =>
        Dispatcher.UIThread.InvokeAsync(() => Ops.SupportZipAsync(path));

    // Export --------------------------------------------------------------------------------------------

    private AppExportState ExportOnUi() => new(_vm.IsExporting, _vm.ExportProgress, _vm.ExportStatus,
        string.IsNullOrWhiteSpace(_vm.ExportOutputPath) ? null : _vm.ExportOutputPath, _vm.ExportContainerExt);
    public AppExportState Export() => OnUi(ExportOnUi);

    public Task<AppExportState> ExportBurnInAsync(string outputPath, TimeSpan wait,
        Func<AgentRefusal?> recheck, CancellationToken ct) =>
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            Recheck(recheck, ct);
            if (_vm.IsExporting) throw new AgentRefusal("export_busy", "SelreRa DCP is already exporting; call export_status.");
            if (!_vm.HasEssence) throw new AgentRefusal("no_picture", "No package with picture essence is open; open one with viewer_open first.");
            // The output path is set before the start, because RunExportAsync reads it from the
            // view model.
            _vm.ExportOutputPath = outputPath;
            // Fire and watch: the export owns its own progress surface, and the agent polls the same
            // state the window's progress strip shows.
            Task run = _vm.RunExportAsync();
            // Confirm it actually started: a start refused by the export's own guards ends without ever
            // exporting, and its status says why.
            DateTime started = DateTime.UtcNow.AddSeconds(3);
            bool exporting = _vm.IsExporting;
            // Waits up to 3 seconds. If the task finished without ever being seen exporting, the
            // start was refused, and the reason is in ExportStatus.
            while (!exporting && !run.IsCompleted && DateTime.UtcNow < started)
            {
                await Task.Delay(50, ct);
                exporting = _vm.IsExporting;
            }
            // A task that is still pending without any exporting having been seen is treated as
            // started, and the wait continues.
            if (!exporting && run.IsCompleted)
                throw new AgentRefusal("not_started", "SelreRa DCP did not start the export.", _vm.ExportStatus);

            _note($"[agent] started a burn-in export to {Path.GetFileName(outputPath)}");
            DateTime until = DateTime.UtcNow + wait;
            try
            {
                while (_vm.IsExporting && DateTime.UtcNow < until)
                    await Task.Delay(250, ct);
            }
            catch (OperationCanceledException) { /* the caller's token */ }
            return ExportOnUi();
        });

    // Version Files -------------------------------------------------------------------------------------

    private AppVfState VfOnUi() => new(
        _vm.AgentIsVf, _vm.VfOvChip,
        _vm.VfBarVisible ? _vm.VfBarMessage : null,
        _vm.VfCanConfirm, _vm.VfStripeErr,
        _vm.AgentOvFolders.ToList());

    public AppVfState Vf() => OnUi(VfOnUi);

    /// Choose the OV a VF points at, or confirm the pairing the window offers, through the window's own
    /// confirm and choose paths.
    public Task<AppVfState> PairOvAsync(string folder, bool confirm,
        Func<AgentRefusal?> recheck, CancellationToken ct) =>
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            Recheck(recheck, ct);
            if (!_vm.AgentIsVf)
                throw new AgentRefusal("not_vf", "The open package is not a Version File; there is no OV to pair.");
            if (confirm)
            {
                // The confirm path refuses when the window offers nothing to confirm, returning
                // the bar's message as context. The folder argument is ignored on this path.
                if (!_vm.VfCanConfirm) throw new AgentRefusal("nothing_to_confirm", "There is no OV waiting to be confirmed.", _vm.VfBarMessage);
                _vm.ConfirmOvPairingCommand.Execute(null);   // the window's own confirm
                _note("[agent] confirmed the OV pairing");
            }
            else
            {
                await _vm.ApplyChosenOvAsync(folder);
                // The trailing '/' is trimmed so a folder path with a final slash still yields its
                // last segment as the name.
                _note($"[agent] chose an OV folder: {Path.GetFileName(folder.TrimEnd('/'))}");
            }
            return VfOnUi();
        });

    // Review --------------------------------------------------------------------------------------------
    // Each mutation is the window's own method, so what lands in the review sidecar is exactly what the
    // human would have done with the same buttons; anything about a package other than the open one is
    // refused.

    public IAppReview? AppReview => _viewer != null ? this : null;

    /// The ReviewState of the package it is about (docs/09-agent-control.md, agent_rule_05), marshalled
    /// onto the window's UI thread the way every other IAppReview mutation is.
    private async Task OnReview(string packageKey, Func<AgentRefusal?> recheck, CancellationToken ct,
        Action<MainWindowViewModel> change) =>
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            Recheck(recheck, ct);
            // A key that matches no loaded review is refused before the change runs, so the
            // sidecar of a closed package is never touched.
            if (_vm.ReviewForKey(packageKey) == null)
                throw new AgentRefusal("not_open", NotOpenReview);
            change(_vm);
            // By this point the change is already in the window. A save error after it is reported
            // as a refusal, but the change is not rolled back.
            if (_vm.ReviewSaveError is { } saveError)
                throw new AgentRefusal("save_failed",
                    "The change was made in the window but the review could not be saved: " + saveError
                    + " It is kept in the window; the person has been told.");
        });

    // What follows is what an agent-made change discards, or refuses to discard:
    // docs/09-agent-control.md, agent_rule_02.

    private const string NotOpenReview =
        "That package is not the one open in the SelreRa DCP window, so its review cannot be "
        + "changed from here. Open it with viewer_open (or run validation_run on it), then try again.";

    public Task SetVerdictAsync(string packageKey, SelreRa.Core.Review.ReviewerDisposition verdict, SelreRa.Core.Review.VerdictReason reason, string? text,
        string by, Func<AgentRefusal?> recheck, CancellationToken ct) =>
        OnReview(packageKey, recheck, ct, vm =>
        {
            // A verdict the person has already decided is refused before setting, so the agent
            // cannot overwrite it.
            if (SelreRa.Core.Review.ReviewAuthorship.RefuseVerdict(vm.ReviewForKey(packageKey)) is { } decided)
                throw new AgentRefusal("person_decision", decided);
            if (vm.SetReviewerVerdict(verdict, reason, text, by) is { } refused)
                throw new AgentRefusal("reason_needed", refused);
            _note("[agent] verdict " + SelreRa.Core.Review.ReviewerVerdicts.Label(verdict) + " (" + by + ")");
        });

    public Task SetChecklistAsync(string packageKey, string item, bool reviewed, string by,
        Func<AgentRefusal?> recheck, CancellationToken ct) =>
        OnReview(packageKey, recheck, ct, vm =>
        {
            // Only unticking is checked for the person's authorship. Ticking an item always goes
            // through to SetChecklistItem.
            if (!reviewed)
            {
                string? refusal = SelreRa.Core.Review.ReviewAuthorship.RefuseChecklistUntick(
                    vm.ReviewForKey(packageKey), item);
                if (refusal != null) throw new AgentRefusal("person_decision", refusal);
            }
            if (!vm.SetChecklistItem(item, reviewed, by))
                throw new AgentRefusal("no_such_item", "That item is not on the checklist.");
        });

    public async Task<string> AddNoteAsync(string packageKey, long frame, SelreRa.Core.Review.NoteCategory category, SelreRa.Core.Review.NoteSeverity severity,
        string text, string by, Func<AgentRefusal?> recheck, CancellationToken ct)
    {
        // the new note's id, for the reply
        string id = "";
        await OnReview(packageKey, recheck, ct, vm =>
        {
            // Read directly, not through OnUi, because this already runs on the UI thread. With a
            // total of 0, the frame is not bounded.
            long total = ((IAppViewer)this).Current().TotalFrames;
            // With 100 frames, frames 0..99 are accepted and 100 is refused as past frame 99.
            if (total > 0 && frame >= total)
                throw new AgentRefusal("invalid_params",
                    $"frame {frame} is past the composition's last frame ({total - 1}).");
            SelreRa.Core.Review.ReviewNote? made =
                vm.AddReviewNote(frame, vm.AgentCompositionFps, category, severity, text, null, by)
                ?? throw new AgentRefusal("invalid_params", "The note was not kept: it needs some text.");
            id = made.Id;
        }).ConfigureAwait(false);
        return id;
    }

    public Task SetNoteStatusAsync(string packageKey, string noteId, SelreRa.Core.Review.NoteStatus status,
        string by, Func<AgentRefusal?> recheck, CancellationToken ct) =>
        OnReview(packageKey, recheck, ct, vm =>
        {
            string? refusal = SelreRa.Core.Review.ReviewAuthorship.RefuseNoteStatus(
                vm.ReviewForKey(packageKey), noteId);
            if (refusal != null) throw new AgentRefusal("person_decision", refusal);
            if (!vm.SetReviewNoteStatus(noteId, status, by))
                throw new AgentRefusal("no_such_note", "There is no note with that id.");
        });

    public Task SetJudgementAsync(string packageKey, SelreRa.Core.DCP.DcpCheckResult finding, SelreRa.Core.Review.FindingStatus status, string reason,
        string by, Func<AgentRefusal?> recheck, CancellationToken ct) =>
        OnReview(packageKey, recheck, ct, vm =>
        {
            string? refusal = SelreRa.Core.Review.ReviewAuthorship.RefuseJudgement(
                vm.ReviewForKey(packageKey), finding);
            if (refusal != null) throw new AgentRefusal("person_decision", refusal);
            if (!vm.SetFindingJudgement(finding, status, reason, by))
                throw new AgentRefusal("reason_needed", "The judgment was not saved: it needs a reason.");
        });
}

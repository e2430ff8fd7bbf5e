/*
 * Partial hooks called by the CommunityToolkit.Mvvm generated property setters after an observable
 * property takes a new value, keeping the window's derived state in step. Most hooks raise
 * PropertyChanged for computed properties or refresh command enablement so bindings re-read them.
 * Some also persist the new value through UserPrefs or start side effects such as dropping a stale
 * audio analysis, refreshing the proxy or KDM panes, or re-rendering metadata. A few handlers
 * assign their own property again to normalise a value: a clamped slate length or a non-empty
 * filter. The setter then runs the handler a second time with the corrected value, and only that
 * pass does the follow-up work.
 */
using Avalonia.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using SelreRa.Avalonia.Common;
using SelreRa.Avalonia.Common.Player;

using SelreRa.Core.Audio;
using System;

namespace SelreRa.DCP.Host.Avalonia;

public partial class MainWindowViewModel : ObservableObject
{
    partial void OnSoloBehaviourIndexChanged(int value)
    {
        // Only index 0 selects only-this-channel. Every other index, including out-of-range ones,
        // falls back to add.
        var mode = value == 0 ? SoloMode.OnlyThisChannel : SoloMode.Add;
        // The mode is stored as the text from SoloRules.Format rather than as the raw index.
        UserPrefs.Set("mixer.solo", SoloRules.Format(mode));
        Log($"[mixer] solo behavior: {(mode == SoloMode.OnlyThisChannel ? "only this channel (S mutes the others)" : "add (console style)")}");
    }

    partial void OnSelectedCplIndexChanged(int value)
    {
        // A null source path is treated as an empty string so the scope checks below always get a
        // string.
        var typed = SourcePath?.Trim() ?? "";

        // A finished analysis is dropped when it belongs to a different package or CPL than the
        // path and index now selected. The same check covers an analysis still in progress, using
        // its target fields, so a late result for the old CPL is not kept.
        var stale = AudioAnalysis != null && !AudioAnalysisScope.Belongs(AudioAnalysisPackage, AudioAnalysisCplIndex, typed, value);
        var staleTarget = IsAnalyzingAudio && !AudioAnalysisScope.Belongs(AudioAnalysisTargetPackage, AudioAnalysisTargetCplIndex, typed, value);
        if (stale || staleTarget)
        {
            DropAudioAnalysis();
        }

        // During playout the picture paths, proxy and composition event are left alone. The
        // metadata re-render below runs in either case.
        if (!IsPlayingOut)
        {
            // The cleared list is raised only when it held paths, so an empty list does not cause
            // redundant notifications.
            if (_pictureMxfPaths.Count > 0)
            {
                _pictureMxfPaths = Array.Empty<string>();
                RaiseEssenceDependents();
            }

            DeactivateProxy();

            CompositionChanged?.Invoke();
        }
        // The new index is passed explicitly rather than read back from the property.
        ReRenderMetadataAsync(value);
    }

    partial void OnActiveTabChanged(string value)
    {
        // The scroll is queued at background priority so it runs after higher-priority dispatcher
        // work queued by the tab switch, not inside this setter. Whether the pending flag is
        // cleared is left to ScrollToFirstProblem.
        if (value == "Checks" && _scrollToProblemPending)
        {
            Dispatcher.UIThread.Post(ScrollToFirstProblem, DispatcherPriority.Background);
        }

        // Each tab flag is re-raised because any of them may flip when the active tab changes.
        OnPropertyChanged(nameof(IsMetadataTab));
        OnPropertyChanged(nameof(IsDcncTab));
        OnPropertyChanged(nameof(IsChecksTab));
        OnPropertyChanged(nameof(IsPreviewTab));
        OnPropertyChanged(nameof(IsResultsTab));
        OnPropertyChanged(nameof(IsToolsTab));
        OnPropertyChanged(nameof(IsPlaylistTab));
        OnPropertyChanged(nameof(IsToolsProxies));
        OnPropertyChanged(nameof(IsToolsKdm));
        OnPropertyChanged(nameof(IsToolsExport));

        // The tools sub-section flags raised just above are read back here. The matching pane
        // refreshes only when it has just become the visible one.
        if (IsToolsProxies)
        {
            RefreshProxyLibrary();
        }
        if (IsToolsKdm)
        {
            RefreshKdmState();
        }
    }

    partial void OnToolsSectionChanged(string value)
    {
        OnPropertyChanged(nameof(IsToolsProxies));
        OnPropertyChanged(nameof(IsToolsKdm));
        OnPropertyChanged(nameof(IsToolsExport));

        // This mirrors the tab handler, so a pane refreshes whether the tab or the section is the
        // one that changes.
        if (IsToolsProxies)
        {
            RefreshProxyLibrary();
        }

        if (IsToolsKdm)
        {
            RefreshKdmState();
        }
    }

    // ---- Export (Tools ▸ Export) ----

    partial void OnIsBatchRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(CanGenerateProxy));
        OnPropertyChanged(nameof(CanStartBatch));
    }

    partial void OnIsPlayingOutChanged(bool value)
    {
        // Playout start and stop gate package changes, proxy, export, batch and playlist editing.
        // Each dependent flag and command must be re-evaluated or its button keeps a stale enabled
        // state.
        OnPropertyChanged(nameof(CanChangePackage));
        OnPropertyChanged(nameof(CanGenerateProxy));
        OnPropertyChanged(nameof(CanRunExport));
        OnPropertyChanged(nameof(CanStartBatch));
        ((IRelayCommand)RunCommand).NotifyCanExecuteChanged();
        CloseDcpCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanEditPlaylist));
        RemovePlaylistItemCommand.NotifyCanExecuteChanged();
        MovePlaylistItemUpCommand.NotifyCanExecuteChanged();
        MovePlaylistItemDownCommand.NotifyCanExecuteChanged();
        ClearPlaylistCommand.NotifyCanExecuteChanged();
    }

    // ---- Transport ----

    partial void OnTransportLockedChanged(bool value) => NotifyTransport();
    /// <summary>
    /// Every transport flag funnels into one NotifyTransport call, so a change to any flag
    /// refreshes the whole transport state.
    /// </summary>
    partial void OnPlayoutStandbyChanged(bool value) => NotifyTransport();
    partial void OnPlayoutHeldChanged(bool value) => NotifyTransport();
    partial void OnShowPreparingChanged(bool value) => NotifyTransport();
    partial void OnPlayoutActiveChanged(bool value) => NotifyTransport();
    partial void OnPlayoutShowActiveChanged(bool value) => NotifyTransport();

    partial void OnVfOvChipChanged(string? value)
    {
        OnPropertyChanged(nameof(HasVfOvChip));
    }

    // ---- Proxies ----

    partial void OnIsGeneratingProxyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanStartBatch));
    }

    partial void OnProxyAudioLayoutIndexChanged(int value)
    {
        // The index is persisted as it stands, with no range check.
        UserPrefs.Set("proxy.audioLayout", value);
        OnPropertyChanged(nameof(ExportSummary));
    }

    // ---- Audio ----

    partial void OnAutoAnalyzeAudioChanged(bool value)
    {
        UserPrefs.Set("audio.autoAnalyze", value);
    }

    partial void OnLoudnessStandardIndexChanged(int value)
    {
        // While the loudness override is set, the standard changes for this session only and the
        // saved preference is kept.
        if (!_loudnessDevOverride)
        {
            UserPrefs.Set("audio.loudnessStandard", LoudnessStandardId);
        }
        // The verdict is re-applied to the current analysis whichever branch ran above.
        // AudioAnalysis may be null here.
        ApplyLeqMVerdict(AudioAnalysis);
    }

    partial void OnMonitorDiscreteChanged(bool value)
    {
        // Unlike the other boolean preferences, this one is stored as 1 or 0.
        UserPrefs.Set("audio.monitorDiscrete", value ? 1 : 0);
        // The mixer picks up the new monitoring mode immediately, not only at the next launch.
        AudioMix.MonitorDiscrete = value;
    }

    /// <summary>
    /// Each overlay and resolution toggle is routed through NoteExportEdited.
    /// </summary>
    partial void OnExportShowIdentityChanged(bool value) => NoteExportEdited();
    partial void OnExportShowTimecodeChanged(bool value) => NoteExportEdited();
    partial void OnExportShowWatermarkChanged(bool value) => NoteExportEdited();
    partial void OnExportShowProvenanceChanged(bool value) => NoteExportEdited();
    partial void OnExportResIndexChanged(int value) => NoteExportEdited();

    /// <summary>
    /// The reveal command's enablement follows the last exported path.
    /// </summary>
    partial void OnLastExportedPathChanged(string value) => RevealExportedCommand.NotifyCanExecuteChanged();


    partial void OnExportStatusMessageChanged(string value)
    {
        OnPropertyChanged(nameof(HasExportStatus));
    }

    partial void OnDepVersionChanged(string value)
    {
        OnPropertyChanged(nameof(IsDepReady));
        OnPropertyChanged(nameof(DepBadge));
    }

    partial void OnDepMissingMessageChanged(string? value)
    {
        OnPropertyChanged(nameof(ShowDepMissing));
    }

    // ---- Package strip ----

    partial void OnPackageTitleChanged(string value)
    {
        // A title change can open or close a package, so presence, strip, empty-state and
        // idle-monitor state are all refreshed together.
        OnPropertyChanged(nameof(HasPackage));
        OnPropertyChanged(nameof(ShowPackageStrip));
        RaiseEmptyStates();
        RunMonitorIdle();
        OnPropertyChanged(nameof(ShowEmptyState));
    }

    partial void OnPackageTypeChipChanged(string? value)
    {
        OnPropertyChanged(nameof(HasPackageType));
    }

    // ---- The unopened panes ----

    partial void OnShowLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ShowDcncEmpty));
        RaiseEmptyStates();
        // The raw loading request is forwarded separately from the empty-state notifications
        // above.
        SetLoadingWanted(value);
    }

    partial void OnPackageProblemChanged(string? value)
    {
        // A package problem changes open state, empty texts, idle monitoring and the KDM package
        // status all at once.
        OnPropertyChanged(nameof(HasPackageProblem));
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(IsPackageOpen));
        OnPropertyChanged(nameof(MetadataEmptyText));
        OnPropertyChanged(nameof(DcncEmptyText));
        RaiseEmptyStates();
        RunMonitorIdle();
        RecomputeKdmPackageStatus();
    }

    partial void OnLoadingVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowPackageStrip));
        // Clearing the text when the indicator hides stops an old message from showing the next
        // time it appears.
        if (!value) LoadingText = null;
    }

    partial void OnIsOpeningChanged(bool value)
    {
        OnPropertyChanged(nameof(IsChecking));
    }

    // ---- Export summary (the composed plan) ----

    partial void OnExportOverlayBandChanged(bool value)
    {
        OnPropertyChanged(nameof(ExportSummary));
    }

    partial void OnExportSlateChanged(bool value)
    {
        // Turning the slate off clears any acceptance. Turning it on does not set it, so the slate
        // must be accepted again.
        if (!value) ExportSlateAccepted = false;
        OnPropertyChanged(nameof(ExportSummary));
        OnPropertyChanged(nameof(ExportSlateNote));
    }

    partial void OnExportSlateSecondsChanged(int value)
    {
        // Worked example: 15 clamps to 10 and the property is set to 10. That second call passes
        // the check and does the work below, so out-of-range values never reach the summary.
        var clamped = Math.Clamp(value, 2, 10);
        if (clamped != value)
        {
            ExportSlateSeconds = clamped;   // re-enters with the clamped value
            return;
        }
        // Any change to the slate length invalidates a previous acceptance.
        ExportSlateAccepted = false;
        OnPropertyChanged(nameof(ExportSummary));
        OnPropertyChanged(nameof(ExportSlateNote));
        OnPropertyChanged(nameof(ExportPreRollSeconds));
    }

    partial void OnExportShowSubtitlesChanged(bool value)
    {
        OnPropertyChanged(nameof(ExportSubtitleNote));
        OnPropertyChanged(nameof(ExportSummary));
    }

    partial void OnExportSubtitleIndexChanged(int value)
    {
        OnPropertyChanged(nameof(ExportSubtitleNote));
        OnPropertyChanged(nameof(ExportSummary));
    }

    partial void OnExportRecipientChanged(string value)
    {
        OnPropertyChanged(nameof(ExportSummary));
    }

    partial void OnExportWriteManifestChanged(bool value)
    {
        // Manifest and notes are only persisted, with no summary refresh. The clean option below
        // also updates the summary.
        UserPrefs.Set("export.manifest", value);
    }

    partial void OnExportWriteNotesChanged(bool value)
    {
        UserPrefs.Set("export.notes", value);
    }

    partial void OnExportWriteCleanChanged(bool value)
    {
        UserPrefs.Set("export.clean", value);
        OnPropertyChanged(nameof(ExportSummary));
    }

    partial void OnExportPresetIndexChanged(int value)
    {
        // Only the custom-preset flag depends on the preset index here.
        OnPropertyChanged(nameof(IsExportCustom));
    }

    // ---- Review notes (Tools ▸ Notes) ----

    partial void OnNoteStatusFilterChanged(string value)
    {
        // An empty selection is replaced with the first choice. That assignment re-enters this
        // handler, which then runs FilterChanged with the replacement value.
        if (string.IsNullOrEmpty(value))
        {
            NoteStatusFilter = NoteStatusChoices[0];
            return;
        }
        FilterChanged();
    }

    partial void OnNoteSeverityFilterChanged(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            // The same fallback as the status filter, using the first severity choice.
            NoteSeverityFilter = NoteSeverityChoices[0];
            return;
        }
        FilterChanged();
    }

    partial void OnNoteAuthorFilterChanged(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            // An empty author falls back to AnyAuthor rather than to a list entry.
            NoteAuthorFilter = AnyAuthor;
            return;
        }
        FilterChanged();
    }

    partial void OnNoteAssignedToMeChanged(bool value) => FilterChanged();

    partial void OnNoteSearchChanged(string value) => FilterChanged();

    // ---- Read failure ----

    partial void OnReadProblemTextChanged(string? value)
    {
        OnPropertyChanged(nameof(HasReadProblem));
    }

    partial void OnRunMonitorChanged(RunMonitorSnapshot? value)
    {
        OnPropertyChanged(nameof(ShowBusyStrip));
        // The strip visibility is raised before its content is refreshed for the new snapshot,
        // which may be null.
        RefreshBusyStrip();
    }
}

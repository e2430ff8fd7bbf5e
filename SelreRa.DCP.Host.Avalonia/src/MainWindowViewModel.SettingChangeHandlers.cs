/*
 * Partial change hooks for the main window view model's observable properties. A new source path
 * resets playback notices and manages the package swap hold. It also invalidates the previous run
 * and starts refreshing CPL choices. Busy, filter and severity changes refresh command
 * availability or rebuild the displayed rows. Most setting toggles are saved to UserPrefs and
 * logged.
 */
using System;
using System.IO;

using CommunityToolkit.Mvvm.ComponentModel;

using SelreRa.Avalonia.Common;
using SelreRa.Avalonia.Common.Interaction;

namespace SelreRa.DCP.Host.Avalonia;

public partial class MainWindowViewModel : ObservableObject
{
    partial void OnSourcePathChanged(string value)
    {
        RunCommand.NotifyCanExecuteChanged();
        ClearPlaybackBlocked();
        PlaybackWarning = null;
        HeaderNotice = null;

        // Trimming and null-coalescing make null or whitespace-only input count as "not a folder";
        // for example "  " becomes "" and isFolder stays false.
        var path = value?.Trim() ?? "";
        var isFolder = path.Length > 0 && Directory.Exists(path);

        // A path that is not an existing folder always releases the hold, while a folder only
        // takes it when a package is already loaded.
        if (!isFolder)
        {
            ReleasePackageSwapHold();
        }

        if (isFolder && HasPackage)
        {
            BeginPackageSwapHold();
        }

        if (isFolder)
        {
            InfoStripLoading(path);
        }

        InvalidatePreviousRun(isFolder);
        // The task is stored, not awaited, and receives the untrimmed value.
        AgentCplProbe = RefreshCplChoicesAsync(value);
    }

    partial void OnStatusChanged(string value)
    {
        // Segments stay only while Status still equals, ordinally, the text they were built for.
        if (StatusSegments != null && !string.Equals(value, _segmentsStatus, StringComparison.Ordinal))
        {
            StatusSegments = null;
        }
    }

    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged("ShowBusyStrip");
        RefreshBusyStrip();
        RunCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
        OnPropertyChanged("IsChecking");
        RaiseEmptyStates();
    }

    partial void OnCheckFilterChanged(string value)
    {
        // Rows are rebuilt from the last report if one exists, otherwise from the catalog.
        // Failures are logged and shown in Status so the property setter does not throw.
        try
        {
            if (_rowsReport is not null)
            {
                BuildCheckRows(_rowsReport, _rowsExecCounts);
            }
            else
            {
                BuildCatalogRows();
            }
        }
        catch (Exception ex)
        {
            Log("[checks] filter rebuild failed: " + ex);
            Status = "Check filter failed: " + ex.Message;
        }
    }

    partial void OnSevErrorOnChanged(bool value) => ApplyFindingFilter();

    partial void OnSevWarnOnChanged(bool value) => ApplyFindingFilter();

    partial void OnSevInfoOnChanged(bool value) => ApplyFindingFilter();

    partial void OnSevNoteOnChanged(bool value) => ApplyFindingFilter();

    partial void OnShowGuidanceChanged(bool value)
    {
        UserPrefs.Set("guidance.on", value);
    }

    partial void OnCheckUpdatesOnStartupChanged(bool value)
    {
        UserPrefs.Set("updates.checkOnStartup", value);
        // Listeners are notified only after the preference is saved.
        CheckUpdatesOnStartupApplied?.Invoke(value);
    }

    partial void OnShowTooltipsChanged(bool value)
    {
        // Unlike its neighbours, this toggle is not persisted here.
        TooltipSwitch.Enabled = value;
    }

    partial void OnShowPlaybackWarningsChanged(bool value)
    {
        UserPrefs.Set("playback.warnings", value);
        // Turning warnings off clears the current one, but turning them back on does not restore
        // it.
        if (!value)
        {
            PlaybackWarning = null;
        }

        Log("[health] playback warnings " + (value ? "on" : "off"));
    }

    partial void OnScrubSnapChanged(bool value)
    {
        UserPrefs.Set("scrub.snap", value);
        Log("[transport] snapping " + (value ? "on" : "off"));
    }

    partial void OnScrubSnapNotesChanged(bool value)
    {
        UserPrefs.Set("scrub.snapnotes", value);
        Log("[transport] snapping to review notes " + (value ? "on" : "off"));
    }

    partial void OnDimWhilePlayingChanged(bool value)
    {
        UserPrefs.Set("playback.dimchrome", value);
        Log("[viewer] dim the interface while playing " + (value ? "on" : "off"));
    }

    partial void OnSilenceLevelDbChanged(decimal? value)
    {
        // This saves SilenceLevel rather than the incoming value. The "0" format logs whole
        // numbers, so -40.6 appears as -41.
        UserPrefs.Set<double>("silence.level", SilenceLevel);
        Log("[viewer] silence level " + SilenceLevel.ToString("0") + " dBFS");
    }

    partial void OnSilenceMinSecondsChanged(decimal? value)
    {
        UserPrefs.Set<double>("silence.minseconds", SilenceMin);
        Log("[viewer] silence minimum " + SilenceMin.ToString("0") + " s");
    }
}

/*
 * Holds the main window's bindable state: KDM and device-certificate status text, the signer tone
 * and its derived flags, playback block and warning messages, saved user preferences, navigation
 * tab and tools section, the playlist and batch progress. The CommunityToolkit source generator
 * turns each partial [ObservableProperty] into a notifying property. It calls the matching
 * On...Changed hook only when a new value differs from the old one. The hooks here persist
 * preferences through SaveSettings, refresh dependent titles, or stop playback when navigation
 * moves away.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelreRa.Asdcp;
using SelreRa.Asdcp.Crypto;
using Avalonia;
using Avalonia.Styling;
using SelreRa.Avalonia.Common.Chrome;
using SelreRa.Avalonia.Common.Preview;
using Avalonia.Platform.Storage;
using SelreRa.Core.Audio;
using SelreRa.Core.Dcp;
using SelreRa.Core.DCP;
using SelreRa.Core.Kdm;
using SelreRa.Core.Playback;
using SelreRa.Host.Avalonia;

using AudioMxfPath = SelreRa.Core.Audio.MxfPath;

namespace SelreRa.DCP.Host.Avalonia;

public partial class MainWindowViewModel : ObservableObject
{
    [ObservableProperty] public partial SummaryTip InfoPillTip { get; set; } = new() { Label = "Info", Checks = [] };
    [ObservableProperty] public partial SummaryTip NotePillTip { get; set; } = new() { Label = "Note", Checks = [] };

    [ObservableProperty] public partial string ResultsPassedLine { get; set; } = "";

    [ObservableProperty] public partial IReadOnlyList<DcpChannel> ResolvedChannels { get; set; } = [];
    [ObservableProperty] public partial bool DeviceCertReady { get; set; } = false;
    [ObservableProperty] public partial string DeviceCertSubject { get; set; } = "";
    [ObservableProperty] public partial string DeviceCertThumbprint { get; set; } = "";
    [ObservableProperty] public partial string DeviceCertValidity { get; set; } = "";
    /// <summary>
    /// HasDeviceCertError is computed and has no setter of its own, so this attribute is what makes
    /// the UI re-read it whenever the error text changes.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasDeviceCertError))] public partial string DeviceCertError { get; set; } = "";
    public bool HasDeviceCertError => !string.IsNullOrEmpty(DeviceCertError);
    [ObservableProperty] public partial string KdmStatus { get; set; } = "No KDM loaded";
    [ObservableProperty] public partial string LoadedKdmTitle { get; set; } = "";
    [ObservableProperty] public partial string KdmPackageStatus { get; set; } = "";
    [ObservableProperty] public partial string KdmSignerLine { get; set; } = "Signing certificate: not confirmed";
    /// <summary>
    /// Each of the four flags below compares the tone to one literal, so "Ok" makes only
    /// KdmSignerIsVerified true, and any unlisted string makes all four false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KdmSignerIsPlain))]
    [NotifyPropertyChangedFor(nameof(KdmSignerIsVerified))]
    [NotifyPropertyChangedFor(nameof(KdmSignerIsAdvisory))]
    [NotifyPropertyChangedFor(nameof(KdmSignerIsMismatch))]
    public partial string KdmSignerTone { get; set; } = "None";

    public bool KdmSignerIsPlain => KdmSignerTone == "None";
    public bool KdmSignerIsVerified => KdmSignerTone == "Ok";
    public bool KdmSignerIsAdvisory => KdmSignerTone == "Advisory";
    public bool KdmSignerIsMismatch => KdmSignerTone == "Mismatch";

    /// <summary>
    /// Change notification is forwarded to HasPlaybackBlocked so bindings that test for a reason
    /// refresh together with the text.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasPlaybackBlocked))] public partial string? PlaybackBlockedReason { get; set; }

    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasPlaybackWarning))] public partial string? PlaybackWarning { get; set; }
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasHeaderNotice))] public partial string? HeaderNotice { get; set; }
    public bool HasHeaderNotice => !string.IsNullOrEmpty(HeaderNotice);
    [ObservableProperty]
    public partial bool ShowPlaybackWarnings { get; set; } = true;

    /// <summary>
    /// Every preference hook in this group calls SaveSettings on each distinct change, so toggling
    /// a value twice writes settings twice.
    /// </summary>
    partial void OnShowPlaybackWarningsChanged(bool value) => SaveSettings();

    [ObservableProperty] public partial bool ScrubSnap { get; set; } = true;
    partial void OnScrubSnapChanged(bool value) => SaveSettings();

    [ObservableProperty] public partial bool ScrubSnapNotes { get; set; }
    partial void OnScrubSnapNotesChanged(bool value) => SaveSettings();

    [ObservableProperty] public partial bool DimWhilePlaying { get; set; } = true;
    partial void OnDimWhilePlayingChanged(bool value) => SaveSettings();

    /// <summary>
    /// Null is a legal value here, and clearing the field still fires the hook and saves.
    /// </summary>
    [ObservableProperty] public partial decimal? SilenceLevelDb { get; set; }
    partial void OnSilenceLevelDbChanged(decimal? value) => SaveSettings();

    [ObservableProperty] public partial decimal? SilenceMinSeconds { get; set; }
    partial void OnSilenceMinSecondsChanged(decimal? value) => SaveSettings();

    [ObservableProperty] public partial int SoloBehaviourIndex { get; set; }
    /// <summary>
    /// Settings are saved first, then the mixer is rebuilt from the current selection under the new
    /// solo behaviour index.
    /// </summary>
    partial void OnSoloBehaviourIndexChanged(int value)
    {
        SaveSettings();
        UpdateMixerFromSelection();
    }

    [ObservableProperty] public partial bool PlaybackBlockedByKdm { get; set; }
    /// <summary>
    /// Starts at -1, below every valid list index.
    /// </summary>
    [ObservableProperty] public partial int SelectedCplIndex { get; set; } = -1;
    [ObservableProperty] public partial string ActiveTab { get; set; } = "Test";
    /// <summary>
    /// NavHeaderTitle depends on the tab, so it is re-announced here; leaving "Out" for any tab
    /// stops playback, while entering "Out" only calls UpdateSoloWarning.
    /// </summary>
    partial void OnActiveTabChanged(string value)
    {
        OnPropertyChanged(nameof(NavHeaderTitle));
        if (value != "Out")
            StopPlayback();
        else
            UpdateSoloWarning();
    }
    [ObservableProperty] public partial string ToolsSection { get; set; } = "inspect";
    /// <summary>
    /// Playback survives only in the "dtsas" and "silence" sections; switching to "inspect", for
    /// example, stops it before the header title is refreshed.
    /// </summary>
    partial void OnToolsSectionChanged(string value)
    {
        if (value != "dtsas" && value != "silence") StopPlayback();
        OnPropertyChanged(nameof(NavHeaderTitle));
    }

    public SelreRa.Core.Logging.EventLogService? EventLog { get; set; }
    public ICommand? OpenGitHubCommand { get; set; }
    /// <summary>
    /// Get-only, so bindings always see the same collection instance and track changes through its
    /// own add and remove notifications.
    /// </summary>
    public ObservableCollection<PlaylistItem> Playlist { get; } = [];
    [ObservableProperty] public partial PlaylistItem? SelectedPlaylistItem { get; set; }
    [ObservableProperty] public partial bool PlaylistDirty { get; set; }

    [ObservableProperty]
    public partial bool IsBatchRunning { get; set; }
    [ObservableProperty] public partial int BatchProgress { get; set; }

    /// <summary>
    /// A plain field rather than an observable property, so setting it raises no change
    /// notification.
    /// </summary>
    private bool _batchCancelRequested;
}

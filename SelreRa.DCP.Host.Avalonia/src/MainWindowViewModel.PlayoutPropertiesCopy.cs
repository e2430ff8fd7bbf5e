/*
 * Holds the window's titlebar, playout, transport and verification display state as fields that
 * the CommunityToolkit source generator turns into public properties raising PropertyChanged, so
 * bound views update whenever a value changes. The fields carry only starting values and contain
 * no logic of their own.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SelreRa.DCP.Host.Avalonia;

public partial class MainWindowViewModel : ObservableObject
{
    // ── Batch status (titlebar) ──────────────────────────────────────────────
    [ObservableProperty] private string _batchStatus = "No batch · example-report";

    // ── Playout state ─────────────────────────────────────────────────────────
    [ObservableProperty] private int _playoutIndex = -1;
    /// <summary>
    /// Starts at -1 rather than 0, so the default cannot be mistaken for a real first position.
    /// </summary>
    [ObservableProperty] private bool _isPlayingOut;

    // Transport controls stay locked until the show is verified.
    [ObservableProperty] private bool _transportLocked = true;
    [ObservableProperty] private bool _loopShow;
    [ObservableProperty] private bool _playoutStandby;
    [ObservableProperty] private bool _holdAfterItem;
    [ObservableProperty] private bool _playoutHeld;
    /// <summary>Transient "Preparing…" indicator during the pre-roll.</summary>
    [ObservableProperty] private bool _showPreparing;
    [ObservableProperty] private bool _producerMonitorOn;
    [ObservableProperty] private bool _producerMonitorAvailable;
    [ObservableProperty] private bool _playoutPreviewOnly;
    [ObservableProperty] private string _playoutStatus = "Idle";
    [ObservableProperty] private bool _testSignalOn;
    [ObservableProperty] private bool _playoutActive;
    [ObservableProperty] private bool _playoutShowActive;
    [ObservableProperty] private double _playoutItemProgress;
    /// <summary>
    /// Elapsed clocks start as four zeroed two-digit fields, so the text keeps the same width
    /// before playout begins.
    /// </summary>
    [ObservableProperty] private string _playoutItemClock = "00:00:00:00";
    [ObservableProperty] private double _playoutShowProgress;
    [ObservableProperty] private string _playoutShowClock = "00:00:00:00";
    /// <summary>
    /// Remaining show time starts with a leading minus, which sets it apart from the two elapsed
    /// clocks.
    /// </summary>
    [ObservableProperty] private string _playoutShowRemain = "-00:00:00:00";

    [ObservableProperty] private string _playoutNext = "End";
    [ObservableProperty] private string _skippedHeader = "Skipped: none";

    [ObservableProperty] private bool _canExport;
    [ObservableProperty] private string _vfOvChip = "";

    [ObservableProperty] private bool _vfBarVisible;
    [ObservableProperty] private string _vfBarMessage = "";
    [ObservableProperty] private bool _vfCanConfirm;
    /// <summary>
    /// Warning and error are separate flags rather than one state, so both can be true at the same
    /// time.
    /// </summary>
    [ObservableProperty] private bool _vfStripeWarn;
    [ObservableProperty] private bool _vfStripeErr;
    [ObservableProperty] private string _vfLocateLabel = "nothing to locate · this build";
    [ObservableProperty] private bool _vfOvMissing;
    [ObservableProperty] private string _vfOvTooltip = "";

    /// <summary>
    /// Setting DirectPreview also raises PropertyChanged for CanPreview, so anything bound to
    /// CanPreview re-reads it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPreview))]
    private bool _directPreview;
}

/*
 * Hosts the main window for opening, checking and previewing DCP packages, and wires a view model
 * to the screen once it arrives as the DataContext. Attach subscribes to that model's events and
 * property changes, then builds the playlist actions, the agent bridge, the agent host and the
 * update controller around it. The preview decodes one frame at a time through a shared
 * still-frame reader on a worker thread, or hands playback to a proxy player while a proxy file is
 * active. Results are posted back to the UI thread, where a serial number throws away stale
 * decodes. The window also implements IViewerOps, so the bridge can play, seek, grab frames and
 * measure playback health. Settings handlers persist choices in UserPrefs, and closing the window
 * stops playback, closes the reader, can delete proxy files and flushes the preferences.
 */
using System.Diagnostics;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SelreRa.Agent;
using SelreRa.Avalonia.Common;
using SelreRa.Avalonia.Common.Agent;
using SelreRa.Avalonia.Common.Controls;
using SelreRa.Avalonia.Common.Manual;
using SelreRa.Avalonia.Common.Player;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.Avalonia.Common.Video;
using SelreRa.Core.Common;
using SelreRa.Core.DCP;
using SelreRa.Core.Decode;
using SelreRa.Core.Imaging;
using SelreRa.Core.Keys;
using SelreRa.Core.Updates;

namespace SelreRa.DCP.Host.Avalonia;

/// <summary>
/// The program's window: the package bar, the tabs the view model names, and the preview player.
/// It owns the agent bridge, the playlist actions and the agent host, and is the player they drive.
/// </summary>
public partial class MainWindow : Window, IViewerOps
{
    /// <summary>
    /// Starts every window title and is handed to the update controller as the product name.
    /// </summary>
    private const string ProductName = "SelreRa DCP";

    /// <summary>
    /// Set only by Attach; almost every handler below returns early or does nothing while it is
    /// null.
    /// </summary>
    private MainWindowViewModel? _vm;
    private HostAppBridge? _bridge;
    private PlaylistActions? _playlist;
    private AgentHost? _agentHost;
    private UpdateController? _updates;
    private SettingsWindow? _settings;
    private ManualDock? _manual;

    // The preview player: one frame decoded at a time from the composition's picture reels.
    private DcpStillFrame? _still;
    /// <summary>
    /// The frame under the playhead. ShowFrameAt clamps it to 0..TotalFrames-1 whenever the length
    /// is known.
    /// </summary>
    private long _frame;
    /// <summary>
    /// True from Play until StopPlayback. ShowPlayed drops any frame that arrives after it turns
    /// false.
    /// </summary>
    private bool _playing;
    /// <summary>
    /// The direct decoder used for playback without a proxy. DropStill disposes and clears it
    /// together with the reader it was built for.
    /// </summary>
    private OnDemandDecoder? _player;
    /// <summary>
    /// Non-null while a proxy file is active; Play then drives this player instead of the direct
    /// decoder.
    /// </summary>
    private ProxyPlayer? _proxy;
    /// <summary>
    /// The frame at which the current proxy run started, taken from PlayFrom when Play begins.
    /// </summary>
    private long _proxyFrom;
    /// <summary>
    /// The last image put on screen, whether from a still decode or from playback; TryGrabViewer
    /// hands it out.
    /// </summary>
    private RaldenixImage? _shown;
    /// <summary>
    /// The frame of _shown, or -1 when nothing has been shown since the last composition change or
    /// forget.
    /// </summary>
    private long _shownFrame = -1;
    /// <summary>
    /// The message over the preview when no frame can be shown, or null while the picture is
    /// visible.
    /// </summary>
    private string? _blocked;
    /// <summary>
    /// The note line NoteAtPlayhead falls back to when no review note sits on the current frame.
    /// </summary>
    private string _previewNote = "";
    /// <summary>
    /// True while a background decode is in flight. During playback a new request is skipped while
    /// it is set, so decodes never pile up.
    /// </summary>
    private bool _decoding;
    /// <summary>
    /// Incremented for each decode request and by DropStill. A finished decode whose serial no
    /// longer matches is discarded, so only the newest request reaches the screen.
    /// </summary>
    private long _decodeSerial;
    /// <summary>
    /// Raised while UpdateTransport moves the scrub slider. The slider's change handler then
    /// ignores the move; otherwise every redraw would become a Seek that stops playback.
    /// </summary>
    private bool _sliderFromCode;
    /// <summary>
    /// A monotonic clock started with the window. Play records its reading when a proxy run begins.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// The surround colour saved when the colour picker opens, restored if the picker is cancelled,
    /// and null at all other times.
    /// </summary>
    private string? _surroundBefore;

    /// <summary>Appended to the window title, e.g. the evaluation notice.</summary>
    public string TitleSuffix { get; set; } = "";

    /// <summary>
    /// Only controls and window events are wired here. The view model arrives later through
    /// DataContextChanged, so everything that needs it waits for Attach.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Attach(DataContext as MainWindowViewModel);
        // The scrub slider and the transport buttons are found by name inside the Transport bar
        // through Bar.
        Bar<Slider>("ScrubSlider").PropertyChanged += (_, e) =>
        {
            // Only changes to Value count, and only those the user made; moves written by
            // UpdateTransport are filtered out by _sliderFromCode.
            if (e.Property == RangeBase.ValueProperty && !_sliderFromCode) Seek((long)Bar<Slider>("ScrubSlider").Value);
        };
        Bar<Button>("ToStartBtn").Click += OnPreviewStart;
        Bar<Button>("StepBackBtn").Click += OnPreviewStepBack;
        Bar<Button>("PlayPauseBtn").Click += OnPreviewPlay;
        Bar<Button>("StepFwdBtn").Click += OnPreviewStepForward;
        Bar<Button>("ToEndBtn").Click += (_, _) => Seek(TotalFrames - 1);
        // Dragging the timecode seeks the same way as the slider does.
        Transport.TimecodeDragged += f => Seek(f);
        WireTransport();
        WireEditors();
        WireAudio();
        // The subtitle position depends on where the picture sits, so resizing the image redraws
        // the current frame's lines.
        PreviewImage.SizeChanged += (_, _) => UpdateSubtitle(_frame);
        KeyDown += OnKeyDown;
        Closed += (_, _) => OnClosedCleanup();
        // Runs before any settings window exists, so the surround colour comes straight from the
        // saved preferences.
        ApplySurround();
        _manual = new ManualDock(this, ManualSplit, ManualPane, 900);
        WireMenus();
    }

    // ---------------------------------------------------------------
    // VIEW MODEL
    // ---------------------------------------------------------------

    private void Attach(MainWindowViewModel? vm)
    {
        // Attaching the same model again does nothing, so its handlers are never subscribed twice.
        if (ReferenceEquals(vm, _vm)) return;
        // The previous model's handlers are removed first so it stops driving this window, and its
        // title-review callback is cleared.
        if (_vm is { } old)
        {
            old.CompositionChanged -= OnCompositionChanged;
            old.CompositionForgotten -= OnCompositionForgotten;
            old.ItemReplaced -= OnItemReplaced;
            old.PlaylistStructureChanged -= UpdateWindowTitle;
            old.ReviewNotesChanged -= OnReviewNotesChanged;
            old.CheckUpdatesOnStartupApplied -= OnCheckUpdatesOnStartupApplied;
            old.PropertyChanged -= OnVmPropertyChanged;
            old.LogBuffer.Changed -= ShowLogLines;
            old.ExportPresetApplied -= OnExportPresetApplied;
            old.ChooseReviewForTitle = null;
        }
        _vm = vm;
        // Clearing the DataContext leaves the window detached, but the playlist actions, bridge
        // and hosts built earlier remain.
        if (vm == null) return;
        vm.CompositionChanged += OnCompositionChanged;
        vm.CompositionForgotten += OnCompositionForgotten;
        vm.ItemReplaced += OnItemReplaced;
        vm.PlaylistStructureChanged += UpdateWindowTitle;
        vm.ReviewNotesChanged += OnReviewNotesChanged;
        vm.CheckUpdatesOnStartupApplied += OnCheckUpdatesOnStartupApplied;
        vm.PropertyChanged += OnVmPropertyChanged;
        vm.LogBuffer.Changed += ShowLogLines;
        vm.ExportPresetApplied += OnExportPresetApplied;
        vm.ChooseReviewForTitle = AskReviewForTitleAsync;

        // Each attach builds new playlist actions and a new bridge. Both read the deck through a
        // delegate, so they see its value at the moment of each call.
        _playlist = new PlaylistActions(vm, () => vm.DeckNow, ShowState, PreflightAsync, vm.Log);
        _bridge = new HostAppBridge(vm, () => vm.DeckNow, () => PersonModal.IsOpen,
            OpenPackage, vm.Log, _playlist, this);
        // Both starters return early once their object exists, so only the first attached model
        // gets an agent host and an update controller.
        StartAgentHost(vm);
        StartUpdates(vm);
        // The key map is rebuilt from the defaults plus the saved changes each time a model is
        // attached.
        LoadKeys();
        UpdateWindowTitle();
    }

    /// <summary>
    /// Each check is independent, so one property name can trigger several refreshes; the three
    /// calls at the end see every name.
    /// </summary>
    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainWindowViewModel.SourcePath) or nameof(MainWindowViewModel.HasMetadata))
            UpdateWindowTitle();
        if (e.PropertyName == nameof(MainWindowViewModel.KdmStatus))
            OnKeysChanged();
        // The pattern groups first: a change to ActiveTab or HasEssence, and then only while the
        // preview tab is showing, refreshes the transport's rate, length and marks and redraws the
        // current frame.
        if (e.PropertyName is nameof(MainWindowViewModel.ActiveTab) or nameof(MainWindowViewModel.HasEssence) && _vm?.IsPreviewTab == true)
        {
            // The marks use a whole-number rate, for example 24 for a composition at 23.976 fps.
            Transport.MarkFps = (int)Math.Round(Fps);
            Transport.ShowLength(TotalFrames, _markIn, _markOut, Timecode);
            ShowFrameAt(_frame);
        }
        if (e.PropertyName == nameof(MainWindowViewModel.LastProxyPath))
            UseProxy(_vm?.LastProxyPath);
        if (e.PropertyName == nameof(MainWindowViewModel.ShowLog))
            ShowLogLines();
        // Posted rather than run at once, so the sidecar list fills after the current change
        // notification has finished.
        if (e.PropertyName == nameof(MainWindowViewModel.TimedTextTracks))
            Dispatcher.UIThread.Post(FillSidecars);
        if (e.PropertyName == nameof(MainWindowViewModel.SelectedPlaylistItem))
            Show.NoteSelectionChanged();
        // Only the change to unlocked counts; locking the transport leaves the show's resume point
        // alone.
        if (e.PropertyName == nameof(MainWindowViewModel.TransportLocked) && _vm?.TransportLocked == false)
        {
            Show.ResetResumePoint();
            Show.NoteSelectionChanged(); // the next Play starts from the grid selection, not the last item on air
        }
        OnToolsPropertyChanged(e.PropertyName);
        OnMenusPropertyChanged(e.PropertyName);
        OnStripSourceChanged(e.PropertyName);
    }

    /// <summary>The active proxy plays the preview; stills still come from the composition.</summary>
    private void UseProxy(string? path)
    {
        // Any running playback and the previous proxy are stopped before switching. A null path,
        // or no model, leaves the preview on direct decoding.
        StopPlayback();
        _proxy?.Stop();
        _proxy = null;
        if (path == null || _vm == null) return;
        // The sink is built in proxy mode, so presentation times are turned into frames through
        // ProxyFrame rather than the direct decoder's rate.
        _proxy = new ProxyPlayer(_vm.ProxyFFmpegPath, new PreviewSink(this, true), _vm.Log);
        _proxy.StoppedAt += OnProxyStoppedAt;
        _proxy.Open(path);
    }

    /// <summary>
    /// A new composition invalidates everything tied to the old one. The reader is closed, the
    /// playhead returns to frame 0, the marks and the blocked message are cleared, and the image is
    /// emptied.
    /// </summary>
    private void OnCompositionChanged()
    {
        StopPlayback();
        DropStill();
        _frame = 0;
        _shown = null;
        _shownFrame = -1;
        PreviewImage.Source = null;
        _blocked = null;
        SetMarks(-1, -1);
        UpdateTransport();
        // The first frame is decoded only when the preview tab is showing; otherwise it waits for
        // the tab to be chosen.
        if (_vm?.IsPreviewTab == true) ShowFrameAt(0);
        UpdateWindowTitle();
    }

    /// <summary>
    /// Unlike a composition change, the playhead position is kept and nothing new is decoded. The
    /// subtitle overlay is cleared as well.
    /// </summary>
    private void OnCompositionForgotten()
    {
        StopPlayback();
        DropStill();
        _shown = null;
        _shownFrame = -1;
        PreviewImage.Source = null;
        PreviewSubtitle.Clear();
        UpdateWindowTitle();
    }

    /// <summary>A placeholder row was replaced once its folder was read: a selection on it follows to the new row.</summary>
    private void OnItemReplaced(PlaylistItem before, PlaylistItem after)
    {
        // A selection on any other row is left untouched.
        if (_vm != null && ReferenceEquals(_vm.SelectedPlaylistItem, before)) _vm.SelectedPlaylistItem = after;
    }

    /// <summary>The notes changed: the preview's note line follows at once.</summary>
    private void OnReviewNotesChanged() => UpdateTransport();

    /// <summary>The note on the frame under the playhead, if any.</summary>
    private string NoteAtPlayhead()
    {
        // Only a note on exactly this frame counts. With notes at frames 10 and 12 and the
        // playhead on 11, the fallback _previewNote is shown.
        var note = _vm?.CurrentReview?.Notes.FirstOrDefault(n => n.Frame == _frame);
        return note == null ? _previewNote : "Note: " + note.Text;
    }

    private void OnCheckUpdatesOnStartupApplied(bool on)
    {
        if (_updates != null) _updates.CheckOnStartup = on;
    }

    /// <summary>
    /// For example, SourcePath "/films/Feature_FTR/" with an unsaved playlist gives "SelreRa DCP —
    /// Feature_FTR •", followed by TitleSuffix.
    /// </summary>
    public void UpdateWindowTitle()
    {
        string title = ProductName;
        var src = _vm?.SourcePath?.Trim() ?? "";
        // Trailing separators are trimmed first; otherwise GetFileName would return an empty name
        // for a folder path.
        if (src.Length > 0) title += " — " + Path.GetFileName(src.TrimEnd('/', '\\'));
        if (_vm?.HasUnsavedPlaylist == true) title += " •";
        Title = title + TitleSuffix;
    }

    private void OpenPackage(string path)
    {
        // Setting SourcePath is the whole action; the title then follows through
        // OnVmPropertyChanged.
        if (_vm != null) _vm.SourcePath = path;
    }

    /// <summary>
    /// Returns true for "Use that review", false for "Start a new review", and null when the dialog
    /// closes any other way, including through cancellation.
    /// </summary>
    private async Task<bool?> AskReviewForTitleAsync(string existing, string fresh, CancellationToken ct)
    {
        var tcs = new TaskCompletionSource<bool?>();
        var dialog = new Window
        {
            Title = "Review for this title",
            Width = 460,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var yes = new Button { Content = "Use that review" };
        var no = new Button { Content = "Start a new review" };
        // The click sets the result before Close raises Closed. TrySetResult lets that first
        // outcome win, so the later null is ignored.
        yes.Click += (_, _) => { tcs.TrySetResult(true); dialog.Close(); };
        no.Click += (_, _) => { tcs.TrySetResult(false); dialog.Close(); };
        dialog.Closed += (_, _) => tcs.TrySetResult(null);
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 12,
            Children =
            {
                new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Text = "A review is saved for “" + existing + "”. Use it for “" + fresh + "”?",
                },
                new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = { yes, no } },
            },
        };
        // Cancellation posts Close to the UI thread, because the token may be cancelled from
        // another thread. The registration is released when the method returns.
        using var reg = ct.Register(() => Dispatcher.UIThread.Post(dialog.Close));
        // ShowDialog completes when the dialog closes; by then a button or the Closed handler has
        // set the result.
        await dialog.ShowDialog(this);
        return await tcs.Task;
    }

    // ---------------------------------------------------------------
    // AGENT CONTROL AND UPDATES
    // ---------------------------------------------------------------

    private void StartAgentHost(MainWindowViewModel vm)
    {
        // The menu follows the build variant even when no host is created below.
        AgentMenu.IsVisible = BuildVariant.AgentControl;
        // No second host is made, and none is made without a bridge or in a build without agent
        // control.
        if (_agentHost != null || _bridge == null || !BuildVariant.AgentControl) return;
        try
        {
            var server = new AgentService(new AgentServerOptions
            {
                ResourceAssembly = typeof(MainWindow).Assembly,
                Bridge = _bridge,
            });
            var chip = new AgentStatusChip();
            AgentChipHost.Content = chip;
            // The host is given the window, the chip that shows its status, and the licence check
            // it consults.
            _agentHost = new AgentHost(server, new AgentApp(this, vm), chip, DcpAgentLicence.Allows);
        }
        catch (Exception ex)
        {
            // If the agent service cannot be built, the failure is logged and the window carries
            // on without agent control.
            vm.Log("[agent] agent control is not available: " + ex.Message);
        }
    }

    /// <summary>The agent host's Agent Control menu entries, for the window's own menu.</summary>
    internal IReadOnlyList<AgentMenuEntry> AgentMenuEntries() =>
        _agentHost?.MenuEntries() ?? Array.Empty<AgentMenuEntry>();

    private void StartUpdates(MainWindowViewModel vm)
    {
        // Built once. Status and Log write to the view model passed in at the first attach.
        if (_updates != null) return;
        _updates = new UpdateController(new UpdateHostConfig
        {
            ProductName = ProductName,
            Source = new UpdateSource("dcp", BuildVariant.IsMarkedAgentBuild ? "agent" : "",
                BuildVariant.UpdateFeedUrl, "https://downloads.example/downloads/SelreRa-DCP.dmg"),
            RunningVersion = AboutWindow.Version,
            Owner = () => this,
            Status = s => vm.Status = s,
            Log = vm.Log,
        });
        _updates.Attach(this);
    }

    /// <summary>
    /// Does nothing until StartUpdates has run.
    /// </summary>
    public void CheckForUpdates() => _updates?.CheckForUpdates();

    /// <summary>What AgentHost needs from the program it sits in.</summary>
    private sealed class AgentApp : IAgentHostApp
    {
        /// <summary>
        /// Adapts this window and its view model to the interface the agent host needs.
        /// </summary>
        private readonly MainWindow _window;
        private readonly MainWindowViewModel _vm;

        public AgentApp(MainWindow window, MainWindowViewModel vm)
        {
            _window = window;
            _vm = vm;
        }

        public Window Window => _window;
        public bool DevBuild => !SelreRa.Avalonia.Common.BuildVariant.IsPackaged;
        public string FallbackLogPath => SessionLog.Path;
        /// <summary>
        /// A null status is stored as an empty string.
        /// </summary>
        public string? Status { get => _vm.Status; set => _vm.Status = value ?? ""; }
        public void Log(string line) => _vm.Log(line);

        /// <summary>
        /// Operate and Full share one description; any other tier value reads as "do nothing".
        /// </summary>
        public string WhatItCanDo(AgentTier tier) => tier switch
        {
            AgentTier.Read => "read what the window shows: the open package, its results, the viewer's frame and the playlist",
            AgentTier.Operate or AgentTier.Full => "open packages, run validations, drive the viewer and the playlist, and export reports",
            _ => "do nothing",
        };
    }

    /// <summary>
    /// Builds the snapshot the playlist actions report. State precedence is: no show gives idle,
    /// then loading, held, standby and paused, and finally the playout mode.
    /// </summary>
    private AppShowState ShowState()
    {
        var vm = _vm!;
        var show = _show;
        // An index outside the playlist, such as -1 when nothing plays, gives no current item;
        // length, elapsed and remaining are then all null through nullable arithmetic.
        var current = vm.PlayoutIndex >= 0 && vm.PlayoutIndex < vm.Playlist.Count ? vm.Playlist[vm.PlayoutIndex] : null;
        // The item's time is read off the progress the monitor shows: the frame on screen, or the timed item's clock.
        double? length = current is null ? null : PlayoutStateMachine.EffectiveDurationMs(current.IsDcp, current.DurationMs);
        // For example, an effective length of 60000 ms and progress 0.25 give 15000 ms elapsed and
        // 45000 ms remaining.
        double? elapsed = length * vm.PlayoutItemProgress;
        return new AppShowState(
            show is null ? "idle" : show.IsLoading ? "loading" : show.IsHeld ? "held" : show.IsStandby ? "standby"
                : show.IsPaused ? "paused" : show.Mode switch { PlayoutMode.Audition => "audition", PlayoutMode.Show => "on_air", _ => "idle" },
            vm.PlayoutIndex,
            vm.Playlist.Count,
            current?.Title ?? "",
            vm.PlayoutShowActive ? "show" : vm.PlayoutActive ? "item" : "",
            elapsed,
            length - elapsed,
            vm.TransportLocked,
            vm.ShowPreparing,
            vm.PlayoutStatus ?? "",
            show?.Notice ?? "",
            vm.PlaylistVersion);
    }

    /// <summary>The show preflight: each DCP row is read again, and every row that will not play is a problem.</summary>
    private async Task<(IReadOnlyList<ShowPreflightProblem> Problems, long Version, int Items)> PreflightAsync(bool fresh)
    {
        var vm = _vm!;
        // A fresh preflight re-reads the rows, then polls every 50 ms, at most 100 times (about
        // five seconds), while any DCP row has neither a note nor an OK result.
        if (fresh)
        {
            vm.RepreflightPlaylist();
            for (int i = 0; i < 100 && vm.Playlist.Any(p => p.IsDcp && p.PreflightNote == null && !p.PreflightOk); i++)
                await Task.Delay(50);
        }
        // The check runs on whatever state the rows have reached, even if the wait ran out.
        var problems = ShowPreflight.Check(PreflightItems(vm), new ShowProbe(vm));
        // The playlist version and item count are returned together with the problems found.
        return (problems, vm.PlaylistVersion, vm.Playlist.Count);
    }

    // ---------------------------------------------------------------
    // THE PREVIEW PLAYER (IViewerOps)
    // ---------------------------------------------------------------

    private DcpStillFrame? Still()
    {
        var vm = _vm;
        // Returns null when there is no reader factory or no picture MXF paths.
        if (vm?.MxfReaderFactory is not { } factory) return null;
        var paths = vm.PictureMxfPaths;
        if (paths.Count == 0) return null;
        // The reader is reused while it serves the same paths. Otherwise the old one is closed
        // through DropStill before a new one is built.
        if (_still == null || !_still.IsFor(paths))
        {
            DropStill();
            _still = new DcpStillFrame(factory, paths);
        }
        return _still;
    }

    /// <summary>Closes the reader once any decode on it has finished.</summary>
    private void DropStill()
    {
        // Locking the reader waits for any decode that holds it, because ShowFrameAt decodes
        // inside the same lock, so Dispose never runs during a decode.
        if (_still is { } still)
            lock (still) still.Dispose();
        _still = null;
        // Bumping the serial makes any decode still in flight discard its result when it lands.
        _decodeSerial++;
        // The direct decoder is dropped together with the reader, so the next playback builds one
        // for the new composition.
        _player?.Dispose();
        _player = null;
    }

    /// <summary>
    /// A missing or negative frame count reads as 0.
    /// </summary>
    private long TotalFrames => Math.Max(0, _vm?.CompositionFrames ?? 0);
    /// <summary>
    /// Falls back to 24 fps when the composition has no positive rate.
    /// </summary>
    private double Fps => _vm?.CompositionFps is > 0 and var f ? f : 24;

    /// <summary>Decodes the frame off the UI thread and shows it; a newer request supersedes an older one.</summary>
    private void ShowFrameAt(long frame)
    {
        // While the show holds the screen, the preview is not redrawn.
        if (ShowHoldsScreen) return;
        var still = Still();
        if (still == null)
        {
            // Without a reader, the message appears only when the package has essence; otherwise
            // the overlay is hidden and cleared.
            _blocked = _vm?.HasEssence == true ? "The picture reader is not available." : null;
            PreviewBlocked.Text = _blocked ?? "";
            PreviewBlocked.IsVisible = _blocked != null;
            return;
        }
        // When the keys block the picture, the playhead and transport are left unchanged.
        if (KeysBlock(_vm!)) return;
        long total = TotalFrames;
        // With 240 frames, a request for 300 lands on 239 and a request for -5 lands on 0. With an
        // unknown length the frame is kept as asked.
        if (total > 0) frame = Math.Clamp(frame, 0, total - 1);
        _frame = frame;
        // The transport and subtitles move to the new frame at once, before its picture has been
        // decoded.
        UpdateTransport();
        UpdateSubtitle(frame);
        // During playback a request that arrives while a decode runs is dropped, not queued; only
        // _frame and the transport follow it.
        if (_decoding && _playing) return;
        long serial = ++_decodeSerial;
        _decoding = true;
        // Passes 1 as the lowres argument while playing and 0 while stopped, so the still that
        // StopPlayback asks for uses 0.
        int lowres = _playing ? 1 : 0;
        Task.Run(() =>
        {
            // One reader serves every request, so decodes take turns.
            lock (still)
            {
                var img = still.Decode(frame, lowres, false, out string? why);
                return (img, why);
            }
        }).ContinueWith(t => Dispatcher.UIThread.Post(() =>
        {
            _decoding = false;
            if (serial != _decodeSerial) return;
            // A fault becomes a null image, with the base exception's message as the reason.
            var (img, why) = t.IsFaulted ? (null, t.Exception?.GetBaseException().Message) : t.Result;
            if (img == null)
            {
                // A decode failure with a reason is reported to the model. The message shown
                // prefers the model's playback-blocked reason over the generic text.
                if (why != null) _vm?.ReportDirectOpenFailure(why);
                ShowBlocked(_vm?.PlaybackBlockedReason ?? "The frame could not be decoded.");
                return;
            }
            _blocked = null;
            PreviewBlocked.IsVisible = false;
            _shown = img;
            _shownFrame = frame;
            PreviewImage.Source = ToBitmap(img.Value);
            UpdateSubtitle(frame);
        }));
    }

    /// <summary>The timed-text lines on screen at a frame: each track's cues count from its own reel's start.</summary>
    private void UpdateSubtitle(long frame)
    {
        var vm = _vm;
        // With no model or no timed text, both the overlay and its mirror are cleared.
        if (vm == null || !vm.HasTimedText) { PreviewSubtitle.Clear(); MirrorSubtitles(Array.Empty<SubtitleLine>()); return; }
        var lines = new List<SubtitleLine>();
        foreach (var track in vm.TimedTextTracks)
        {
            // A track's time is the playhead's offset from its reel's first frame divided by fps.
            // For example, frame 1500 in a reel starting at 1440 at 24 fps is 2.5 s.
            SubtitleOverlay.AddLinesAt(track, TimeSpan.FromSeconds((frame - vm.ReelStartFrame(track.ReelNumber)) / Fps), Fps, lines);
            // Stops at the first track that yields lines, so a later track shows only when every
            // earlier one has nothing at that moment.
            if (lines.Count > 0) break;
        }
        // Without a known picture size, the overlay assumes a width of 2048.
        PreviewSubtitle.PictureWidth = vm.PictureSize?.w ?? 2048;
        PreviewSubtitle.Show(lines, PictureRect());
        MirrorSubtitles(lines);
    }

    /// <summary>Where the picture sits in the preview: the image scaled to fit and centred.</summary>
    private Rect PictureRect() => FitRect(PreviewImage);

    /// <summary>
    /// Finds a control by name inside the Transport bar; the name is assumed to exist.
    /// </summary>
    private T Bar<T>(string name) where T : Control => Transport.FindControl<T>(name)!;

    /// <summary>
    /// Copies row by row because the image's stride and the bitmap's RowBytes can differ. Each row
    /// copies Width*4 bytes (four per BGRA pixel), capped at RowBytes; for example, a
    /// 1998-pixel-wide frame copies 7992 bytes per row.
    /// </summary>
    private static WriteableBitmap ToBitmap(RaldenixImage img)
    {
        // The bitmap is tagged 96 DPI and opaque, so any alpha bytes are ignored.
        var bmp = new WriteableBitmap(new PixelSize(img.Width, img.Height), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Opaque);
        using var fb = bmp.Lock();
        for (int y = 0; y < img.Height; y++)
            System.Runtime.InteropServices.Marshal.Copy(img.Pixels, y * img.Stride, fb.Address + y * fb.RowBytes,
                Math.Min(img.Width * 4, fb.RowBytes));
        return bmp;
    }

    private void UpdateTransport()
    {
        // The flag covers both slider writes: changing Maximum can clamp Value, and that change
        // must not seek either.
        _sliderFromCode = true;
        // The last frame index is one less than the count and never below 0.
        Bar<Slider>("ScrubSlider").Maximum = Math.Max(0, TotalFrames - 1);
        Bar<Slider>("ScrubSlider").Value = _frame;
        _sliderFromCode = false;
        Bar<TextBlock>("TcLabel").Text = Timecode(_frame);
        ShowLength();
        // The icon shows Pause while playing and Play while stopped.
        Bar<PathIcon>("PlayPauseIcon").Data = Tok.Icon(_playing ? "Raldenix.Icon.Pause" : "Raldenix.Icon.Play");
        // The note line under the preview follows the playhead.
        PreviewNoteText.Text = NoteAtPlayhead();
    }

    /// <summary>
    /// The rate is rounded to a whole number before formatting, the same rounding the transport
    /// marks use.
    /// </summary>
    private string Timecode(long frame) => SelreRa.Core.Review.ReviewNotes.Tc(frame, (int)Math.Round(Fps));

    private void Seek(long frame)
    {
        // Playback stops first, so the requested frame is decoded as a full still.
        StopPlayback();
        ShowFrameAt(frame);
    }

    private void Play()
    {
        // Ignored while already playing, without a reader, or when the keys block the picture.
        if (_playing || Still() == null || KeysBlock(_vm!)) return;
        FeedAudio();
        // With a proxy, frames come from the proxy player: it seeks to PlayFrom and is told to
        // stop at PlayEnd. Only the direct decoder's trace is touched, to begin a run.
        if (_proxy != null)
        {
            _playing = true;
            _engineAt = _clock.ElapsedMilliseconds;
            _proxyFrom = PlayFrom;
            Decoder().Trace.BeginRun();
            _proxy.SeekToFrame(_proxyFrom, false);
            _proxy.StopAt(PlayEnd);
            UpdateTransport();
            return;
        }
        // Without a proxy, the direct decoder is prepared, the play range is applied, and direct
        // playback starts at PlayFrom.
        Decoder();
        _playing = true;
        ApplyRange();
        PlayDirect(PlayFrom);
        UpdateTransport();
    }

    /// <summary>A frame the player presented: shown while playback runs; the last frame ends it.</summary>
    private void ShowPlayed(RaldenixImage img, long frame)
    {
        // Frames posted after a stop are ignored, so a late frame cannot replace the still that
        // StopPlayback asks for.
        if (!_playing) return;
        _frame = frame;
        _shown = img;
        _shownFrame = frame;
        // Each presented frame gets a new bitmap, because the copy the sink made belongs to this
        // frame only.
        PreviewImage.Source = ToBitmap(img);
        UpdateTransport();
        UpdateSubtitle(frame);
        RunAt(frame);
    }

    /// <summary>The player's frames, copied off its pooled buffer and handed to the window's thread.</summary>
    private sealed class PreviewSink : IVideoOutput
    {
        /// <summary>
        /// Posts each presented frame to the UI thread as a private copy. The mode flag picks how
        /// its time is turned into a frame number.
        /// </summary>
        private readonly MainWindow _window;
        private readonly bool _forProxy;

        public PreviewSink(MainWindow window, bool proxy = false) => (_window, _forProxy) = (window, proxy);

        /// <summary>
        /// The session calls carry nothing the window uses; only PresentFrame matters.
        /// </summary>
        public void BeginSession(int width, int height, double frameRate) { }

        public void EndSession() { }

        public void PresentFrame(RaldenixImage frame, TimeSpan presentationTime)
        {
            // The pixels are copied here, on the player's thread, before the player can reuse its
            // buffer.
            var copy = new RaldenixImage(frame.Width, frame.Height, frame.Stride, frame.Pixels.ToArray());
            // In direct mode the frame is the time multiplied by the decoder's rate and rounded;
            // for example, 2.5 s at 24 fps is frame 60.
            long at = _forProxy ? _window.ProxyFrame(presentationTime)
                : (long)Math.Round(presentationTime.TotalSeconds * _window._player!.Fps);
            Dispatcher.UIThread.Post(() => _window.ShowPlayed(copy, at));
        }
    }

    private void StopPlayback()
    {
        // Does nothing when stopped, so callers can call it unconditionally before a seek.
        if (!_playing) return;
        _player?.Pause();
        _proxy?.Stop();
        _playing = false;
        // After the run ends, the current frame is decoded again as a still, since _playing is now
        // false.
        EndRun();
        UpdateTransport();
        ShowFrameAt(_frame);
    }

    public AppViewerState ViewerState()
    {
        var vm = _vm;
        // A blank source path is reported as an empty string.
        string? src = string.IsNullOrWhiteSpace(vm?.SourcePath) ? null : vm!.SourcePath;
        // Speed is 0 when stopped and 1 when not shuttling; otherwise it is the proxy's shuttle
        // speed, then the direct player's speed, then 1. Reverse is reported only while playing,
        // and a negative CPL index reads as 0.
        return new AppViewerState(src ?? "", Math.Max(0, vm?.SelectedCplIndex ?? 0),
            Engine, _playing, _frame, TotalFrames, Fps, Timecode(_frame),
            !_playing ? 0 : !_shuttle ? 1 : _proxy?.ShuttleSpeed ?? _player?.Speed ?? 1, _playing && _reverse, _previewNote, _blocked!);
    }

    public void ShowViewer()
    {
        // Switches to the preview tab and redraws the frame under the playhead.
        _vm?.SelectTabCommand.Execute("Preview");
        ShowFrameAt(_frame);
    }

    public void ViewerCommand(ViewerCommand command)
    {
        // Unknown actions are ignored.
        switch (command.Action)
        {
            case "play":
                Play();
                break;
            case "shuttle":
                Shuttle(command.Reverse, false, command.Speed ?? 1);
                break;
            case "pause":
                StopPlayback();
                break;
            case "seek":
                StopPlayback();
                // A seek with no frame goes to frame 0.
                Seek(command.Frame ?? 0);
                break;
            case "step":
                StopPlayback();
                // A step with no count moves one frame forward, and a negative count steps back.
                // Either way ShowFrameAt clamps the result to the composition.
                Seek(_frame + (command.Frames ?? 1));
                break;
        }
    }

    public bool TryGrabViewer(out RaldenixImage image, out long frame)
    {
        // Hands out the last image shown, whether a still or a played frame, with its frame
        // number. Before anything is shown it returns false with frame -1.
        image = _shown ?? default;
        frame = _shownFrame;
        return _shown != null;
    }

    public RaldenixImage? CaptureWindow()
    {
        // Renders the whole window at its rounded size. It returns null when the window is hidden
        // or has no area.
        int w = (int)Math.Round(Bounds.Width), h = (int)Math.Round(Bounds.Height);
        if (w <= 0 || h <= 0 || !IsVisible) return null;
        using var rtb = new RenderTargetBitmap(new PixelSize(w, h));
        rtb.Render(this);
        // Four bytes per pixel with a stride of w*4; for example, a 1280×800 window needs
        // 4,096,000 bytes.
        var pixels = new byte[w * h * 4];
        unsafe
        {
            // The array is pinned so the bitmap can copy straight into it.
            fixed (byte* p = pixels)
                rtb.CopyPixels(new PixelRect(0, 0, w, h), (nint)p, pixels.Length, w * 4);
        }
        return new RaldenixImage(w, h, pixels);
    }

    public AppPlaybackHealth ViewerHealth(double windowSeconds)
    {
        // The window is turned into milliseconds and the frame interval is 1000/Fps, for example
        // 41.67 ms at 24 fps. Without a direct player, the summary is a default one.
        var s = _player?.Trace.Summarize(windowSeconds * 1000, 1000.0 / Fps, _player.PrefetchWorkers) ?? default;
        // Without a direct player, the conditions are built from the rate alone.
        var rep = PlaybackHealth.Assess(s, _player?.Conditions() ?? new PlaybackConditions(Fps));
        return new AppPlaybackHealth(Engine, _playing, windowSeconds, s.ShownFps, Fps, s.Late,
            s.MaxGapMs, s.BufferMin, s.Depth, s.Dry, s.ReadAvgMs, s.ReadMaxMs, s.CapacityFps, rep.Kind.ToString(), rep.Headline, rep.Causes,
            _proxy != null ? rep.Advice.Where(a => !a.Contains("PROXY", StringComparison.Ordinal)).ToList() : rep.Advice);
    }

    public async Task<AppPlaybackHealth> ViewerTestAsync(CancellationToken ct)
    {
        // Plays for TestSeconds, then always stops and returns to the starting frame, even when
        // cancelled.
        long back = _frame;
        Play();
        // On cancellation the delay throws; the finally block still restores the viewer, and no
        // health result is returned.
        try { await Task.Delay(TimeSpan.FromSeconds(TestSeconds), ct); }
        finally
        {
            StopPlayback();
            Seek(back);
        }
        // The health figures cover the same span that was played and are marked as a test run.
        return ViewerHealth(TestSeconds) with { TestPlayback = true };
    }

    /// <summary>The agent's frame_save, through the viewer's own Save Frame button.</summary>
    public Task<FrameSaveOutcome> SaveFrameAsync(FrameSaveRequest request) =>
        _frameSave!.SaveWithAsync(request.Full, request.Format, request.BurnIn, request.Folder);

    public string? ActivateProxyRow(ProxyLibraryRow row)
    {
        // Returns the row's tip when it cannot be activated, and null once activation has been
        // requested.
        if (!row.CanActivate) return row.ActivateTip;
        _vm?.ActivateProxy(row.FilePath, "library");
        return null;
    }

    public void LoadKdmFile(string path) => _vm?.LoadKdm(path);

    /// <summary>
    /// Read-ahead choices in frames; 0 means automatic, as SetBuffer logs it.
    /// </summary>
    private static readonly int[] Buffers = { 0, 8, 16, 24, 48, 96 };
    public int BufferSetting() => UserPrefs.Get("playback.buffer", 0);
    public IReadOnlyList<int> BufferChoices() => Buffers;
    public void SetBuffer(int frames)
    {
        // Any value outside the list is stored as 0.
        UserPrefs.Set("playback.buffer", Buffers.Contains(frames) ? frames : 0);
        _vm?.Log("[viewer] read-ahead buffer " + (frames == 0 ? "automatic" : frames + " frames"));
    }

    public async Task<string> SupportZipAsync(string? path)
    {
        // By default, the file is named with the local date and time and placed in the last save
        // folder, or in the documents or profile folder.
        string target = path ?? Path.Combine(StartFolderForSave(null, false),
            "SelreRa-DCP-support-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".zip");
        // The CSV report is taken before the work moves to a worker thread.
        var csv = _vm?.SupportReportCsv();
        await Task.Run(() =>
        {
            // Any file already at the target is replaced, because Create mode needs a fresh file.
            if (File.Exists(target)) File.Delete(target);
            using var zip = System.IO.Compression.ZipFile.Open(target, System.IO.Compression.ZipArchiveMode.Create);
            if (File.Exists(SessionLog.Path))
            {
                // The session log is opened with ReadWrite sharing, so it can be copied while it
                // is still being written.
                using var src = new FileStream(SessionLog.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var dst = zip.CreateEntry("session.log").Open();
                src.CopyTo(dst);
            }
            using (var w = new StreamWriter(zip.CreateEntry("app-log.txt").Open()))
                w.Write(_vm?.LogBuffer.Text() ?? "");
            using (var w = new StreamWriter(zip.CreateEntry("version.txt").Open()))
                w.Write(AboutWindow.VersionLine);
            // report.csv is added only when the model has a report to give.
            if (csv != null)
                using (var w = new StreamWriter(zip.CreateEntry("report.csv").Open()))
                    w.Write(csv);
        });
        return target;
    }

    // ---------------------------------------------------------------
    // PACKAGE, VF, SHORTCUTS, REPORTS AND TOOLS
    // ---------------------------------------------------------------

    /// <summary>The OV a VF names, searched for in a folder the person points at.</summary>
    private async void OnLocateOv(object? sender, RoutedEventArgs e)
    {
        // Only one local folder counts; a choice without a local path is ignored.
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Search a folder for this VF's OV",
            AllowMultiple = false,
        });
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } path) _vm?.ApplyChosenOv(path);
    }

    /// <summary>
    /// The OV folders are edited on the general page of the settings window.
    /// </summary>
    private void OnOvFolders(object? sender, RoutedEventArgs e) => OpenSettings("general");

    private async void OnCopySummary(object? sender, RoutedEventArgs e)
    {
        // Does nothing without summary text or a clipboard.
        if (_vm?.ReportSummaryText() is not { } text || Clipboard is not { } clipboard) return;
        await clipboard.SetTextAsync(text);
        _vm.Status = "The report's summary is on the clipboard.";
    }

    private async void OnReportProblem(object? sender, RoutedEventArgs e)
    {
        // Writes the support zip to its default place and reports the path in the status line.
        var path = await SupportZipAsync(null);
        if (_vm != null) _vm.Status = "Saved for a support request: " + path;
    }

    /// <summary>
    /// Maps view command ids to the tab names that SelectTabCommand takes.
    /// </summary>
    private static readonly Dictionary<string, string> TabKeys = new()
    {
        ["view.viewer"] = "Preview", ["view.metadata"] = "Metadata", ["view.dcnc"] = "Dcnc", ["view.validation"] = "Checks",
        ["view.results"] = "Results", ["view.tools"] = "Tools", ["view.playlist"] = "Playlist",
    };

    /// <summary>
    /// A command of the program's list (DcpShortcuts), from its key in the key map in force or from its menu item.
    /// False when this window has nothing to run for it.
    /// </summary>
    internal bool RunCommand(MainWindowViewModel vm, string id)
    {
        // Runs a command only when CanExecute allows it.
        static void Run(System.Windows.Input.ICommand c, object? p = null) { if (c.CanExecute(p)) c.Execute(p); }
        // Tab commands always count as handled.
        if (TabKeys.TryGetValue(id, out var tab)) { vm.SelectTabCommand.Execute(tab); return true; }
        switch (id)
        {
            // While the viewer transport is locked, these four commands do nothing yet still count
            // as handled, so the key is consumed.
            case "play.toggle" or "play.stepBack" or "play.stepForward" or "play.start" when Locked(vm, DeckAction.ViewerTransport): break;
            case "play.toggle": if (_playing) StopPlayback(); else Play(); break;
            case "play.stepBack": StopPlayback(); Seek(_frame - 1); break;
            case "play.stepForward": StopPlayback(); Seek(_frame + 1); break;
            case "play.start": StopPlayback(); Seek(0); break;
            case "play.note": OpenNoteEditor(); break;
            case "review.confirm": JudgeFocused(SelreRa.Core.Review.FindingStatus.Confirmed); break;
            case "review.waive": JudgeFocused(SelreRa.Core.Review.FindingStatus.Waived); break;
            case "review.falsePositive": JudgeFocused(SelreRa.Core.Review.FindingStatus.FalsePositive); break;
            case "play.mute": ToggleMute(); break;
            case "val.run": Run(vm.RunCommand); break;
            case "val.cancel": Run(vm.CancelCommand); break;
            // Export runs only when the model allows it.
            case "file.export": if (vm.CanExport) OnExportReport(this, new RoutedEventArgs()); break;
            // Runs without waiting; the key is handled as soon as the dialog starts.
            case "file.savelog": _ = SaveLogAsync(vm); break;
            case "help.shortcuts": OpenSettings("keyboard"); break;
            case "app.settings": OpenSettings("validation"); break;
            case "file.open": OnBrowsePackage(this, new RoutedEventArgs()); break;
            case "file.close": Run(vm.CloseDcpCommand); break;
            // The edit commands return EditText's result, so a key that no text field takes stays
            // unhandled.
            case "edit.undo" or "edit.redo" or "edit.cut" or "edit.copy" or "edit.paste" or "edit.selectall": return EditText(id);
            case "view.winfull": ToggleWindowFullScreen(); break;
            case "win.minimize": WindowInFront().WindowState = WindowState.Minimized; break;
            // These path and window commands report for themselves whether anything ran.
            case "win.closeother": return CloseWindowInFront();
            case "help.manual": _manual?.Toggle(); break;
            case "help.topic": return OpenTopic();
            case "help.manualsearch": _manual?.Search(); break;
            case "help.manualclose": CloseManual(); break;
            case "val.find": Find(vm); break;
            case "path.recent": return ShowRecentPaths();
            case "path.open": return OpenTypedPath();
            case "path.revert": return RevertPath();
            case "res.showall": Run(vm.ShowAllFindingsCommand); break;
            case "pl.up": Run(vm.MovePlaylistItemUpCommand, vm.SelectedPlaylistItem); break;
            case "pl.down": Run(vm.MovePlaylistItemDownCommand, vm.SelectedPlaylistItem); break;
            case "pl.clear": vm.SelectedPlaylistItem = null; break;
            // Every other id goes to the transport commands, whose result decides whether the key
            // is handled.
            default: return RunTransportCommand(vm, id);
        }
        return true;
    }

    private async Task SaveLogAsync(MainWindowViewModel vm)
    {
        // A cancelled save dialog writes nothing.
        if (await SavePath("Save the log", vm.SuggestedExportName("log"), ("Run log", "*.log")) is { } path)
            await vm.ExportLogAsync(path);
    }

    private void OnToolsPropertyChanged(string? name)
    {
        if (_vm is not { } vm) return;
        // The proxy encode line is refreshed on tab, section or audio layout changes.
        if (name is nameof(MainWindowViewModel.ActiveTab) or nameof(MainWindowViewModel.ToolsSection)
            or nameof(MainWindowViewModel.ProxyAudioLayoutIndex))
            vm.RefreshProxyEncodeLine();
        // The pattern groups first: a change to ActiveTab, ToolsSection or ExportSummary counts
        // only while the tools tab shows its export section.
        if (name is nameof(MainWindowViewModel.ActiveTab) or nameof(MainWindowViewModel.ToolsSection)
            or nameof(MainWindowViewModel.ExportSummary) && vm.IsToolsTab && vm.IsToolsExport)
            UpdateExportOverlap();
        if (name is nameof(MainWindowViewModel.KdmStatus))
            KdmCplLine.Text = string.Join("\n", vm.LoadedKdms.Select(k => "CPL " + k.CplId + ": " + k.ContentTitle));
    }

    private void OnExportPresetChosen(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores "no selection" and a reselection of the current preset, so a combo box that
        // follows the model does not apply the preset again.
        if (_vm is { } vm && sender is ComboBox { SelectedIndex: >= 0 and var i } && i != vm.ExportPresetIndex)
            vm.ApplyExportPreset(i);
    }

    private void OnExportPresetApplied(object? sender, EventArgs e) => UpdateExportOverlap();

    /// <summary>
    /// Without a chosen recipe, the review recipe is used.
    /// </summary>
    private static BurnInContext ExportContext(MainWindowViewModel vm) =>
        vm.MakeExportContext(null, vm.ExportRecipe ?? EncodeRecipe.Review);

    /// <summary>The overlap warning the export would give, for every recipient.</summary>
    private void UpdateExportOverlap()
    {
        // The note stays empty while the picture size is unknown, and the fix button shows only
        // when there is a note.
        string note = "";
        if (_vm is { PictureSize: { } size } vm)
        {
            var styles = vm.ExportStyles();
            // Each recipient's burn-ins are checked against the current preview frame at the
            // picture's own size.
            note = ExportOverlayLayout.Note(ExportRecipients.Parse(vm.ExportRecipient), r => vm.ExportBurnsWith(styles, r),
                ExportContext(vm), (int)vm.ExportPreviewFrame(_frame), size.w, size.h);
        }
        ExportOverlapText.Text = note;
        FixOverlapsButton.IsVisible = note.Length > 0;
    }

    /// <summary>Moves or shrinks overlays until the widest recipient's layout is clean.</summary>
    private void OnFixOverlaps(object? sender, RoutedEventArgs e)
    {
        // Nothing can be fixed while the picture size is unknown.
        if (_vm is not { PictureSize: { } size } vm) return;
        var styles = vm.ExportStyles();
        // The layout is solved for the widest recipient.
        var who = ExportOverlayLayout.WidestRecipient(ExportRecipients.Parse(vm.ExportRecipient), r => vm.ExportBurnsWith(styles, r));
        var fix = ExportOverlayLayout.Resolve(styles, who, (s, r) => vm.ExportBurnsWith(s, r), ExportContext(vm),
            (int)vm.ExportPreviewFrame(_frame), size.w, size.h);
        // A null result means no placement or size clears the overlap, so the styles are left
        // unchanged.
        if (fix == null)
        {
            vm.Status = "No place or size clears the overlap: turn an overlay off or shorten the watermark.";
            return;
        }
        vm.ApplyOverlayStyles(fix.Styles);
        // Raising the event reruns UpdateExportOverlap through OnExportPresetApplied, so the
        // warning clears once the new styles fit.
        vm.RaiseExportPresetApplied();
        vm.Status = "Overlays: " + string.Join("; ", fix.Changes);
    }

    internal void OnReportTemplateSave()
    {
        if (_vm is not { } vm || _settings == null) return;
        var name = _settings.TemplateNameBox.Text ?? "";
        // SaveReportTemplate returns an error text, or null on success; on success a confirmation
        // with the trimmed name is shown.
        _settings.TemplateStatus.Text = vm.SaveReportTemplate(name, vm.ReportCustomOmit, vm.ReportCoverOn,
            vm.ReportCoverToName, vm.ReportCoverToCompany, vm.ReportCoverMessage) ?? "Saved the template “" + name.Trim() + "”.";
        // The template list is refilled whether or not the save succeeded.
        FillTemplates();
    }

    internal void OnReportTemplateRemove()
    {
        // Needs a selected template name.
        if (_vm is not { } vm || _settings?.TemplateBox.SelectedItem is not string name) return;
        // The confirmation appears only when the removal succeeded; the list is refilled either
        // way.
        if (vm.RemoveReportTemplate(name)) _settings.TemplateStatus.Text = "Removed the template “" + name + "”.";
        FillTemplates();
    }

    private void FillTemplates()
    {
        // Lists template names only while the settings window exists.
        if (_vm is { } vm && _settings != null)
            _settings.TemplateBox.ItemsSource = vm.ReportTemplatesSet.Templates.Select(t => t.Name).ToList();
    }

    // ---------------------------------------------------------------
    // SAVE FOLDERS, SETTINGS
    // ---------------------------------------------------------------

    /// <summary>The folder a save dialog starts in: beside the package when asked and possible, else the last one used.</summary>
    public static string StartFolderForSave(string? packageFolder, bool besidePackage)
    {
        // A package folder such as "/media/show/FEATURE/" gives "/media/show" when that folder
        // exists. Both calls in this window pass false, so they start from the last folder used.
        if (besidePackage && !string.IsNullOrWhiteSpace(packageFolder))
        {
            var parent = Path.GetDirectoryName(packageFolder.TrimEnd('/', '\\'));
            if (parent != null && Directory.Exists(parent)) return parent;
        }
        // Next comes the last folder saved to, if it still exists, then the documents folder, then
        // the user profile.
        var last = UserPrefs.Get("save.lastFolder", "");
        if (last.Length > 0 && Directory.Exists(last)) return last;
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return docs.Length > 0 && Directory.Exists(docs) ? docs : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }

    public void OpenSettings(string tab)
    {
        // The settings window is built once and reused. The key editor is installed and the fields
        // are filled only on that first build.
        if (_settings == null)
        {
            _settings = new SettingsWindow(this);
            _settings.PageKeyboard.Content = new KeyMapEditor(new KeyMapEditorHost
            {
                NewMap = DcpKeyMap.New,
                Rows = DcpKeyMap.Shortcuts,
                Sections = DcpShortcuts.Sections,
                Save = () =>
                {
                    // A saved map returns no message. IO or permission failures return their
                    // message for the editor to show; other exceptions propagate.
                    try { Keys.Save(SuiteKeys.Map, null); return null!; }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ex.Message; }
                },
                SavedWhere = () => Keys.PathFor(null),
                ExportName = () => "SelreRa DCP keys.json",
                Log = s => _vm?.Log(s),
            });
            FillSettings();
        }
        // The tab is chosen every time, even when the window is already open.
        _settings.ShowTab(tab);
        // Shown only when hidden, then brought to the front either way.
        if (!_settings.IsVisible) _settings.Show(this);
        _settings.Activate();
    }

    /// <summary>
    /// Saved key maps live under the program's app-data root.
    /// </summary>
    private static readonly KeyMapStore Keys = new(AppDataPaths.Root);

    /// <summary>The shortcuts in force: the program's own, with the person's saved changes over them.</summary>
    private void LoadKeys()
    {
        // Starts from the program's default map, and saved changes are loaded over it.
        var map = DcpKeyMap.New();
        try
        {
            // Each file that could not be applied is logged with its reason, and loading
            // continues.
            foreach (var (file, why) in Keys.Load(map, null))
                _vm?.Log("[keys] " + file + ": " + why);
        }
        catch (Exception ex) { _vm?.Log("[keys] the saved shortcuts could not be read: " + ex.Message); }
        // The map is installed even when reading failed, so the defaults still work.
        SuiteKeys.Map = map;
    }

    private void FillSettings()
    {
        if (_settings == null) return;
        _settings.ProxyDirText.Text = MainWindowViewModel.ResolveProxyDir();
        _settings.SettingsDeleteProxies.IsChecked = UserPrefs.Get("proxy.deleteOnQuit", false);
        _settings.DeckLinkReleaseCheck.IsChecked = UserPrefs.Get("decklink.releaseInBackground", true);
        _settings.VerboseCheck.IsChecked = UserPrefs.Get("log.verbose", false);
        _settings.SurroundCheck.IsChecked = UserPrefs.Get("viewer.surround.on", false);
        _settings.SurroundHexBox.Text = UserPrefs.Get("viewer.surround", "#202020");
        _settings.BufferFramesBox.ItemsSource = Buffers.Select(b => b == 0 ? "Automatic" : b + " frames").ToList();
        // When the stored buffer is not in the list, IndexOf gives -1 and the box shows Automatic.
        _settings.BufferFramesBox.SelectedIndex = Math.Max(0, Array.IndexOf(Buffers, BufferSetting()));
        _settings.FourKBox.SelectedIndex = UserPrefs.Get("playback.fourk", 0);
        _settings.FsControlsIdleBox.SelectedIndex = UserPrefs.Get("viewer.fsControlsIdle", 1);
        _settings.ProducerTargetBox.SelectedIndex = UserPrefs.Get("producer.target", 0);
        _settings.DeckLinkFormatBox.SelectedIndex = UserPrefs.Get("decklink.format", 0);
        FillOvList();
        FillTemplates();
    }

    /// <summary>
    /// Number is the one-based position in the list. Offline marks a folder that does not currently
    /// exist.
    /// </summary>
    private sealed record OvFolderRow(int Number, string Path, bool Offline, string Tip);

    private void FillOvList(int select = -1)
    {
        if (_settings == null) return;
        var list = MainWindowViewModel.LoadOvLocations();
        // The row template is set once and kept on later refills.
        _settings.OvList.ItemTemplate ??= new global::Avalonia.Controls.Templates.FuncDataTemplate<OvFolderRow>((_, _) => SettingsWindow.BuildOverlayFolderRow());
        _settings.OvList.ItemsSource = list.Select((p, i) =>
        {
            // A missing folder is shown as offline, with a tooltip saying so.
            bool offline = !Directory.Exists(p);
            return new OvFolderRow(i + 1, p, offline, offline ? p + " is not connected." : p);
        }).ToList();
        // A selection outside the list leaves the box without a chosen row.
        if (select >= 0 && select < list.Count) _settings.OvList.SelectedIndex = select;
    }

    internal Task OpenReviewerSheetAsync(string purpose, Window owner)
    {
        var vm = _vm;
        if (vm == null) return Task.CompletedTask;
        // The roster sheet is attached to the caller's window and reads and writes the model's
        // status.
        return ReviewerRosterActions.OpenAsync(owner, ReviewerRosterActions.HostFor(vm.Person,
            MainWindowViewModel.ResolveReviewDir(), vm.InMemoryRecordsOf, s => vm.Status = s, () => vm.Status), purpose);
    }

    internal void OnBufferFramesChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The chosen position maps straight to an entry of Buffers.
        if (sender is ComboBox { SelectedIndex: >= 0 and var i } && i < Buffers.Length) SetBuffer(Buffers[i]);
    }

    internal void OnFourKChanged(object? sender, SelectionChangedEventArgs e) => StoreIndex(sender, "playback.fourk", "[viewer] 4K decode");
    internal void OnFsControlsIdleChanged(object? sender, SelectionChangedEventArgs e) => StoreIndex(sender, "viewer.fsControlsIdle", "[viewer] full-screen controls hide");
    internal void OnProducerTargetChanged(object? sender, SelectionChangedEventArgs e)
    {
        StoreIndex(sender, "producer.target", "[monitor] producer monitor target");
        // The producer availability depends on the stored target, so it is refreshed after the
        // store.
        UpdateProducerAvailable();
    }
    internal void OnDeckLinkFormatChanged(object? sender, SelectionChangedEventArgs e) => StoreIndex(sender, "decklink.format", "[monitor] video output format");

    private void StoreIndex(object? sender, string key, string what)
    {
        // Only a real selection is stored; a cleared box changes nothing.
        if (sender is not ComboBox { SelectedIndex: >= 0 } box) return;
        UserPrefs.Set(key, box.SelectedIndex);
        // The log shows a ComboBoxItem's content, or the item itself.
        _vm?.Log(what + ": " + (box.SelectedItem is ComboBoxItem { Content: { } c } ? c : box.SelectedItem));
    }

    internal void OnSurroundSwatch(object? sender, RoutedEventArgs e)
    {
        // The colour comes from the swatch's Tag. Picking a swatch does not turn the surround on.
        if (sender is not Button { Tag: string hex }) return;
        UserPrefs.Set("viewer.surround", hex);
        if (_settings != null) _settings.SurroundHexBox.Text = hex;
        ApplySurround();
    }

    internal void SetSurroundOn(bool on)
    {
        UserPrefs.Set("viewer.surround.on", on);
        ApplySurround();
    }

    internal void OnSurroundChanged(ColourField field, RoutedEventArgs e)
    {
        // Invalid colour text is ignored, so the last good colour stays.
        if (!Color.TryParse(field.ColourText, out var colour)) return;
        UserPrefs.Set("viewer.surround", field.ColourText);
        // Paints the preview directly while editing, even when the surround is off.
        PreviewSurround.Background = new SolidColorBrush(colour);
    }

    internal void OnSurroundPicked()
    {
        // Commits only valid text, then drops the colour saved at opening.
        if (_settings != null && Color.TryParse(_settings.SurroundHexBox.ColourText, out _))
            UserPrefs.Set("viewer.surround", _settings.SurroundHexBox.ColourText);
        _surroundBefore = null;
        ApplySurround();
    }

    /// <summary>
    /// Remembers the stored colour so a cancel can restore it.
    /// </summary>
    internal void OnSurroundPickerOpened() => _surroundBefore = UserPrefs.Get("viewer.surround", "#202020");

    internal void OnSurroundPickerCancelled()
    {
        // Restores the colour box's text to the colour from the opening, then reapplies from the
        // preferences.
        if (_surroundBefore != null && _settings != null) _settings.SurroundHexBox.Text = _surroundBefore;
        _surroundBefore = null;
        ApplySurround();
    }

    /// <summary>The colour around the picture: the chosen one while the surround is on, else the theme's.</summary>
    private void ApplySurround()
    {
        // Used only while the surround is on and the stored text parses; otherwise the background
        // returns to the theme's.
        string hex = UserPrefs.Get("viewer.surround", "#202020");
        if (UserPrefs.Get("viewer.surround.on", false) && Color.TryParse(hex, out var c))
            PreviewSurround.Background = new SolidColorBrush(c);
        else
            PreviewSurround.ClearValue(Border.BackgroundProperty);
    }

    internal void OnTooltipsTogglePointerExited(object? sender, PointerEventArgs e)
    {
        // Closes the tooltip as soon as the pointer leaves.
        if (sender is Control c) ToolTip.SetIsOpen(c, false);
    }

    internal async void OnProxyDirBrowse(object? sender, RoutedEventArgs e)
    {
        // The picker belongs to the settings window when one exists.
        var owner = (Window?)_settings ?? this;
        var folders = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose the proxy folder",
            AllowMultiple = false,
        });
        // A cancelled picker, or a folder without a local path, changes nothing.
        if (folders.Count == 0 || folders[0].TryGetLocalPath() is not { } path) return;
        SetProxyDir(path);
    }

    /// <summary>
    /// Stores an empty folder; the path shown is whatever ResolveProxyDir then returns.
    /// </summary>
    internal void OnProxyDirReset(object? sender, RoutedEventArgs e) => SetProxyDir("");

    private void SetProxyDir(string path)
    {
        UserPrefs.Set("proxy.dir", path);
        // The settings field shows the resolved folder, not the stored text.
        if (_settings != null) _settings.ProxyDirText.Text = MainWindowViewModel.ResolveProxyDir();
        _vm?.Log("[app-data] proxy folder " + MainWindowViewModel.ResolveProxyDir());
        // The proxy library is reloaded for the new folder and its badges refreshed, without
        // waiting.
        _vm?.RefreshProxyLibrary();
        _ = _vm?.RefreshProxyBadgesAsync();
    }

    internal void OnProxyDirReveal(object? sender, RoutedEventArgs e) => Reveal(MainWindowViewModel.ResolveProxyDir());

    private static void Reveal(string path)
    {
        try
        {
            // The folder is created first so there is something to reveal. Any error is ignored.
            Directory.CreateDirectory(path);
            RevealInStorage.Reveal(path, true);
        }
        catch { }
    }

    internal void SetDeleteProxiesOnQuit(bool on) => UserPrefs.Set("proxy.deleteOnQuit", on);
    internal void SetDeckLinkReleaseInBackground(bool on) => UserPrefs.Set("decklink.releaseInBackground", on);

    internal void SetVerboseLogging(bool on)
    {
        UserPrefs.Set("log.verbose", on);
        // Verbose logging takes effect in the session log at once, not only at the next start.
        SessionLog.Verbose = on;
        _vm?.Log("[log] verbose logging " + (on ? "on" : "off"));
    }

    internal async void OnOvAdd()
    {
        var owner = (Window?)_settings ?? this;
        var folders = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Add a folder to look for original versions in",
            AllowMultiple = false,
        });
        if (folders.Count == 0 || folders[0].TryGetLocalPath() is not { } path) return;
        var list = MainWindowViewModel.LoadOvLocations().ToList();
        // A folder already in the list is not added twice; either way it becomes the selected row.
        if (!list.Contains(path)) list.Add(path);
        MainWindowViewModel.SaveOvLocations(list);
        FillOvList(list.IndexOf(path));
        // VF resolution is retried so a newly added folder can supply a missing OV.
        _vm?.RetryVfResolve();
    }

    /// <summary>
    /// -1 when no settings window exists or no row is selected.
    /// </summary>
    private int SelectedOv => _settings?.OvList.SelectedIndex ?? -1;

    internal void OnOvRemove()
    {
        var list = MainWindowViewModel.LoadOvLocations().ToList();
        int i = SelectedOv;
        if (i < 0 || i >= list.Count) return;
        list.RemoveAt(i);
        MainWindowViewModel.SaveOvLocations(list);
        // The selection moves to the row that took the removed row's place, or to the new last
        // row; an empty list leaves no selection.
        FillOvList(Math.Min(i, list.Count - 1));
    }

    internal void OnOvMove(int delta)
    {
        var list = MainWindowViewModel.LoadOvLocations().ToList();
        int i = SelectedOv, j = i + delta;
        // Both ends are checked, so moving the first row up or the last row down does nothing.
        if (i < 0 || i >= list.Count || j < 0 || j >= list.Count) return;
        (list[i], list[j]) = (list[j], list[i]);
        MainWindowViewModel.SaveOvLocations(list);
        FillOvList(j);
    }

    internal void OnOvReveal()
    {
        var list = MainWindowViewModel.LoadOvLocations();
        int i = SelectedOv;
        if (i >= 0 && i < list.Count) Reveal(list[i]);
    }

    /// <summary>Forgets the folders that are not connected.</summary>
    internal void OnOvForget()
    {
        // Keeps only folders that exist now and saves the shorter list.
        var list = MainWindowViewModel.LoadOvLocations().Where(Directory.Exists).ToList();
        MainWindowViewModel.SaveOvLocations(list);
        FillOvList();
    }

    private void OnClosedCleanup()
    {
        // Playback, the reader and the proxy are stopped before the window goes.
        StopPlayback();
        DropStill();
        _proxy?.Stop();
        if (_settings != null)
        {
            // The settings window is allowed to close first, then closed with the main window.
            _settings.AllowClose = true;
            _settings.Close();
        }
        // Deletes only the .mov, .mp4 and .json files at the top of the proxy folder, and only
        // when asked to; errors are ignored.
        if (UserPrefs.Get("proxy.deleteOnQuit", false))
        {
            try
            {
                var dir = MainWindowViewModel.ResolveProxyDir();
                if (Directory.Exists(dir))
                    foreach (var f in Directory.GetFiles(dir).Where(f => f.EndsWith(".mov", StringComparison.OrdinalIgnoreCase)
                                 || f.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)
                                 || f.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
                        File.Delete(f);
            }
            catch { }
        }
        // Flushed last, so every preference set above is written.
        UserPrefs.Flush();
    }

    // ---------------------------------------------------------------
    // THE WINDOW'S OWN BUTTONS
    // ---------------------------------------------------------------

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Fixed keys come first. Text boxes get only menu keys, so typing is not taken by
        // shortcuts.
        if (_vm is not { } vm || RunFixedKey(vm, e)) return;
        if (e.Source is TextBox) { RunMenuKey(vm, e); return; }
        // Transport keys come before the key map.
        if (TransportKey(vm, e, vm.IsPreviewTab)) { e.Handled = true; return; }
        // The map is searched in the context of the active tab: preview, results or playlist, and
        // Global otherwise.
        var id = SuiteKeys.Match(e, vm.IsPreviewTab ? KeyContext.Viewer : vm.IsResultsTab ? KeyContext.Results
            : vm.IsPlaylistTab ? KeyContext.Playlist : KeyContext.Global);
        // The key counts as handled only when RunCommand had something to run.
        if (id != null) e.Handled = RunCommand(vm, id);
    }

    private void OnSettingsClick(object? sender, RoutedEventArgs e) => OpenSettings("validation");
    private void OnAboutClick(object? sender, RoutedEventArgs e) => AboutWindow.Show(this);
    private void OnUpdatesClick(object? sender, RoutedEventArgs e) => CheckForUpdates();
    private void OnLicenseClick(object? sender, RoutedEventArgs e) => LicenseComposition.ShowLicenseWindow(this);
    private void OnManualClick(object? sender, RoutedEventArgs e) => _manual?.Toggle();

    /// <summary>The Agent Control menu, rebuilt from the agent host's entries each time it opens.</summary>
    private void OnAgentMenuOpened(object? sender, RoutedEventArgs e)
    {
        // The opened event can arrive from nested items, so only the menu's own event rebuilds it.
        if (!ReferenceEquals(e.Source, AgentMenu)) return;
        var items = new List<Control>();
        foreach (var entry in AgentMenuEntries())
        {
            if (entry.IsSeparator) { items.Add(new Separator()); continue; }
            var item = new MenuItem
            {
                Header = entry.Header,
                IsEnabled = entry.Click != null && (entry.Enabled?.Invoke() ?? true),
                ToggleType = entry.IsRadio ? MenuItemToggleType.Radio : entry.Checked != null ? MenuItemToggleType.CheckBox : MenuItemToggleType.None,
                IsChecked = entry.Checked?.Invoke() ?? false,
            };
            if (entry.Click is { } click) item.Click += (_, _) => click();
            items.Add(item);
        }
        // An empty entry list becomes one disabled item that says agent control is not available.
        if (items.Count == 0) items.Add(new MenuItem { Header = "Agent Control is not available", IsEnabled = false });
        // Rebuilt on every opening, so enabled and checked states are current.
        AgentMenu.Items.Clear();
        foreach (var item in items) AgentMenu.Items.Add(item);
    }

    private async void OnBrowsePackage(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Open a DCP folder",
            AllowMultiple = false,
        });
        // Opening goes through the same path as the agent bridge uses.
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } path) OpenPackage(path);
    }

    /// <summary>
    /// Each button stops playback before seeking, so the target frame is shown as a still.
    /// </summary>
    private void OnPreviewStart(object? sender, RoutedEventArgs e) { StopPlayback(); Seek(0); }
    private void OnPreviewStepBack(object? sender, RoutedEventArgs e) { StopPlayback(); Seek(_frame - 1); }
    private void OnPreviewStepForward(object? sender, RoutedEventArgs e) { StopPlayback(); Seek(_frame + 1); }
    private void OnPreviewPlay(object? sender, RoutedEventArgs e) { if (_playing) StopPlayback(); else Play(); }

    private async Task<string?> SavePath(string title, string suggested, params (string Name, string Pattern)[] types)
    {
        // The start folder may not resolve; the picker then opens at its own default.
        var start = await StorageProvider.TryGetFolderFromPathAsync(StartFolderForSave(_vm?.SourcePath, false));
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggested,
            SuggestedStartLocation = start,
            FileTypeChoices = types.Select(t => new FilePickerFileType(t.Name) { Patterns = new[] { t.Pattern } }).ToList(),
        });
        var path = file?.TryGetLocalPath();
        // The chosen file's folder becomes the next save's starting point.
        if (path != null && Path.GetDirectoryName(path) is { } dir) UserPrefs.Set("save.lastFolder", dir);
        return path;
    }

    private async Task<string?> OpenPath(string title, params (string Name, string Pattern)[] types)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = types.Select(t => new FilePickerFileType(t.Name) { Patterns = new[] { t.Pattern } }).ToList(),
        });
        // Null when cancelled or when the file has no local path.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    private async void OnExportReport(object? sender, RoutedEventArgs e)
    {
        if (_vm is not { } vm) return;
        var path = await SavePath("Save the report", vm.SuggestedExportName("html"),
            ("HTML report", "*.html"), ("PDF report", "*.pdf"), ("CSV findings", "*.csv"), ("JSON report", "*.json"), ("Run log", "*.log"));
        if (path == null) return;
        // The format follows the chosen file's extension. .txt is written as a log, and any other
        // or missing extension as HTML.
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".pdf": await vm.ExportPrintAsync(path); break;
            case ".csv": await vm.ExportCsvAsync(path); break;
            case ".json": await vm.ExportJsonAsync(path); break;
            case ".log": case ".txt": await vm.ExportLogAsync(path); break;
            default: await vm.ExportHtmlAsync(path); break;
        }
    }

    private async void OnPlaylistSave(object? sender, RoutedEventArgs e)
    {
        var path = await SavePath("Save the playlist", "Show.playlist.json", ("Playlist", "*.json"));
        // A cancelled dialog saves nothing.
        if (path != null) _vm?.SavePlaylistToFile(path);
    }

    private async void OnPlaylistLoad(object? sender, RoutedEventArgs e)
    {
        var path = await OpenPath("Load a playlist", ("Playlist", "*.json"));
        if (path != null) _vm?.LoadPlaylistFromFile(path);
    }

    private void OnPlaylistPreflight(object? sender, RoutedEventArgs e) => _vm?.RepreflightPlaylist();

    private void OnReclaimProxies(object? sender, RoutedEventArgs e) => _vm?.ReclaimOrphanedProxies();

    private void OnActivateProxy(object? sender, RoutedEventArgs e)
    {
        // The row comes from the button's DataContext, and a refusal reason goes to the status
        // line.
        if (sender is Control { DataContext: ProxyLibraryRow row } && ActivateProxyRow(row) is { } why && _vm != null)
            _vm.Status = why;
    }

    private async void OnExportCertChain(object? sender, RoutedEventArgs e)
    {
        var path = await SavePath("Export the device certificate chain", "SelreRa-DCP-device.pem", ("PEM certificate chain", "*.pem"));
        // The chain is written only when a path was chosen.
        if (path != null) _vm?.ExportDeviceCertChain(path);
    }

    private void OnRegenerateCert(object? sender, RoutedEventArgs e) => _vm?.RegenerateDeviceCert();

    private async void OnLoadKdm(object? sender, RoutedEventArgs e)
    {
        var path = await OpenPath("Load a KDM", ("KDM", "*.xml"));
        if (path != null) LoadKdmFile(path);
    }

    private void OnReleaseKeys(object? sender, RoutedEventArgs e) => _vm?.ReleaseKdmKeys();

    private async void OnExportChoose(object? sender, RoutedEventArgs e)
    {
        if (_vm is not { } vm) return;
        var ext = vm.ExportContainerExt;
        // The file type offered follows the export container's extension.
        var path = await SavePath("Export a review copy", vm.SuggestedReviewCopyName(), (ext.ToUpperInvariant() + " movie", "*." + ext));
        if (path != null) vm.ExportOutputPath = path;
    }

    private void OnExportRun(object? sender, RoutedEventArgs e)
    {
        if (_vm is not { } vm) return;
        // With a slate, it is marked as accepted before the export starts; the export runs without
        // waiting.
        if (vm.ExportSlate) vm.ExportSlateAccepted = true;
        _ = vm.RunExportAsync();
    }

    private void OnExportCancel(object? sender, RoutedEventArgs e) => _vm?.CancelExport();

    // ---------------------------------------------------------------
    // REVIEW
    // ---------------------------------------------------------------

    /// <summary>Loose subtitle files beside the package, loaded as extra tracks.</summary>
    private async void OnLoadSidecars(object? sender, RoutedEventArgs e)
    {
        // Several .xml and .srt files may be chosen together.
        if (_vm is not { } vm) return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Load subtitle files",
            AllowMultiple = true,
            FileTypeFilter = new[] { new FilePickerFileType("Subtitles") { Patterns = new[] { "*.xml", "*.srt" } } },
        });
        // Files without a local path are dropped, and an empty choice does nothing.
        var paths = files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
        if (paths.Count == 0) return;
        var track = await vm.LoadSidecarsAsync(paths);
        // When a track was loaded, the current frame's subtitles are redrawn.
        if (track != null) UpdateSubtitle(_frame);
    }

    private async void OnNoteStatus(object? sender, RoutedEventArgs e)
    {
        // Needs a selected note and a button whose Tag names a NoteStatus.
        if (_vm is not { } vm || NoteList.SelectedItem is not ReviewNoteRow row || sender is not Button { Tag: string tag }) return;
        if (!Enum.TryParse<SelreRa.Core.Review.NoteStatus>(tag, out var status)) return;
        var n = row.Note;
        string? reason = null;
        // Won't Fix needs a reason; closing the question without one leaves the note unchanged.
        if (status == SelreRa.Core.Review.NoteStatus.WontFix
            && (reason = await AskTextAsync("Won't Fix", "Why won't note " + n.NumberLabel + " be fixed?", "Reason")) == null) return;
        // The note's category, severity and text are kept; only the status and the reason change.
        if (!vm.EditReviewNote(n.Id, n.Category, n.Severity, n.Text, status, null, reason) && reason != null)
            vm.Status = "Say why: a reason is needed for " + SelreRa.Core.Review.ReviewNotes.Label(status) + ".";
    }

    private void OnNoteSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Selecting a note stops playback and jumps to that note's frame.
        if (NoteList.SelectedItem is ReviewNoteRow row)
        {
            StopPlayback();
            Seek(row.Frame);
        }
    }

    private void OnReviewerClick(object? sender, RoutedEventArgs e) => _ = OpenReviewerSheetAsync("reviewer", this);

    private async void OnSignOff(object? sender, RoutedEventArgs e)
    {
        // A cancelled form signs nothing.
        if (_vm is not { } vm || await AskSignOffAsync(vm) is not { } form) return;
        // The signer's identity comes from the model's reviewer fields, while the meaning and
        // comment come from the form.
        var why = vm.SignReview(new SelreRa.Core.Review.SignOff
        {
            Name = vm.ReviewerName ?? "",
            Role = vm.ReviewerRole ?? "",
            Company = vm.ReviewerCompany ?? "",
            Email = vm.ReviewerEmail ?? "",
            ReviewerId = vm.CurrentReviewerId,
            Meaning = form.Meaning,
            Comment = form.Comment,
        });
        // A refusal text from the model is shown in the status line.
        if (why != null) vm.Status = why;
    }
}

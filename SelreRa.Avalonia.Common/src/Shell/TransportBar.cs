/*
 * Builds one deck's transport bar. The constructor looks up the named controls from the markup
 * into fields, then wires the buttons, sliders, curve lanes and timecode read-out to a player that
 * EnsurePlayerLoaded supplies on demand. While HostDriven is true, the transport and mark buttons
 * return early and a timecode drag raises TimecodeDragged instead of seeking. The scrub slider is
 * the shared position: its Value and Maximum feed the loudness, waveform and picture lanes and the
 * zoom strip. Scrubs on those lanes go outward as StripScrub events carrying rounded frames. Saved
 * preferences restore snapping, the duration read-out mode and the loop mode, and a 100 ms timer
 * refreshes the bar while it is in the visual tree.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SelreRa.Avalonia.Common.Interaction;
using SelreRa.Avalonia.Common.Player;
using SelreRa.Core.Timeline;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// One deck's transport — scrub, step, play/pause, mark in/out, loop, mute — over its own
/// <see cref="ProxyPlayer"/>.
/// </summary>
public partial class TransportBar : UserControl
{
    /// <summary>
    /// -1 means the mark is unset; the clear button writes -1 back into both.
    /// </summary>
    private long _markIn = -1, _markOut = -1;

    /// <summary>The session fps — timecode entry and drag read and write against it.</summary>
    public int MarkFps { get; set; } = 24;

    private readonly List<long> _reelStarts = new();

    /// <summary>
    /// The duration click treats these as a pair only when the in is at least 0 and the out is not
    /// before it.
    /// </summary>
    private long _shownIn = -1, _shownOut = -1;
    private string _copyText = "";

    public TimecodeEntry Entry { get; } = new();

    // Zoom strip (ds-006): the same annotation set, magnified; its local markers only.
    private double _zoomFps = 24.0;
    /// <summary>
    /// Locked is set while the zoom lane is being scrubbed and cleared just before UpdateZoom runs
    /// again.
    /// </summary>
    private readonly ZoomStripWindow _zw = new();
    private long _zoomIn = -1, _zoomOut = -1;
    private IReadOnlyList<SelreRa.Core.TimedText.CueSpan> _zoomCues = Array.Empty<SelreRa.Core.TimedText.CueSpan>();
    /// <summary>
    /// Ticks every 250 ms into PollZoomPlayback; this constructor only subscribes to it and never
    /// starts it.
    /// </summary>
    private readonly DispatcherTimer _zoomPoll = new() { Interval = TimeSpan.FromMilliseconds(250) };

    /// <summary>Annotation entries at their timeline frames (ds-009).</summary>
    private readonly List<NoteMarker> _notes = new();

    private readonly List<Border> _noteTicks = new();
    private readonly List<Border> _noteBands = new();

    /// <summary>Whether the scrub snaps to notes (scrub.snapnotes).</summary>
    private bool _snapToNotes = true;
    private readonly List<long> _snapPoints = new();


    public TransportBar()
    {
        // Must run before any Part lookup below, because the named controls exist only once the
        // markup is loaded.
        InitializeComponent();

        // Fetch named parts once; the rest of the class uses the fields.
        _toStart = this.Part<Button>("ToStartBtn");
        _stepBack = this.Part<Button>("StepBackBtn");
        _playPause = this.Part<Button>("PlayPauseBtn");
        _stepFwd = this.Part<Button>("StepFwdBtn");
        _toEnd = this.Part<Button>("ToEndBtn");
        _markInBtn = this.Part<Button>("MarkInBtn");
        _markOutBtn = this.Part<Button>("MarkOutBtn");
        _clearMarks = this.Part<Button>("ClearMarksBtn");
        _loop = this.Part<Button>("LoopBtn");
        _mute = this.Part<Button>("MuteBtn");
        NeutralZone.Apply(this);
        _scrub = this.Part<Slider>("ScrubSlider");
        _volume = this.Part<Slider>("VolumeSlider");
        // The unity tick's look follows the fader's value.
        Fader.OnSignal(_volume, UpdateUnityTickLook);
        _tc = this.Part<TextBlock>("TcLabel");
        _fps = this.Part<TextBlock>("FpsLabel");
        _dur = this.Part<TextBlock>("DurLabel");
        _playPauseIcon = this.Part<PathIcon>("PlayPauseIcon");
        _loopIcon = this.Part<PathIcon>("LoopIcon");
        _muteIcon = this.Part<PathIcon>("MuteIcon");
        _playRing = this.Part<global::Avalonia.Controls.Shapes.Path>("PlayRing");
        _markCanvas = this.Part<Canvas>("MarkCanvas");
        _markInTick = this.Part<Border>("MarkInTick");
        _markOutTick = this.Part<Border>("MarkOutTick");
        _markRange = this.Part<Border>("MarkRange");
        _volTickGrid = this.Part<Grid>("VolTickGrid");
        _volUnityTick = this.Part<global::Avalonia.Controls.Shapes.Rectangle>("VolUnityTick");
        _markLabel = this.Part<TextBlock>("MarkLabel");
        // The mark buttons' "marked" class mirrors their tick's visibility, so code that shows or
        // hides a tick restyles its button without further calls.
        _markInTick.PropertyChanged += (_, e) => { if (e.Property == Visual.IsVisibleProperty) _markInBtn.Classes.Set("marked", _markInTick.IsVisible); };
        _markOutTick.PropertyChanged += (_, e) => { if (e.Property == Visual.IsVisibleProperty) _markOutBtn.Classes.Set("marked", _markOutTick.IsVisible); };
        _scrubTip = this.Part<Popup>("ScrubTip");
        _scrubTipText = this.Part<TextBlock>("ScrubTipText");
        _deckTelemetry = this.Part<TelemetryCluster>("DeckTelemetry");
        _statsBtn = this.Part<ToggleButton>("StatsBtn");
        _scrubRow = this.Part<Grid>("ScrubRow");
        _telemetryHost = this.Part<Border>("TelemetryHost");
        _audioSlotHost = this.Part<ContentControl>("AudioSlotHost");
        _endSlotHost = this.Part<ContentControl>("EndSlotHost");
        _outputSlotHost = this.Part<ContentControl>("OutputSlotHost");

        {
            // The computer telemetry unit — one section of the cluster.
            _deckTelemetry.TargetFps = () => _player is { HasMedia: true, RateKnown: true } p ? p.Fps : 0;
            // A host that hasn't prepared has no player to ask.
            _deckTelemetry.IsPlaying = () => _player?.IsPlaying ?? false;
        }
        // A host driving its own surface (ds-005) holds the player: the buttons are inert.
        _toStart.Click += (_, _) => { if (HostDriven) return; EnsurePlayerLoaded()?.SeekToFrame(0); SyncScrub(); };
        // Each step re-syncs the scrub straight away, so the slider shows the new frame without
        // waiting for the next timer refresh.
        _stepBack.Click += (_, _) => { if (HostDriven) return; EnsurePlayerLoaded()?.StepBack(); SyncScrub(); };
        _playPause.Click += (_, _) =>
        {
            if (HostDriven) return;
            // A null player leaves the click with no effect; otherwise it toggles Pause and Resume
            // and then runs a full Refresh rather than SyncScrub.
            ProxyPlayer? p = EnsurePlayerLoaded();
            if (p is null) return;
            if (p.IsPlaying) p.Pause(); else p.Resume();
            Refresh();
        };
        _stepFwd.Click += (_, _) => { if (HostDriven) return; EnsurePlayerLoaded()?.StepForward(); SyncScrub(); };
        // Frames count from zero, so the last frame is TotalFrames - 1: with 240 frames this seeks
        // to frame 239.
        _toEnd.Click += (_, _) => { if (HostDriven) return; ProxyPlayer? p = EnsurePlayerLoaded(); if (p is not null) { p.SeekToFrame(p.TotalFrames - 1); SyncScrub(); } };

        // Clearing only resets the two fields and the label text; the tick positions are left to
        // the mark layout code.
        _clearMarks.Click += (_, _) =>
        {
            if (HostDriven) return;
            _markIn = -1;
            _markOut = -1;
            UpdateMarkLabel();
        };
        _loop.Click += (_, _) => { if (!HostDriven) CycleLoopMode(); };
        _mute.Click += (_, _) => { if (!HostDriven) ToggleMute(); };

        // Toolbar toggle for the computer-telemetry unit.
        _statsBtn.IsChecked = true;
        // IsChecked is set before the handler is attached, so OnStatsToggle does not run for this
        // starting value.
        _statsBtn.IsCheckedChanged += OnStatsToggle;

        // Listens on Direct and Bubble so a change raised by the slider itself reaches
        // OnVolumeChanged.
        _volume.AddHandler(RangeBase.ValueChangedEvent, OnVolumeChanged, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Tunnel routing lets these handlers see a press or release before the slider's own thumb
        // handling can consume it.
        _scrub.AddHandler(InputElement.PointerPressedEvent, OnScrubPressed, RoutingStrategies.Tunnel);
        _scrub.AddHandler(InputElement.PointerReleasedEvent, OnScrubReleased, RoutingStrategies.Tunnel);
        _markCanvas.LayoutUpdated += (_, _) => PositionMarks();

        // Fader geometry from tokens: the cap width is the slider's own track height.
        double cap = Tok.Double("Raldenix.Fader.CapWidth", 14);
        // The fader's track height equals the cap width (14 when the token is absent), and its
        // content margins are zeroed so the track spans the full control.
        _volume.Resources["SliderHorizontalHeight"] = cap;
        _volume.Resources["SliderPreContentMargin"] = new GridLength(0);
        _volume.Resources["SliderPostContentMargin"] = new GridLength(0);
        _volume.Height = cap;
        _volTickGrid.LayoutUpdated += (_, _) => PositionUnityTick();

        // Keep the telemetry fitted as the deck, the centre transport or the hosted content change size.
        _deckGrid = this.Part<Grid>("DeckGrid");
        _centerTransport = this.Part<StackPanel>("CenterTransport");
        _deckGrid.SizeChanged += (_, _) => FitTelemetry();
        _centerTransport.SizeChanged += (_, _) => FitTelemetry();
        _telemetryHost.PropertyChanged += (_, e) =>
        {
            if (e.Property == Decorator.ChildProperty) FitTelemetry();
        };

        // The scrub's hover timecode layer.
        _scrubTip.PlacementTarget = _scrub;
        _scrub.AddHandler(InputElement.PointerMovedEvent, OnScrubMoved, RoutingStrategies.Tunnel);
        _scrub.PointerEntered += (_, e) => { if (HostDriven) return; UpdateScrubTip(e.GetPosition(_scrub).X); };
        _scrub.PointerExited += (_, _) => { if (HostDriven) return; _scrubTip.IsOpen = false; };

        // Scrub geometry from tokens: Raldenix.Scrub.Height is the slider's own track height.
        double sh = Tok.Double("Raldenix.Scrub.Height", 20);
        _scrub.Resources["SliderHorizontalHeight"] = sh;
        // Equal star margins on both sides share any spare height evenly around the track.
        _scrub.Resources["SliderPreContentMargin"] = new GridLength(1, GridUnitType.Star);
        _scrub.Resources["SliderPostContentMargin"] = new GridLength(1, GridUnitType.Star);
        _scrub.Height = sh;

        _reelCanvas = this.Part<Canvas>("ReelCanvas");
        _ghost = this.Part<Border>("GhostLine");
        _loudLane = this.Part<CurveLane>("LoudnessLane");
        _loudLane.TrackTokenKey = "Raldenix.BgTertiaryBrush"; _loudLane.TrackRadius = 3; _loudLane.PlayheadCap = false; _loudLane.PlayheadTokenKey = "Raldenix.AccentBrush"; _loudLane.FillOpacity = 0.09;
        _pictureLane = this.Part<CurveLane>("PictureLane");
        {
            _pictureLane.TrackTokenKey = "Raldenix.BgTertiaryBrush"; _pictureLane.TrackRadius = 3; _pictureLane.PlayheadCap = false; _pictureLane.PlayheadTokenKey = "Raldenix.AccentBrush"; _pictureLane.FillOpacity = 0.09; _pictureLane.Min = 0; _pictureLane.Max = 1; _pictureLane.LineTokenKey = "Raldenix.TextMutedBrush";
            _pictureLane.ScrubBegan += () => StripScrubBegan?.Invoke();
            // Lanes report fractional frames, and Math.Round rounds half to even: 12.5 becomes 12
            // and 13.5 becomes 14.
            _pictureLane.SeekRequested += (double f) => StripScrubMoved?.Invoke((long)Math.Round(f));
            _pictureLane.ScrubEnded += () => StripScrubEnded?.Invoke();
        }

        // Zoom lane (ds-006): locked while it is being scrubbed.
        _zoomLane = this.Part<ZoomLane>("ZoomLane");
        {
            // Lock before raising StripScrubBegan, and unlock only when the scrub ends, followed
            // by a fresh UpdateZoom.
            _zoomLane.ScrubBegan += () => { _zw.Locked = true; StripScrubBegan?.Invoke(); };
            _zoomLane.SeekRequested += (double f) => StripScrubMoved?.Invoke((long)Math.Round(f));
            _zoomLane.ScrubEnded += () => { _zw.Locked = false; StripScrubEnded?.Invoke(); UpdateZoom(); };
            _zoomLane.JumpRequested += (long f, bool isNote) => StripJumpRequested?.Invoke(f, isNote);
            _zoomLane.ZoomRequested += OnZoomWheel;
            _zoomLane.ScrollRequested += OnZoomScroll;
            _zoomLane.OffscreenChip = true;
            _zoomLane.RevealRequested += RevealZoomPlayhead;
            _zoomLane.HoverText = ZoomHover;
            ZoomOutBtn.Click += (_, _) => StepZoom(false);
            ZoomInBtn.Click += (_, _) => StepZoom(true);
            _zoomPoll.Tick += (_, _) => PollZoomPlayback();
            ZoomFollowBtn.ModeChanged += (FollowMode m) => SetZoomMode(m, true);
            // Page is the starting follow mode; the user's picks from the follow button pass true
            // for the second argument, and this initial call passes false.
            SetZoomMode(FollowMode.Page, false);
            ViewCanvas.LayoutUpdated += (_, _) => PositionViewBracket();
        }

        // Waveform lane (ds-006).
        _waveLane = this.Part<WaveformLane>("WaveformLane");
        {
            _waveLane.TrackTokenKey = "Raldenix.BgTertiaryBrush"; _waveLane.TrackRadius = 3; _waveLane.PlayheadCap = false; _waveLane.PlayheadTokenKey = "Raldenix.AccentBrush";
            WaveformSplitBtn.LayoutUpdated += (_, _) => SyncWaveLabelInset();
            // The split state goes to the waveform lane first, then the dividers are updated and
            // listeners are told the new value.
            WaveformSplitBtn.IsCheckedChanged += (_, _) => { _waveLane.Split = WaveformSplitBtn.IsChecked == true; UpdateDividers(); WaveformSplitChanged?.Invoke(_waveLane.Split); };

            _waveLane.ScrubBegan += () => StripScrubBegan?.Invoke();
            _waveLane.SeekRequested += (double f) => StripScrubMoved?.Invoke((long)Math.Round(f));
            _waveLane.ScrubEnded += () => StripScrubEnded?.Invoke();

            _loudLane.ScrubBegan += () => StripScrubBegan?.Invoke();
            _loudLane.SeekRequested += (double f) => StripScrubMoved?.Invoke((long)Math.Round(f));
            _loudLane.ScrubEnded += () => StripScrubEnded?.Invoke();

            // The lanes ride the scrub's own range: Value is the playhead, Maximum the extent.
            _scrub.PropertyChanged += (_, e) =>
            {
                if (e.Property == RangeBase.ValueProperty || e.Property == RangeBase.MaximumProperty)
                {
                    // Duration has a floor of 1, so a scrub Maximum of 0 with no media still gives
                    // each lane a duration of 1 and never 0.
                    _loudLane.Duration = Math.Max(1, _scrub.Maximum);
                    _loudLane.Playhead = _scrub.Value;
                    _waveLane.Duration = _loudLane.Duration;
                    _waveLane.Playhead = _scrub.Value;
                    _pictureLane.Duration = _loudLane.Duration;
                    _pictureLane.Playhead = _scrub.Value;
                    UpdateZoom();
                }
            };
        }
        // Runs after all three lanes are fetched and configured.
        WireLaneDividers();

        // Annotation lane (ds-009).
        _noteCanvas = this.Part<Canvas>("NoteCanvas");
        _inValueBtn = this.Part<Button>("InValueBtn");
        _outValueBtn = this.Part<Button>("OutValueBtn");
        _inValueText = this.Part<TextBlock>("InValueText");
        _outValueText = this.Part<TextBlock>("OutValueText");
        _markPairs = this.Part<StackPanel>("MarkPairs");

        // The modifiers held when a mark button is pressed decide what its click does.
        var markButtons = new[] { _markInBtn, _markOutBtn, _inValueBtn, _outValueBtn };
        foreach (Button b in markButtons)
            b.AddHandler(InputElement.PointerPressedEvent, (_, e) => _clickMods = e.KeyModifiers, RoutingStrategies.Tunnel, handledEventsToo: true);
        _markInBtn.Click += (_, _) => OnMarkClick(true, false);
        _markOutBtn.Click += (_, _) => OnMarkClick(false, false);
        _inValueBtn.Click += (_, _) => OnMarkClick(true, true);
        _outValueBtn.Click += (_, _) => OnMarkClick(false, true);

        // The in readout drags move the in mark and the out readout drags move the out mark.
        WireReadoutDrag(_inValueBtn, true);
        WireReadoutDrag(_outValueBtn, false);
        _markPairs.SizeChanged += (_, _) => FitTelemetry();

        _reelCanvas.LayoutUpdated += (_, _) => PositionReels();
        _noteCanvas.LayoutUpdated += (_, _) => PositionNotes();
        _scrub.PropertyChanged += (_, e) =>
        {
            // Reels and notes are placed relative to the scrub's extent, so a new Maximum
            // repositions them and recomputes the snapped state.
            if (e.Property == RangeBase.MaximumProperty) { PositionReels(); PositionNotes(); UpdateSnapped(); }
        };

        // Drag state for the scrub (tunnel: delivered before the slider thumb drags).
        _scrub.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            // A press hides the ghost line and records Shift, so the first move already sees the
            // correct modifier.
            _scrubPressed = true;
            _shiftDown = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            _ghost.IsVisible = false;
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        _scrub.AddHandler(InputElement.PointerReleasedEvent, (_, _) => _scrubPressed = false, RoutingStrategies.Tunnel, handledEventsToo: true);
        _scrub.AddHandler(InputElement.PointerMovedEvent, (_, e) => { _shiftDown = e.KeyModifiers.HasFlag(KeyModifiers.Shift); ShowGhost(e.GetPosition(_scrub).X); }, RoutingStrategies.Tunnel, handledEventsToo: true);
        _scrub.PointerExited += (_, _) => _ghost.IsVisible = false;
        // Any value change, from a drag or from code, recomputes the snapped state.
        _scrub.AddHandler(RangeBase.ValueChangedEvent, (_, _) => UpdateSnapped());

        _tc.PropertyChanged += (_, e) =>
        {
            // While entry is open, text written by anything else is replaced with Entry.Display;
            // the second pass finds them equal and stops. Otherwise a reading that starts with a
            // minus sign is dimmed and any other reading uses the accent brush.
            if (e.Property != TextBlock.TextProperty) return;

            // Entry owns the display only while it is actually open.
            if (IsEnteringTimecode && _tc.Text != Entry.Display)
                _tc.Text = Entry.Display;
            else
                // A negative reading is a tint, not just a minus sign (ds-037): dim while it shows.
                _tc.Foreground = NeutralZone.Brush(this,
                    !IsEnteringTimecode && _tc.Text?.StartsWith("-", StringComparison.Ordinal) == true ? "Raldenix.TextDimBrush" : "Raldenix.AccentBrush");
        };
        // Starts dim until the first text change picks the brush.
        _tc.Foreground = Tok.Brush("Raldenix.TextDimBrush");
        _tc.Cursor = new Cursor(StandardCursorType.SizeWestEast);

        // The read-out's three adjustments — drag seeks, a click becomes numeric entry, ⌘-click copies.
        bool tcPressed = false, tcDragging = false;
        // Closure state shared by the press, move, release and capture-lost handlers of the
        // read-out.
        double tcStartX = 0; long tcStartFrame = 0; KeyModifiers tcMods = KeyModifiers.None;
        _tc.PointerPressed += (_, e) =>
        {
            // Only a left-button press starts a drag or a click; other buttons leave the state
            // untouched.
            if (!((PointerEventArgs)e).GetCurrentPoint(_tc).Properties.IsLeftButtonPressed) return;
            tcPressed = true; tcDragging = false;
            tcStartX = e.GetPosition(_tc).X; tcMods = ((PointerEventArgs)e).KeyModifiers;
            // The drag measures from the scrub's rounded frame at press time, not from the frame
            // of each move.
            tcStartFrame = (long)Math.Round(_scrub.Value);
        };
        _tc.PointerMoved += (_, e) =>
        {
            if (!tcPressed || IsEnteringTimecode) return;
            double dx = e.GetPosition(_tc).X - tcStartX;
            // Under 4 pixels of travel the gesture stays a click; once past it, the pointer is
            // captured so the drag keeps going outside the text.
            if (!tcDragging) { if (Math.Abs(dx) < 4) return; tcDragging = true; e.Pointer.Capture(_tc); }
            e.Handled = true;
            // With no extent (Maximum 0 or less) there is no range to seek in, so the move is
            // swallowed and ignored.
            long maxF = (long)_scrub.Maximum; if (maxF <= 0) return;
            // Converts the horizontal offset from the press point into a frame at MarkFps, bounded
            // to 0..maxF, with coarse and fine flags taken from the current modifiers.
            long target = TimecodeDrag.FrameFor(tcStartFrame, dx, MarkFps,
                0, maxF, DragAdjust.IsCoarse(e.KeyModifiers), DragAdjust.IsGearDown(e.KeyModifiers));
            // A move that lands on the frame already shown does nothing, so the player is not
            // asked to seek again.
            if (target == (long)Math.Round(_scrub.Value)) return;
            // A host-driven bar only reports the target frame and never touches a player.
            if (HostDriven) { TimecodeDragged?.Invoke(target); return; }
            ProxyPlayer? hp = EnsurePlayerLoaded();
            if (hp is null) return;
            hp.SeekToFrame(target); SyncScrub();
        };
        _tc.PointerReleased += (_, e) =>
        {
            // Release ends a drag by freeing the capture; only a press that never became a drag
            // counts as a click.
            bool wasDrag = tcDragging;
            if (wasDrag) { e.Handled = true; e.Pointer.Capture(null); }
            bool fire = tcPressed && !wasDrag;
            tcPressed = false; tcDragging = false;
            if (!fire) return;
            // With Meta held, the click copies the reading; with no clipboard available, nothing
            // is copied and no notice is raised.
            if (tcMods.HasFlag(KeyModifiers.Meta))
            {
                string t = _tc.Text ?? "";   // a negative reading copies nothing
                if (!t.StartsWith("-", StringComparison.Ordinal))
                {
                    var cb = TopLevel.GetTopLevel(this)?.Clipboard;
                    if (cb is not null)
                    {
                        // The copy is not awaited, so the notice is raised before the clipboard
                        // write completes.
                        _ = cb.SetTextAsync(t);
                        Notice?.Invoke($"Copied the timecode {t}");
                    }
                }
            }
            else BeginTimecodeEntry();
        };
        // Losing capture resets both flags, so the next press starts fresh rather than resuming a
        // half-finished drag.
        _tc.PointerCaptureLost += (_, _) => { tcPressed = false; tcDragging = false; };
        ToolTip.SetTip(_tc, "Current position (SMPTE HH:MM:SS:FF). Drag left or right to scrub by frames (⇧ a second at a time, ⌘ finer). Click, or type digits, to go to a timecode (Return goes, Esc cancels; + or − first moves by it); ⌘-click copies it.");

        // The snap callback is installed only when the scrub is a ScrubSlider; a plain Slider gets
        // no snapping.
        if (_scrub is ScrubSlider scrubDrag)
            scrubDrag.Snap = SnapValue;
        SnapEnabled = UserPrefs.Get("scrub.snap", true);
        _snapToNotes = UserPrefs.Get("scrub.snapnotes", true);

        // The duration reading cycles three units: total → remaining → out to out+1.
        _dur.PointerPressed += (_, _) =>
        {
            // The cycle runs Duration to Remaining, then Remaining to OutToOut only with a valid
            // pair, and otherwise back to Duration. With in 100 and out 50 it skips OutToOut.
            bool paired = _shownIn >= 0 && _shownOut >= _shownIn;
            DurationMode = DurationMode == (int)DurationReadout.Duration ? (int)DurationReadout.Remaining
                : DurationMode == (int)DurationReadout.Remaining && paired ? (int)DurationReadout.OutToOut : (int)DurationReadout.Duration;
            // Each click saves the new mode, so the next bar created starts in the same mode.
            UserPrefs.Set("transport.durmode", DurationMode);
            SetDurationTip();
            DurationModeChanged?.Invoke();
        };

        // transport.durmode, or migrate the older transport.remaining bool;
        // out of the allowed range is clamped.
        DurationMode = Math.Clamp(UserPrefs.Get("transport.durmode", UserPrefs.Get("transport.remaining", false) ? 1 : 0), 0, 2);
        // The tooltip is set once the restored mode is known.
        SetDurationTip();

        _muted = false;
        // Loop mode persists: off / one / all. Saved values out of range fall back to off.
        int loop = UserPrefs.Get("player.loop", (int)ProxyPlayer.LoopMode.Off);
        // A saved value outside Off through PingPong falls back to Off.
        if (loop < 0 || loop > (int)ProxyPlayer.LoopMode.PingPong) loop = (int)ProxyPlayer.LoopMode.Off;
        _loopMode = (ProxyPlayer.LoopMode)loop;
        // Transport icons: SVG path strings from the token theme.
        _playPauseIcon.Data = Tok.Icon("Raldenix.Icon.Play");
        // _muted was just set to false, so this always starts with the volume icon.
        _muteIcon.Data = Tok.Icon(_muted ? "Raldenix.Icon.Muted" : "Raldenix.Icon.Volume");
        ShowMuted(_muted);
        ApplyLoopIcon(_loopMode);
        UpdateUnityTickLook();

        // Refresh runs every 100 ms once started, which keeps the timecode and the icons current
        // during playback.
        _uiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _uiTimer.Tick += (_, _) => Refresh();
        // The refresh timer runs only while the bar is in the visual tree.
        AttachedToVisualTree += (_, _) => { if (!HostDriven) _uiTimer.Start(); };
        // Detaching always stops the timer, but attaching restarts it only when the bar is not
        // host-driven.
        DetachedFromVisualTree += (_, _) => _uiTimer.Stop();
    }
}

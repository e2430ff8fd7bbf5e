using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using SelreRa.Avalonia.Common.Interaction;
using SelreRa.Avalonia.Common.Player;
using SelreRa.Avalonia.Common.Video;
using SelreRa.Core.Timeline;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// The shared transport deck: play/pause, stepping, loop and mute over a scrub slider,
/// with timecode readouts, IN/OUT marks, a zoom strip and telemetry. The app owns the
/// player; this only drives it.
/// </summary>
public partial class TransportBar : UserControl
{
    private T Part<T>(string name) where T : Control =>
        this.FindControl<T>(name) ?? throw new InvalidOperationException($"TransportBar: missing element {name}");

    /// <summary>Attach the control to whichever player this tab is showing.</summary>
    public void AttachPlayer(ProxyPlayer? player)
    {
        // Only a change of player clears the display; reattaching the same player leaves it
        // showing.
        if (player != _player)
        {
            ShowNoMedia();
        }

        _player = player;
        // Marks belong to one player's media, so they are reset whenever a player is attached,
        // even the same one.
        _markIn = _markOut = -1;
        UpdateMarkLabel();

        if (player is not null)
        {
            ApplyTransportStateTo(player);
        }

        Refresh();
    }

    public ProxyPlayer? Player => _player;

    public System.Func<ProxyPlayer?>? EnsurePlayer { get; set; }

    private ProxyPlayer? EnsurePlayerLoaded()
    {
        if (EnsurePlayer is null)
        {
            return _player;
        }

        var mounted = EnsurePlayer();
        if (mounted is null)
        {
            return _player;
        }

        // A different player means marks set on the old one no longer apply, so they are cleared
        // and the slider is resynced to the new media.
        if (mounted != _player)
        {
            _player = mounted;
            _markIn = _markOut = -1;
            UpdateMarkLabel();
            SyncScrub();
        }

        // Volume, mute and loop are pushed once per player instance; _appliedTo avoids re-sending
        // them on every call.
        if (mounted != _appliedTo)
        {
            ApplyTransportStateTo(mounted);
        }

        return _player;
    }

    private void ApplyTransportStateTo(ProxyPlayer p)
    {
        p.SetVolume((int)_volume.Value);
        p.SetMute(_muted);
        p.SetLoop(_loopMode);
        _appliedTo = p;
    }

    /// <summary>Player cadence, shown by the telemetry.</summary>
    public CadenceTracker? Cadence { get => _deckTelemetry.Cadence; set => _deckTelemetry.Cadence = value; }
    public Func<double>? TargetFps { get => _deckTelemetry.TargetFps; set => _deckTelemetry.TargetFps = value; }
    /// <summary>Whole viewer playing, not just THIS player: overlay playback runs its own clock.</summary>
    public Func<bool>? PlaybackActive { get; set; }

    public Func<bool>? IsPlaying { get => _deckTelemetry.IsPlaying; set => _deckTelemetry.IsPlaying = value; }

    /// <summary>Telemetry visibility (the stats toggle).</summary>
    public bool TelemetryVisible
    {
        get => _statsBtn.IsChecked == true;
        set => _statsBtn.IsChecked = value;
    }

    /// <summary>
    /// Fires with the new state after the user toggles the stats button, so the app
    /// can mirror it.
    /// </summary>
    public event Action<bool>? TelemetryVisibilityChanged;

    /// <summary>
    /// Give the telemetry cluster the width left beside the centred transport, so the
    /// transport never underlaps it.
    /// </summary>
    private void FitTelemetry()
    {
        if (_telemetryHost.Child is not TelemetryCluster cluster)
        {
            return;
        }

        var trailing = _deckGrid.Bounds.Width - _centerTransport.Bounds.Width;
        var spacing = _statsBtn.Parent is StackPanel lane ? lane.Spacing : 8d;
        // The space is half of what the centred transport leaves, since the telemetry sits on one
        // side, less the mark readouts and their margins, the stats button with its spacing, and
        // the host's left margin.
        var budget = trailing / 2
            - _markPairs.Bounds.Width - _markPairs.Margin.Left - _markPairs.Margin.Right
            - _statsBtn.Bounds.Width - spacing - _telemetryHost.Margin.Left;

        cluster.FitTo(budget);
    }

    private void OnStatsToggle(object? sender, RoutedEventArgs e)
    {
        // When the host drives the bar, it owns the stats visibility, and the toggle does nothing
        // here.
        if (HostDriven)
        {
            return;
        }

        var on = _statsBtn.IsChecked == true;
        _deckTelemetry.IsVisible = on;
        TelemetryVisibilityChanged?.Invoke(on);
    }

    // ------------------------------------------------------------------
    // Scrub handling: the slider's pointer events drive ProxyPlayer directly, with a
    // preview while dragging.
    // ------------------------------------------------------------------
    private void OnScrubPressed(object? sender, PointerPressedEventArgs e)
    {
        if (HostDriven)
        {
            return;
        }

        if (EnsurePlayerLoaded() is null)
        {
            return;
        }

        _userSeeking = true;
        // Remember whether playback was running so release can resume it; the seek on release
        // pauses only if it was paused before.
        _wasPlayingBeforeScrub = _player?.IsPlaying == true;
        _player?.BeginScrubPreview(true);
        UpdateScrubTip(e.GetPosition(_scrub).X);
    }

    private void OnScrubMoved(object? sender, PointerEventArgs e)
    {
        if (HostDriven)
        {
            return;
        }

        if (_userSeeking)
        {
            _player?.PreviewFrameAtFrame((long)_scrub.Value);
        }

        UpdateScrubTip(e.GetPosition(_scrub).X);
    }

    private void OnScrubReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (HostDriven)
        {
            return;
        }

        if (!_userSeeking)
        {
            return;
        }

        _userSeeking = false;
        // The second argument is true only when playback was stopped before the drag, so a scrub
        // during playback carries on playing.
        _player?.SeekToFrame((long)_scrub.Value, !_wasPlayingBeforeScrub);
        SyncScrub();
    }

    // ------------------------------------------------------------------
    // Display
    // ------------------------------------------------------------------
    /// <summary>Reflect the playhead position into the slider and the timecode readout.</summary>
    private void SyncScrub()
    {
        var p = _player;
        if (p is null)
        {
            return;
        }

        var fps = p.FpsInt;
        var total = p.TotalFrames;
        var pos = p.PositionFrame;

        if (total > 0)
        {
            var max = (double)(total - 1);
            if (_scrub.Maximum != max)
            {
                _scrub.Maximum = max;
            }

            // While the user drags, the slider holds the pointer's frame; overwriting it from the
            // player would make the thumb jump back.
            if (!_userSeeking)
            {
                // The position is clamped into 0..total-1 because the player may report a frame
                // outside the slider's range, such as -1 before the first frame.
                _scrub.Value = pos < 0L ? 0D : pos > total - 1 ? (double)(total - 1) : pos;
            }
        }

        // During a drag the readout follows the thumb rather than the player, which may still be
        // decoding the previewed frame.
        var displayed = _userSeeking ? (long)_scrub.Value : pos;
        _tc.Text = FormatTc(displayed, fps);
    }

    /// <summary>HH:MM:SS:FF for a frame at a whole-number frame rate.</summary>
    private static string FormatTc(long frame, int fps)
    {
        // Negative frames show as 00:00:00:00 rather than a negative timecode.
        if (frame < 0L)
        {
            frame = 0L;
        }

        // A rate below 1 is treated as 1 so the divisions below can never divide by zero.
        if (fps < 1)
        {
            fps = 1;
        }

        // Example at 24 fps: frame 90061 gives 3752 seconds and 13 frames, shown as 01:02:32:13.
        // Hours are not wrapped at 24.
        var frames = (int)(frame % fps);
        var seconds = frame / fps;
        var hours = seconds / 3600L;
        var minutes = seconds % 3600L / 60L;
        var secs = seconds % 60L;
        return string.Format("{0:00}:{1:00}:{2:00}:{3:00}", hours, minutes, secs, frames);
    }

    /// <summary>Bring the buttons, readouts and play ring in line with the player.</summary>
    private void Refresh()
    {
        EnsurePlayerLoaded();
        var p = _player;
        // Play is offered when a player can be loaded on demand through EnsurePlayer, even before
        // one exists.
        var canPlay = p is not null || EnsurePlayer is not null;
        var hasFrames = p is not null && p.TotalFrames > 0L;

        _playPause.IsEnabled = canPlay;
        _toStart.IsEnabled = _stepBack.IsEnabled = _stepFwd.IsEnabled = _toEnd.IsEnabled =
            _markInBtn.IsEnabled = _markOutBtn.IsEnabled = _clearMarks.IsEnabled = _loop.IsEnabled = canPlay;
        _scrub.IsEnabled = hasFrames || canPlay;

        if (p is null)
        {
            _tc.Text = "--:--:--:--";
            _dur.Text = "--:--:--:--";
            _fps.Text = "-- fps";
            _playRing.Data = null;
            return;
        }

        SyncScrub();
        var total = p.TotalFrames;
        _dur.Text = DurationText(DurationMode, (long)_scrub.Value, total, _markIn, _markOut, f => FormatTc(f, p.FpsInt));

        var rateKnown = p.HasMedia && p.RateKnown;
        _fps.Text = rateKnown ? p.Fps.ToString("0.##") + " fps" : "-- fps";

        var playing = p.IsPlaying;
        // Classes and icon are only touched when the playing state changes, since Refresh runs
        // often.
        if (playing != _playPause.Classes.Contains("playing"))
        {
            if (playing)
            {
                _playPause.Classes.Add("playing");
            }
            else
            {
                _playPause.Classes.Remove("playing");
            }

            _playPauseIcon.Data = Tok.Icon(playing ? "Raldenix.Icon.Pause" : "Raldenix.Icon.Play");
            // The play triangle is nudged 2 pixels right to look centred; the pause icon needs no
            // offset.
            _playPauseIcon.Margin = playing ? new Thickness(0) : new Thickness(2, 0, 0, 0);
        }

        // Ring progress is value/maximum in 0..1; a one-frame clip (maximum 0) shows an empty ring
        // instead of dividing by zero.
        _playRing.Data = BuildRingGeometry(_scrub.Maximum > 0 ? _scrub.Value / _scrub.Maximum : 0);
        PositionMarks();
        UpdateUnityTickLook();
    }

    private void UpdateMarkLabel()
    {
        MarksChanged?.Invoke();
        var p = _player;
        // The player's loop range is kept in step with the marks each time they change; -1 means
        // unset.
        _player?.SetLoopRange(_markIn, _markOut);
        // With no player, timecodes are formatted at 24 fps.
        var fps = p?.FpsInt ?? 24;
        MarkFps = fps;
        ShowMarkValues(_markIn, _markOut, f => FormatTc(f, fps));
    }

    /// <summary>Show the IN/OUT readouts, their tooltips and the copyable range text.</summary>
    public void ShowMarkValues(long markIn, long markOut, Func<long, string> format)
    {
        _markLabel.IsVisible = false;
        _shownIn = markIn;
        _shownOut = markOut;
        _zoomIn = markIn;
        _zoomOut = markOut;
        RefreshZoomData();

        _inValueText.Text = markIn >= 0L ? format(markIn) : "--:--:--:--";
        _outValueText.Text = markOut >= 0L ? format(markOut) : "--:--:--:--";
        _inValueText.Foreground = NeutralZone.Brush(this, markIn >= 0L ? "Raldenix.AccentBrush" : "Raldenix.TextDimBrush");
        _outValueText.Foreground = NeutralZone.Brush(this, markOut >= 0L ? "Raldenix.AccentBrush" : "Raldenix.TextDimBrush");

        // A clip exists only with both marks set and OUT not before IN. Its length counts both
        // ends: IN 10, OUT 33 gives 24 frames.
        var hasClip = markIn >= 0L && markOut >= markIn;
        var clipLength = hasClip ? format(markOut - markIn + 1L) : "";
        _copyText = (markIn >= 0L ? "IN " + format(markIn) : "")
            + (markIn >= 0L && markOut >= 0L ? " – " : "")
            + (markOut >= 0L ? "OUT " + format(markOut) : "")
            + (hasClip ? " (" + clipLength + ")" : "");

        ToolTip.SetTip(_inValueBtn, markIn >= 0L
            ? "IN is at " + format(markIn) + ". Click to go there; ⌥-click clears it; ⌘-click copies the marked range. Drag left or right to move it (⇧ faster, ⌘ finer)."
            : "No IN mark. Press I or click [ to set one.");
        ToolTip.SetTip(_outValueBtn, markOut >= 0L
            ? "OUT is at " + format(markOut) + ". Click to go there; ⌥-click clears it; ⌘-click copies the marked range. Drag left or right to move it (⇧ faster, ⌘ finer)."
            : "No OUT mark. Press O or click ] to set one.");
        _inValueBtn.Cursor = markIn >= 0L ? new Cursor(StandardCursorType.SizeWestEast) : null;
        _outValueBtn.Cursor = markOut >= 0L ? new Cursor(StandardCursorType.SizeWestEast) : null;
        ToolTip.SetTip(_clearMarks, "Clear both marks (⌥X)." + (hasClip ? " The marked clip is " + clipLength + " long." : ""));

        // The clip-length mode (2) has no meaning without a clip, so it falls back to total
        // duration when the marks stop forming one.
        if (DurationMode == 2 && !hasClip)
        {
            DurationMode = 0;
            SetDurationTip();
        }
    }

    private void SetDurationTip()
    {
        ToolTip.SetTip(_dur, DurationMode switch
        {
            1 => "Time remaining (−HH:MM:SS:FF). Click to show the marked clip's length (when both marks are set), or the total.",
            2 => "The marked clip's length, IN to OUT (↔HH:MM:SS:FF). Click to show the total duration.",
            _ => "Total duration (HH:MM:SS:FF). Click to show the time remaining.",
        });
    }

    /// <summary>Let a mark readout be dragged left or right to move that mark.</summary>
    private void WireReadoutDrag(Button b, bool isIn)
    {
        var pressed = false;
        var dragging = false;
        var startX = 0.0;
        var startFrame = -1L;
        IPointer? ptr = null;

        b.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(b).Properties.IsLeftButtonPressed)
            {
                return;
            }

            var shown = isIn ? _shownIn : _shownOut;
            pressed = shown >= 0L && b.IsEffectivelyEnabled;
            dragging = false;
            startX = e.GetPosition(b).X;
            startFrame = shown;
            ptr = e.Pointer;
        }, RoutingStrategies.Tunnel, true);

        b.AddHandler(InputElement.PointerMovedEvent, (_, e) =>
        {
            if (!pressed)
            {
                return;
            }

            var dx = e.GetPosition(b).X - startX;
            if (!dragging)
            {
                // A move under 4 pixels is treated as a click, so the button's click still fires;
                // capture is only taken once the drag threshold is passed.
                if (Math.Abs(dx) < 4.0)
                {
                    return;
                }

                dragging = true;
                e.Pointer.Capture(b);
            }

            e.Handled = true;
            // The slider maximum is the last frame index (total frames minus one), so zero or less
            // means there is nothing to drag across and the mark stays put.
            var last = (long)_scrub.Maximum;
            if (last <= 0L)
            {
                return;
            }

            var low = isIn ? 0L : Math.Max(0L, _shownIn);
            var high = isIn && _shownOut >= 0L ? _shownOut : last;
            // The OUT mark is bounded below by IN (or frame 0 when IN is unset); the IN mark is
            // bounded above by OUT, or by the last frame when OUT is unset, so a drag can never
            // cross the marks over.
            var frame = TimecodeDrag.FrameFor(startFrame, dx, MarkFps, low, high,
                DragAdjust.IsCoarse(e.KeyModifiers), DragAdjust.IsGearDown(e.KeyModifiers));
            // Skip unchanged frames so a slow drag does not re-fire MarkAdjusted or re-run the
            // mark setters on every pointer move.
            if (frame == (isIn ? _shownIn : _shownOut))
            {
                return;
            }

            if (HostDriven)
            {
                MarkAdjusted?.Invoke(isIn, frame);
                return;
            }

            if (isIn)
            {
                SetMarkIn(frame);
            }
            else
            {
                SetMarkOut(frame);
            }
        }, RoutingStrategies.Tunnel, true);

        b.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            if (dragging)
            {
                e.Handled = true;
                ptr?.Capture(null);
            }

            pressed = false;
            dragging = false;
            ptr = null;
        }, RoutingStrategies.Tunnel, true);

        // Capture can be lost without a release (another control or the window takes it), so the
        // drag state is reset here as well.
        b.AddHandler(InputElement.PointerCaptureLostEvent, (_, _) =>
        {
            pressed = false;
            dragging = false;
            ptr = null;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
    }

    private void OnMarkClick(bool isIn, bool onValue)
    {
        // The modifiers from the click are read once and reset so a later click with no recorded
        // modifiers is not treated as modified.
        var mods = _clickMods;
        _clickMods = KeyModifiers.None;

        if (onValue && mods.HasFlag(KeyModifiers.Meta))
        {
            if (_copyText.Length > 0)
            {
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard is not null)
                {
                    _ = clipboard.SetTextAsync(_copyText);
                    Notice?.Invoke("Copied the marked range: " + _copyText);
                }
            }

            return;
        }

        // Alt clears the mark and wins over the other keys; Shift, or a click on the value
        // readout, goes to the mark; a plain click on the bracket button sets it at the playhead.
        var gesture = mods.HasFlag(KeyModifiers.Alt) ? MarkGesture.Clear
            : mods.HasFlag(KeyModifiers.Shift) || onValue ? MarkGesture.GoTo
            : MarkGesture.Set;

        if (HostDriven)
        {
            MarkRequested?.Invoke(isIn, gesture);
            return;
        }

        ApplyMark(isIn, gesture);
    }

    private void ApplyMark(bool isIn, MarkGesture g)
    {
        var p = EnsurePlayerLoaded();
        if (p is null)
        {
            return;
        }

        var mark = isIn ? _markIn : _markOut;
        switch (g)
        {
            case MarkGesture.Set:
                if (isIn)
                {
                    SetMarkIn(p.PositionFrame);
                }
                else
                {
                    SetMarkOut(p.PositionFrame);
                }
                break;
            case MarkGesture.Clear:
                if (isIn)
                {
                    SetMarkIn(-1L);
                }
                else
                {
                    SetMarkOut(-1L);
                }
                break;
            case MarkGesture.GoTo:
                // Going to an unset mark (-1) does nothing.
                if (mark >= 0L)
                {
                    p.SeekToFrame(mark);
                    SyncScrub();
                }
                break;
        }
    }

    /// <summary>Show the frame (and reel and note, when there are any) under the pointer.</summary>
    private void UpdateScrubTip(double x)
    {
        var p = _player;
        var total = p?.TotalFrames ?? 0L;
        var fps = p?.FpsInt ?? 24;
        var width = _scrub.Bounds.Width;
        // With one frame or fewer, or before layout gives the slider a width, there is no position
        // to show.
        if (total <= 1L || width <= 0.0)
        {
            _scrubTip.IsOpen = false;
            return;
        }

        var frame = ScrubXToFrame(x);
        var reel = ReelLabelAt(x);
        var tc = FormatTc(frame, fps);
        var note = NoteLabelAt(x);
        _scrubTipText.Text = (reel is not null ? reel + " · " : "") + tc + (note is not null ? " · " + note : "");
        // The tooltip offset is measured from the slider's centre, so the pointer x is shifted by
        // half the width.
        _scrubTip.HorizontalOffset = x - width / 2;
        _scrubTip.IsOpen = true;
    }

    /// <summary>The nearest edit point (the ends, reel starts and the marks) before or after <paramref name="position"/>, or null.</summary>
    public long? EditPoint(long position, bool forward)
    {
        // Both ends are always candidates. Duplicates do no harm because only the strictly nearest
        // point is kept.
        var pts = new List<long> { 0L, (long)_scrub.Maximum };
        pts.AddRange(_reelStarts);
        if (_shownIn >= 0L)
        {
            pts.Add(_shownIn);
        }

        if (_shownOut >= 0L)
        {
            pts.Add(_shownOut);
        }

        long? best = null;
        foreach (var f in pts)
        {
            // Points equal to the position are skipped, so repeated jumps move on instead of
            // landing on the same frame.
            var ahead = forward ? f > position : f < position;
            if (ahead && (best is null || (forward ? f < best : f > best)))
            {
                best = f;
            }
        }

        return best;
    }

    /// <summary>Width of the playhead control, from the stylesheet.</summary>
    private double PlayheadWidth => Tok.Double("Raldenix.Playhead.Width", 4);

    /// <summary>
    /// Where a frame sits across the scrub slider: the playhead centred on it and held
    /// off the ends.
    /// </summary>
    public double ScrubFrameToX(double frame) =>
        Fader.CapCentre(frame, _scrub.Minimum, _scrub.Maximum, _scrub.Bounds.Width, PlayheadWidth, false);

    /// <summary>The frame a pointer at <paramref name="x"/> selects: the centre of the playhead, inverting ScrubFrameToX.</summary>
    public long ScrubXToFrame(double x)
    {
        var width = _scrub.Bounds.Width;
        // The usable track is the width less the playhead, at least 1 so a zero width cannot
        // divide by zero. Example: width 404, playhead 4, x 202 gives a fraction of 0.5, the
        // middle frame.
        var usable = Math.Max(1.0, width - PlayheadWidth);
        var fraction = Math.Clamp((x - PlayheadWidth / 2) / usable, 0.0, 1.0);
        return (long)Math.Round(_scrub.Minimum + fraction * (_scrub.Maximum - _scrub.Minimum));
    }

    /// <summary>Mark each reel boundary on the scrub lane.</summary>
    public void SetReels(IReadOnlyList<long> reelStartFrames)
    {
        _reelStarts.Clear();
        foreach (var f in reelStartFrames)
        {
            // Frame 0 is already an edit point and the start of the lane, so only later reel
            // starts are kept.
            if (f > 0L)
            {
                _reelStarts.Add(f);
            }
        }

        PositionReels();
        UpdateSnapped();
        RefreshZoomData();
    }

    public void SetSnapPoints(IEnumerable<long> frames)
    {
        _snapPoints.Clear();
        // Negative frames are dropped so unset (-1) values never become snap points.
        _snapPoints.AddRange(frames.Where(f => f >= 0L));
        UpdateSnapped();
    }

    // ------------------------------------------------------------------
    // Zoom
    // ------------------------------------------------------------------

    /// <summary>Fires when the zoom window changes.</summary>
    public event Action<double, bool>? ZoomChanged;

    /// <summary>
    /// Whether the zoom strip is shown; while it is, playback is polled so the zoom
    /// window can follow it.
    /// </summary>
    public bool ZoomStripVisible
    {
        get => _zoomLane.IsVisible;
        set
        {
            _zoomLane.IsVisible = value;
            ZoomLabelRow.IsVisible = value;
            // The poll timer runs only while the strip is visible, so the zoom window is not
            // polled when hidden.
            if (value)
            {
                _zoomPoll.Start();
            }
            else
            {
                _zoomPoll.Stop();
            }
            UpdateZoom();
        }
    }

    /// <summary>
    /// Feed the zoom window whether the viewer is playing, and redraw the zoom when it
    /// moves.
    /// </summary>
    private void PollZoomPlayback()
    {
        // The viewer-wide playing state is preferred because overlay playback runs on its own
        // clock; the player's own state is the fallback.
        var playing = PlaybackActive?.Invoke() ?? _player?.IsPlaying == true;
        if (_zw.Poll(playing))
        {
            UpdateZoom();
        }
    }

    /// <summary>
    /// How much of the media the zoom window shows, as a fraction of all of it:
    /// 0.5 is half, 1 is the whole file.
    /// </summary>
    public double ZoomSpan
    {
        get => _zw.Span;
        set
        {
            _zw.Span = value;
            UpdateZoom();
        }
    }

    /// <summary>
    /// Whether the zoom window tracks the playhead. Turning it on from Hold follows while
    /// playing; turning it off holds the window where it stands.
    /// </summary>
    public bool ZoomFollow
    {
        get => _zw.Follow;
        set => SetZoomMode(value
            ? _zw.Mode == FollowMode.Off ? FollowMode.Centre : _zw.Mode
            : FollowMode.Off, false);
    }

    private void CycleLoopMode()
    {
        // Loop cycles Off, Loop, PingPong, then back to Off; any other value also goes to Off.
        _loopMode = _loopMode switch
        {
            ProxyPlayer.LoopMode.Off => ProxyPlayer.LoopMode.Loop,
            ProxyPlayer.LoopMode.Loop => ProxyPlayer.LoopMode.PingPong,
            _ => ProxyPlayer.LoopMode.Off,
        };

        _player?.SetLoop(_loopMode);
        // The loop mode is saved as its integer value so it persists across sessions.
        UserPrefs.Set("player.loop", (int)_loopMode);
        ApplyLoopIcon(_loopMode);
    }

    private void ToggleMute()
    {
        _muted = !_muted;
        _player?.SetMute(_muted);
        _muteIcon.Data = Tok.Icon(_muted ? "Raldenix.Icon.Muted" : "Raldenix.Icon.Volume");
        ShowMuted(_muted);
    }

    /// <summary>
    /// The loop icon follows the mode: a plain loop arrow, or the ping-pong one.
    /// </summary>
    private void ApplyLoopIcon(ProxyPlayer.LoopMode mode)
    {
        _loopIcon.Data = Tok.Icon(mode == ProxyPlayer.LoopMode.PingPong ? "Raldenix.Icon.PingPong" : "Raldenix.Icon.Loop");
        ShowLoop((int)mode);
    }

    /// <summary>
    /// Draw the loop button for <paramref name="mode"/>: lit for any mode but off.
    /// </summary>
    public void ShowLoop(int mode)
    {
        _loopIcon.Opacity = 1.0;
        _loop.Classes.Set("on", mode != 0);
    }

    /// <summary>Draw the mute button lit and dim the volume ticks while muted.</summary>
    public void ShowMuted(bool muted)
    {
        _mute.Classes.Set("on", muted);
        _volTickGrid.Opacity = muted ? 0.40 : 1.0;
    }

    /// <summary>
    /// The bar's own controls, for the host's layout; null entries drop.
    /// </summary>
    public Control[] ChromeTargets() => new Control?[] {
        _markPairs,
        _centerTransport,
        this.Part<StackPanel>("LoopGroup"),
        this.Part<StackPanel>("AudioGroup"),
        _statsBtn
    }.Where(c => c is not null).Select(c => c!).ToArray();

    // ------------------------------------------------------------------
    // Timecode entry: digits go into the readout. Enter commits; Escape cancels.
    // ------------------------------------------------------------------
    /// <summary>True while digits are being typed into the readout.</summary>
    public bool IsEnteringTimecode { get; private set; }

    /// <summary>Start a timecode entry in this widget's own readout.</summary>
    public void BeginTimecodeEntry()
    {
        Entry.Clear();
        IsEnteringTimecode = true;
        _tc.TextDecorations = TextDecorations.Underline;
        _tc.Foreground = NeutralZone.Brush(this, "Raldenix.AccentBrush");
        _tc.Text = Entry.Display;
    }

    /// <summary>Put the readout back after an entry ends, however it ended.</summary>
    public void EndTimecodeEntry()
    {
        IsEnteringTimecode = false;
        _tc.TextDecorations = null;
        Entry.Clear();
    }

    /// <summary>
    /// Read one timecode key. A digit or sign starts an entry; Enter reports a commit,
    /// Escape cancels, and keys with modifiers other than Shift are not this widget's.
    /// </summary>
    public TimecodeKey HandleTimecodeKey(KeyEventArgs e)
    {
        // Modifier shortcuts stay their own; Shift is allowed because some keys need it.
        var kind = TimecodeKeys.Classify(e.Key, e.KeyModifiers, out var digit);
        // Classify runs first, but any modifier other than Shift hands the key back so shortcuts
        // keep working.
        if (e.KeyModifiers is not (KeyModifiers.None or KeyModifiers.Shift))
        {
            return TimecodeKey.NotMine;
        }

        if (!IsEnteringTimecode)
        {
            // Only a digit or a sign can start an entry; Enter, Escape and others pass through
            // when no entry is open.
            if (kind is not (TimecodeKeys.Kind.Digit or TimecodeKeys.Kind.Sign))
            {
                return TimecodeKey.NotMine;
            }

            BeginTimecodeEntry();
        }

        switch (kind)
        {
            case TimecodeKeys.Kind.Digit:
                Entry.TryAddDigit(digit);
                break;
            case TimecodeKeys.Kind.Sign:
                Entry.SetSign(digit);
                break;
            case TimecodeKeys.Kind.Separator:
                Entry.TrySeparator();
                break;
            case TimecodeKeys.Kind.Backspace:
                Entry.Backspace();
                break;
            case TimecodeKeys.Kind.Commit:
                // A commit leaves the entry open; the caller reads and applies it, then ends the
                // entry.
                return TimecodeKey.Commit;
            case TimecodeKeys.Kind.Cancel:
                EndTimecodeEntry();
                return TimecodeKey.Cancel;
            default:
                return TimecodeKey.Handled;
        }

        _tc.Text = Entry.Display; // This widget's own readout (widgets own their display).
        return TimecodeKey.Handled;
    }
}

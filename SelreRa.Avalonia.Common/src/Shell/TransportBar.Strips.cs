using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using SelreRa.Avalonia.Common.Player;
using SelreRa.Core.Audio;
using SelreRa.Core.Keys;
using SelreRa.Core.QC;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// The player's transport strip — scrub, transport keys, volume and the
/// timecode readout.
/// </summary>
public partial class TransportBar : UserControl
{
    /// <summary>
    /// The per-clip picture-quality lane: mean brightness with the black spans drawn as
    /// spans. It and the zoom strip draw from the one <see cref="ClipScan"/> for the
    /// current clip.
    /// </summary>
    public void SetPictureStrip(ClipScan scan, double framesPerSecond,
        string label, string tip, string emptyHint)
    {
        _pictureLane.EmptyHint = emptyHint;
        PictureLabel.Text = label;
        ToolTip.SetTip(PictureLabel, tip.Length > 0 ? tip : null);
        PictureLabel.Opacity = scan is null ? 0.5 : 1;
        // The lanes share the scrub's frame scale. The floor of 1 keeps a zero-length scrub from
        // giving a zero duration.
        _pictureLane.Duration = Math.Max(1, _scrub.Maximum);
        _pictureLane.Playhead = _scrub.Value;
        // With no scan the lane is emptied and the zoom strip's black spans are cleared too, so no
        // spans from the previous clip are left.
        if (scan is null)
        {
            _pictureLane.SetLine(null, 1);
            _pictureLane.SetSpans([]);
            _pictureLane.HoverText = null;
            _zoomLane.SetBlack([]);
            return;
        }
        var fps = Math.Max(1, framesPerSecond);
        // Samples per frame: at 25 fps with a scan sampled 5 times a second, each sample spans 5
        // frames. The floor of 1e-6 keeps a zero sample rate from dividing by zero.
        var step = fps / Math.Max(1e-6, scan.SampleRate);
        _pictureLane.SetLine(scan.LumaAvg, step);
        // Black spans are kept in seconds and the lane works in frames, so both ends are scaled by
        // fps. The zoom strip takes whole frames, rounded.
        _pictureLane.SetSpans(scan.Black.Select(b => (b.Start * fps, b.End * fps)).ToList());
        _zoomLane.SetBlack(scan.Black
            .Select(b => ((long)Math.Round(b.Start * fps), (long)Math.Round(b.End * fps))).ToList());
        _pictureLane.HoverText = u =>
        {
            // The hover argument is in frames, so dividing by the step gives the sample index. A
            // frame past the last sample yields no text.
            var i = (int)(u / step);
            if (i < 0 || i >= scan.Samples) return null;
            // A sample counts as black when its time in seconds, i / SampleRate, falls in a black
            // span that includes its start and excludes its end.
            var black = scan.Black.Any(b => i / scan.SampleRate >= b.Start && i / scan.SampleRate < b.End);
            return $"Brightness {scan.LumaAvg[i] * 100f:0} % " +
                   $"(lowest {scan.LumaMin[i] * 100f:0}, highest {scan.LumaMax[i] * 100f:0})"
                   + (black ? " · black" : "");
        };
    }

    /// <summary>Shows or hides the waveform lane together with its label row and the
    /// split toggle.</summary>
    public bool WaveformStripVisible
    {
        get => _waveLane.IsVisible;
        set
        {
            _waveLane.IsVisible = value;
            WaveformLabelRow.IsVisible = value;
            WaveformSplitBtn.IsVisible = value;
        }
    }

    /// <summary>The split toggle flipped — the host re-reads <see cref="WaveformSplit"/> and
    /// rebinds the mixdown or the lanes through <see cref="SetWaveformStrip"/>.</summary>
    public event Action<bool>? WaveformSplitChanged;

    public bool WaveformSplit
    {
        get => WaveformSplitBtn.IsChecked == true;
        set => WaveformSplitBtn.IsChecked = value;
    }

    /// <summary>Keeps the lane's label clear of the split toggle.</summary>
    private void SyncWaveLabelInset()
    {
        // Bounds is only valid after layout, so this is re-run once the toggle has been measured.
        // The 8 is the gap between the label and the toggle.
        _waveLane.LabelInset = WaveformSplitBtn.IsVisible ? WaveformSplitBtn.Bounds.Width + 8 : 0;
    }

    /// <summary>
    /// The per-clip waveform, drawn both in the transport and on the zoom strip.
    /// <paramref name="framesPerSecond"/> maps lane coordinates to frames. <c>null</c>
    /// clears the lane. The split toggle is enabled only with more than one channel.
    /// </summary>
    public void SetWaveformStrip(WaveformSeries? series, double framesPerSecond,
        string emptyHint, string label = "", IReadOnlyList<WaveformSeries>? channels = null,
        string tip = "")
    {
        // A null list or a single channel leaves the toggle disabled, because there is nothing to
        // split.
        WaveformSplitBtn.IsEnabled = channels?.Count > 1;
        _zoomWave = series;
        _zoomLane.SetWaveform(series);
        _zoomLane.EmptyHint = emptyHint;
        _waveLane.EmptyHint = emptyHint;
        WaveformLabel.Text = label;
        ToolTip.SetTip(WaveformLabel, tip.Length > 0 ? tip : null);
        WaveformLabel.Opacity = series is null ? 0.5 : 1;
        _waveLane.Duration = Math.Max(1, _scrub.Maximum);
        _waveLane.Playhead = _scrub.Value;
        _waveLane.ShowWaveform(series, Math.Max(1, framesPerSecond), channels);
        UpdateDividers();
    }

    /// <summary>
    /// The clip's silent spans, converted to frames with a description each and drawn
    /// in the transport's waveform lane and on the zoom strip. <c>null</c> clears them.
    /// </summary>
    public void SetSilence(IReadOnlyList<SilenceSpan>? spans, double levelDb, double framesPerSecond)
    {
        var fps = Math.Max(1, framesPerSecond);
        // The timecode formatter takes a whole frame rate. At 29.97 fps this is 30, and it is
        // never below 1.
        var fr = Math.Max(1, (int)Math.Round(fps));
        var centres = spans?.Select(s => (
            s.StartSeconds * fps,
            s.EndSeconds * fps,
            SilenceRegions.Describe(s, levelDb, t => FormatTc((long)Math.Round(t * fps), fr)))).ToList();
        _waveLane.SetSilence(centres);
        _zoomLane.SetSilence(centres);
    }

    /// <summary>The loudness lane's visibility; the caption above it follows.</summary>
    public bool LoudnessStripVisible
    {
        get => _loudLane.IsVisible;
        set
        {
            _loudLane.IsVisible = value;
            LoudnessLabel.IsVisible = value;
        }
    }

    /// <summary>The loudness at a frame, read off the strip's own hover text.
    /// <c>null</c> while the loudness strip is hidden.</summary>
    public string? LoudnessTextAt(long frame) =>
        _loudLane.IsVisible ? _loudLane.HoverText?.Invoke(frame) : null;

    /// <summary>Reset the scrub and the two timecode readouts to their empty face,
    /// for when no media is loaded.</summary>
    public void ShowNoMedia()
    {
        _scrub.Value = 0;
        _scrub.Maximum = 1;
        TcLabel.Text = "--:--:--:--";
        DurLabel.Text = "--:--:--:--";
    }

    /// <summary>Fit the scrub range to the clip's length and render the duration readout
    /// in the current <see cref="DurationMode"/>. Ignored for an empty clip.</summary>
    public void ShowLength(long frames, long markIn, long markOut, Func<long, string> format)
    {
        if (frames <= 0) return;
        // The scrub runs from frame 0 to the last frame, so a 100-frame clip gives a maximum of
        // 99. It is only reassigned when it changes, to avoid firing a needless range change.
        if (_scrub.Maximum != frames - 1) _scrub.Maximum = frames - 1;
        DurLabel.Text = DurationText(DurationMode, (long)_scrub.Value, frames, markIn, markOut, format);
    }

    /// <summary>The per-clip loudness lane. <c>null</c> leaves the lane empty with
    /// <paramref name="emptyHint"/>.</summary>
    public void SetLoudnessStrip(LoudnessSeries? series, double framesPerSecond,
        string emptyHint, string label = "", string tip = "")
    {
        _loudLane.EmptyHint = emptyHint;
        LoudnessLabel.Text = label;
        ToolTip.SetTip(LoudnessLabel, tip.Length > 0 ? tip : null);
        LoudnessLabel.Opacity = series is null ? 0.5 : 1;
        _loudLane.Duration = Math.Max(1, _scrub.Maximum);
        _loudLane.Playhead = _scrub.Value;
        _loudLane.ShowLoudness(series, Math.Max(1, framesPerSecond));
    }

    /// <summary>Replace the note markers along the scrub: a tick per note, coloured by
    /// severity, and a band for notes that span a range.</summary>
    public void SetNotes(IReadOnlyList<NoteMarker> notes)
    {
        _notes.Clear();
        // The list is sorted by frame, and ticks and bands are added at matching indices.
        // PositionNotes relies on _notes, _noteTicks and _noteBands staying in step by index.
        _notes.AddRange(notes.OrderBy(n => n.Frame));
        _noteCanvas.Children.Clear();
        _noteTicks.Clear();
        _noteBands.Clear();
        foreach (var note in _notes)
        {
            var brush = Tok.Brush(note.Severity switch
            {
                >= 3 => "Raldenix.ErrorBrush",
                2 => "Raldenix.WarnBrush",
                1 => "Raldenix.InfoBrush",
                _ => "Raldenix.NoteBrush",
            });
            Border? band = null;
            // A band is drawn only when the note's out frame lies after its in frame. A
            // zero-length or reversed range gets just a tick.
            if (note.OutFrame is { } outFrame && outFrame > note.Frame)
            {
                band = new Border { Background = brush, Opacity = 0.55, IsHitTestVisible = false };
                _noteCanvas.Children.Add(band);
            }
            var tick = new Border { Width = 3, Background = brush };
            _noteCanvas.Children.Add(tick);
            _noteTicks.Add(tick);
            // A null band is still added, so that _noteBands[i] always belongs to _notes[i].
            _noteBands.Add(band);
        }
        PositionNotes();
        UpdateSnapped();
        RefreshZoomData();
    }

    public IReadOnlyList<long> NoteFrames => _notes.Select(n => n.Frame).ToList();

    /// <summary>The label of the note under <paramref name="x"/>, a count when several
    /// overlap there, or <c>null</c>.</summary>
    public string? NoteLabelAt(double x)
    {
        var hits = _notes.Where(n => ScrubSnap.NoteHit(x, ScrubFrameToX, n.Frame, n.OutFrame, 6)).ToList();
        return hits.Count switch
        {
            0 => null,
            1 => hits[0].Label,
            _ => hits.Count + " notes",
        };
    }

    /// <summary>Place the note ticks and range bands along the scrub.</summary>
    private void PositionNotes()
    {
        var h = _noteCanvas.Bounds.Height;
        if (_noteCanvas.Bounds.Width <= 0 || _scrub.Maximum <= _scrub.Minimum
            || _noteTicks.Count != _notes.Count) return;
        var tickH = Tok.Double("Raldenix.Space.Related", 8) * 0.75;
        // The tick sits just above the fader cap's band, centred vertically. The top is clamped at
        // 0 on a short canvas.
        var top = Math.Max(0, (h - Tok.Double("Raldenix.Fader.CapWidth", 14)) / 2 - tickH + 2);
        for (var i = 0; i < _notes.Count; i++)
        {
            var tick = _noteTicks[i];
            tick.Height = tickH;
            Canvas.SetTop(tick, top);
            Canvas.SetLeft(tick, ScrubFrameToX(_notes[i].Frame) - 1.5);
            if (_noteBands[i] is { } band && _notes[i].OutFrame is { } outFrame)
            {
                var x0 = ScrubFrameToX(_notes[i].Frame);
                var x1 = ScrubFrameToX(outFrame);
                band.Height = 2;
                Canvas.SetTop(band, top + (tickH - 2) / 2);
                Canvas.SetLeft(band, x0);
                band.Width = Math.Max(0, x1 - x0);
            }
        }
    }

    /// <summary>The reel whose change tick lies under <paramref name="x"/>, or <c>null</c>.</summary>
    public string? ReelLabelAt(double x)
    {
        for (var i = 0; i < _reelStarts.Count; i++)
        {
            if (Math.Abs(ScrubFrameToX(_reelStarts[i]) - x) <= 6)
                return "Reel " + (i + 2);
        }
        return null;
    }

    /// <summary>
    /// Render the duration readout in the given mode. 0 (Total) shows the whole
    /// length; 1 (Remaining) shows what is left after <paramref name="position"/>,
    /// prefixed with "−"; 2 (Selected) shows the in→out selection, prefixed with "↔",
    /// and falls back to the whole length while <paramref name="markOut"/> is before
    /// <paramref name="markIn"/> or a mark is unset.
    /// </summary>
    public static string DurationText(int mode, long position, long duration,
        long markIn, long markOut, Func<long, string> format)
    {
        if (duration <= 0) return "--:--:--:--";
        switch (mode)
        {
            // What is left counts the frames after the current one. At frame 0 of 100 that is 99,
            // and it never goes below 0.
            case 1: return "−" + format(Math.Max(0, duration - 1 - position));
            case 2:
                return markIn >= 0 && markOut >= markIn
                    ? "↔" + format(markOut - markIn + 1)
                    : format(duration);
            default: return format(duration);
        }
    }

    /// <summary>
    /// Place the reel change ticks along the scrub, using the scrub's frame→x scale.
    /// </summary>
    private void PositionReels()
    {
        var w = _reelCanvas.Bounds.Width;
        var sceneH = _reelCanvas.Bounds.Height;
        // The tick count is kept in step with the reel starts. Children are only rebuilt when the
        // count differs, which keeps existing ticks when only the layout changes.
        if (_reelCanvas.Children.Count != _reelStarts.Count)
        {
            _reelCanvas.Children.Clear();
            foreach (var _ in _reelStarts)
                _reelCanvas.Children.Add(new Border
                    { Width = 1, Background = Tok.Brush("Raldenix.TextDimBrush") });
        }
        if (w <= 0 || _scrub.Maximum <= _scrub.Minimum) return;
        var tickH = Tok.Double("Raldenix.Space.Related", 8);
        for (var i = 0; i < _reelStarts.Count; i++)
        {
            var tick = (Border)_reelCanvas.Children[i];
            tick.Height = tickH;
            Canvas.SetTop(tick, (sceneH - tickH) / 2);
            Canvas.SetLeft(tick, ScrubFrameToX(_reelStarts[i]) - 0.5);
        }
    }

    /// <summary>
    /// The ghost line where a click will seek. Hidden while the scrub is pressed,
    /// empty or disabled.
    /// </summary>
    private void ShowGhost(double x)
    {
        if (_scrubPressed || _scrub.Maximum <= _scrub.Minimum || !_scrub.IsEnabled)
        {
            _ghost.IsVisible = false;
            return;
        }
        // The x is rounded through a frame, so the ghost lands on the exact spot a click would
        // seek to rather than on the raw pointer position.
        var fx = ScrubFrameToX(ScrubXToFrame(x));
        var h = _markCanvas.Bounds.Height;
        Canvas.SetLeft(_ghost, fx - 0.5);
        Canvas.SetTop(_ghost, Math.Max(0, (h - _ghost.Height) / 2));
        _ghost.IsVisible = true;
    }

    /// <summary>
    /// Whether scrubbing snaps to the snap points; shift inverts it for the held gesture.
    /// </summary>
    public bool SnapEnabled { get; set; }

    /// <summary>
    /// Whether note points join the snap targets.
    /// </summary>
    public bool SnapToNotes
    {
        get => _snapToNotes;
        set { _snapToNotes = value; UpdateSnapped(); }
    }

    /// <summary>Flip the snap setting from its shortcut and persist it.</summary>
    public bool ToggleSnap()
    {
        SnapEnabled = !SnapEnabled;
        UserPrefs.Set("scrub.snap", SnapEnabled);
        return SnapEnabled;
    }

    /// <summary>
    /// The magnet applied to a provisional scrub value while the scrub is pressed.
    /// Shift inverts <see cref="SnapEnabled"/> for the held gesture.
    /// </summary>
    private double SnapValue(double v)
    {
        // Snapping only applies while pressed. Shift held with snap off turns it on, and shift
        // held with snap on turns it off; when the two are equal, the raw value is kept.
        if (!_scrubPressed || SnapEnabled == _shiftDown) return v;
        return ScrubSnap.Resolve(v, ScrubFrameToX, AllSnapFrames(), 6);
    }

    /// <summary>The whole snap grid in play: snap points, reel starts and, when
    /// <see cref="SnapToNotes"/> is on, note points.</summary>
    private IEnumerable<long> AllSnapFrames() =>
        ScrubSnap.Points(_snapPoints, _reelStarts,
            _notes.Select(n => (n.Frame, n.OutFrame)), SnapToNotes);

    /// <summary>Marks the scrub as snapped while its value sits on a snap frame.</summary>
    private void UpdateSnapped()
    {
        var v = (long)Math.Round(_scrub.Value);
        _scrub.Classes.Set("snapped",
            _scrub.Maximum > _scrub.Minimum && AllSnapFrames().Contains(v));
    }

    private void SetMarkIn(long frame)
    {
        (_markIn, _markOut) = MarkRange.SetIn(_markOut, frame);
        UpdateMarkLabel();
    }

    /// <summary>
    /// Set mark-out; <see cref="MarkRange.SetOut"/> settles it against mark-in.
    /// </summary>
    private void SetMarkOut(long frame)
    {
        (_markIn, _markOut) = MarkRange.SetOut(_markIn, frame);
        UpdateMarkLabel();
    }

    /// <summary>
    /// Paint the in/out ticks and range fill along the mark lane, and register the
    /// marks as snap points.
    /// </summary>
    private void PositionMarks()
    {
        // When the host drives the strip, the host positions the marks.
        if (HostDriven) return;
        var w = _markCanvas.Bounds.Width;
        var h = _markCanvas.Bounds.Height;
        var total = _player?.TotalFrames ?? 0;
        if (w <= 0 || total <= 1)
        {
            _markInTick.IsVisible = _markOutTick.IsVisible = _markRange.IsVisible = false;
            return;
        }
        double? x0 = _markIn >= 0 ? ScrubFrameToX(_markIn) : null;
        double? x1 = _markOut >= 0 ? ScrubFrameToX(_markOut) : null;
        // The marks are re-registered as snap points on every layout pass, so a moved mark snaps
        // at once. An unset mark of -1 is passed through as well.
        SetSnapPoints(new[] { _markIn, _markOut });

        var tickH = Math.Min(10, h);
        var rangeH = Math.Min(6, h);
        var tickTop = Math.Max(0, (h - tickH) / 2);
        var rangeTop = Math.Max(0, (h - rangeH) / 2);

        if (x0 is { } p0)
        {
            _markInTick.Height = tickH;
            Canvas.SetTop(_markInTick, tickTop);
            Canvas.SetLeft(_markInTick, p0 - _markInTick.Width / 2);
            _markInTick.IsVisible = true;
        }
        else _markInTick.IsVisible = false;

        if (x1 is { } p1)
        {
            _markOutTick.Height = tickH;
            Canvas.SetTop(_markOutTick, tickTop);
            Canvas.SetLeft(_markOutTick, p1 - _markOutTick.Width / 2);
            _markOutTick.IsVisible = true;
        }
        else _markOutTick.IsVisible = false;

        // The range fill needs both marks, with out at or after in.
        if (x0 is { } a && x1 is { } b && b >= a)
        {
            _markRange.Height = rangeH;
            Canvas.SetTop(_markRange, rangeTop);
            _markRange.Width = Math.Max(0, b - a);
            Canvas.SetLeft(_markRange, a);
            _markRange.IsVisible = true;
        }
        else _markRange.IsVisible = false;
    }

    /// <summary>
    /// Pass the fader's value to the player, unless <see cref="Fader.Snap"/> takes the
    /// value to pin the thumb on the nominal mark. Ignored while the host drives.
    /// </summary>
    private void OnVolumeChanged(object? sender,
        RangeBaseValueChangedEventArgs e)
    {
        if (HostDriven) return;
        var v = e.NewValue;
        // When Snap takes the value, the volume is not sent here. The pinned value is expected to
        // raise this handler again.
        if (Fader.Snap(_volume, v, 100)) return;
        _player?.SetVolume((int)Math.Round(v));
        UpdateUnityTickLook();
    }

    /// <summary>
    /// Place the nominal mark on the fader using the fader's own cap geometry, so the
    /// tick lands centred on the cap when the thumb sits at the nominal value.
    /// A no-op while the fader is still zero-width.
    /// </summary>
    public void PositionUnityTick()
    {
        var trackW = _volume.Bounds.Width;
        if (trackW <= 0) return;
        // The cap centre comes from the same geometry the fader uses, so the tick lines up with
        // the thumb at 100. The last argument is false.
        var centre = Fader.CapCentre(100, _volume.Minimum, _volume.Maximum,
            trackW, Tok.Double("Raldenix.Fader.CapLength", 10), false);
        _volUnityTick.Margin = new Thickness(_volume.Bounds.X + centre - _volUnityTick.Width / 2, 0, 0, 0);
        // The tick is only positioned once the fader has a width.
        _unityTickPlaced = true;
    }

    /// <summary>
    /// Colour the nominal tick with the signal brush while the fader is signalling,
    /// and muted otherwise.
    /// </summary>
    public void UpdateUnityTickLook()
    {
        var signalling = Fader.IsSignalling(_volume);
        _volUnityTick.Fill = Tok.Brush(signalling ? "Raldenix.SignalBrush" : "Raldenix.TextMutedBrush");
    }

    /// <summary>Dispatch playback keyboard shortcuts (see <see cref="SuiteKeys.Match"/>).
    /// Skipped when focus is on a TextBox so text editing isn't hijacked.</summary>
    public void HandleKeyDown(KeyEventArgs e)
    {
        if (HostDriven) return;
        // Text boxes keep their keys, so typing a timecode or a note never triggers transport
        // actions.
        if (e.Source is TextBox) return;

        // The timecode entry's own keys are claimed ahead of the table; a commit
        // seeks to the entered timecode.
        var entryKey = HandleTimecodeKey(e);
        // Keys that timecode entry uses are handled first, so digits and Enter never reach the
        // shortcut table while entry is active.
        if (entryKey != TimecodeKey.NotMine)
        {
            e.Handled = true;
            if (entryKey is TimecodeKey.Commit && EnsurePlayerLoaded() is { } entryPlayer)
            {
                // The typed timecode is resolved against the current position, frame rate and
                // length, then seeked to. Entry is ended and the scrub is re-synced.
                entryPlayer.SeekToFrame(Entry.Resolve(entryPlayer.PositionFrame,
                    entryPlayer.FpsInt, entryPlayer.TotalFrames));
                EndTimecodeEntry();
                SyncScrub();
            }
            return;
        }

        // The transport's own verbs resolve from the shared table.
        var action = SuiteKeys.Match(e, KeyContext.Viewer);
        if (action is null) return;
        switch (action)
        {
            case "play.snap":
                ToggleSnap();
                e.Handled = true;
                OwnSpace(e);
                return;
            case "play.clearBoth":
                _markIn = _markOut = -1;
                UpdateMarkLabel();
                e.Handled = true;
                OwnSpace(e);
                return;
            case "play.loop":
                CycleLoopMode();
                e.Handled = true;
                OwnSpace(e);
                return;
        }

        // The actions above need no player. Everything below returns quietly when no media can be
        // loaded.
        var playerOrNull = EnsurePlayerLoaded();
        if (playerOrNull is not { } player) return;
        // A whole-second jump, in whichever direction the shared table names it.
        if (KeyCommands.JumpSeconds(action) is { } seconds)
        {
            // The jump is clamped to 0 through the last frame. A jump past either end lands on
            // that end.
            player.SeekToFrame(Math.Clamp(
                player.PositionFrame + (long)seconds * player.FpsInt, 0,
                Math.Max(0, player.TotalFrames - 1)));
            e.Handled = true;
            OwnSpace(e);
            return;
        }
        switch (action)
        {
            case "play.toggle": player.Pause(); break;
            case "play.stepBack": player.StepBack(); break;
            case "play.stepForward": player.Step(); break;
            case "play.prevEdit":
            case "play.nextEdit":
                if (EditPoint(player.PositionFrame, action == "play.nextEdit") is { } seekTo)
                {
                    player.SeekToFrame(seekTo);
                    SyncScrub();
                }
                break;
            case "play.start": player.SeekToFrame(0); break;
            // An empty clip gives frame -1 here.
            case "play.end": player.SeekToFrame(player.TotalFrames - 1); break;
            // While stop is held, the shuttle keys step a single frame instead of shuttling. The
            // matching key-up clears _kHeld.
            case "play.shuttleBack": if (_kHeld) player.StepBack(); else player.ShuttleReverse(); break;
            case "play.shuttleForward": if (_kHeld) player.StepForward(); else player.ShuttleForward(); break;
            case "play.slowBack": if (_kHeld) player.StepBack(); else player.SlowReverse(); break;
            case "play.slowForward": if (_kHeld) player.StepForward(); else player.SlowForward(); break;
            // Stop also arms _kHeld for the paired shuttle keys.
            case "play.stop": _kHeld = true; player.ShuttleStop(); break;
            case "play.mute": ToggleMute(); break;
            case "play.markIn": ApplyMark(true, MarkGesture.Set); break;
            case "play.goToIn": ApplyMark(true, MarkGesture.GoTo); break;
            case "play.clearIn": ApplyMark(true, MarkGesture.Clear); break;
            case "play.markOut": ApplyMark(false, MarkGesture.Set); break;
            case "play.goToOut": ApplyMark(false, MarkGesture.GoTo); break;
            case "play.clearOut": ApplyMark(false, MarkGesture.Clear); break;
            default: return;
        }
        e.Handled = true;
        OwnSpace(e);
    }

    /// <summary>Claim the release of space when a handled shortcut was bound to it
    /// (see <see cref="_spaceOwned"/>).</summary>
    private void OwnSpace(KeyEventArgs e)
    {
        // Once a shortcut has used space, its key-up is swallowed in HandleKeyUp, so a control
        // that acts on the release of space does not act as well.
        if (e.Key == Key.Space) _spaceOwned = true;
    }

    /// <summary>Pair the playback shortcuts' key-ups; ignored while the host drives.</summary>
    public void HandleKeyUp(KeyEventArgs e)
    {
        if (HostDriven) return;
        // Releasing the stop key ends the step-instead-of-shuttle mode.
        if (SuiteKeys.IsKeyOf(e, "play.stop")) _kHeld = false;
        if (e.Key == Key.Space && _spaceOwned)
        {
            _spaceOwned = false;
            e.Handled = true;
        }
    }


    private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
}

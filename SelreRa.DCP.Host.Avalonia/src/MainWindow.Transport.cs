using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Threading;
using SelreRa.Avalonia.Common;
using SelreRa.Avalonia.Common.Controls;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.Avalonia.Common.Video;
using SelreRa.Core.Audio;
using SelreRa.Core.DCP;
using SelreRa.Core.DCP.Decode;
using SelreRa.Core.Imaging;
using SelreRa.Core.Keys;
using SelreRa.Core.TimedText;
using SelreRa.Core.Timeline;

namespace SelreRa.DCP.Host.Avalonia;

/// <summary>
/// The rest of the preview's transport as the window runs it for the host-driven bar: the shuttle, jump, edit, cue
/// and note keys, typed timecodes, the strips under the scrub bar and the marks on it, Save Frame, Full-Screen Video
/// and the producer monitor.
/// </summary>
public partial class MainWindow
{
    /// <summary>A run that plays one range once (play.inout, play.around), and the frame to go back to after (-1: stay).</summary>
    private (long From, long To, long Back)? _once;
    private bool _shuttle, _reverse, _kHeld, _stripWasPlaying, _spaceOwned;
    /// <summary>When the engine was last told to run: a stopped engine is only taken as the end of the run after a second.</summary>
    private long _engineAt;
    private int _proxyRevShown;
    private readonly CadenceTracker _cadence = new();
    private FrameSaveButton? _frameSave;
    private IReadOnlyList<CueSpan> _cues = Array.Empty<CueSpan>();
    private CancellationTokenSource? _scanCts;
    private IReadOnlyList<string>? _scannedFor;
    private ProducerMonitorWindow? _fullScreen, _monitor;
    private IReadOnlyList<SubtitleLine> _lines = Array.Empty<SubtitleLine>();

    private void WireStrips()
    {
        Transport.Cadence = _cadence;
        Transport.PlaybackActive = () => _playing;
        Transport.Notice += s => { if (_vm != null) _vm.Status = s; };
        Transport.StripScrubBegan += () => { _stripWasPlaying = _playing; StopPlayback(); };
        Transport.StripScrubMoved += f => ShowFrameAt(f);
        Transport.StripScrubEnded += () => { if (_stripWasPlaying) Play(); };
        Transport.StripJumpRequested += OnStripJump;
        Transport.ZoomChanged += (span, _) => UserPrefs.Set("zoom.span", span);
        Transport.ZoomModeChanged += mode => UserPrefs.Set("zoom.mode", (int)mode);
        Transport.ZoomFollowMode = (FollowMode)UserPrefs.Get("zoom.mode", (int)FollowMode.Page);
        if (UserPrefs.Get("zoom.span", 0.0) is > 0 and var span) Transport.ZoomSpan = span;
        Transport.WaveformSplitChanged += _ => FeedAudioStrips();
        Bar<Canvas>("MarkCanvas").SizeChanged += (_, _) => PositionMarks();
        Bar<Slider>("ScrubSlider").PropertyChanged += (_, e) =>
        {
            if (e.Property == global::Avalonia.Controls.Primitives.RangeBase.MaximumProperty) PositionMarks();
        };
        _frameSave = new FrameSaveButton { OnTransport = true, AppName = ProductName, Source = new ShownFrame(this) };
        _frameSave.Saved += (_, text) => { if (_vm != null) _vm.Status = text; };
        Transport.EndSlot = _frameSave;
        AddHandler(KeyUpEvent, (_, e) => OnTransportKeyUp(e), global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // On the Viewer the transport's keys come before a focused control's: Space would press a focused button (and
        // Return, while a timecode is typed), an arrow move the focus.
        AddHandler(KeyDownEvent, (_, e) => { if (_vm?.IsPreviewTab == true) OnKeyDown(this, e); _spaceOwned |= e.Handled && e.Key == Key.Space; },
            global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        PreviewSurround.DoubleTapped += (_, _) => ToggleFullScreen();
        // A click on the picture ends typing in a text field, so the viewer's keys work; a button on it (the start card's)
        // keeps its click.
        PreviewSurround.Focusable = true;
        PreviewSurround.PointerPressed += (_, _) => PreviewSurround.Focus();
        PreviewImage.PropertyChanged += (_, e) =>
        {
            if (e.Property != Image.SourceProperty) return;
            foreach (var m in Monitors()) m.Canvas.Source = PreviewImage.Source;
            if (PreviewImage.Source == null) MirrorSubtitles(Array.Empty<SubtitleLine>());
        };
        Opened += (_, _) =>
        {
            if (Screens is { } screens) screens.Changed += (_, _) => UpdateProducerAvailable();
            UpdateProducerAvailable();
        };
        Closed += (_, _) => { _scanCts?.Cancel(); _fullScreen?.Close(); _monitor?.Close(); };
        DataContextChanged += (_, _) =>
        {
            if (_vm is not { } vm) return;
            vm.ReviewNoteRows.CollectionChanged += (_, _) => Dispatcher.UIThread.Post(FeedNotes);
            FeedNotes();
            FeedAudioStrips();
        };
    }

    // ---------------------------------------------------------------
    // THE COMMANDS
    // ---------------------------------------------------------------

    /// <summary>The commands of the program's list that run the preview's transport, its strips, Save Frame and Full-Screen Video.</summary>
    private bool RunTransportCommand(MainWindowViewModel vm, string id)
    {
        if (KeyCommands.JumpSeconds(id) is { } seconds)
        {
            if (!Locked(vm, DeckAction.ViewerTransport)) Seek(_frame + seconds * (long)Math.Round(Fps));
            return true;
        }
        switch (id)
        {
            case "play.markIn": OnMarkRequested(true, TransportBar.MarkGesture.Set); return true;
            case "play.markOut": OnMarkRequested(false, TransportBar.MarkGesture.Set); return true;
            case "play.clearIn": OnMarkRequested(true, TransportBar.MarkGesture.Clear); return true;
            case "play.clearOut": OnMarkRequested(false, TransportBar.MarkGesture.Clear); return true;
            case "play.clearBoth": SetMarks(-1, -1); return true;
            case "play.copytc": Copy("Copied the timecode " + Timecode(_frame), Timecode(_frame)); return true;
            case "play.copymarks": Copy("Copied the marked range: " + MarksText(), MarksText()); return true;
            case "play.snap": vm.Status = "Snapping on the scrub bar " + (Transport.ToggleSnap() ? "on." : "off."); return true;
            case "play.markstutter":
                foreach (var line in Decoder().StutterReport()) vm.Log(line);
                vm.Status = "Marked a stutter: the last 10 seconds of playback timing are in the log.";
                return true;
            case "play.fullscreen": case "play.dblclick": case "view.fsvideo": ToggleFullScreen(); return true;
            case "play.esc": return LeaveMonitor(vm);
            case "play.typetc": if (TotalFrames > 0) Transport.BeginTimecodeEntry(); return true;
            case "file.saveframe": _ = _frameSave?.SaveAsync(); return true;
            case "view.loudness": Transport.LoudnessStripVisible = !Transport.LoudnessStripVisible; return true;
            case "view.waveform": Transport.WaveformStripVisible = !Transport.WaveformStripVisible; return true;
            case "view.zoom": Transport.ZoomStripVisible = !Transport.ZoomStripVisible; return true;
            case "view.picture":
                Transport.PictureStripVisible = !Transport.PictureStripVisible;
                ScanPicture();
                return true;
            case "zoom.find": Transport.RevealZoomPlayhead(); return true;
            case "play.loop":
                if (!Locked(vm, DeckAction.LoopMode)) CycleLoop();
                return true;
        }
        if (!id.StartsWith("play.", StringComparison.Ordinal) || Locked(vm, DeckAction.ViewerTransport)) return false;
        switch (id)
        {
            case "play.shuttleBack": Shuttle(true, false); break;
            case "play.shuttleForward": Shuttle(false, false); break;
            case "play.slowBack": Shuttle(true, true); break;
            case "play.slowForward": Shuttle(false, true); break;
            case "play.stop": _kHeld = true; StopPlayback(); break;
            case "play.end": Seek(TotalFrames - 1); break;
            case "play.prevEdit": case "play.nextEdit": GoTo(Transport.EditPoint(_frame, id == "play.nextEdit")); break;
            case "play.prevCue": GoTo(_cues.Where(c => c.StartFrame < _frame).Select(c => (long?)c.StartFrame).LastOrDefault()); break;
            case "play.nextCue": GoTo(_cues.Where(c => c.StartFrame > _frame).Select(c => (long?)c.StartFrame).FirstOrDefault()); break;
            case "play.prevNote": GoTo(Transport.NoteFrames.Where(f => f < _frame).Select(f => (long?)f).LastOrDefault()); break;
            case "play.nextNote": GoTo(Transport.NoteFrames.Where(f => f > _frame).Select(f => (long?)f).FirstOrDefault()); break;
            case "play.goToIn": OnMarkRequested(true, TransportBar.MarkGesture.GoTo); break;
            case "play.goToOut": OnMarkRequested(false, TransportBar.MarkGesture.GoTo); break;
            case "play.inout": PlayOnce(Math.Max(0, _markIn), _markOut >= 0 ? _markOut : TotalFrames - 1, -1); break;
            case "play.around":
                long around = 2 * (long)Math.Round(Fps);
                PlayOnce(Math.Max(0, _frame - around), Math.Min(TotalFrames - 1, _frame + around), _frame);
                break;
            default: return false;
        }
        return true;
    }

    /// <summary>What plays the preview, as the agent and Test Playback name it.</summary>
    private string Engine => _proxy != null ? "proxy" : _still != null ? "direct" : "none";

    /// <summary>The show's deck policy: an action it refuses on air says why on the status line.</summary>
    private static bool Locked(MainWindowViewModel vm, DeckAction action)
    {
        if (ShowDeckPolicy.Refusal(action, vm.DeckNow) is not { } why) return false;
        vm.Status = why;
        return true;
    }

    private void GoTo(long? frame)
    {
        if (frame is { } f) Seek(f);
    }

    private string MarksText() =>
        (_markIn >= 0 ? "IN " + Timecode(_markIn) : "") + (_markIn >= 0 && _markOut >= 0 ? " – " : "")
        + (_markOut >= 0 ? "OUT " + Timecode(_markOut) : "")
        + (_markIn >= 0 && _markOut >= _markIn ? " (" + Timecode(_markOut - _markIn + 1) + ")" : "");

    private void Copy(string status, string text)
    {
        if (Clipboard is not { } clipboard || text.Length == 0 || _vm is not { } vm) return;
        _ = clipboard.SetTextAsync(text);
        vm.Status = status;
    }

    /// <summary>Keys read before the command list: a typed timecode, the zoom strip's keys, and Esc for the full screen or the monitor.</summary>
    private bool TransportKey(MainWindowViewModel vm, KeyEventArgs e, bool viewer)
    {
        if (viewer && TotalFrames > 0)
        {
            switch (Transport.HandleTimecodeKey(e))
            {
                case TransportBar.TimecodeKey.Commit:
                    long to = Transport.Entry.Resolve(_frame, (int)Math.Round(Fps), TotalFrames);
                    Transport.EndTimecodeEntry();
                    if (!Locked(vm, DeckAction.ViewerTransport)) Seek(to);
                    UpdateTransport();
                    return true;
                case TransportBar.TimecodeKey.Cancel:
                    UpdateTransport();
                    return true;
                case TransportBar.TimecodeKey.Handled:
                    return true;
            }
            if (Transport.HandleZoomKey(e)) return true;
        }
        return viewer && e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None && LeaveMonitor(vm);
    }

    /// <summary>K held with J or L steps a frame (play.kstep); its release ends that. The release of a Space a shortcut
    /// used is swallowed, so a focused button does not act on it as well.</summary>
    private void OnTransportKeyUp(KeyEventArgs e)
    {
        if (SuiteKeys.IsKeyOf(e, "play.stop")) _kHeld = false;
        if (e.Key == Key.Space && _spaceOwned) { _spaceOwned = false; e.Handled = true; }
    }

    // ---------------------------------------------------------------
    // SHUTTLE AND ONE-RANGE RUNS
    // ---------------------------------------------------------------

    /// <summary>
    /// J, L and their slow forms on the engine that plays: again in the same direction goes faster; with K held, a step.
    /// The agent's shuttle gives its <paramref name="speed"/>.
    /// </summary>
    private void Shuttle(bool reverse, bool slow, int? speed = null)
    {
        if (_kHeld)
        {
            Seek(_frame + (reverse ? -1 : 1));
            return;
        }
        if (Still() == null || KeysBlock(_vm!)) return;
        bool wasPlaying = _playing;
        _once = null;
        _playing = _shuttle = true;
        _reverse = reverse;
        if (!wasPlaying) _cadence.Reset();
        _engineAt = _clock.ElapsedMilliseconds;
        if (_proxy is { } proxy)
        {
            _proxyFrom = _frame;
            _proxyRevShown = 0;
            if (speed is { } x) proxy.ResumeShuttle(reverse, false, x, _frame);
            else if (slow) { if (reverse) proxy.SlowReverse(_frame); else proxy.SlowForward(_frame); }
            else if (reverse) proxy.ShuttleReverse(_frame);
            else proxy.ShuttleForward(_frame);
        }
        else
        {
            Decoder();
            ApplyRange();
            Engage(wasPlaying, d =>
            {
                if (speed is { } x) d.ShuttleAt(x, reverse);
                else if (slow) { if (reverse) d.SlowReverse(); else d.SlowForward(); }
                else if (reverse) d.ShuttleReverse();
                else d.ShuttleForward();
            });
        }
        UpdateTransport();
    }

    /// <summary>
    /// The direct player shuttles from its own playhead, which only follows the frames it decoded itself: from a
    /// stop it first shows the frame on screen, once its last run has wound down.
    /// </summary>
    private async void Engage(bool wasPlaying, Action<OnDemandDecoder> go)
    {
        var player = _player!;
        _engineAt = long.MaxValue;
        if (!wasPlaying)
        {
            for (int i = 0; i < 80 && player.IsPlaying; i++) await Task.Delay(25);
            if (player.PositionFrame != _frame)
            {
                player.ShowFrame(_frame);
                for (int i = 0; i < 80 && player.PositionFrame != _frame; i++) await Task.Delay(25);
            }
        }
        if (_playing && ReferenceEquals(player, _player)) go(player);
        _engineAt = _clock.ElapsedMilliseconds;
    }

    private void PlayOnce(long from, long to, long back)
    {
        if (TotalFrames <= 0 || to <= from) return;
        StopPlayback();
        _once = (from, to, back);
        Play();
    }

    /// <summary>A run ends: a range played once goes back where it was asked to.</summary>
    private void EndRun()
    {
        _shuttle = _reverse = false;
        if (_once is { Back: >= 0 } once) _frame = once.Back;
        _once = null;
    }

    /// <summary>The frame a proxy picture stands for: forward, counted from where its decode began; in reverse, one less each time.</summary>
    private long ProxyFrame(TimeSpan presentationTime) => _reverse
        ? _proxyFrom - Interlocked.Increment(ref _proxyRevShown) + 1
        : _proxyFrom + (long)Math.Round(presentationTime.TotalSeconds * (_proxy?.Fps ?? Fps));

    /// <summary>An engine that stopped by itself (a shuttle at either end, the proxy at its end) ends the run.</summary>
    private void CheckEngineStopped()
    {
        if (!_playing || _clock.ElapsedMilliseconds - _engineAt < 1000) return;
        if (_proxy != null ? !_proxy.IsPlaying && !_proxy.IsReverse : _player?.IsPlaying != true) StopPlayback();
    }

    // ---------------------------------------------------------------
    // MARKS AND STRIPS
    // ---------------------------------------------------------------

    /// <summary>The In and Out ticks and the range between them on the scrub bar (the host-driven bar leaves them to the host).</summary>
    private void PositionMarks()
    {
        var canvas = Bar<Canvas>("MarkCanvas");
        var ticks = new[] { (Bar<Border>("MarkInTick"), _markIn), (Bar<Border>("MarkOutTick"), _markOut) };
        var range = Bar<Border>("MarkRange");
        double h = canvas.Bounds.Height, tickH = Math.Min(10, h), rangeH = Math.Min(6, h);
        bool drawn = canvas.Bounds.Width > 0 && TotalFrames > 1;
        foreach (var (tick, mark) in ticks)
        {
            tick.IsVisible = drawn && mark >= 0;
            if (!tick.IsVisible) continue;
            tick.Height = tickH;
            Canvas.SetTop(tick, Math.Max(0, (h - tickH) / 2));
            Canvas.SetLeft(tick, Transport.ScrubFrameToX(mark) - tick.Width / 2);
        }
        range.IsVisible = drawn && _markIn >= 0 && _markOut >= _markIn;
        if (!range.IsVisible) return;
        double x0 = Transport.ScrubFrameToX(_markIn);
        range.Height = rangeH;
        range.Width = Math.Max(0, Transport.ScrubFrameToX(_markOut) - x0);
        Canvas.SetTop(range, Math.Max(0, (h - rangeH) / 2));
        Canvas.SetLeft(range, x0);
    }

    /// <summary>A property of the view model the strips draw from changed.</summary>
    private void OnStripSourceChanged(string? name)
    {
        switch (name)
        {
            case nameof(MainWindowViewModel.HasEssence):
            case nameof(MainWindowViewModel.TimedTextTracks):
                FeedTimeline();
                ScanPicture();
                break;
            case nameof(MainWindowViewModel.AudioAnalysis):
            case nameof(MainWindowViewModel.LoudnessStandardIndex):
                FeedAudioStrips();
                break;
            case nameof(MainWindowViewModel.ProducerMonitorOn):
                ApplyProducerMonitor();
                break;
        }
    }

    /// <summary>The strips' rate, the reel starts and the cue spans of the subtitle track the viewer shows (its kind and language, every reel).</summary>
    private void FeedTimeline()
    {
        if (_vm is not { } vm) return;
        Transport.SetStripFps(Fps);
        Transport.SetReels(Enumerable.Range(1, vm.ReelCount).Select(r => vm.ReelStartFrame(r)).ToList());
        var first = vm.TimedTextTracks.FirstOrDefault();
        _cues = first == null ? Array.Empty<CueSpan>() : vm.TimedTextTracks
            .Where(t => t.Kind == first.Kind && t.Language == first.Language)
            .SelectMany(t => TimedTextCueSpans.For(
                t.Events.Where(e => !e.IsEmptyFiller).Select(e => (e.TimeIn, e.TimeOut, (IReadOnlyList<string>)e.Lines.Select(l => l.Text).ToList(), e.IsImage)),
                TimeSpan.Zero, vm.ReelStartFrame(t.ReelNumber), Fps))
            .OrderBy(c => c.StartFrame).ToList();
        Transport.SetCues(_cues);
    }

    /// <summary>The review notes the list shows, as markers on the scrub bar and the zoom strip.</summary>
    private void FeedNotes() => Transport.SetNotes(_vm?.ReviewNoteRows.Select(r => new TransportBar.NoteMarker(r.Frame,
        r.SeverityRank, r.Note.NumberLabel + " " + r.SeverityLabel + ": " + r.Text,
        r.Note.IsRange ? r.Note.OutFrame : null, r.Text)).ToList() ?? new List<TransportBar.NoteMarker>());

    /// <summary>A note on the zoom strip opens it in the notes list; a cue goes to its start.</summary>
    private void OnStripJump(long frame, bool note)
    {
        if (note && _vm?.ReviewNoteRows.FirstOrDefault(r => r.Frame == frame) is { } row) NoteList.SelectedItem = row;
        else Seek(frame);
    }

    private const string NoAnalysis = "No audio analysis yet: Analyze Audio on the Metadata tab";

    /// <summary>The loudness under the standard in force, the waveform (by channel when split) and its silent spans.</summary>
    private void FeedAudioStrips()
    {
        var a = _vm?.AudioAnalysis;
        var standard = _vm == null ? null : LoudnessStandards.Resolve(_vm.LoudnessStandardId, _vm.CurrentContentKind ?? "");
        var loud = LoudnessSeries.For(a, standard);
        Transport.SetLoudnessStrip(loud, Fps, NoAnalysis, loud?.Name ?? "Loudness",
            standard == null ? "" : "Measured against " + standard.Name);
        Transport.SetWaveformStrip(a == null ? null : WaveformSeries.For(a), Fps, NoAnalysis, "Waveform",
            WaveformSeries.ForChannels(a), "Peak and RMS level of the loudest channel, or of each channel when split");
        Transport.SetSilence(SilenceRegions.Find(a, SilenceRegions.DefaultLevelDb, SilenceRegions.DefaultMinSeconds),
            SilenceRegions.DefaultLevelDb, Fps);
    }

    /// <summary>The picture strip: the composition's brightness and black spans, sampled off the UI thread while the strip shows.</summary>
    private void ScanPicture()
    {
        var vm = _vm;
        var paths = vm?.PictureMxfPaths;
        if (vm?.MxfReaderFactory is not { } factory || paths is not { Count: > 0 } || !vm.HasEssence)
        {
            _scanCts?.Cancel();
            _scannedFor = null;
            Transport.SetPictureStrip(null!, Fps, "Picture", "", "No picture");
            return;
        }
        if (!Transport.PictureStripVisible || ReferenceEquals(paths, _scannedFor)) return;
        _scanCts?.Cancel();
        var cts = _scanCts = new CancellationTokenSource();
        _scannedFor = paths;
        const string tip = "The mean brightness of the picture, sampled twice a second, with its black spans";
        Transport.SetPictureStrip(null!, Fps, "Picture", tip, "Reading the picture…");
        Task.Run(() =>
        {
            using var scanner = new OnDemandDecoder(factory, paths, new PreviewSink(this), 0, vm.Log);
            return scanner.Open() ? scanner.SampleOverview(2, 3, () => _playing, null, cts.Token) : null;
        }).ContinueWith(t => Dispatcher.UIThread.Post(() =>
        {
            if (cts != _scanCts || cts.IsCancellationRequested) return;
            Transport.SetPictureStrip(t.IsFaulted ? null! : t.Result!, Fps, "Picture", tip, "The picture could not be read");
        }));
    }

    // ---------------------------------------------------------------
    // SAVE FRAME
    // ---------------------------------------------------------------

    /// <summary>The picture on screen for the frame-save button, and the same frame at full resolution from the composition.</summary>
    private sealed class ShownFrame(MainWindow w) : IFrameSource
    {
        public RaldenixImage? FrameAsShown() => w._shown;

        public FrameStillInfo Info() => new(w._vm?.SourcePath ?? "", w.Timecode(w._shownFrame), w._shownFrame, w.Fps,
            ProductName + " " + AboutWindow.Version, Path.GetFileName((w._vm?.SourcePath ?? "").TrimEnd('/', '\\')));

        public (int, int)? FullSize => w._vm?.PictureSize;

        public string Kind => "shown";

        public Task<FullFrame?> FullAsync(CancellationToken ct = default)
        {
            var still = w.Still();
            long frame = w._shownFrame;
            return Task.Run(() =>
            {
                if (still == null || frame < 0) return null;
                XyzFrame? xyz;
                lock (still) xyz = still.DecodeXyz(frame, 0, out _);
                return xyz == null ? null
                    : new FullFrame(XyzColorConverter.ConvertToRgb48(xyz, XyzColorConverter.Encoding.Srgb), xyz.Width, xyz.Height, "16-bit from the DCP");
            }, ct);
        }
    }

    // ---------------------------------------------------------------
    // FULL-SCREEN VIDEO AND THE PRODUCER MONITOR
    // ---------------------------------------------------------------

    private IEnumerable<ProducerMonitorWindow> Monitors() => new[] { _fullScreen, _monitor }.OfType<ProducerMonitorWindow>();

    /// <summary>Full-Screen Video: the picture over the window's display, with the transport as its control strip.</summary>
    private void ToggleFullScreen()
    {
        if (_fullScreen != null)
        {
            if (_fullScreen.IsVisible) _fullScreen.Close();
            return;
        }
        if (Screens is not { } screens || (screens.ScreenFromWindow(this) ?? screens.Primary) is not { } screen
            || Transport.Parent is not Panel host) return;
        var fs = _fullScreen = new ProducerMonitorWindow(screen, "Full-Screen Video") { ExitOnDoubleClick = true, HideIdleCursor = true };
        int at = host.Children.IndexOf(Transport);
        host.Children.Remove(Transport);
        // The bar changes window only once the layout it leaves has run: a control still queued in one window's
        // layout may not be arranged by another's.
        Dispatcher.UIThread.Post(() =>
        {
            fs.SetControlStrip(Transport, UserPrefs.Get("viewer.fsControlsIdle", 1) switch { 0 => 1, 1 => 2, 2 => 5, _ => 0 });
            Mirror(fs);
            fs.Show(this);
        }, DispatcherPriority.Background);
        fs.Closed += (_, _) =>
        {
            fs.ReleaseControlStrip();
            _fullScreen = null;
            Dispatcher.UIThread.Post(() => host.Children.Insert(at, Transport), DispatcherPriority.Background);
            Activate();
        };
    }

    /// <summary>Esc: leaves Full-Screen Video, or else closes the producer monitor where the show lets it.</summary>
    private bool LeaveMonitor(MainWindowViewModel vm)
    {
        if (_fullScreen != null) _fullScreen.Close();
        else if (_monitor == null) return false;
        else if (!Locked(vm, DeckAction.ProducerMonitorOff)) vm.ProducerMonitorOn = false;
        return true;
    }

    /// <summary>A monitor shows what the viewer shows, and its keys work as the viewer's.</summary>
    private void Mirror(ProducerMonitorWindow m)
    {
        m.Canvas.Source = PreviewImage.Source;
        m.Canvas.SizeChanged += (_, _) => MirrorSubtitles(_lines);
        m.ForwardKeyDown += (_, e) =>
        {
            if (_vm is not { } vm || e.Source is TextBox) return;
            if (FixedIds(e).Contains("win.closeother")) { m.Close(); e.Handled = true; }
            else if (TransportKey(vm, e, true)) e.Handled = true;
            else if (SuiteKeys.Match(e, KeyContext.Viewer) is { } id) e.Handled = RunCommand(vm, id);
        };
        m.ForwardKeyUp += (_, e) => OnTransportKeyUp(e);
        Dispatcher.UIThread.Post(() => MirrorSubtitles(_lines), DispatcherPriority.Loaded);
    }

    private void MirrorSubtitles(IReadOnlyList<SubtitleLine> lines)
    {
        _lines = lines;
        foreach (var m in Monitors())
        {
            m.Subtitles.PictureWidth = PreviewSubtitle.PictureWidth;
            m.Subtitles.Show(lines, FitRect(m.Canvas));
        }
    }

    /// <summary>Where a picture sits in an image control: scaled to fit and centred.</summary>
    private static Rect FitRect(Image image)
    {
        var b = image.Bounds;
        if (image.Source?.Size is not { Width: > 0, Height: > 0 } size) return new Rect(b.Size);
        double k = Math.Min(b.Width / size.Width, b.Height / size.Height);
        return new Rect(b.X + (b.Width - size.Width * k) / 2, b.Y + (b.Height - size.Height * k) / 2, size.Width * k, size.Height * k);
    }

    /// <summary>The display the producer monitor goes to: one other than the window's.</summary>
    private Screen? SecondScreen()
    {
        if (Screens is not { } screens) return null;
        var mine = screens.ScreenFromWindow(this);
        return screens.All.FirstOrDefault(s => mine == null ? !s.IsPrimary : !ProducerMonitorWindow.SameDisplay(s, mine));
    }

    /// <summary>The producer monitor is there to switch on when the chosen target is a second display and the machine has one.</summary>
    private void UpdateProducerAvailable()
    {
        if (_vm is not { } vm) return;
        vm.ProducerMonitorAvailable = UserPrefs.Get("producer.target", 0) == 0 && SecondScreen() != null;
        ApplyProducerMonitor();
    }

    /// <summary>The producer monitor follows its switch; on air, the show keeps it on.</summary>
    private void ApplyProducerMonitor()
    {
        if (_vm is not { } vm) return;
        if (vm.ProducerMonitorOn && vm.ProducerMonitorAvailable)
        {
            if (_monitor != null || SecondScreen() is not { } screen) return;
            var m = _monitor = new ProducerMonitorWindow(screen, "Producer Monitor") { HideIdleCursor = true, FollowDisplay = true };
            m.Closed += (_, _) =>
            {
                _monitor = null;
                if (vm.ProducerMonitorOn && Locked(vm, DeckAction.ProducerMonitorOff)) Dispatcher.UIThread.Post(ApplyProducerMonitor);
                else vm.ProducerMonitorOn = false;
            };
            Mirror(m);
            m.Show();
            vm.Log("[monitor] producer monitor on " + (screen.DisplayName ?? "the second display"));
        }
        else if (_monitor != null)
        {
            if (vm.ProducerMonitorOn || !Locked(vm, DeckAction.ProducerMonitorOff)) _monitor.Close();
            else Dispatcher.UIThread.Post(() => vm.ProducerMonitorOn = true);
        }
    }
}

using System.Globalization;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.Core.DCP;

namespace SelreRa.DCP.Host.Avalonia;

/// <summary>
/// The preview's transport as the window drives it: the marks and the loop that bound what plays, the shown rate,
/// Help › Test Playback, the program's guidance for a package whose keys are not held, and the sidecar subtitle files.
/// </summary>
public partial class MainWindow
{
    /// <summary>How long Help › Test Playback plays, as the agent's test_playback tool describes it.</summary>
    private const int TestSeconds = 30;

    private long _markIn = -1, _markOut = -1;
    private int _loop;
    private readonly DispatcherTimer _statsTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };

    private void WireTransport()
    {
        Transport.MarkRequested += OnMarkRequested;
        Transport.DurationModeChanged += ShowLength;
        Transport.MarkAdjusted += (isIn, frame) => SetMarks(isIn ? frame : _markIn, isIn ? _markOut : frame);
        Bar<Button>("ClearMarksBtn").Click += (_, _) => SetMarks(-1, -1);
        Bar<Button>("LoopBtn").Click += (_, _) => CycleLoop();
        Transport.ShowLoop(_loop);
        Transport.TargetFps = () => Fps;
        Transport.IsPlaying = () => _playing;
        Bar<ToggleButton>("StatsBtn").IsCheckedChanged += (_, _) => Bar<TelemetryCluster>("DeckTelemetry").IsVisible = Transport.TelemetryVisible;
        Bar<TextBlock>("FpsLabel").MinWidth = 96;
        _statsTimer.Tick += (_, _) => ShowStats();
        _statsTimer.Start();
        WireStrips();
    }

    /// <summary>The loop: off, loop, ping-pong.</summary>
    private void CycleLoop()
    {
        _loop = (_loop + 1) % 3;
        Transport.ShowLoop(_loop);
        ApplyRange();
        if (_vm != null) _vm.Status = "Loop: " + (_loop == 0 ? "off." : _loop == 1 ? "loop." : "ping-pong.");
    }

    /// <summary>The marks and the loop bound plain preview playback; a show plays each item whole, and a range played once plays only that.</summary>
    private bool Ranged => _vm?.IsPlayingOut != true;
    private int Loop => Ranged && _once == null ? _loop : 0;
    private long PlayEnd => _once?.To ?? (Ranged && _markOut >= 0 ? _markOut : TotalFrames - 1);
    private long PlayStart => _once?.From ?? (Ranged ? Math.Max(0, _markIn) : 0);

    /// <summary>Where play begins: the playhead, or the in mark (the start) when the playhead is outside what plays; a range played once from its start.</summary>
    private long PlayFrom => _once?.From ?? (_frame < PlayStart || _frame >= PlayEnd ? PlayStart : _frame);

    private void OnMarkRequested(bool isIn, TransportBar.MarkGesture gesture)
    {
        long mark = isIn ? _markIn : _markOut;
        switch (gesture)
        {
            case TransportBar.MarkGesture.GoTo:
                if (mark >= 0) Seek(mark);
                break;
            case TransportBar.MarkGesture.Clear:
                SetMarks(isIn ? -1 : _markIn, isIn ? _markOut : -1);
                break;
            default:
                SetMarks(isIn ? _frame : _markIn, isIn ? _markOut : _frame);
                break;
        }
    }

    private void SetMarks(long markIn, long markOut)
    {
        _markIn = markIn;
        _markOut = markOut;
        Transport.ShowMarkValues(_markIn, _markOut, Timecode);
        Transport.SetSnapPoints(new[] { _markIn, _markOut });
        PositionMarks();
        ShowLength();
        ApplyRange();
    }

    private void ShowLength() => Transport.ShowLength(TotalFrames, _markIn, _markOut, Timecode);

    /// <summary>The direct player loops between the marks itself; the proxy stops at the end and the window takes it back.</summary>
    private void ApplyRange()
    {
        _player?.SetLoop(Loop);
        _player?.SetLoopRange(Ranged ? _markIn : -1, Ranged ? _markOut : -1);
        if (_playing && !_shuttle) _proxy?.StopAt(PlayEnd);
    }

    /// <summary>The proxy stopped at the end of what plays: the window stops it there, loops it, or plays it back in ping-pong.</summary>
    private void OnProxyStoppedAt(long frame)
    {
        if (!_playing || _proxy == null) return;
        if (Loop == 0) { StopPlayback(); return; }
        _engineAt = _clock.ElapsedMilliseconds;
        if (Loop == 2)
        {
            _reverse = true;
            _proxyFrom = frame;
            _proxyRevShown = 0;
            _proxy.ShuttleReverse(frame);
            return;
        }
        ProxyFromStart();
    }

    private void ProxyFromStart()
    {
        _reverse = false;
        _proxyFrom = PlayStart;
        _proxy!.SeekToFrame(_proxyFrom, false);
        _proxy.StopAt(PlayEnd);
    }

    /// <summary>A frame the engine showed while it runs: its time for the deck's telemetry; the end of what plays stops a play
    /// run; the proxy's ping-pong turns at the start.</summary>
    private void RunAt(long frame)
    {
        _cadence.Mark(Environment.TickCount64);
        if (_proxy != null)
        {
            TraceProxyFrame(frame);
            if (_reverse && !_shuttle && frame <= PlayStart) ProxyFromStart();
        }
        if (!_shuttle && !_reverse && Loop == 0 && frame >= PlayEnd) StopPlayback();
    }

    /// <summary>The direct player, made on first use; its frame trace is the one the viewer health reads, proxy frames included.</summary>
    private OnDemandDecoder Decoder() =>
        _player ??= new OnDemandDecoder(_vm!.MxfReaderFactory, _vm.PictureMxfPaths, new PreviewSink(this), 0, _vm.Log);

    /// <summary>Plays once the direct player's last run has wound down: a play while it still winds down would be ignored.</summary>
    private async void PlayDirect(long from)
    {
        var player = _player!;
        _engineAt = long.MaxValue;
        for (int i = 0; i < 80 && player.IsPlaying; i++) await Task.Delay(25);
        if (_playing && ReferenceEquals(player, _player)) player.Play(from);
        _engineAt = _clock.ElapsedMilliseconds;
    }

    /// <summary>A frame the proxy showed, in the same trace as the direct player's.</summary>
    private void TraceProxyFrame(long frame)
    {
        var trace = Decoder().Trace;
        trace.Decode(frame, 0, 0);
        trace.Present(frame, 0, 0, PresentKind.Buffer);
    }

    /// <summary>The fps readout: the pictures really shown, by the viewer health, against the composition's rate.</summary>
    private void ShowStats()
    {
        CheckEngineStopped();
        double shown = _playing ? ViewerHealth(2).ShownFps ?? 0 : 0;
        Bar<TextBlock>("FpsLabel").Text = (shown > 0 ? shown.ToString("0.0", CultureInfo.InvariantCulture) + " / " : "")
            + Fps.ToString("0.##", CultureInfo.InvariantCulture) + " fps";
    }

    private async void OnTestPlayback(object? sender, RoutedEventArgs e)
    {
        if (_vm is not { } vm) return;
        ShowViewer();
        vm.Status = "Test Playback: playing " + TestSeconds + " seconds from the playhead…";
        var h = await ViewerTestAsync(CancellationToken.None);
        vm.Status = string.Join(" ", h.Causes.Prepend(h.Headline).Concat(h.Advice));
    }

    private void ShowBlocked(string? why)
    {
        _blocked = why;
        PreviewBlocked.Text = why ?? "";
        PreviewBlocked.IsVisible = why != null;
    }

    /// <summary>An encrypted composition whose keys are not all held shows the program's guidance instead of a frame.</summary>
    private bool KeysBlock(MainWindowViewModel vm)
    {
        if (!vm.PlaybackBlockedByKdm && !vm.BlockDirectForMissingKeys()) return false;
        ShowBlocked(vm.PlaybackBlockedReason);
        return true;
    }

    /// <summary>Keys were loaded or released: the picture is read again under the keys now held, and none decrypted before stays up.</summary>
    private void OnKeysChanged()
    {
        StopPlayback();
        DropStill();
        _vm?.ClearPlaybackBlocked();
        _shown = null;
        _shownFrame = -1;
        PreviewImage.Source = null;
        if (_vm?.IsPreviewTab == true) ShowFrameAt(_frame);
    }

    /// <summary>The loaded sidecar tracks: each can be removed, and each of its files counted from a reel of its choosing.</summary>
    private void FillSidecars()
    {
        SidecarList.Children.Clear();
        if (_vm is not { } vm) return;
        var reels = new[] { "Composition start" }.Concat(Enumerable.Range(1, vm.ReelCount).Select(r => "Reel " + r)).ToList();
        for (int i = 0; i < vm.TimedTextTracks.Count; i++)
        {
            if (vm.SidecarFiles(i) is not { } files) continue;
            int track = i;
            var remove = new Button { Content = "Remove" };
            remove.Click += (_, _) => { vm.RemoveSidecarTrack(track); UpdateSubtitle(_frame); };
            SidecarList.Children.Add(Row(new TextBlock { Text = vm.TimedTextTracks[i].DisplayLabel }, remove));
            for (int f = 0; f < files.Count; f++)
            {
                int file = f;
                var reel = new ComboBox { ItemsSource = reels, SelectedIndex = files[f].Reel ?? 0, MinWidth = 160 };
                reel.SelectionChanged += (_, _) =>
                {
                    vm.SetSidecarReel(track, file, reel.SelectedIndex > 0 ? reel.SelectedIndex : null);
                    UpdateSubtitle(_frame);
                };
                var reason = new TextBlock { Text = files[f].Reason };
                reason.Classes.Add("dim");
                SidecarList.Children.Add(Row(new TextBlock { Text = files[f].Name, Margin = new global::Avalonia.Thickness(16, 0, 0, 0) }, reel, reason));
            }
        }
    }

    private static StackPanel Row(params Control[] items)
    {
        var row = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        foreach (var c in items)
        {
            c.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            row.Children.Add(c);
        }
        return row;
    }
}

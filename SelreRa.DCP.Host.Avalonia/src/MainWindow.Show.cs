using Avalonia.Interactivity;
using Avalonia.Threading;
using SelreRa.Core.DCP;

namespace SelreRa.DCP.Host.Avalonia;

/// <summary>
/// The show: the playlist's items played one by one on this window's preview by the playout state machine,
/// which a timer drives while a show runs. A DCP item is opened through <see cref="MainWindowViewModel.OpenForPlayout"/>
/// and rolls once its composition is open; black and pattern items hold the screen for their length.
/// </summary>
public partial class MainWindow
{
    private PlayoutStateMachine? _show;
    private ShowDeck? _showDeck;
    private DispatcherTimer? _showTimer;

    private PlayoutStateMachine Show => _show ??= new PlayoutStateMachine(_showDeck = new ShowDeck(this));

    /// <summary>Starts the show from the first item: the deck policy may refuse it, and the show preflight
    /// logs each item that will not play as it stands.</summary>
    internal bool StartShow()
    {
        if (_vm is not { } vm) return false;
        if (ShowDeckPolicy.Refusal(DeckAction.StartShow, vm.DeckNow) is { } refusal)
        {
            vm.Status = refusal;
            return false;
        }
        foreach (var p in ShowPreflight.Check(PreflightItems(vm), new ShowProbe(vm)))
            vm.Log($"[preflight] item {p.Index + 1} ({p.Title}): {p.Problem}");
        // The show owns the deck before its first item opens, so that opening is the show's, not the operator's.
        vm.IsPlayingOut = true;
        if (!Show.StartShow())
        {
            vm.IsPlayingOut = false;
            return false;
        }
        StartShowTimer();
        return true;
    }

    private void StartShowTimer()
    {
        _showTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(40), DispatcherPriority.Normal, (_, _) => { Show.Tick(); _showDeck?.Changed(); });
        _showTimer.Start();
    }

    /// <summary>A show control: the show owns the deck before anything it starts opens, and the timer drives what it started.</summary>
    private void ShowControl(Action<PlayoutStateMachine> act)
    {
        if (_vm is not { } vm) return;
        var show = Show;
        vm.IsPlayingOut = true;
        act(show);
        _showDeck!.Changed();
        if (vm.IsPlayingOut) StartShowTimer();
    }

    /// <summary>A black or pattern item, or a hold, owns the screen: no composition frame is painted over it.</summary>
    private bool ShowHoldsScreen => _show is { IsTimed: true } or { IsHeld: true };

    private int SelectedShowItem => _vm?.SelectedPlaylistItem is { } it ? _vm.Playlist.IndexOf(it) : -1;

    /// <summary>The play control does what the show decides now: start, pause, resume or continue from a hold.</summary>
    private void OnShowPlay(object? sender, RoutedEventArgs e) =>
        ShowControl(show => show.Execute(show.DecidePlay(SelectedShowItem, _vm!.TransportLocked)));

    private void OnPreviousShowItem(object? sender, RoutedEventArgs e) => ShowControl(show => show.Prev(-1));
    private void OnStandby(object? sender, RoutedEventArgs e) => ShowControl(show => show.ToggleStandby());

    private void OnAudition(object? sender, RoutedEventArgs e) => ShowControl(show =>
    {
        if (show.Audition(SelectedShowItem) is { } refusal) _vm!.Status = refusal;
    });

    /// <summary>The log under the playlist, while it is asked for.</summary>
    private void ShowLogLines()
    {
        if (_vm is not { ShowLog: true } vm) return;
        ShowLogText.Text = vm.LogBuffer.Text();
        ShowLogText.CaretIndex = ShowLogText.Text.Length;
    }

    internal void StopShow() => _show?.Stop();

    internal void NextShowItem() => _show?.Next(-1);

    private void OnStartShow(object? sender, RoutedEventArgs e) => StartShow();
    private void OnStopShow(object? sender, RoutedEventArgs e) => StopShow();
    private void OnNextShowItem(object? sender, RoutedEventArgs e) => NextShowItem();

    private static List<ShowPreflightItem> PreflightItems(MainWindowViewModel vm) =>
        vm.Playlist.Select((it, i) => new ShowPreflightItem(i, it.Title, it.IsDcp, it.SourcePath ?? "", it.CplUuid ?? "", it.CplIndex, false)).ToList();

    /// <summary>What the show preflight asks of the disk and the key store.</summary>
    private sealed class ShowProbe(MainWindowViewModel vm) : IShowPreflightProbe
    {
        public bool FolderExists(string path) => Directory.Exists(path);

        public IReadOnlyList<CompositionFacts> Compositions(string packagePath)
        {
            var full = Path.GetFullPath(packagePath);
            var cpls = DcpXmlParser.ParseAssetMap(full).CplPaths;
            return cpls.Select(cpl =>
            {
                try
                {
                    var meta = DcpXmlParser.ParseCpl(cpl, full, cpls.Count);
                    return new CompositionFacts(meta.CplId ?? "", meta.Encrypted, meta.KeyIds ?? new List<string>());
                }
                catch (Exception ex) { return new CompositionFacts(CompositionPicker.ReadCplId(cpl) ?? "", false, Array.Empty<string>(), "could not be read: " + ex.Message); }
            }).ToList();
        }

        public bool HasKey(string keyId) => KdmKeyStore.Contains(keyId);

        public bool ProxyUsable(int index) => false;
    }

    /// <summary>The deck the show runs against: the playlist, this window's preview as the engine.</summary>
    private sealed class ShowDeck(MainWindow w) : IPlayoutDeck
    {
        private MainWindowViewModel Vm => w._vm!;
        private PlaylistItem Item(int index) => Vm.Playlist[index];

        public long NowMs => w._clock.ElapsedMilliseconds;
        public int ItemCount => Vm.Playlist.Count;
        public bool IsDcp(int index) => Item(index).IsDcp;
        public double DurationMs(int index) => Item(index).DurationMs;
        public string Title(int index) => Item(index).Title;
        public bool LoopShow => Vm.LoopShow;
        public bool HoldAfterItem => Vm.HoldAfterItem;
        public bool IsLeftOut(int index) => false;

        public void BeginLoad(int index)
        {
            w.StopPlayback();
            w._frame = 0;
            var it = Item(index);
            Vm.OpenForPlayout(it.SourcePath ?? "", it.CplUuid ?? "", it.CplIndex);
        }

        public DcpReadyState CheckReady(int index)
        {
            var it = Item(index);
            if (Vm.PlayoutLoadError(it.SourcePath ?? "", it.CplUuid ?? "") is { } why) return DcpReadyState.Failed(why);
            if (!Directory.Exists(it.SourcePath)) return DcpReadyState.Failed("its package folder is missing");
            return Vm.IsCompositionOpen(it.SourcePath ?? "", it.CplUuid ?? "") && !Vm.IsOpening && Vm.PictureMxfPaths.Count > 0
                ? DcpReadyState.Ready
                : DcpReadyState.Loading;
        }

        public void RollFromTop()
        {
            w.PreviewBlocked.IsVisible = false;
            w._frame = 0;
            w.Play();
        }

        public void PauseEngine() => w.StopPlayback();
        public void ResumeEngine() => w.Play();
        public void HaltEngine() => w.StopPlayback();
        public bool EngineIsPlaying => w._playing;
        public bool EngineAtEnd => w.TotalFrames > 0 && w._frame >= w.TotalFrames - 1;

        public void ShowTimed(int index)
        {
            w.StopPlayback();
            var it = Item(index);
            w._decodeSerial++;
            w.PreviewImage.Source = null;
            w.PreviewSubtitle.Clear();
            w.PreviewBlocked.Text = it.IsPattern ? it.Title : "";
            w.PreviewBlocked.IsVisible = it.IsPattern;
        }

        public void ShowBlack()
        {
            w._decodeSerial++;
            w.PreviewImage.Source = null;
            w.PreviewSubtitle.Clear();
            w.PreviewBlocked.IsVisible = false;
        }

        public void Cue(int index) => BeginLoad(index);

        public void Changed()
        {
            var show = w._show;
            if (show is null) return;
            Vm.IsPlayingOut = show.OwnsDeck || show.IsHeld;
            Vm.PlayoutActive = show.Mode != PlayoutMode.Idle;
            Vm.PlayoutShowActive = show.ShowActive;
            Vm.PlayoutStandby = show.IsStandby;
            Vm.PlayoutHeld = show.IsHeld;
            Vm.PlayoutIndex = show.Mode == PlayoutMode.Idle ? -1 : show.Current;
            Vm.PlayoutStatus = show.StatusLine();
            for (int i = 0; i < Vm.Playlist.Count; i++) Vm.Playlist[i].IsOnAir = i == Vm.PlayoutIndex;
            Progress(show);
            w.ShowPlayButton.Content = show.DecidePlay(w.SelectedShowItem, Vm.TransportLocked).Action switch
            {
                PlayAction.Pause => "Pause",
                PlayAction.Resume => "Resume",
                PlayAction.ContinueFromHold => "Continue",
                _ => "Play",
            };
            if (!Vm.IsPlayingOut) w._showTimer?.Stop();
        }

        public void Log(string line) => Vm.Log(line);

        /// <summary>How far the item on air has played, and the show through its items' lengths.</summary>
        private void Progress(PlayoutStateMachine show)
        {
            int at = show.Current;
            if (at < 0 || at >= ItemCount) { Vm.PlayoutItemProgress = Vm.PlayoutShowProgress = 0; return; }
            double Length(int i) => PlayoutStateMachine.EffectiveDurationMs(IsDcp(i), DurationMs(i));
            Vm.PlayoutItemProgress = IsDcp(at)
                ? (w.TotalFrames > 1 && show.HasRolled ? (double)w._frame / (w.TotalFrames - 1) : 0)
                : (Length(at) > 0 ? show.TimedElapsedMs() / Length(at) : 0);
            double total = Enumerable.Range(0, ItemCount).Sum(Length);
            Vm.PlayoutShowProgress = show.ShowActive && total > 0
                ? (Enumerable.Range(0, at).Sum(Length) + Vm.PlayoutItemProgress * Length(at)) / total : 0;
        }
    }
}

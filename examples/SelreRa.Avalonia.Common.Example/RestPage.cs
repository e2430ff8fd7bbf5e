/*
 * Builds a two-column page that feeds the library's controls with what Core reads from two input
 * clips and a folder tree. The constructor wires handlers and layout, then starts LoadAsync, whose
 * task is exposed as Ready. LoadAsync probes both clips and fills the brand, the clip summary, the
 * mixer banks, the raw panel and the recipe. It then walks the tree into the stacked bar and
 * extracts clip A's first audio stream to a WAV that the SourceAudioFeed opens, then scans clip A
 * and finally checks for an update. The scan result (_scanA) is shared state: ScanAsync sets it,
 * the 50 ms meter timer replays its audio levels into SoundMixer, and ShowSwatch reads its
 * thumbnails. _probeA has to be set before ScanAsync or DeleteSoundAsync do anything, and before
 * the recipe line reports a real channel choice.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SelreRa.Avalonia.Common.Controls;
using SelreRa.Avalonia.Common.Player;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.Avalonia.Common.Telemetry;
using SelreRa.Avalonia.Common.Video;
using SelreRa.Core.Audio;
using SelreRa.Core.Common;
using SelreRa.Core.DCP;
using SelreRa.Core.Decode;
using SelreRa.Core.Decut;
using SelreRa.Core.Library;
using SelreRa.Core.QC;
using SelreRa.Core.Timecode;
using SelreRa.Core.Updates;

namespace SelreRa.Avalonia.Common.Example;

/// <summary>The rest: a mixer bank per clip, the camera raw panel, the recipe editor, a mixer fed by SourceAudioFeed from
/// a sound file made from clip A, and the shared widgets, each fed what Core reads from the input: the clips' probes,
/// clip A's scan (its luma, black spans, thumbnails and sound levels), the tree's walk, and the update feed if one is
/// given.</summary>
public sealed class RestPage : UserControl
{
    private readonly ExampleInput _input;
    private readonly Action<string> _status;
    /// <summary>
    /// Resolved once when the page is built and reused for the recipe's encoder checks, the scan
    /// and FileAudio's decoding.
    /// </summary>
    private readonly string _ffmpeg = FfmpegLocator.ResolveFfmpeg();
    private readonly string _wav;
    private readonly SourceAudioFeed _feed;
    private readonly BrandHeader _brand = new();
    private readonly UpdateStatusChip _chip = new();
    private readonly TextBlock _update = new() { Opacity = 0.7, TextWrapping = TextWrapping.Wrap };
    private readonly Disclosure _clips = new() { Header = "The clips", Tip = "What ffprobe reads from the two clips." };
    private readonly ProgressButton _scan = new() { Label = "Scan clip A", Glyph = "◔" };
    private readonly TrendChart _luma = new() { Height = 64, Max = 1, GridValues = [0.25, 0.5, 0.75] };
    /// <summary>
    /// Seconds into clip A; its Maximum is only set once a scan has thumbnails.
    /// </summary>
    private readonly StepperBox _at = new() { Minimum = 0, Increment = 0.25m, FormatString = "0.00", Width = 150 };
    private readonly ContentSwatch _swatch = new() { Width = 48, Height = 24, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };
    private readonly StackedBar _sizes = new();
    private readonly RecipeControls _recipe = new();
    private readonly MixerBanks _banks = new() { Height = 400 };
    private readonly CameraRawPanel _raw = new() { MaxHeight = 200 };
    private readonly Button _delete = new() { Content = "Delete the sound file…", IsEnabled = false };
    /// <summary>
    /// Null until LoadAsync's first probe returns; ScanAsync and DeleteSoundAsync return at once
    /// while it is null.
    /// </summary>
    private DecutProbe? _probeA;
    /// <summary>
    /// Null until a scan completes; the meters and the swatch show nothing until then.
    /// </summary>
    private ClipScan? _scanA;

    /// <summary>Clip A's findings from the scan, one FindingGroupHeader per kind above its rows.</summary>
    public readonly StackPanel Findings = new() { Spacing = 2 };

    /// <summary>The mixer whose strips SourceAudioFeed reads from the sound file.</summary>
    public readonly MixerPanel SoundMixer = new() { IsVisible = true, Height = 320, Mixer = new AudioMixer() };

    public RestPage(ExampleInput input, Action<string> status)
    {
        (_input, _status) = (input, status);
        // The WAV sits in the input's work folder, and its existence gates both the meter updates
        // and the delete.
        _wav = Path.Combine(input.WorkDir, "a-sound.wav");
        // The feed's messages go through Dispatcher.UIThread.Post, so status runs on the UI thread
        // whatever thread the feed logs from.
        _feed = new SourceAudioFeed(SoundMixer, new FileAudio(_ffmpeg)) { Log = m => Dispatcher.UIThread.Post(() => status(m)) };
        SoundMixer.Log = status;
        // Grid lines are drawn in white at 20% opacity.
        _luma.GridBrush = new SolidColorBrush(Colors.White, 0.2);

        _chip.ShowClicked += (_, _) => status("Update chip: the host opens its update sheet here.");
        _clips.PropertyChanged += (_, e) =>
        {
            if (e.Property == Disclosure.IsExpandedProperty) status(_clips.IsExpanded ? "The clips: shown" : "The clips: folded");
        };
        // Only an IOException from the scan becomes a status line here, because Run.Execute is
        // async void and gives no task to observe.
        _scan.Command = new Run(async () =>
        {
            try { await ScanAsync(); }
            catch (IOException e) { status($"Clip A not scanned: {e.Message}"); }
        });
        // Each change of the stepper, including clearing it, redraws the swatch.
        _at.ValueChanged += (_, e) => ShowSwatch(e.NewValue);
        // i indexes SourceNames, which LoadAsync sets to the two clip names.
        _raw.SettingsChanged += (i, s) => status($"Camera raw, {_raw.SourceNames[i]}: {s.Describe("auto", 0, 0)}");
        _recipe.Log = status;
        // The channel argument is 0 for six or more channels, 1 for one to five, and 2 when the
        // clip has no sound or is not probed yet. With _probeA null, both lifted comparisons are
        // false, which gives 2. A stereo clip gives 1. A missing encoder is appended after a dash.
        _recipe.Changed += (_, _) => status("Recipe: " + ExportPresets.EncodeLine(_recipe.CurrentRecipe, _recipe.CurrentLowres,
            _probeA?.AudioChannels >= 6 ? 0 : _probeA?.AudioChannels > 0 ? 1 : 2)
            + (EncoderInventory.Missing(_ffmpeg, _recipe.CurrentRecipe) is { } missing ? " — " + missing : ""));
        _delete.Click += async (_, _) => await DeleteSoundAsync();

        // The chip is docked right and _brand, as the DockPanel's last child, fills the rest.
        var header = new DockPanel { Children = { _chip, _brand } };
        DockPanel.SetDock(_chip, Dock.Right);
        var frame = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { Label("Clip A's picture at second"), _at, _swatch } };
        var left = new StackPanel
        {
            Spacing = 10,
            Children = { header, _update, _clips, _scan, Label("Clip A's average luma (marks: black)"), _luma, Findings, frame,
                Label("The tree's sizes"), _sizes, _recipe },
        };
        var right = new StackPanel
        {
            Spacing = 10,
            Children = { Label("A mixer per clip"), _banks, Label("The sound file's mixer"), SoundMixer, _delete, _raw },
        };
        // The right stack goes in the grid's second column; the left stays in column 0.
        Grid.SetColumn(right, 1);
        Content = new ScrollViewer
        {
            Content = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 16, Margin = new Thickness(12),
                Children = { left, right } },
        };

        // The sound file's meters follow its levels in clip A's scan, one 100 ms hop after another, looping.
        var clock = Stopwatch.StartNew();
        // The timer ticks every 50 ms, while a level hop lasts 100 ms, so each hop is shown for
        // two ticks. For example, 1234 ms elapsed gives hop 12.
        var meters = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        meters.Tick += (_, _) =>
        {
            var hop = (int)(clock.ElapsedMilliseconds / 100);
            if (File.Exists(_wav)) Levels(SoundMixer.Mixer, _scanA?.Audio, hop);
            // Tick runs on every timer tick, even while there is no sound file to report levels
            // from.
            SoundMixer.Tick();
        };
        // The meters run only while the page is in the visual tree.
        AttachedToVisualTree += (_, _) => meters.Start();
        DetachedFromVisualTree += (_, _) => meters.Stop();
        // Started last so that every control and handler LoadAsync touches already exists; it runs
        // synchronously up to the first probe's await.
        Ready = LoadAsync();
    }

    /// <summary>Done when the page has computed its input and fed its controls.</summary>
    public Task Ready { get; }

    private async Task LoadAsync()
    {
        try
        {
            // _probeA is set before clip B is probed, so a failure on B still leaves clip A's
            // probe in place.
            var a = _probeA = await DecutFrameExtractor.ProbeAsync(_input.ClipA);
            var b = await DecutFrameExtractor.ProbeAsync(_input.ClipB);
            string nameA = Path.GetFileName(_input.ClipA), nameB = Path.GetFileName(_input.ClipB);
            _brand.ProductName = "SelreRa.Avalonia.Common example";
            // The version is cut to three parts; with no version only the prefix is shown.
            _brand.FullName = "SelreRa.Avalonia.Common " + typeof(MixerBanks).Assembly.GetName().Version?.ToString(3);
            _brand.Tagline = $"The library's controls, fed from {nameA} and {nameB}";
            // The folded summary shows clip A alone, and the unfolded content shows both clips.
            _clips.Summary = Describe(nameA, a);
            _clips.Content = new TextBlock { Text = Describe(nameA, a) + "\n" + Describe(nameB, b) };
            // Each bank gets its channel count through a lambda over the probe captured here.
            _banks.AddBank(nameA, new AudioMixer(), () => a.AudioChannels);
            _banks.AddBank(nameB, new AudioMixer(), () => b.AudioChannels);
            _raw.SourceNames = [nameA, nameB];
            _raw.Source = 0;
            _recipe.PresetLabel = $"A proxy of {nameA}";
            // The encoder list comes from the ffmpeg build's probe, filtered by Reachable together
            // with two VideoToolbox encoder names.
            _recipe.SetReachableEncoders(EncoderInventory.Reachable(EncoderInventory.Probe(_ffmpeg), ["h264_videotoolbox", "prores_videotoolbox"]));
            _recipe.SetSourceResolution(a.Width, a.Height);
            _recipe.LoadFrom(ExportPresets.Screener.Recipe, ExportPresets.Screener.Lowres);

            // The walk runs on the thread pool with no cancellation, so the UI stays responsive
            // while it reads the tree.
            var walk = await Task.Run(() => LibraryWalker.Walk(_input.Tree, "", new WalkOptions(), CancellationToken.None));
            // The floor of 1 keeps the share division defined when the tree is empty or all its
            // files are zero bytes; every share is then 0.
            var total = Math.Max(1, walk.Files.Sum(f => f.SizeBytes));
            // Files are grouped by their first path segment, so a top-level file forms its own
            // group. Glyph, brush and pattern alternate by group index. For example, groups of 300
            // and 100 bytes give 0.75 with ●/hatch and 0.25 with ▲/dots.
            _sizes.Segments = walk.Files.GroupBy(f => f.RelPath.Split('/')[0]).Select((g, i) => new BarSegment(g.Key,
                i % 2 == 0 ? "●" : "▲", i % 2 == 0 ? "Raldenix.Scope.ClipABrush" : "Raldenix.Scope.ClipBBrush", "Raldenix.OnFillBrush",
                i % 2 == 0 ? LanePattern.Hatch : LanePattern.Dots, (double)g.Sum(f => f.SizeBytes) / total,
                $"{g.Key}: {g.Count()} file(s), {g.Sum(f => f.SizeBytes):N0} bytes")).ToList();

            try
            {
                // Writes the first audio stream as 24-bit PCM. If this throws
                // InvalidOperationException, the feed shows the reason and the delete button stays
                // disabled.
                await ExampleInput.Ffmpeg("-i", _input.ClipA, "-vn", "-map", "0:a:0", "-c:a", "pcm_s24le", _wav);
                _feed.Open(_wav);
                _delete.IsEnabled = true;
            }
            catch (InvalidOperationException e) { _feed.Clear($"No sound file was made from {nameA}: {e.Message}"); }
            // The scan runs whether or not the sound file was made.
            await ScanAsync();
            _status($"The rest: {nameA} and {nameB} probed, scanned and walked ({walk.Files.Count} files, {total:N0} bytes).");
            // The update check comes after everything else, so a slow or failing check cannot hold
            // up the page's content.
            await CheckForUpdateAsync();
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or Win32Exception)
        {
            // Only these three exception types are reported, and the message goes both to the clip
            // summary and to the status line.
            _status(_clips.Summary = $"{e.Message}: {_input.ClipA} and {_input.ClipB}");
        }
    }

    /// <summary>
    /// Frame rate is shown with up to two decimals and duration with exactly two; a clip with no
    /// audio channels reads "no sound".
    /// </summary>
    private static string Describe(string name, DecutProbe p) => $"{name}: {p.Width}×{p.Height} {p.Codec}, {p.Fps:0.##} fps, " +
        $"{p.Duration:0.00} s, " + (p.AudioChannels > 0 ? $"{p.AudioChannels} channel(s) at {p.AudioRate} Hz" : "no sound");

    /// <summary>Clip A's scan, with the button's progress: its luma with the black spans marked, its findings, its
    /// thumbnails for the swatch.</summary>
    private async Task ScanAsync()
    {
        // Without clip A's probe there is no duration or channel count to scan with.
        if (_probeA is not { } a) return;
        (_scan.IsBusy, _scan.IsEnabled, _scan.Progress) = (true, false, 0);
        try
        {
            // Progress reports are scaled by 100 for the button, so 0.5 shows as 50.
            var scan = _scanA = await ClipScanner.ScanAsync(_input.ClipA, a.Duration, a.AudioChannels, _ffmpeg,
                new Progress<double>(v => _scan.Progress = v * 100));
            // Sample i lies at i / SampleRate seconds and counts as black when that falls in a
            // span's [Start, End). For example, at 2 samples per second, i = 6 is 3 s, which is
            // inside a 2–4 s span.
            bool Black(int i) => scan.Black.Any(s => i / scan.SampleRate >= s.Start && i / scan.SampleRate < s.End);
            // The luma curve and the 0/1 black marks have one value per sample and share the
            // chart.
            _luma.SetData(scan.LumaAvg.Select(v => (double)v).ToArray(), Colors.LightSkyBlue,
                Enumerable.Range(0, scan.Samples).Select(i => Black(i) ? 1 : 0).ToArray(), Colors.OrangeRed);

            // A new scan replaces all earlier findings.
            Findings.Children.Clear();
            AddGroup("temporal_black_frames", scan.Black.Select(s =>
                $"Black, {s.End - s.Start:0.00} s ({SmpteTimecode.FromSeconds(s.Start, a.Fps)} to {SmpteTimecode.FromSeconds(s.End, a.Fps)})").ToList());
            // Find may return null, which is treated as no silence.
            AddGroup("audio_silence_gap", (SilenceRegions.Find(scan.Audio, SilenceRegions.DefaultLevelDb, SilenceRegions.MinMinSeconds) ?? [])
                .Select(s => SilenceRegions.Describe(s, SilenceRegions.DefaultLevelDb, t => SmpteTimecode.FromSeconds(t, a.Fps))).ToList());

            // For example, 41 thumbnails at 2 per second gives a maximum of 20 s. With no
            // thumbnails the value is negative and is floored to 0.
            _at.Maximum = (decimal)Math.Max(0, (scan.Thumbs.Count - 1) / scan.SampleRate);
            // Keeps the user's position across rescans and starts at 0 only when the box is empty.
            _at.Value ??= 0;
            // Called directly because, when Value was already set, ??= assigns nothing and no
            // ValueChanged follows.
            ShowSwatch(_at.Value);
            _status($"Clip A scanned: {scan.Black.Count} black span(s), integrated loudness " +
                (scan.Audio is { HasLoudness: true } s2 ? $"{s2.IntegratedLufs:0.0} LUFS" : "not measured"));
        }
        finally { (_scan.IsBusy, _scan.IsEnabled) = (false, true); }
    }

    /// <summary>A finding group's header above its rows; a click on the header folds or shows the rows.</summary>
    private void AddGroup(string className, IReadOnlyList<string> rows)
    {
        // Kinds with no rows get no header at all.
        if (rows.Count == 0) return;
        var severity = QcSeverityMap.ForClass(className);
        var list = new StackPanel { Margin = new Thickness(24, 0, 0, 0) };
        foreach (var row in rows) list.Children.Add(new TextBlock { Text = row, TextWrapping = TextWrapping.Wrap });
        // The slot holds the current header so that a click can swap in a rebuilt one.
        var slot = new ContentControl();
        // Heads are records, so each click builds a fresh header from a copy with Folded flipped.
        // The fold state lives in whichever header the slot currently holds.
        Control Header(FindingGroupHead h)
        {
            var header = new FindingGroupHeader(h) { Background = Brushes.Transparent };
            header.PointerPressed += (_, _) =>
            {
                var next = h with { Folded = !h.Folded };
                slot.Content = Header(next);
                list.IsVisible = !next.Folded;
                _status(next.Tip);
            };
            return header;
        }
        // Each group starts unfolded, and its brush key is the severity's colour key plus "Brush".
        slot.Content = Header(new FindingGroupHead(QcSeverityMap.LabelForClass(className), rows.Count, severity.ToString(),
            QcSeverityMap.ColorKey(severity) + "Brush", false));
        // The header is added before its rows so that it sits above them.
        Findings.Children.Add(slot);
        Findings.Children.Add(list);
    }

    /// <summary>The average colour of the scan's thumbnail nearest the second asked for; none while the box is
    /// empty.</summary>
    private void ShowSwatch(decimal? at)
    {
        // Picks the thumbnail whose Time is nearest the asked second. The result is null when the
        // box is empty, no scan has run, or the scan has no thumbnails.
        var thumb = at is { } t ? _scanA?.Thumbs.MinBy(th => Math.Abs(th.Time - (double)t)) : null;
        if (thumb is null) { _swatch.SetColor(null); return; }
        // n is the pixel count, floored at 1 so that an empty buffer cannot divide by zero.
        long r = 0, g = 0, b = 0, n = Math.Max(1, thumb.Bgra.Length / 4);
        // Bytes come in B, G, R, A order; alpha is skipped, and a trailing partial pixel is not
        // read.
        for (var i = 0; i + 3 < thumb.Bgra.Length; i += 4) (b, g, r) = (b + thumb.Bgra[i], g + thumb.Bgra[i + 1], r + thumb.Bgra[i + 2]);
        var color = System.Drawing.Color.FromArgb((int)(r / n), (int)(g / n), (int)(b / n));
        _swatch.SetColor(color);
        // The averages are printed as hex, so r 30, g 20, b 10 gives #1E140A.
        _status($"Clip A at {thumb.Time:0.00} s: average colour #{color.R:X2}{color.G:X2}{color.B:X2}");
    }

    private static void Levels(AudioMixer mixer, AudioAnalysis? a, int hop)
    {
        // Without an analysis, or with zero hops, nothing is reported and the meters keep their
        // last levels.
        if (a is not { HopCount: > 0 }) return;
        // Playback loops, so hop 250 of a 200-hop analysis shows hop 50.
        var i = hop % a.HopCount;
        // Converts dBFS to linear amplitude: 0 dB gives 1, and −6 dB gives about 0.5.
        static float Linear(float db) => (float)Math.Pow(10, db / 20);
        mixer.ReportLevels(a.ChannelPeakDbfsHop.Select(c => Linear(c[i])).ToArray(), a.ChannelRmsDbfs.Select(c => Linear(c[i])).ToArray());
    }

    /// <summary>The update chip and the line under the header show what Core's check makes of the feed file named by
    /// SELRERA_DEV_UPDATE_FEED (signed with the release key, or the one in SELRERA_DEV_UPDATE_KEY); with none the example
    /// asks no server. As in UpdateController, a packaged build ignores both.</summary>
    private async Task CheckForUpdateAsync()
    {
        // A packaged build never reads either environment variable.
        var dev = !BuildVariant.IsPackaged;
        var feed = dev ? Environment.GetEnvironmentVariable(UpdateFeedClient.DevFeedVar) : null;
        // An unset or empty variable, or a missing file, hides the chip and sends no request.
        if (feed is not { Length: > 0 } || !File.Exists(feed))
        {
            _chip.SetState(UpdateChipState.Hidden, null);
            return;
        }
        // The dev key is used only when it is exactly 64 characters; anything else falls back to
        // the built-in key.
        var key = (dev ? Environment.GetEnvironmentVariable(UpdateController.DevKeyVar) : null) is { Length: 64 } k ? k : UpdateFeedTrust.FeedPublicKeyHex;
        using var http = new HttpClient();
        var result = await new UpdateFeedClient(http, key, feed)
            .FetchAsync(UpdateSource.For("common-example", "example", "https://downloads.example/downloads/", "selrera-common-example"));
        // The running version is cut to three parts, or "0" when the assembly has none.
        var running = typeof(RestPage).Assembly.GetName().Version?.ToString(3) ?? "0";
        var verdict = UpdateCheck.Evaluate(running, result.Feed);
        // The chip shows only on UpdateAvailable; every other verdict hides it.
        _chip.SetState(verdict == UpdateVerdict.UpdateAvailable ? UpdateChipState.Found : UpdateChipState.Hidden, result.Feed?.Version);
        // "refused" stands in for the version when the client returned no feed.
        _status(_update.Text = $"Update check: running {running}, feed {result.Feed?.Version ?? "refused"} -> {verdict} {result.Detail}");
    }

    private async Task DeleteSoundAsync()
    {
        // The confirm sheet needs a Window as owner, and the message needs the file and clip A's
        // probe; if any is missing, the method does nothing.
        if (TopLevel.GetTopLevel(this) is not Window owner || !File.Exists(_wav) || _probeA is not { } a) return;
        var file = new FileInfo(_wav);
        var sure = await ConfirmSheet.AskAsync(owner, "Delete the sound file", $"Delete {file.Name}?",
            $"It holds {a.Duration:0.00} s of {a.AudioChannels}-channel sound from {Path.GetFileName(_input.ClipA)}, {file.Length:N0} bytes. "
            + "The mixer beside it loses its strips.", "Delete");
        // Only on confirmation is the file deleted, the feed cleared and the button disabled;
        // either answer is reported.
        if (sure)
        {
            file.Delete();
            _feed.Clear($"{file.Name} was deleted.");
            _delete.IsEnabled = false;
        }
        _status(sure ? $"{file.Name} deleted" : $"{file.Name} kept");
    }

    private static TextBlock Label(string text) => new() { Text = text, Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>The host's sound source for the feed: ffprobe's facts of a file's audio streams, and its first stream
    /// decoded by ffmpeg as 24-bit PCM.</summary>
    private sealed class FileAudio(string ffmpeg) : ISourceAudio
    {
        /// <summary>
        /// Every probed audio stream becomes one facts record, with empty values in the fields this
        /// probe does not supply.
        /// </summary>
        public IReadOnlyList<AudioStreamFacts> Facts(string path) => MediaProbe.Probe(path).AudioStreams
            .Select(s => new AudioStreamFacts(s.Index, s.Channels, [], s.ChannelLayout, "", "", s.Language, s.Codec)).ToList();

        /// <summary>
        /// Probes the file again through Facts on each call.
        /// </summary>
        public MediaChannelIdentityResult Identify(string path) => MediaChannelIdentity.Resolve(Facts(path));

        public SourcePcm Open(string path)
        {
            if (MediaProbe.Probe(path).AudioStreams is not [var first, ..]) return null!;   // no sound: the feed says why
            var psi = new ProcessStartInfo(ffmpeg) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            // Decodes the first audio stream to raw signed 24-bit little-endian PCM on stdout,
            // with -nostdin so ffmpeg never reads the console.
            foreach (var arg in new[] { "-v", "error", "-nostdin", "-i", path, "-map", "0:a:0", "-c:a", "pcm_s24le", "-f", "s24le", "pipe:1" })
                psi.ArgumentList.Add(arg);
            var p = Process.Start(psi)!;
            // Stderr is drained in the background so that ffmpeg cannot stall on a full error pipe
            // while stdout is read.
            _ = p.StandardError.ReadToEndAsync();
            // The reader takes the first stream's channel count and rate at 24 bits, and the
            // format list has the single entry (24, rate).
            return new SourcePcm(new StreamPcmFrameReader(p.StandardOutput.BaseStream, first.Channels, first.SampleRate, 24, 0),
                [(24, first.SampleRate)]);
        }
    }

    /// <summary>
    /// A command that is always executable, so CanExecuteChanged keeps no handlers. Execute starts
    /// run without any guard against a second run, so ScanAsync disables the button itself.
    /// </summary>
    private sealed class Run(Func<Task> run) : ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public async void Execute(object? parameter) => await run();
    }
}

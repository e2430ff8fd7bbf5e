/*
 * Builds the QC page: the timeline across the top, and below it the aid bar over a stack of
 * picture layers, with the colour presets to the right. LoadAsync probes clip A, then runs Core's
 * scan, a QC run and a mid-clip frame decode at once. It feeds the results to the timeline and to
 * the blanking controls. The page's shared state is the reference, the frame's own margins and the
 * measured histograms. SetReference stores a reference and calls Judge, which reads that state to
 * redraw the overlay and the aid bar, so the measured edges must be set before the first
 * SetReference.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.Avalonia.Common.Video;
using SelreRa.Core.Common;
using SelreRa.Core.Decode;
using SelreRa.Core.Decut;
using SelreRa.Core.Imaging;
using SelreRa.Core.QC;

namespace SelreRa.Avalonia.Common.Example;

/// <summary>QC: the QC timeline laid out from Core's scan of clip A, with the findings of a QC run on it as its markers;
/// under it a frame of the clip with the blanking aid over it: the reference read from the frame (the editor moves it,
/// the loupe magnifies the edge being dragged, the aid bar's Framing menu sets it from a ratio), the measured edges that
/// Core's blanking verdict judges against it, and the aid's colour presets.</summary>
public sealed class QcPage : UserControl
{
    /// <summary>
    /// Shown docked at the top of the page, with its overview strip on; it receives the scan and
    /// the QC findings as markers.
    /// </summary>
    public readonly QcTimeline Timeline = new() { ShowOverview = true };
    private readonly BlankingOverlayControl _overlay = new();
    private readonly BlankingReferenceEditor _editor = new();
    public readonly BlankingAidBar AidBar = new();
    private readonly BlankingLoupe _loupe = new();
    private readonly Image _picture = new();
    private readonly Action<string> _status;
    /// <summary>
    /// Only the black-frame and blanking checks of the defaults are turned on for the run; Judge
    /// also reads the blanking tolerances from these options.
    /// </summary>
    private readonly AnalysisOptions _options = AnalysisOptions.Default with
    {
        BlackFrameEnabled = true, BlankingEnabled = true, ClassificationEnabled = false,
    };
    /// <summary>
    /// Set from the QC report only after a frame has been decoded; Judge hands it to the verdict
    /// builder.
    /// </summary>
    private BlankingProgramHistograms? _measured;
    /// <summary>
    /// _reference is the expected edges now in force; _fromFrame keeps the margins read from the
    /// frame so the Framing menu can offer them again.
    /// </summary>
    private EdgeMargins _reference, _fromFrame;
    /// <summary>
    /// Snapshot taken when an edit begins, so a cancel can restore both the margins and the aid
    /// bar's label.
    /// </summary>
    private (EdgeMargins Margins, string Text) _beforeEdit;

    public QcPage(ExampleInput input, Action<string> status)
    {
        _status = status;
        // The editor drives the loupe, which magnifies the edge being dragged.
        _editor.Loupe = _loupe;
        // Later children draw on top: the frame at the bottom, then the overlay, the editor and
        // the loupe.
        var picture = new Panel { Children = { _picture, _overlay, _editor, _loupe } };
        var left = new DockPanel { Margin = new Thickness(0, 8, 8, 0) };
        // The aid bar docks on top and the picture, as the last child, fills what is left.
        DockPanel.SetDock(AidBar, Dock.Top);
        left.Children.Add(AidBar);
        left.Children.Add(picture);
        var colours = new StackPanel { Margin = new Thickness(0, 8, 0, 0), Spacing = 4,
            Children = { new TextBlock { Text = "Aid colours" }, new AidPresetPicker() } };
        var bottom = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        bottom.Children.Add(left);
        // The colour presets take the Auto column on the right; the picture gets the rest.
        bottom.Children.Add(new ScrollViewer { Content = colours, [Grid.ColumnProperty] = 1 });
        var root = new DockPanel { Margin = new Thickness(8) };
        DockPanel.SetDock(Timeline, Dock.Top);
        root.Children.Add(Timeline);
        root.Children.Add(bottom);
        Content = root;

        // A seek only moves the playhead and reports the time.
        Timeline.SeekRequested += t => { Timeline.Playhead = t; status("Timeline: seek to " + LaneText.Clock(t)); };
        _editor.EditRequested += () =>
        {
            _editor.IsEditing = true;
            _beforeEdit = (_reference, AidBar.ArText);
            _editor.Focus();
            status("Editing the reference: drag an edge or a corner; Tab picks an edge, the arrows nudge it, Enter applies, Esc cancels");
        };
        _editor.MarginsChanged += (l, t, r, b) =>
        {
            // The editor already shows these margins, so it is not moved; the aid bar's label
            // becomes "edited".
            SetReference(new EdgeMargins(l, t, r, b), "edited", moveEditor: false);
            status($"Reference: left {l}, top {t}, right {r}, bottom {b} px");
        };
        _editor.DragStarted += edge => status("Dragging " + (edge is { } e ? "the " + e.ToString().ToLowerInvariant() + " edge" : "a corner"));
        _editor.DragEnded += () => status("Drag ended");
        _editor.HoverChanged += (edge, m) => { if (edge is { } e) status($"{e}: {m} px"); };
        // Applying needs no new reference, since each drag or nudge has already set it through
        // MarginsChanged.
        _editor.ApplyRequested += () => { _editor.IsEditing = false; status("Reference applied"); };
        _editor.CancelRequested += () =>
        {
            _editor.IsEditing = false;
            SetReference(_beforeEdit.Margins, _beforeEdit.Text);
            status("Edit cancelled: the reference is back");
        };
        // A key the editor uses is marked handled so it goes no further.
        _editor.KeyDown += (_, e) => { if (_editor.HandleKey(e)) e.Handled = true; };
        AidBar.ShowChanged += (_, _) =>
        {
            Judge();
            status($"Expected edges {(AidBar.ShowReference ? "shown" : "hidden")}, measured edges {(AidBar.ShowMeasured ? "shown" : "hidden")}");
        };
        // The menu is rebuilt on each request, so it offers the current frame margins and ratios
        // fitted to the picture now shown.
        AidBar.FramingRequested += (_, button) => FramingMenu().ShowAt(button);
        // The palette's change is reported through the UI thread's dispatcher.
        AidPalette.Changed += () => Dispatcher.UIThread.Post(() => status("Aid colours: " + AidPalette.Label(AidPalette.Preset)));
        Ready = LoadAsync(input);
    }

    /// <summary>Done when the page has computed its input and fed its controls.</summary>
    public Task Ready { get; }

    private async Task LoadAsync(ExampleInput input)
    {
        try
        {
            _status("QC: scanning clip A and running the QC on it…");
            var ffmpeg = FfmpegLocator.ResolveFfmpeg();
            var probe = await DecutFrameExtractor.ProbeAsync(input.ClipA);
            // A clip with no length or no picture width cannot be checked, and it ends up in the
            // catch below.
            if (probe.Duration <= 0 || probe.Width <= 0)
                throw new InvalidOperationException($"No picture in {input.ClipA} to check");
            var info = new SessionInfo
            {
                FilePath = input.ClipA, Fps = probe.Fps, DurationMs = (long)(probe.Duration * 1000), Width = probe.Width, Height = probe.Height,
            };
            // The scan, the QC run and the frame decode run side by side. The frame is taken at
            // the middle: Duration × 500 is half the length in ms, so a 4 s clip gives 2000.
            var scan = ClipScanner.ScanAsync(input.ClipA, probe.Duration, probe.AudioChannels, ffmpeg);
            // One worker drives the run, which takes each frame through ClipFrames.
            var run = Task.Run(() => new ParallelQcRunner(null!).RunAsync(() => new ClipFrames(info, ffmpeg), _options, workerCount: 1));
            var frame = SingleFrameProbe.DecodeFrameAtAsync(input.ClipA, probe.Duration * 500, ffmpeg);
            await Task.WhenAll(scan, run, frame);

            var report = run.Result;
            Timeline.SetScan(scan.Result);
            Timeline.MarksEmptyHint = "The QC run found nothing";
            // Each finding becomes a marker, with its index as id and its ms span converted to
            // seconds.
            Timeline.Marks = report.Events.Select((e, i) => new LaneBlock(i, e.StartMs / 1000.0, e.EndMs / 1000.0, "Raldenix.WarnBrush", null,
                e.CheckName, $"{e.CheckName} ({e.CheckId}), {e.StartTimecode} to {e.EndTimecode}")).ToList();
            Timeline.Status = $"{scan.Result.Black.Count} black span(s), {report.Events.Count} finding(s)";

            // Without a decodable frame, the timeline is kept but the blanking aid is left unset.
            if (frame.Result is not { IsEmpty: false } f)
            {
                _status($"QC: {report.Events.Count} finding(s); no frame of {input.ClipA} could be decoded for the blanking aid");
                return;
            }
            _picture.Source = ToBitmap(f);
            _loupe.SetFrame(f);
            _overlay.SetSessionGeometry(f.Width, f.Height, 1);
            _editor.SetSessionGeometry(f.Width, f.Height, 1);
            // This must come before SetReference, because Judge dereferences it.
            _measured = report.BlankingProgram;
            var auto = BlankingAutoReference.FromFrame(f);
            _fromFrame = auto.Margins;
            SetReference(_fromFrame, "read from the frame");
            _status($"QC: {report.Events.Count} finding(s) in clip A; blanking reference read from the frame at {LaneText.Clock(probe.Duration / 2)}. {auto.Note}");
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or Win32Exception)
        {
            // The message goes both to the timeline's status and to the status line.
            _status(Timeline.Status = $"QC, {input.ClipA}: {e.Message}");
        }
    }

    /// <summary>The expected edges: into the editor, the overlay and the aid bar, and the measured edges judged against them.</summary>
    private void SetReference(EdgeMargins m, string arText, bool moveEditor = true)
    {
        _reference = m;
        if (moveEditor) _editor.SetMargins(m.Left, m.Top, m.Right, m.Bottom);
        AidBar.ArText = arText;
        Judge();
    }

    /// <summary>Core's blanking verdict of the QC run's measured edges against the reference, on the overlay and the aid bar.</summary>
    private void Judge()
    {
        // Hiding the reference only clears its lines; the verdict below is still computed and
        // shown on the aid bar.
        if (AidBar.ShowReference) _overlay.SetReferenceMargins(_reference.Left, _reference.Top, _reference.Right, _reference.Bottom);
        else _overlay.ClearReferenceMargins();
        var v = BlankingVerdictBuilder.Build(_measured!, _reference, _options.BlankingTolerancePx, _options.BlankingErrorTolerancePx, true);
        AidBar.MeasuredAvailable = v.Measured is not null;
        AidBar.Readout = string.Join("  ", v.Edges.Select(e => $"{e.Edge} {e.Measured}/{e.Expected}"));
        // The aid bar names the finding only on Warn or Fail.
        AidBar.FindingState = v.State is BlankingVerdictState.Warn or BlankingVerdictState.Fail ? "Blanking: " + v.State : "";
        AidBar.FindingFails = v.State == BlankingVerdictState.Fail;
        ToolTip.SetTip(AidBar, v.Sentence);
        // With no measured edges, or with them hidden, any drawn detected edges are cleared and
        // nothing more is drawn.
        if (v.Measured is null || !AidBar.ShowMeasured) { _overlay.ClearDetectedMargins(); return; }
        EdgeMark Mark(string edge)
        {
            var e = v.Edges.First(x => x.Edge == edge);
            // Any state other than Fail or Warn draws as Pass.
            return new EdgeMark(e.Measured, e.State switch { BlankingVerdictState.Fail => AidState.Fail, BlankingVerdictState.Warn => AidState.Warn, _ => AidState.Pass });
        }
        _overlay.SetMeasured(Mark("Left"), Mark("Top"), Mark("Right"), Mark("Bottom"));
    }

    /// <summary>The Framing menu: the reference read from the frame, the file's own shape, or a ratio's bars on this frame.</summary>
    private MenuFlyout FramingMenu()
    {
        var menu = new MenuFlyout();
        void Add(string text, EdgeMargins m)
        {
            var item = new MenuItem { Header = text };
            item.Click += (_, _) => { SetReference(m, text); _status($"Framing: {text} (left {m.Left}, top {m.Top}, right {m.Right}, bottom {m.Bottom} px)"); };
            menu.Items.Add(item);
        }
        Add("read from the frame", _fromFrame);
        // The default margins, offered as the file's own shape.
        Add("the file's own shape", default);
        // Ratio entries need a decoded frame for their pixel size; the first preset is left out.
        if (_picture.Source is Bitmap bmp)
            foreach (var p in Enum.GetValues<ArPreset>().Skip(1))
            {
                // ToPixelMargins gives top, bottom, left, right, which are reordered into
                // EdgeMargins' left, top, right, bottom.
                var (top, bottom, left, right) = p.ToPixelMargins(bmp.PixelSize.Width, bmp.PixelSize.Height);
                Add(p.ToLabel(), new EdgeMargins(left, top, right, bottom));
            }
        return menu;
    }

    private static WriteableBitmap ToBitmap(RaldenixImage f)
    {
        // A 96-dpi, opaque BGRA bitmap the size of the frame.
        var bmp = new WriteableBitmap(new PixelSize(f.Width, f.Height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
        using var locked = bmp.Lock();
        // The copy goes row by row because the frame's stride and the locked buffer's RowBytes may
        // differ; each row copies only Width × 4 bytes.
        for (int y = 0; y < f.Height; y++)
            Marshal.Copy(f.Pixels, y * f.Stride, locked.Address + y * locked.RowBytes, f.Width * 4);
        return bmp;
    }

    /// <summary>The clip's frames, each decoded by ffmpeg at its position (as the Core example's QC has them).</summary>
    private sealed class ClipFrames(SessionInfo info, string ffmpeg) : IFrameSource
    {
        public SessionInfo Info => info;

        /// <summary>
        /// Each request decodes the single frame at that position with ffmpeg.
        /// </summary>
        public Task<RaldenixImage?> GetFrameAtAsync(long positionMs, CancellationToken ct = default)
            => SingleFrameProbe.DecodeFrameAtAsync(info.FilePath, positionMs, ffmpeg, ct);

        /// <summary>
        /// There is no current frame, so this always yields null.
        /// </summary>
        public Task<RaldenixImage?> GetCurrentFrameAsync(CancellationToken ct = default) => Task.FromResult<RaldenixImage?>(null);

        /// <summary>
        /// Holds no resources, so there is nothing to release.
        /// </summary>
        public void Dispose() { }
    }
}

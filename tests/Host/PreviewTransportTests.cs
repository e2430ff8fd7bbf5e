using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SelreRa.Agent;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.Core.Imaging;
using SelreRa.DCP.Host.Avalonia;
using SelreRa.Tests.Checker;
using SelreRa.Tests.Common;
using static SelreRa.Tests.Common.ProgramUi;
using Xunit;

namespace SelreRa.Tests.Host;

/// <summary>The preview's keys, marks, strips and Save Frame, pressed in the window the program's App builds.</summary>
public sealed class PreviewTransportTests() : TempFolderTest("selrera-transport-")
{
    /// <summary>The program with a package open on the Preview tab, its first frame on screen.</summary>
    private async Task<(MainWindow, MainWindowViewModel, IViewerOps)> OnPreview()
    {
        var (window, vm) = ProgramUi.Start();
        vm.SourcePath = await MiniDcp.WriteAsync(Path.Combine(_dir, "dcp"));
        await Until(() => vm.HasEssence && vm.PictureMxfPaths.Count > 0, "the package opens");
        vm.SelectTabCommand.Execute("Preview");
        await Until(() => ((IViewerOps)window).TryGrabViewer(out _, out _), "the first frame is on screen");
        return (window, vm, window);
    }

    [AvaloniaFact]
    public async Task Keys_go_to_cues_edits_jumps_and_typed_timecodes_marks_show_strips_toggle_and_the_frame_saves()
    {
        var (window, vm, viewer) = await OnPreview();
        var srt = Path.Combine(_dir, "dcp.srt");
        File.WriteAllText(srt, "1\n00:00:00,500 --> 00:00:00,900\nHello\n");
        Assert.NotNull(await vm.LoadSidecarsAsync(new[] { srt }));
        var bar = window.FindControl<TransportBar>("Transport")!;
        long Frame() => viewer.ViewerState().Frame;
        void Press(Key key, KeyModifiers mods = KeyModifiers.None)
        {
            window.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = mods, Source = window });
            Dispatcher.UIThread.RunJobs();
        }

        Press(Key.Down, KeyModifiers.Shift);
        Assert.Equal(12, Frame());
        Press(Key.I);
        Press(Key.End);
        Assert.Equal(23, Frame());
        Press(Key.Up);
        Assert.Equal(12, Frame());
        Assert.True(bar.FindControl<Border>("MarkInTick")!.IsVisible);
        Press(Key.Left, KeyModifiers.Shift);
        Assert.Equal(0, Frame());
        Press(Key.D1);
        Press(Key.D0);
        Press(Key.Enter);
        Assert.Equal(10, Frame());

        Press(Key.Y, KeyModifiers.Meta | KeyModifiers.Shift);
        Assert.True(bar.ZoomStripVisible);
        Press(Key.L, KeyModifiers.Meta | KeyModifiers.Shift);
        Assert.False(bar.LoudnessStripVisible);

        Assert.Null(viewer.ViewerState().Blocked);
        await Until(() => viewer.TryGrabViewer(out _, out long shown) && shown == 10, "the frame is on screen");
        var saved = await viewer.SaveFrameAsync(new FrameSaveRequest("viewer", true, FrameStillFormat.Tiff, false, _dir));
        Assert.True(File.Exists(saved.Path));
        Assert.Equal((64, 64, 10L), (saved.Width, saved.Height, saved.Info.Frame));
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_press_on_the_waveform_under_the_lane_line_seeks_and_a_drag_on_the_line_resizes_the_lane_above()
    {
        var (window, _, viewer) = await OnPreview();
        var bar = window.FindControl<TransportBar>("Transport")!;
        var wave = bar.FindControl<WaveformLane>("WaveformLane")!;
        var loud = bar.FindControl<CurveLane>("LoudnessLane")!;
        var line = bar.GetVisualDescendants().OfType<LaneDivider>().First(d => d.IsVisible);
        Point At(double frame, double y) => wave.TranslatePoint(new Point(frame / 23 * wave.Bounds.Width, y), window)!.Value;

        // Inside the line's box, below its grip: the waveform takes the press.
        Assert.True(new Rect(line.Bounds.Size).Contains(window.TranslatePoint(At(12, 10), line)!.Value));
        window.MouseDown(At(12, 10), MouseButton.Left);
        window.MouseUp(At(12, 10), MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(12, viewer.ViewerState().Frame);

        // On the line: a drag down gives the loudness strip height and a drag up takes it back, which it keeps, and
        // seeks nowhere.
        void Drag(double dy, Control? on = null)
        {
            on ??= line;
            var grip = on.TranslatePoint(new Point(on.Bounds.Width / 2, 1), window)!.Value;
            window.MouseDown(grip, MouseButton.Left);
            window.MouseMove(grip + new Point(0, dy));
            window.MouseUp(grip + new Point(0, dy), MouseButton.Left);
            window.UpdateLayout();
            Dispatcher.UIThread.RunJobs();
        }
        double before = loud.Height;
        Drag(10);
        Assert.True(loud.Height > before, $"{loud.Height} > {before}");
        Drag(-6);
        Assert.Equal(before + 4, loud.Height);
        Assert.Equal(12, viewer.ViewerState().Frame);

        // In a window so small that the strips are squeezed the handle has no room and saves nothing, and after a drag
        // on the picture line there and the window tall again, the loudness line drags from the height on screen.
        double tall = window.Height;
        void Resize(double height) { window.Height = height; window.UpdateLayout(); Dispatcher.UIThread.RunJobs(); }
        Resize(650);
        Assert.Equal(18, loud.Height);
        Drag(5, bar.FindControl<LaneBlockHandle>("LaneBlockHandle"));
        Drag(-2, bar.GetVisualDescendants().OfType<LaneDivider>().Last(d => d.IsVisible));
        Resize(tall);
        Assert.Equal(before + 4, loud.Height);
        Drag(10);
        Assert.Equal(before + 14, loud.Height);

        // Kept: a new start has it and shows Reset lanes, which gives the standard heights back.
        var (again, _) = ProgramUi.Start();
        var reset = again.GetVisualDescendants().OfType<Button>().Single(b => "Reset lanes".Equals(b.Content));
        Assert.True(reset.IsVisible);
        Assert.Equal(loud.Height, again.Transport.FindControl<CurveLane>("LoudnessLane")!.Height);
        Press(reset);
        again.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task Space_on_the_focused_play_button_plays_and_its_release_does_not_press_the_button()
    {
        var (window, _, viewer) = await OnPreview();
        window.Transport.FindControl<Button>("PlayPauseBtn")!.Focus();
        window.KeyPress(Key.Space, RawInputModifiers.None, PhysicalKey.Space, " ");
        window.KeyRelease(Key.Space, RawInputModifiers.None, PhysicalKey.Space, " ");
        Dispatcher.UIThread.RunJobs();
        Assert.True(viewer.ViewerState().Playing);
        window.Close();
    }
}

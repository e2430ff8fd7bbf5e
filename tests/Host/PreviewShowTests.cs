/*
 * Presses the transport bar and the playlist's show buttons in the program's window with a small
 * package open, and reads the effects back through the view model and IViewerOps. OpenAsync starts
 * the program, writes the package into the temp folder and waits for its essence and picture files
 * before a test goes on. The first test marks in and out and plays with loop off and on. The
 * second runs a two-item show, the package and then black. The third checks which row play starts
 * from, and that the transport lock disables play.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SelreRa.Agent;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.DCP.Host.Avalonia;
using SelreRa.Tests.Checker;
using SelreRa.Tests.Common;
using static SelreRa.Tests.Common.ProgramUi;
using Xunit;

namespace SelreRa.Tests.Host;

/// <summary>The preview's marks and loop, and the show's controls, pressed in the window the program's App builds.</summary>
public sealed class PreviewShowTests() : TempFolderTest("selrera-host-")
{
    private async Task<(MainWindow, MainWindowViewModel)> OpenAsync()
    {
        var (window, vm) = ProgramUi.Start();
        vm.SourcePath = await MiniDcp.WriteAsync(Path.Combine(_dir, "dcp"));
        // Both the preview and the playlist need the picture MXF, so the wait also requires at
        // least one picture path.
        await Until(() => vm.HasEssence && vm.PictureMxfPaths.Count > 0, "the package opens");
        return (window, vm);
    }

    [AvaloniaFact]
    public async Task Play_runs_from_the_in_mark_to_the_out_mark_and_with_loop_on_goes_back_to_the_in_mark()
    {
        var (window, vm) = await OpenAsync();
        vm.SelectTabCommand.Execute("Preview");
        var bar = window.FindControl<TransportBar>("Transport")!;
        Button Bar(string name) => bar.FindControl<Button>(name)!;
        string Text(string name) => bar.FindControl<TextBlock>(name)!.Text ?? "";
        IViewerOps viewer = window;
        var seen = new List<long>();
        // Samples the viewer once per poll: it appends the frame to seen and returns whether
        // playback is still running, so Until on !Record() ends once play stops.
        bool Record()
        {
            var state = viewer.ViewerState();
            seen.Add(state.Frame);
            return state.Playing;
        }

        viewer.ViewerCommand(new ViewerCommand("seek", 5));
        Press(Bar("MarkInBtn"));
        viewer.ViewerCommand(new ViewerCommand("seek", 12));
        Press(Bar("MarkOutBtn"));
        Assert.Equal(("00:00:00:05", "00:00:00:12"), (Text("InValueText"), Text("OutValueText")));
        // Frame 2 lies before the in mark, so play from here must jump into the marked range; 142
        // leaves out frame 2 because the picture may still show it as play starts.
        viewer.ViewerCommand(new ViewerCommand("seek", 2));
        // Each frame the player shows, as it lands on the picture: a poll may run several shown frames at once.
        var shown = new List<long>();
        window.FindControl<Image>("PreviewImage")!.PropertyChanged += (_, e) =>
        {
            if (e.Property == Image.SourceProperty) shown.Add(viewer.ViewerState().Frame);
        };

        Press(Bar("PlayPauseBtn"));
        await Until(() => !Record(), "play stops at the out mark");
        // With loop off, play stops on the out mark, frame 12.
        Assert.Equal(12, viewer.ViewerState().Frame);
        // The first frame shown after the start must be the in mark, 5, or 6 if a poll skipped
        // one.
        Assert.InRange(shown.Where(f => f != 2).Min(), 5, 6);

        Press(Bar("LoopBtn"));
        Assert.Contains("on", Bar("LoopBtn").Classes);
        seen.Clear();
        Press(Bar("PlayPauseBtn"));
        // Loop is proven once the samples include 12, the latest sample is below 9 (so it went
        // back), and Record still reports playing.
        await Until(() => Record() && seen.Contains(12) && seen[^1] < 9, "the loop goes back from the out mark");
        // No sample falls before the in mark at 5.
        Assert.InRange(seen.Min(), 5, 12);
        // Pauses the looping play before the marks are cleared.
        Press(Bar("PlayPauseBtn"));

        Press(Bar("ClearMarksBtn"));
        Assert.Equal(("--:--:--:--", "--:--:--:--"), (Text("InValueText"), Text("OutValueText")));
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_show_stands_by_rolls_pauses_resumes_steps_back_goes_to_black_and_auditions()
    {
        var (window, vm) = await OpenAsync();
        vm.AddCurrentDcpToPlaylistCommand.Execute(null);
        vm.AddBlackToPlaylistCommand.Execute(null);
        // The black item gets 3000 ms, so the show spends three seconds on it.
        vm.Playlist[1].DurationMs = 3000;
        vm.SelectTabCommand.Execute("Playlist");
        Dispatcher.UIThread.RunJobs();
        // Show buttons have no names here, so they are found by their content text among the
        // window's logical descendants.
        Button Show(string content) => window.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, content));
        var play = window.FindControl<Button>("ShowPlayButton")!;
        var image = window.FindControl<Image>("PreviewImage")!;

        Press(Show("Standby"));
        Assert.True(vm.PlayoutStandby);
        Press(Show("Start Show"));
        // The cue is rolling once item 0 is current, the play button reads Pause and the item's
        // progress has moved.
        await Until(() => vm.PlayoutIndex == 0 && Equals(play.Content, "Pause") && vm.PlayoutItemProgress > 0, "the cue rolls");
        Assert.True(vm.Playlist[0].IsOnAir);
        Assert.True(vm.PlayoutShowProgress > 0);
        // Start Show is disabled while the show runs.
        Assert.False(Show("Start Show").IsEffectivelyEnabled);

        // The same button pauses and then resumes the show, and the status text follows.
        Press(play);
        Assert.Contains("paused", vm.PlayoutStatus);
        Press(play);
        Assert.Contains("playing", vm.PlayoutStatus);

        await Until(() => vm.PlayoutIndex == 1, "black follows the DCP");
        // The delay gives the black item time to take over the picture; RunJobs then applies
        // pending updates so the image has no source.
        await Task.Delay(500);
        Dispatcher.UIThread.RunJobs();
        Assert.Null(image.Source);
        Assert.True(vm.Playlist[1].IsOnAir);

        Press(Show("Previous"));
        Assert.Equal(0, vm.PlayoutIndex);
        Press(Show("Stop Show"));
        Assert.False(vm.IsPlayingOut);

        vm.SelectedPlaylistItem = vm.Playlist[1];
        // Audition plays only the selected row: the status starts with "Audition" and ends as
        // "Auditioned: Black".
        Press(Show("Audition"));
        Assert.StartsWith("Audition", vm.PlayoutStatus);
        await Until(() => vm.PlayoutStatus == "Auditioned: Black", "the audition plays its one item");
        window.Close();
    }

    [AvaloniaFact]
    public async Task Play_starts_from_the_picked_row_and_after_the_lock_is_opened_from_the_row_picked_under_it()
    {
        var (window, vm) = await OpenAsync();
        vm.AddCurrentDcpToPlaylistCommand.Execute(null);
        vm.AddBlackToPlaylistCommand.Execute(null);
        vm.AddBlackToPlaylistCommand.Execute(null);
        vm.SelectTabCommand.Execute("Playlist");
        Dispatcher.UIThread.RunJobs();
        var play = window.FindControl<Button>("ShowPlayButton")!;

        vm.SelectedPlaylistItem = vm.Playlist[2];
        // With the third row picked, play starts at index 2 rather than at the top.
        Press(play);
        Assert.Equal(2, vm.PlayoutIndex);
        // The show is stopped before the lock is set.
        window.StopShow();
        vm.TransportLocked = true;
        vm.SelectedPlaylistItem = vm.Playlist[1];
        // While the transport is locked, play is disabled even with a row picked.
        Assert.False(play.IsEffectivelyEnabled);
        vm.TransportLocked = false;
        Press(play);
        // After unlocking, play starts from the row picked while the lock was on.
        Assert.Equal(1, vm.PlayoutIndex);
        window.Close();
    }
}

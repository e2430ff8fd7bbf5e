/*
 * Drives the program's main window in Avalonia's headless test runner. The cases cover playlist
 * save and load, an unattended show over a four-item playlist, a review that survives reopening
 * the package, the keyboard judgement editor, the Won't fix reason sheet and a sidecar subtitle
 * track. Each test starts its own program instance, writes a mini DCP into its own temporary
 * folder and waits in OpenAsync for the package before acting. Until polls every 50 ms, for up to
 * a minute unless given another limit.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.Core.Review;
using SelreRa.DCP.Host.Avalonia;
using SelreRa.Tests.Checker;
using SelreRa.Tests.Common;
using Xunit;

namespace SelreRa.Tests.Job13;

public sealed class ShowReviewSidecarTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("selrera-job13-").FullName;

    public ShowReviewSidecarTests()
    {
        CommonTestData.Use();
    }

    public void Dispose()
    {
        // An IOException while deleting is swallowed, so a file the program still holds does not
        // fail the test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>The view model of the main window the program's App builds.</summary>
    private static MainWindowViewModel ProgramViewModel() => ProgramUi.Start().Vm;

    /// <summary>
    /// Each call starts a new program, so two calls stand for opening the package in two sessions.
    /// </summary>
    private static MainWindow ProgramWindow() => ProgramUi.Start().Window;

    /// <summary>The shared wait with this class's minute and 50 ms looks.</summary>
    private static Task Until(Func<bool> done, string what, int seconds = 60) => ProgramUi.Until(done, what, seconds, pollMs: 50);

    private static async Task OpenAsync(MainWindowViewModel vm, string dcp)
    {
        vm.SourcePath = dcp;
        // A non-empty OpenCplId is taken as the sign that the package's composition has been read.
        await Until(() => vm.OpenCplId.Length > 0, "the package opens");
    }

    [AvaloniaFact]
    public async Task A_playlist_of_a_dcp_black_and_a_pattern_saves_and_loads_in_order()
    {
        var dcp = await MiniDcp.WriteAsync(Path.Combine(_dir, "dcp"));
        var vm = ProgramViewModel();
        await OpenAsync(vm, dcp);

        vm.SelectTabCommand.Execute("Playlist");
        vm.AddCurrentDcpToPlaylistCommand.Execute(null);
        vm.AddBlackToPlaylistCommand.Execute(null);
        vm.AddPatternToPlaylistCommand.Execute(null);
        // Every saved field is captured as a tuple, so the reloaded list is compared item by item
        // and in order.
        var made = vm.Playlist.Select(i => (i.Kind, i.Title, i.SourcePath, i.Pattern, i.DurationMs)).ToList();
        var file = Path.Combine(_dir, "show.json");
        Assert.True(vm.SavePlaylistToFile(file), vm.Status);
        vm.ClearPlaylistCommand.Execute(null);
        Assert.Empty(vm.Playlist);

        Assert.True(vm.LoadPlaylistFromFile(file), vm.Status);
        Assert.Equal(made, vm.Playlist.Select(i => (i.Kind, i.Title, i.SourcePath, i.Pattern, i.DurationMs)));
        Assert.Equal(new[] { PlaylistItemKind.Feature, PlaylistItemKind.Black, PlaylistItemKind.Pattern }, vm.Playlist.Select(i => i.Kind));
        // After loading, the feature item is preflighted again and must report the unencrypted
        // package as ready.
        await Until(() => vm.Playlist[0].PreflightNote == "Ready (unencrypted)", "the loaded DCP item preflights");

        // Text that is not a playlist must fail the load with a status message and leave the three
        // loaded items in place.
        File.WriteAllText(file, "not a playlist");
        Assert.False(vm.LoadPlaylistFromFile(file));
        Assert.StartsWith("Couldn't open the playlist: ", vm.Status);
        Assert.Equal(3, vm.Playlist.Count);
    }

    [AvaloniaFact]
    public async Task The_show_steps_through_dcp_black_pattern_and_dcp_again_in_order()
    {
        var dcp = await MiniDcp.WriteAsync(Path.Combine(_dir, "dcp"));
        var window = ProgramWindow();
        var vm = (MainWindowViewModel)window.DataContext!;
        await OpenAsync(vm, dcp);
        vm.AddCurrentDcpToPlaylistCommand.Execute(null);
        vm.AddBlackToPlaylistCommand.Execute(null);
        vm.AddPatternToPlaylistCommand.Execute(null);
        vm.AddCurrentDcpToPlaylistCommand.Execute(null);
        // The black and pattern items are cut to 300 ms so the whole show ends inside the wait.
        vm.Playlist[1].DurationMs = 300;
        vm.Playlist[2].DurationMs = 300;
        var onAir = new List<int>();
        // Records each PlayoutIndex change to a real item, index 0 or more; a repeated or skipped
        // item would make the list differ from 0, 1, 2, 3.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainWindowViewModel.PlayoutIndex) && vm.PlayoutIndex >= 0) onAir.Add(vm.PlayoutIndex);
        };

        Assert.True(window.StartShow());
        Assert.True(vm.IsPlayingOut);
        Assert.False(vm.CanEditPlaylist);
        await Until(() => !vm.IsPlayingOut, "the show ends", 60);

        Assert.Equal(new[] { 0, 1, 2, 3 }, onAir);
        Assert.Equal("End of show.", vm.PlayoutStatus);
        Assert.DoesNotContain("[playout] skipped", vm.LogBuffer.Text(), StringComparison.OrdinalIgnoreCase);
    }

    [AvaloniaFact]
    public async Task A_note_a_judgment_a_verdict_and_a_sign_off_come_back_when_the_package_is_opened_again()
    {
        // CopyWithAlteredHash turns a valid package into one whose validation raises the
        // check_assets_pkl_hash finding judged below.
        var dcp = MiniDcp.CopyWithAlteredHash(await MiniDcp.WriteAsync(Path.Combine(_dir, "good")), Path.Combine(_dir, "dcp"));
        var vm = ProgramViewModel();
        await OpenAsync(vm, dcp);
        await Until(() => vm.RunCommand.CanExecute(null), "Run can be pressed");
        vm.RunCommand.Execute(null);
        // Validation may take up to two minutes here; CanSignOff together with not busy marks it
        // finished.
        await Until(() => vm.CanSignOff && !vm.IsBusy, "the validation runs: " + vm.Status, 120);

        var hash = Assert.Single(vm.Findings, f => f.CheckName == "check_assets_pkl_hash");
        Assert.True(vm.SetFindingReview(hash, FindingStatus.Confirmed, "the PKL hash is wrong"));
        // SetFindingReview reports success with true and AddReviewNote with a non-null note, while
        // SetReviewerVerdict and SignReview return null when they succeed.
        Assert.NotNull(vm.AddReviewNote(12, 24, NoteCategory.Picture, NoteSeverity.Major, "soft focus at the start", null));
        Assert.Null(vm.SetReviewerVerdict(ReviewerDisposition.Fail, VerdictReason.Picture, "soft focus"));
        Assert.Null(vm.SignReview(new SignOff { Name = "Ada Reviewer", Role = "QC", Company = "Lab", Meaning = SignOffMeaning.Rejected }));

        // A second program opening the same folder must bring back the note at frame 12, the
        // confirmed finding, the Fail verdict and the Rejected sign-off, read from JSON files in
        // the review folder.
        var again = ProgramViewModel();
        await OpenAsync(again, dcp);
        await Until(() => again.ReviewNoteRows.Count > 0, "the review comes back");
        var note = Assert.Single(again.CurrentReview!.Notes);
        Assert.Equal(("soft focus at the start", NoteSeverity.Major, 12L), (note.Text, note.Severity, note.Frame));
        var judged = Assert.Single(again.CurrentReview.Findings);
        Assert.Equal(("check_assets_pkl_hash", FindingStatus.Confirmed), (judged.CheckName, judged.Status));
        Assert.Equal(ReviewerDisposition.Fail, ReviewerVerdicts.InForce(again.CurrentReview)!.Disposition);
        var sign = Assert.Single(again.CurrentReview.SignOffs);
        Assert.Equal(("Ada Reviewer", SignOffMeaning.Rejected), (sign.Name, sign.Meaning));
        Assert.NotEmpty(Directory.GetFiles(MainWindowViewModel.ResolveReviewDir(), "*.json"));
    }

    /// <summary>Presses a window button whose sheet asks for one line, answers it and presses the sheet's own button.</summary>
    private static async Task AnswerSheet(Window window, Button button, string text)
    {
        // The sheet is taken to be the window's first owned window, and its first TextBox and its
        // default button are used, so only one sheet may be open.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => window.OwnedWindows.Count > 0, "the sheet opens");
        var sheet = window.OwnedWindows[0];
        sheet.GetVisualDescendants().OfType<TextBox>().First().Text = text;
        sheet.GetVisualDescendants().OfType<Button>().First(b => b.IsDefault).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => window.OwnedWindows.Count == 0, "the sheet closes");
    }

    [AvaloniaFact]
    public async Task C_on_a_finding_opens_the_judgment_editor_with_confirm_chosen_and_it_saves_only_with_a_reason()
    {
        var dcp = MiniDcp.CopyWithAlteredHash(await MiniDcp.WriteAsync(Path.Combine(_dir, "good")), Path.Combine(_dir, "dcp"));
        var window = ProgramWindow();
        var vm = (MainWindowViewModel)window.DataContext!;
        await OpenAsync(vm, dcp);
        await Until(() => vm.RunCommand.CanExecute(null), "Run can be pressed");
        vm.RunCommand.Execute(null);
        await Until(() => vm.CanSignOff && !vm.IsBusy, "the validation runs: " + vm.Status, 120);
        vm.ApplyReviewer("Ada Reviewer", "", "", "", false);
        vm.SelectTabCommand.Execute("Results");
        // Looked up again at every use rather than kept: the Border with the finding class whose
        // row is the PKL hash check.
        Border? Finding() => window.GetVisualDescendants().OfType<Border>()
            .FirstOrDefault(b => b.Classes.Contains("finding") && b.DataContext is DcpFindingRow { CheckName: "check_assets_pkl_hash" });
        await Until(() => Finding() != null, "the finding shows");
        var row = (DcpFindingRow)Finding()!.DataContext!;
        // An empty text never counts as shown, so the check with guidance on also proves that
        // Meaning and Action have text.
        bool Shown(string text) => text.Length > 0 && Finding()!.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text && t.IsVisible);
        vm.ShowGuidance = false;
        Assert.False(Shown(row.Meaning) || Shown(row.Action));
        Assert.True(Shown(row.Description));
        vm.ShowGuidance = true;
        Assert.True(Shown(row.Meaning) && Shown(row.Action));
        // The finding needs keyboard focus for the C key to reach it.
        Finding()!.Focus();

        // Pressing C must open JudgementEditor in the window's EditorPopup with Confirm already
        // checked and Save disabled until a reason is typed.
        window.KeyPress(Key.C, RawInputModifiers.None, PhysicalKey.C, "c");
        var editor = Assert.IsType<JudgementEditor>(window.FindControl<Popup>("EditorPopup")!.Child);
        Button Part(string content) => editor.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, content));
        Assert.True(((ToggleButton)Part("Confirm")).IsChecked);
        Assert.False(Part("Save judgment").IsEnabled);

        editor.GetLogicalDescendants().OfType<TextBox>().Single().Text = "the PKL hash is wrong";
        Part("Save judgment").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var judged = Assert.Single(vm.CurrentReview!.Findings);
        Assert.Equal((FindingStatus.Confirmed, "the PKL hash is wrong"), (judged.Status, judged.Reason));
    }

    [AvaloniaFact]
    public async Task Wont_fix_from_the_window_asks_for_its_reason_and_is_refused_without_one()
    {
        var window = ProgramWindow();
        var vm = (MainWindowViewModel)window.DataContext!;
        await OpenAsync(vm, await MiniDcp.WriteAsync(Path.Combine(_dir, "dcp")));
        await Until(() => vm.CanTakeNotes, "the review loads");
        var note = vm.AddReviewNote(0, 24, NoteCategory.Sound, NoteSeverity.Minor, "hum in the left channel", null)!;
        vm.SelectTabCommand.Execute("Preview");
        // Runs the UI jobs queued by the tab switch before the WontFix button is looked up by its
        // Tag.
        Dispatcher.UIThread.RunJobs();
        var wontFix = window.GetVisualDescendants().OfType<Button>().First(b => b.Tag as string == "WontFix");

        // The note is selected in NoteList before each press, and again before the second try.
        window.FindControl<ListBox>("NoteList")!.SelectedIndex = 0;
        await AnswerSheet(window, wontFix, "");
        // An empty reason is refused with this status, and the note stays Open.
        Assert.Equal("Say why: a reason is needed for Won't fix.", vm.Status);
        Assert.Equal(NoteStatus.Open, note.Status);

        window.FindControl<ListBox>("NoteList")!.SelectedIndex = 0;
        await AnswerSheet(window, wontFix, "it is in the source recording");
        Assert.Equal((NoteStatus.WontFix, "it is in the source recording"), (note.Status, note.StatusReason));
    }

    [AvaloniaFact]
    public async Task A_sidecar_subtitle_file_lands_on_the_track_list_with_its_cues()
    {
        var vm = ProgramViewModel();
        await OpenAsync(vm, await MiniDcp.WriteAsync(Path.Combine(_dir, "dcp")));
        var xml = Path.Combine(_dir, "subs_en.xml");
        // A SMPTE timed-text reel with two cues at 24 timecode frames per second: TimeIn
        // 00:00:01:00 and 00:00:03:00 are 1 s and 3 s, the times checked below.
        File.WriteAllText(xml,
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
            "<SubtitleReel xmlns=\"http://www.smpte-ra.org/schemas/428-7/2010/DCST\">" +
            $"<Id>urn:uuid:{Guid.NewGuid()}</Id><ContentTitleText>Test</ContentTitleText><Language>en</Language>" +
            "<EditRate>24 1</EditRate><TimeCodeRate>24</TimeCodeRate><StartTime>00:00:00:00</StartTime>" +
            "<SubtitleList><Font ID=\"f\" Size=\"42\">" +
            "<Subtitle SpotNumber=\"1\" TimeIn=\"00:00:01:00\" TimeOut=\"00:00:02:12\" FadeUpTime=\"00:00:00:00\" FadeDownTime=\"00:00:00:00\">" +
            "<Text Valign=\"bottom\" Vposition=\"10\">Hello there</Text></Subtitle>" +
            "<Subtitle SpotNumber=\"2\" TimeIn=\"00:00:03:00\" TimeOut=\"00:00:04:00\" FadeUpTime=\"00:00:00:00\" FadeDownTime=\"00:00:00:00\">" +
            "<Text Valign=\"bottom\" Vposition=\"10\">Second line</Text></Subtitle>" +
            "</Font></SubtitleList></SubtitleReel>");

        // LoadSidecarsAsync returns the added track; the rest of the test finds its position in
        // TimedTextTracks and addresses it by that index.
        var track = await vm.LoadSidecarsAsync(new[] { xml });

        Assert.NotNull(track);
        var index = vm.TimedTextTracks.ToList().IndexOf(track!);
        Assert.True(vm.IsSidecarTrack(index));
        Assert.Equal(new[] { TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3) }, vm.TimedTextTracks[index].Events.Select(e => e.TimeIn));
        // A sidecar starts without a reel; SetSidecarReel(index, 0, 1) puts it on reel 1.
        Assert.Null(vm.TimedTextTracks[index].ReelNumber);
        Assert.True(vm.SetSidecarReel(index, 0, 1));
        Assert.Equal(1, vm.TimedTextTracks[index].ReelNumber);
        Assert.True(vm.RemoveSidecarTrack(index));
        Assert.DoesNotContain(track, vm.TimedTextTracks);
    }
}

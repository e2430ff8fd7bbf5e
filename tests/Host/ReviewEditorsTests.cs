/*
 * Opens the small package, sets a reviewer, seeks the preview to frame 7 and presses Shift+M,
 * which puts a NoteEditor in the editor popup. A click at the picture's centre pins the note, and
 * Add note stores it with its text, frame, author and a pin at 0.5, 0.5 as fractions of the
 * picture. Selecting that note in the list and pressing Clear Pin then removes the pin.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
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

/// <summary>The note editor as the window opens it, and the pin a click on the picture gives the note.</summary>
public sealed class ReviewEditorsTests() : TempFolderTest("selrera-host-")
{
    [AvaloniaFact]
    public async Task Shift_M_makes_a_note_at_the_frame_on_screen_pinned_where_the_picture_is_clicked_and_Clear_Pin_takes_the_pin_away()
    {
        var (window, vm) = ProgramUi.Start();
        vm.SourcePath = await MiniDcp.WriteAsync(Path.Combine(_dir, "dcp"));
        await Until(() => vm.HasEssence && vm.CanTakeNotes, "the package opens");
        // The reviewer name given here becomes the note's Author.
        vm.ApplyReviewer("Ada Reviewer", "", "", "", false);
        vm.SelectTabCommand.Execute("Preview");
        ((IViewerOps)window).ViewerCommand(new ViewerCommand("seek", 7));
        var image = window.FindControl<Image>("PreviewImage")!;
        // The centre click needs a picture that is shown and laid out, so both the source and a
        // width are waited for.
        await Until(() => image.Source != null && image.Bounds.Width > 0, "the frame shows");

        // KeyPress goes through headless input, so the window's own key handling opens the editor.
        window.KeyPress(Key.M, RawInputModifiers.Shift, PhysicalKey.M, "M");
        var editor = Assert.IsType<NoteEditor>(window.FindControl<Popup>("EditorPopup")!.Child);
        // The image centre in window coordinates; that is why the pin is expected at 0.5, 0.5.
        var centre = image.TranslatePoint(new Point(image.Bounds.Width / 2, image.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
        editor.GetLogicalDescendants().OfType<TextBox>().Single().Text = "soft focus on the bars";
        editor.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "Add note"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        var note = Assert.Single(vm.CurrentReview!.Notes);
        Assert.Equal(("soft focus on the bars", 7L, "Ada Reviewer"), (note.Text, note.Frame, note.Author));
        // The pin is compared to two decimal places.
        Assert.Equal(0.5, note.X!.Value, 2);
        Assert.Equal(0.5, note.Y!.Value, 2);
        // Adding the note closes the editor popup.
        Assert.False(window.FindControl<Popup>("EditorPopup")!.IsOpen);

        // Clear Pin acts on the note selected in the list.
        window.FindControl<ListBox>("NoteList")!.SelectedIndex = 0;
        Dispatcher.UIThread.RunJobs();
        window.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "Clear Pin"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => !vm.CurrentReview.Notes[0].HasPin, "Clear Pin takes the pin away");
        window.Close();
    }
}

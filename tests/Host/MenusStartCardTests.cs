/*
 * Drives the main window the program builds through headless input and checks the open, close and
 * reopen round trip of a package. Typing a path and pressing Return opens it, and Escape puts the
 * box back to the open path. A menu shortcut and Edit > Cut act while the box has focus. File >
 * Close DCP empties the source and brings back the start card, and a click on the card's recent
 * row opens the package again. Key and Click raise input and then drain the UI dispatcher, so each
 * assertion sees what the handlers did.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.DCP.Host.Avalonia;
using SelreRa.Tests.Checker;
using SelreRa.Tests.Common;
using static SelreRa.Tests.Common.ProgramUi;
using Xunit;

namespace SelreRa.Tests.Host;

/// <summary>The path box, the File menu and the start card, in the window the program's App builds.</summary>
public sealed class MenusStartCardTests() : TempFolderTest("selrera-menus-")
{
    private static void Key(TextBox box, Key key, KeyModifiers mods = KeyModifiers.None)
    {
        // The key is raised as a routed KeyDown with the box as source, so the box and every
        // handler above it on the route see it as typed input.
        box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = mods, Source = box });
        Dispatcher.UIThread.RunJobs();
    }

    private static void Click(Window window, Control control)
    {
        // Takes the control's centre in window coordinates; the null-forgiving Value assumes the
        // control is in the window's visual tree.
        var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task A_package_typed_opens_on_return_closes_from_the_file_menu_and_opens_again_from_the_start_card()
    {
        var (window, vm) = ProgramUi.Start();
        var box = window.FindControl<TextBox>("SourceBox")!;
        var card = window.FindControl<StartCard>("StartCard")!;
        string dcp = await MiniDcp.WriteAsync(Path.Combine(_dir, MiniDcp.Title));
        Assert.True(card.IsVisible);

        box.Text = dcp;
        // Setting the text alone opens nothing: the source path stays empty until Return is
        // pressed.
        Assert.Equal("", vm.SourcePath);
        Key(box, global::Avalonia.Input.Key.Enter);
        await Until(() => vm.HasMetadata, "the package typed opens");
        Assert.False(card.IsVisible);
        box.Text = Path.Combine(_dir, "elsewhere");
        Key(box, global::Avalonia.Input.Key.Escape);
        // Escape drops the edit and puts back the path of the open package.
        Assert.Equal(dcp, box.Text);

        // A menu item's key runs while typing too, and Cut from the Edit menu cuts what was selected before the menu opened.
        Key(box, global::Avalonia.Input.Key.D5, KeyModifiers.Meta);
        Assert.Equal("Results", vm.ActiveTab);
        box.Focus();
        (box.SelectionStart, box.SelectionEnd) = (0, 5);
        var edit = window.FindControl<MenuItem>("EditMenu")!;
        Click(window, edit);
        edit.Items.OfType<MenuItem>().Single(i => Equals(i.Header, "Cut")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.Equal(dcp[5..], box.Text);
        ((Menu)edit.Parent!).Close();
        vm.SelectTabCommand.Execute("Preview");

        var close = window.FindControl<MenuItem>("FileMenu")!.Items.OfType<MenuItem>().Single(i => Equals(i.Header, "Close DCP"));
        // The item shows Meta+W as its shortcut.
        Assert.Equal(new KeyGesture(global::Avalonia.Input.Key.W, KeyModifiers.Meta), close.InputGesture);
        close.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("", vm.SourcePath);
        Assert.True(card.IsVisible);

        // The recent row is found by its automation name, "Open " followed by the package title.
        var row = card.GetLogicalDescendants().OfType<Button>().First(b => AutomationProperties.GetName(b) == "Open " + MiniDcp.Title);
        Assert.Contains(row.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.Contains("1 Jan 2026") == true);
        // Click aims at the centre of the row's bounds, so the row must be laid out with a real
        // width first.
        await Until(() => row.Bounds.Width > 0, "the start card shows its rows");
        Click(window, row);
        await Until(() => vm.HasMetadata, "the recent package opens again");
        Assert.Equal(dcp, vm.SourcePath);
        window.Close();
    }
}

/*
 * Opens the Settings window from the program's main window on a named page and checks two settings
 * end to end. The reports page's cover switch decides whether the logo is inlined in an exported
 * HTML report. A key set on the keyboard page is saved to the key map file and then switches the
 * main window's tab. Each test puts back in finally what it changed: the logo path and cover
 * switch, or the key file and the suite's key map.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SelreRa.Avalonia.Common;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.Core.DCP;
using SelreRa.Core.Keys;
using SelreRa.DCP.Host.Avalonia;
using SelreRa.Tests.Checker;
using SelreRa.Tests.Common;
using Xunit;

namespace SelreRa.Tests.Host;

/// <summary>The Settings pages as the program's main window opens them: the report cover switch and a tab shortcut.</summary>
public sealed class ReportCoverAndTabKeyTests : IDisposable
{
    /// <summary>
    /// One temp folder per test instance, removed in Dispose; an IOException there is swallowed so
    /// a file still held open does not fail the test.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("selrera-cover-keys-").FullName;

    public ReportCoverAndTabKeyTests()
    {
        CommonTestData.Use();
    }

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private static (MainWindow Window, MainWindowViewModel Vm, SettingsWindow Settings) Open(string page)
    {
        var (window, vm) = ProgramUi.Start();
        window.OpenSettings(page);
        Dispatcher.UIThread.RunJobs();
        // The main window must own exactly one SettingsWindow after opening the page.
        return (window, vm, Assert.Single(window.OwnedWindows.OfType<SettingsWindow>()));
    }

    [AvaloniaFact]
    public async Task The_cover_switch_on_the_reports_page_puts_the_logo_into_a_saved_html_report()
    {
        var (_, vm, settings) = Open("reports");
        var logo = Path.Combine(_dir, "logo.png");
        // These bytes are written as the logo, and the same bytes are later searched for as base64
        // inside the report.
        var bytes = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==");
        File.WriteAllBytes(logo, bytes);
        try
        {
            vm.ReportLogoPath = logo;
            // The cover starts off so the first export has no logo, then it is turned on for the
            // second.
            settings.ReportCoverCheck.IsChecked = false;
            vm.SourcePath = await MiniDcp.WriteAsync(Path.Combine(_dir, "dcp"));
            // Polls up to 500 × 20 ms = 10 s for metadata; a timeout does not fail here, but the
            // CanExport assertion after the run does.
            for (int i = 0; i < 500 && !vm.HasMetadata; i++) await Task.Delay(20);
            await vm.RunCommand.ExecuteAsync(null);
            Assert.True(vm.CanExport, vm.Status);

            string without = Path.Combine(_dir, "without.html"), with = Path.Combine(_dir, "with.html");
            await vm.ExportHtmlAsync(without);
            settings.ReportCoverCheck.IsChecked = true;
            await vm.ExportHtmlAsync(with);

            // The data URI the report carries when it inlines the logo.
            var inline = "data:image/png;base64," + Convert.ToBase64String(bytes);
            Assert.DoesNotContain(inline, File.ReadAllText(without));
            Assert.Contains(inline, File.ReadAllText(with));
        }
        finally
        {
            // The cover switch and logo path are put back so later tests start without a cover.
            vm.ReportCoverOn = false;
            vm.ReportLogoPath = "";
        }
    }

    [AvaloniaFact]
    public async Task A_tab_shortcut_set_on_the_keyboard_page_switches_the_tab()
    {
        var (window, vm, settings) = Open("keyboard");
        // The store is used only to find the key map file that the change should write.
        var keys = new KeyMapStore(AppDataPaths.Root);
        try
        {
            settings.GetLogicalDescendants().OfType<Button>()
                .Single(b => AutomationProperties.GetName(b) == "Change the key for Results tab")
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // F7 is sent to the settings window while it waits to capture the new key.
            settings.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.F7, Source = settings });
            // A first key waits for a second before it is taken alone.
            for (int i = 0; i < 300 && !File.Exists(keys.PathFor(null)); i++) await Task.Delay(10);
            // After up to 300 × 10 ms of polling, the saved map must contain F7.
            Assert.Contains("F7", File.ReadAllText(keys.PathFor(null)));

            vm.SelectTabCommand.Execute("Metadata");
            // With Metadata active, F7 on the main window must switch to the Results tab.
            window.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.F7, Source = window });
            Assert.Equal("Results", vm.ActiveTab);
        }
        finally
        {
            // The file is deleted and the shared map reset so other tests see the default keys.
            File.Delete(keys.PathFor(null));
            SuiteKeys.Map = DcpKeyMap.New();
        }
    }
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using SelreRa.DCP.Host.Avalonia;
using SelreRa.Tests.Common;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(SelreRa.Tests.Host.HostTestApp))]
// Tests read the console and share process-wide state (key store, app data folder): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// One headless application for the run: a background post left by one test's window (a delayed check, a frame in
// flight) must not land between two tests, where it would make the UI thread's dispatcher without the platform.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace SelreRa.Tests.Host;

/// <summary>The desktop program's own App, on Avalonia's headless platform.</summary>
public static class HostTestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public class MainWindowStartTests
{
    [AvaloniaFact]
    public void App_builds_the_main_window_whose_tabs_switch()
    {
        var (window, vm) = ProgramUi.Start();
        Dispatcher.UIThread.RunJobs();

        foreach (var (tab, page) in new[]
                 {
                     ("Metadata", "PageMetadata"), ("Dcnc", "PageDcnc"), ("Checks", "PageChecks"),
                     ("Preview", "PagePreview"), ("Results", "PageResults"), ("Playlist", "PagePlaylist"),
                     ("Tools", "PageTools"),
                 })
        {
            vm.SelectTabCommand.Execute(tab);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(tab, vm.ActiveTab);
            Assert.True(window.FindControl<Control>(page)!.IsVisible, page + " shows for " + tab);
        }

        vm.SelectTabCommand.Execute("Kdm");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Tools", vm.ActiveTab);
        Assert.True(window.FindControl<Control>("SectionKdm")!.IsVisible);
        Assert.False(window.FindControl<Control>("SectionProxies")!.IsVisible);
    }

    [AvaloniaFact]
    public void Settings_open_on_the_page_asked_for()
    {
        var window = new MainWindow { DataContext = new MainWindowViewModel() };
        window.Show();
        window.OpenSettings("proxies");
        Dispatcher.UIThread.RunJobs();

        var settings = Assert.Single(window.OwnedWindows.OfType<SettingsWindow>());
        Assert.Equal("proxies", settings.CurrentTab);
        Assert.True(settings.FindControl<Control>("PageProxies")!.IsVisible);
        Assert.False(settings.FindControl<Control>("PageValidation")!.IsVisible);
        Assert.Same(window.DataContext, settings.DataContext);
    }
}

using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Threading;
using SelreRa.DCP.Host.Avalonia;
using Xunit;

namespace SelreRa.Tests.Common;

/// <summary>The window the program's App builds, and the waits and presses the tests use on it.</summary>
internal static class ProgramUi
{
    /// <summary>Starts the main window as the program's App builds it, shown unless <paramref name="show"/> is false.</summary>
    public static (MainWindow Window, MainWindowViewModel Vm) Start(bool show = true)
    {
        var lifetime = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        new App { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();
        var window = Assert.IsType<MainWindow>(lifetime.MainWindow);
        if (show) window.Show();
        return (window, Assert.IsType<MainWindowViewModel>(window.DataContext));
    }

    /// <summary>Waits until <paramref name="done"/> holds, looking every <paramref name="pollMs"/> ms and running the UI
    /// thread's jobs between looks unless <paramref name="runJobs"/> is false; after <paramref name="seconds"/>, a
    /// TimeoutException naming <paramref name="what"/>, or a failed assertion when <paramref name="asAssertion"/>.</summary>
    public static async Task Until(Func<bool> done, string what, int seconds = 30, int pollMs = 10, bool runJobs = true,
        bool asAssertion = false)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end)
            {
                if (asAssertion) Assert.Fail("timed out waiting until " + what);
                throw new TimeoutException(what);
            }
            if (runJobs) Dispatcher.UIThread.RunJobs();
            await Task.Delay(pollMs);
        }
    }

    /// <summary>Clicks the button, which must be enabled, and runs what the click queued.</summary>
    public static void Press(Button button)
    {
        Assert.True(button.IsEffectivelyEnabled, button.Content + " can be pressed");
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }
}

/// <summary>A test class with a temporary folder of its own, removed after each test, and the tests' own application data.</summary>
public abstract class TempFolderTest : IDisposable
{
    protected readonly string _dir;

    protected TempFolderTest(string prefix)
    {
        CommonTestData.Use();
        _dir = Directory.CreateTempSubdirectory(prefix).FullName;
    }

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}

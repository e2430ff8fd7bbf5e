/*
 * Starts Avalonia's classic desktop lifetime with App, which sets the dark Fluent theme plus the
 * example's own resources and styles, then opens ExampleWindow with the command-line arguments.
 * The window builds the example's input asynchronously while its status line reports progress,
 * then adds four tab pages that each get the input and the window's status setter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace SelreRa.Avalonia.Common.Example;

/// <summary>Places the controls of SelreRa.Avalonia.Common made for the maker's other programs, one page a group, fed
/// what SelreRa.Core computes from the example's own input: <c>[CLIP_A CLIP_B]</c>, else two clips it makes with ffmpeg.</summary>
internal static class Program
{
    [STAThread]
    public static int Main(string[] args) => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont()
        .StartWithClassicDesktopLifetime(args);
}

public sealed class App : Application
{
    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
        var theme = new Uri("avares://SelreRa.Avalonia.Common.Example/Theme/");
        Resources.MergedDictionaries.Add(new ResourceInclude(theme) { Source = new Uri(theme, "Resources.axaml") });
        Styles.Add(new StyleInclude(theme) { Source = new Uri(theme, "Styles.axaml") });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new ExampleWindow(desktop.Args ?? []);
        base.OnFrameworkInitializationCompleted();
    }
}

/// <summary>The pages in tabs over one status line, where the pages' messages and their controls' events go.</summary>
public sealed class ExampleWindow : Window
{
    private readonly TextBlock _status = new() { Margin = new Thickness(8, 4), TextWrapping = global::Avalonia.Media.TextWrapping.Wrap };
    private readonly TabControl _tabs = new();

    public ExampleWindow(string[] args)
    {
        Title = "SelreRa.Avalonia.Common example";
        Width = 1400;
        Height = 900;
        DockPanel.SetDock(_status, Dock.Bottom);
        Content = new DockPanel { Children = { _status, _tabs } };
        // The task is discarded, so the constructor returns at once; LoadAsync catches its
        // expected failures itself and shows them on the status line.
        _ = LoadAsync(args);
    }

    private void Status(string text) => _status.Text = text;

    private async Task LoadAsync(string[] args)
    {
        Status("Making the example's input…");
        ExampleInput input;
        try { input = await ExampleInput.FromArgsAsync(args); }
        catch (Exception e) when (e is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // A usage error, a missing clip or a failed ffmpeg run leaves the window with this
            // message and no tabs.
            Status(e.Message);
            return;
        }
        // The handler is attached only once the input exists, so a failed load deletes nothing; an
        // IOException while deleting is swallowed so closing still completes.
        Closed += (_, _) => { try { Directory.Delete(input.WorkDir, true); } catch (IOException) { } };
        Status($"Input: {input.ClipA} and {input.ClipB}");
        _tabs.Items.Add(new TabItem { Header = "QC", Content = new QcPage(input, Status) });
        // The Compare and Library pages start loading in their constructors and share one status
        // line, so whichever posts last shows.
        _tabs.Items.Add(new TabItem { Header = "Compare", Content = new ComparePage(input, Status) });
        _tabs.Items.Add(new TabItem { Header = "Library and Decut", Content = new LibraryPage(input, Status) });
        _tabs.Items.Add(new TabItem { Header = "The rest", Content = new RestPage(input, Status) });
        _tabs.SelectedIndex = 0;
    }
}

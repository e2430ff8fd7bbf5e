using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;
using SelreRa.Tests.Common;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(CommonTestApp))]

namespace SelreRa.Tests.Common;

/// <summary>The headless application the view tests run in: the Fluent theme, no windowing system.</summary>
public sealed class CommonTestApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<CommonTestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>Application data for these tests goes to a folder of their own, not the user's.</summary>
internal static class CommonTestData
{
    static CommonTestData()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")))
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
                Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "selrera-tests-config")).FullName);
    }

    public static void Use() { }
}

/*
 * Starts the desktop app by handing DesktopRunLoop an Avalonia builder for App with platform
 * detection, the Inter font and trace logging, and returns its exit code.
 */
using Avalonia;
using SelreRa.Avalonia.Common;

namespace SelreRa.DCP.Host.Avalonia;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args) => DesktopRunLoop.Run(BuildAvaloniaApp(), args);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .LogToTrace();
}

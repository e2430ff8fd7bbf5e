/*
 * Drives the DCP host's main window headlessly. One test plays an activated proxy file in the
 * preview. The other checks that a key binding saved through KeyMapStore takes effect in the
 * preview. Each test writes a small package with MiniDcp, waits for its essence to load, then
 * shows a MainWindow bound to the view model and polls with Until for the visible effect.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using SelreRa.Asdcp;
using SelreRa.Avalonia.Common;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.Core.DCP;
using SelreRa.Core.Keys;
using SelreRa.DCP.Host.Avalonia;
using SelreRa.Tests.Checker;
using SelreRa.Tests.Common;
using Xunit;

namespace SelreRa.Tests.Follow;

/// <summary>The parts the window sets out and now joins: the proxy player, the saved key map, the update chip.</summary>
public sealed class FollowTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selrera-follow-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>The shared wait with a minute, 10 ms looks and no UI jobs run; a failed assertion after.</summary>
    private static Task Until(Func<bool> done, string what, int seconds = 60) =>
        ProgramUi.Until(done, what, seconds, 10, runJobs: false, asAssertion: true);

    [AvaloniaFact]
    public async Task An_activated_proxy_plays_in_the_preview()
    {
        // A grey composition and a green proxy: green on screen can only come from the proxy.
        var dcp = await MiniDcp.WriteAsync(Path.Combine(_dir, "dcp"));
        var proxy = Path.Combine(_dir, "proxy.mp4");
        // One second of pure green at 64×64 and 24 fps, encoded with mpeg4 at high quality so that
        // the centre pixel stays clearly green.
        using (var ff = Process.Start("ffmpeg", $"-v error -y -f lavfi -i color=0x00ff00:s=64x64:r=24 -t 1 -c:v mpeg4 -q:v 2 \"{proxy}\""))
            await ff.WaitForExitAsync();
        // As beside the app: the ffmpeg stand-in, and ffprobe next to it.
        File.CreateSymbolicLink(Path.Combine(_dir, "ffmpeg"), Path.Combine(CommonTestData.Repo, "stubs", "ffmpeg", "ffmpeg"));
        // ffprobe is linked from /usr/bin, so the test needs it installed there.
        File.CreateSymbolicLink(Path.Combine(_dir, "ffprobe"), "/usr/bin/ffprobe");
        var vm = new MainWindowViewModel
        {
            MxfReaderFactory = NativeJp2kReader.Open,
            PcmReaderFactory = NativePcmReader.Open,
            ProxyFFmpegPath = Path.Combine(_dir, "ffmpeg"),
        };
        vm.SourcePath = dcp;
        await Until(() => vm.HasEssence && vm.PictureMxfPaths.Count > 0, "the package's essence loads");
        var window = new MainWindow { DataContext = vm };
        window.Show();
        var image = window.FindControl<Image>("PreviewImage")!;
        bool Green()
        {
            if (image.Source is not WriteableBitmap bmp) return false;
            using var fb = bmp.Lock();
            var px = new byte[4];
            // This reads the 4 bytes of the centre pixel. The offset is half the height times the
            // row stride, plus half the width times 4 bytes per pixel.
            Marshal.Copy(fb.Address + fb.Size.Height / 2 * fb.RowBytes + fb.Size.Width / 2 * 4, px, 0, 4);
            // Green is the second byte in both BGRA and RGBA order. Byte 1 high with bytes 0 and 2
            // low therefore means green in either layout.
            return px[1] > 180 && px[0] < 80 && px[2] < 80;
        }

        vm.ActivateProxy(proxy);
        // Play is pressed by raising Click on the transport's button, the same routed event a
        // mouse click produces.
        window.FindControl<TransportBar>("Transport")!.FindControl<Button>("PlayPauseBtn")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        await Until(Green, "the proxy's frames show in the preview", 20);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_shortcut_saved_from_the_keyboard_page_works_in_the_preview()
    {
        // The map is saved under the shared app data root. The finally block deletes the saved
        // file so that later tests see no leftover binding.
        CommonTestData.Use();
        var keys = new KeyMapStore(AppDataPaths.Root);
        var map = DcpKeyMap.New();
        // Binding D to step-forward, with replacement allowed, must succeed before the map is
        // saved.
        Assert.True(map.TryBind("play.stepForward", KeyChord.Single("D"), replace: true).Ok);
        keys.Save(map, null);
        try
        {
            var vm = new MainWindowViewModel { MxfReaderFactory = NativeJp2kReader.Open, PcmReaderFactory = NativePcmReader.Open };
            vm.SourcePath = await MiniDcp.WriteAsync(Path.Combine(_dir, "dcp"));
            await Until(() => vm.HasEssence && vm.PictureMxfPaths.Count > 0, "the package's essence loads");
            var window = new MainWindow { DataContext = vm };
            window.Show();
            // The shortcut is exercised in the preview, so that tab is selected first.
            vm.SelectTabCommand.Execute("Preview");
            var tc = window.FindControl<TransportBar>("Transport")!.FindControl<TextBlock>("TcLabel")!;

            // The key reaches the window as a plain KeyDown of D with no modifiers.
            window.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.D, Source = window });

            // One frame forward from the start reads 00:00:00:01 as hours:minutes:seconds:frames.
            await Until(() => tc.Text == "00:00:00:01", "the rebound key steps one frame", 10);
            window.Close();
        }
        finally { File.Delete(keys.PathFor(null)); }
    }
}

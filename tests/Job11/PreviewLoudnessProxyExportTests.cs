/*
 * Writes a small package whose picture is one raw frame of known colour looped for a second and
 * whose sound is a 1 kHz tone, then opens it in a view model wired to the native MXF and PCM
 * readers. It checks what the program derives from that package: a decoded pixel, transport
 * stepping and playing, measured loudness, a proxy listed in the library, and a review copy with
 * burned-in timecode. The proxy folder and audio layout preferences are read at construction and
 * restored in Dispose, because OpenAsync changes the folder. The local Until waits up to a minute.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Headless.XUnit;
using SelreRa.Asdcp;
using SelreRa.Core.DCP;
using SelreRa.Avalonia.Common;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.DCP.Host.Avalonia;
using SelreRa.Tests.Checker;
using SelreRa.Tests.Common;
using Xunit;

namespace SelreRa.Tests.Job11;

/// <summary>A made DCP opened in the view model as the program opens it: preview frame, loudness, proxy, review copy.</summary>
public sealed class PreviewLoudnessProxyExportTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selrera-job11-").FullName;
    /// <summary>
    /// Read when the test is constructed, before OpenAsync points proxy.dir into the temp folder.
    /// </summary>
    private readonly string _proxyDir = UserPrefs.Get<string>("proxy.dir", "");
    private readonly int _proxyAudio = UserPrefs.Get<int>("proxy.audioLayout", 0);

    public void Dispose()
    {
        UserPrefs.Set("proxy.dir", _proxyDir);
        UserPrefs.Set("proxy.audioLayout", _proxyAudio);
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private async Task<MainWindowViewModel> OpenAsync()
    {
        // sRGB (200, 60, 40) as DCI X'Y'Z' 12-bit code values, 64x64, in the high bits of xyz12le.
        var raw = Path.Combine(_dir, "frame.xyz");
        var px = new byte[] { 0x10, 0x93, 0x50, 0x79, 0x70, 0x45 };
        // Six bytes per pixel times 64 × 64 pixels gives one frame of 24576 bytes; the input loops
        // it, and with -t 1 at 24 fps the package has frames 0 to 23.
        File.WriteAllBytes(raw, Enumerable.Range(0, 64 * 64).SelectMany(_ => px).ToArray());
        string picture = $"-f rawvideo -pix_fmt xyz12le -s 64x64 -r 24 -stream_loop -1 -i \"{raw}\"";
        // Six channels, the 1 kHz tone on L: a picture stream goes first, as ffmpeg's MXF wants.
        var dcp = await MiniDcp.WriteAsync(Path.Combine(_dir, "dcp"), picture,
            "-f lavfi -i color=black:s=64x64:r=24 -f lavfi -i sine=frequency=1000:sample_rate=48000 " +
            "-filter_complex \"[1:a]pan=5.1|c0=c0[a]\" -map 0:v -map \"[a]\" -t 1 -c:v libopenjpeg -format j2k -c:a pcm_s24le -f mxf");
        // As the program starts it: the ffmpeg stand-in, the default recipe, 5.1 sound.
        var vm = new MainWindowViewModel
        {
            MxfReaderFactory = NativeJp2kReader.Open,
            PcmReaderFactory = NativePcmReader.Open,
            ProxyFFmpegPath = Path.Combine(CommonTestData.Repo, "stubs", "ffmpeg", "ffmpeg"),
        };
        vm.SourcePath = dcp;
        vm.ProxyRecipe = EncodeRecipe.Review;
        vm.ProxyAudioLayoutIndex = 0;
        // Proxies go under the temp folder, which the proxy test checks as a path prefix.
        UserPrefs.Set("proxy.dir", Path.Combine(_dir, "proxies"));
        await Until(() => vm.HasEssence && vm.PictureMxfPaths.Count > 0, "the package's essence loads");
        return vm;
    }

    /// <summary>The shared wait with a minute, 50 ms looks and no UI jobs run; a failed assertion after.</summary>
    private static Task Until(Func<bool> done, string what, int seconds = 60) =>
        ProgramUi.Until(done, what, seconds, 50, runJobs: false, asAssertion: true);

    [AvaloniaFact]
    public async Task A_frame_of_known_colour_comes_back_as_that_colour_after_xyz_to_rgb()
    {
        var vm = await OpenAsync();

        using var still = new DcpStillFrame(vm.MxfReaderFactory!, vm.PictureMxfPaths);
        // Decodes frame 12; on failure why holds the reason, used as the assertion message.
        var img = still.Decode(12, 0, false, out var why);

        Assert.True(img.HasValue, why);
        var p = img.Value.Pixels;
        // The pixel at (32, 32) with 4 bytes per pixel; byte 2 is red, 1 green and 0 blue, each
        // within 3 of 200, 60, 40.
        int at = 32 * img.Value.Stride + 32 * 4;
        Assert.InRange(p[at + 2], 197, 203);
        Assert.InRange(p[at + 1], 57, 63);
        Assert.InRange(p[at + 0], 37, 43);
    }

    [AvaloniaFact]
    public async Task The_transport_bar_steps_and_plays_the_preview_picture()
    {
        var vm = await OpenAsync();
        // This test builds the window straight on the view model, so the transport bar drives this
        // view model's preview.
        var window = new MainWindow { DataContext = vm };
        window.Show();
        var bar = window.FindControl<TransportBar>("Transport")!;
        var image = window.FindControl<Image>("PreviewImage")!;
        string Tc() => bar.FindControl<TextBlock>("TcLabel")!.Text ?? "";
        void Press(string button) => bar.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Press("StepFwdBtn");
        // One step forward shows timecode 00:00:00:01 with a picture.
        await Until(() => Tc() == "00:00:00:01" && image.Source != null, "a step shows frame 1");
        var stepped = image.Source;
        Press("PlayPauseBtn");
        // Play ends on the last of the 24 frames, 23, with a different image object than the
        // stepped frame.
        await Until(() => Tc() == "00:00:00:23" && !ReferenceEquals(image.Source, stepped), "playback reaches the last frame");
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_loudness_of_a_made_1kHz_tone_is_measured_at_its_known_level()
    {
        var vm = await OpenAsync();

        await vm.AnalyzeAudioCommand.ExecuteAsync(null);

        var a = vm.AudioAnalysis;
        // On failure the analysis status is the message.
        Assert.True(a != null, vm.AudioAnalysisStatus);
        // lavfi's sine has amplitude 1/8: a peak of -18.06 dBFS, and -21.07 LUFS for one front channel.
        Assert.InRange(a!.ChannelPeakDbfs[0], -18.6, -17.5);
        Assert.InRange(a.IntegratedLufs, -22.0, -20.1);
    }

    [AvaloniaFact]
    public async Task A_generated_proxy_is_listed_in_the_proxy_library()
    {
        var vm = await OpenAsync();

        await vm.GenerateProxyCommand.ExecuteAsync(null);

        // On failure the proxy status is the message.
        Assert.True(vm.LastProxyPath != null, vm.ProxyStatus);
        Assert.StartsWith(Path.Combine(_dir, "proxies"), vm.LastProxyPath);
        // The library is refreshed so the new file is listed.
        vm.RefreshProxyLibrary();
        Assert.Contains(vm.ProxyRowsCurrent, r => r.FilePath == vm.LastProxyPath);
    }

    [AvaloniaFact]
    public async Task A_review_copy_carries_the_burned_in_timecode_on_its_first_frame()
    {
        var vm = await OpenAsync();
        string output = Path.Combine(_dir, "review." + vm.ExportContainerExt);
        vm.ExportOutputPath = output;
        vm.ExportShowTimecode = true;
        // Every other overlay is off, so the timecode is the only difference between the burned
        // and clean copies.
        vm.ExportShowIdentity = vm.ExportShowWatermark = vm.ExportShowProvenance = vm.ExportSlate = false;
        // Also writes the clean copy, named review_clean, that is compared below.
        vm.ExportWriteClean = true;

        await vm.RunExportAsync();

        Assert.True(File.Exists(output), vm.ExportStatus);
        Assert.Contains("codec_type=video", await Run("ffprobe", $"-v error -show_streams \"{output}\""));
        var burned = await FirstFrame(output);
        var clean = await FirstFrame(Path.Combine(_dir, "review_clean." + vm.ExportContainerExt));
        Assert.Equal(clean.Length, burned.Length);
        // Counts grey bytes differing by more than 40; between 1 and half the frame means the
        // timecode changed some pixels but not most of them.
        int changed = Enumerable.Range(0, burned.Length).Count(i => Math.Abs(burned[i] - clean[i]) > 40);
        Assert.InRange(changed, 1, burned.Length / 2);
    }

    private static async Task<byte[]> FirstFrame(string movie)
    {
        string png = movie + ".gray";
        // The first video frame is written as raw 8-bit grey, one byte per pixel, so the two
        // copies compare byte by byte.
        await Run("ffmpeg", $"-v error -y -i \"{movie}\" -frames:v 1 -f rawvideo -pix_fmt gray \"{png}\"");
        return File.ReadAllBytes(png);
    }

    private static async Task<string> Run(string exe, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Stdout is read in the background while stderr is awaited, so neither pipe can fill and
        // stall ffmpeg or ffprobe.
        var output = p.StandardOutput.ReadToEndAsync();
        var err = await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        // A non-zero exit fails the test with the tool's error output.
        Assert.True(p.ExitCode == 0, exe + " failed: " + err);
        return await output;
    }
}

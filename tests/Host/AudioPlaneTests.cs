/*
 * Opens the program's window, toggles the audio drawer from the transport bar and checks the Audio
 * Settings plane twice. First it checks the plane with no package open, then with a two-channel
 * package. Playback must move AudioMixer.Default's level sequence, meters and momentary loudness.
 * The second channel must sit near half the first, as the pan filter mixes it.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SelreRa.Avalonia.Common.Player;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.DCP.Host.Avalonia;
using SelreRa.Tests.Checker;
using SelreRa.Tests.Common;
using static SelreRa.Tests.Common.ProgramUi;
using Xunit;

namespace SelreRa.Tests.Host;

/// <summary>The Audio Settings plane of the window the program's App builds, on a two-channel package played through
/// the audio output stand-in.</summary>
public sealed class AudioPlaneTests() : TempFolderTest("selrera-audio-")
{
    [AvaloniaFact]
    public async Task The_plane_gives_the_reason_without_a_package_then_a_strip_a_channel_whose_meters_and_loudness_follow_playback()
    {
        var (window, vm) = ProgramUi.Start();
        vm.SelectTabCommand.Execute("Preview");
        var drawer = window.FindControl<MixerDrawer>("AudioDrawer")!;
        var toggle = Assert.IsType<ToggleButton>(window.FindControl<TransportBar>("Transport")!.AudioSlot);
        // Click is raised on the transport's audio toggle, and pending UI jobs are run so that the
        // drawer's visibility has settled before it is read.
        toggle.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.True(drawer.IsVisible);
        IEnumerable<T> InPanel<T>() => drawer.Panel.GetLogicalDescendants().OfType<T>();
        await Until(() => InPanel<TextBlock>().Any(t => t.Text == "No package open."), "the plane says why it is empty");

        vm.SourcePath = await MiniDcp.WriteAsync(Path.Combine(_dir, "dcp"), sound:
            "-f lavfi -i color=black:s=64x64:r=24 -f lavfi -i sine=frequency=1000:sample_rate=48000 " +
            "-filter_complex \"[1:a]pan=stereo|c0=c0|c1=0.5*c0[a]\" -map 0:v -map \"[a]\" -t 1 -c:v libopenjpeg -format j2k -c:a pcm_s24le -f mxf");
        // Two S toggles, one per channel strip, show that both channels were found.
        await Until(() => vm.HasEssence && InPanel<ToggleButton>().Count(b => (string?)b.Content == "S") == 2, "a strip for each channel");

        var mix = AudioMixer.Default;
        // The mixer is process-wide, so it is reset and its level sequence noted. A later change
        // in LevelSeq proves that levels arrived after play started.
        mix.Reset();
        int seen = mix.LevelSeq;
        Assert.True(window.RunCommand(vm, "play.toggle"));
        await Until(() => mix.LevelSeq != seen && mix.Levels[0] > 0.1f && double.IsFinite(mix.Loudness.MomentaryLufs),
            "the strips' meters and the live loudness move while the tone plays");
        // The 0.45 to 0.55 range leaves meter tolerance around the 0.5 gain.
        Assert.InRange(mix.Levels[1] / mix.Levels[0], 0.45f, 0.55f);
    }
}

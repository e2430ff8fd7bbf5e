using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using SelreRa.Avalonia.Common.Example;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.Core.Common;
using SelreRa.Core.Decode;
using Xunit;

namespace SelreRa.Tests.CommonExample;

public class ComparePageTests : ExamplePageTest
{
    [AvaloniaFact]
    public async Task The_compare_page_shows_each_clips_sound_and_the_ribbons_between_their_timelines()
    {
        var page = await FedAsync((i, s) => new ComparePage(i, s), p => p.Ready);

        Assert.True(Status.StartsWith("Compare: ") && Status.Contains("region"), Status);

        // A's sound row reads a second of silence, then the tone; B's, its re-edit's, the tone from the start.
        var rows = page.GetLogicalDescendants().OfType<ZoomLane>().Select(r => r.HoverText!).ToList();
        Assert.Equal(2, rows.Count);
        Assert.StartsWith("00:00:00:12 · Loudest channel: peak -120.0 dBFS", rows[0](12));
        Assert.DoesNotContain("peak -120", rows[0](60));
        Assert.DoesNotContain("peak -120", rows[1](12));

        // The ribbons run between A's 96 frames and B's 72, each from a span of A to a span of B.
        var ribbons = page.GetLogicalDescendants().OfType<TwinRibbons>().Single();
        Assert.Equal((96, 72), (ribbons.DurationA, ribbons.DurationB));
        Assert.NotEmpty(ribbons.Items);
        Assert.All(ribbons.Items, r => Assert.True(r.AEnd <= 96 && r.BEnd <= 72 && r.AStart < r.AEnd && r.BStart < r.BEnd));
    }

    [AvaloniaFact]
    public async Task The_wipe_shows_the_frame_its_label_names()
    {
        ExampleInput input = null!;
        var page = await FedAsync((i, s) => new ComparePage(input = i, s), p => p.Ready);

        // A's playhead starts at frame 36, which starts at 1.5 s exactly.
        var wipe = page.GetLogicalDescendants().OfType<WipePanel>().Single();
        Assert.Equal("A 00:00:01:12", wipe.LabelProvider!(0));
        var frame36 = await SingleFrameProbe.DecodeFrameAtAsync(input.ClipA, 1500, FfmpegLocator.ResolveFfmpeg());
        Assert.Equal(frame36!.Value.Pixels, wipe.ImageProvider!(0)!.Value.Pixels);
    }
}

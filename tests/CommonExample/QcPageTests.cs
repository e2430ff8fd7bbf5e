/*
 * Feeds the example's QC page and checks its timeline. It expects one block labelled black
 * covering the first second, and one finding block whose tip names the black-frames check.
 */
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using SelreRa.Avalonia.Common.Example;
using SelreRa.Avalonia.Common.Shell;
using Xunit;

namespace SelreRa.Tests.CommonExample;

public class QcPageTests : ExamplePageTest
{
    [AvaloniaFact]
    public async Task The_QC_timeline_shows_clip_As_black_second_from_the_scan_and_the_QC_run_and_the_aid_bar_its_edges()
    {
        var page = await FedAsync((i, s) => new QcPage(i, s), p => p.Ready);

        // Blocks are gathered from every RegionLane of the timeline, so the Single checks below
        // hold across all lanes together.
        var blocks = page.Timeline.GetLogicalDescendants().OfType<RegionLane>().SelectMany(l => l.Blocks).ToList();
        var black = Assert.Single(blocks, b => b.Label == "black");
        Assert.Equal((0, 1.0), (black.Start, black.End));
        var finding = Assert.Single(blocks, b => b.Label != "black");
        Assert.Contains("temporal.black_frames", finding.Tip);
        Assert.Equal(0, finding.Start);
        Assert.InRange(finding.End, 0.95, 1.1);
        Assert.Equal("Left 0/0  Top 0/0  Right 0/0  Bottom 0/0", page.AidBar.Readout);
    }
}

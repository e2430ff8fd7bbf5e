using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using SelreRa.Avalonia.Common.Example;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.Tests.Common;
using Xunit;

namespace SelreRa.Tests.CommonExample;

public class QcPageTests
{
    [AvaloniaFact]
    public async Task The_QC_timeline_shows_clip_As_black_second_from_the_scan_and_the_QC_run_and_the_aid_bar_its_edges()
    {
        CommonTestData.Use();
        var input = await ExampleInput.FromArgsAsync([]);
        try
        {
            var page = new QcPage(input, _ => { });
            new Window { Content = page }.Show();
            await ProgramUi.Until(() => page.Ready.IsCompleted, "the QC page is fed", 120);
            await page.Ready;

            var blocks = page.Timeline.GetLogicalDescendants().OfType<RegionLane>().SelectMany(l => l.Blocks).ToList();
            var black = Assert.Single(blocks, b => b.Label == "black");
            Assert.Equal((0, 1.0), (black.Start, black.End));
            var finding = Assert.Single(blocks, b => b.Label != "black");
            Assert.Contains("temporal.black_frames", finding.Tip);
            Assert.Equal(0, finding.Start);
            Assert.InRange(finding.End, 0.95, 1.1);
            Assert.Equal("Left 0/0  Top 0/0  Right 0/0  Bottom 0/0", page.AidBar.Readout);
        }
        finally { Directory.Delete(input.WorkDir, true); }
    }
}

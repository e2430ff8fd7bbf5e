using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using SelreRa.Avalonia.Common.Example;
using SelreRa.Avalonia.Common.Shell;
using Xunit;

namespace SelreRa.Tests.CommonExample;

public class LibraryPageTests : ExamplePageTest
{
    [AvaloniaFact]
    public async Task The_page_draws_the_conform_of_the_render_and_the_walk_of_the_tree()
    {
        var page = await FedAsync((i, s) => new LibraryPage(i, s), p => p.Ready);
        var controls = page.GetLogicalDescendants().ToList();

        // The render's three seconds are placed in clip A's picture, after its black second, as the plot's segments
        // and the reorder map's stretches.
        var stretches = controls.OfType<ReorderMap>().Single().Points;
        Assert.Equal(3.0, stretches.Sum(p => p.Y1 - p.Y0), 3);
        Assert.All(stretches, p => Assert.InRange(p.X0, 1.0, 4.0));
        Assert.Equal(stretches.Count, controls.OfType<MatchPlot>().Single().Marks.Count);
        // The walk: a cell per folder, two H.264 files, both relatives of the conform.
        Assert.Equal(["camera", "renders"], controls.OfType<PoolMap>().Single().Items.Select(i => i.Label));
        var columns = controls.OfType<FacetBars>().Single().Columns;
        Assert.Equal(2, columns.Single(c => c.Kind == "Format").Bands.Single(b => b.Value == "H.264").Count);
        Assert.Equal(2, columns.Single(c => c.Kind == "Relationship").Bands.Single(b => b.Value == "A possible re-cut only").Count);
    }
}

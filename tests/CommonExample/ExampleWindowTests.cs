/*
 * Shows an ExampleWindow whose first clip path is empty, and waits up to ten seconds for its
 * status line, the first TextBlock, to start with the usage text.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using SelreRa.Avalonia.Common.Example;
using static SelreRa.Tests.Common.ProgramUi;
using Xunit;

namespace SelreRa.Tests.CommonExample;

public class ExampleWindowTests
{
    [AvaloniaFact]
    public async Task An_empty_clip_path_ends_in_the_usage_on_the_status_line()
    {
        var window = new ExampleWindow(["", "b.mp4"]);
        window.Show();
        var status = window.GetLogicalDescendants().OfType<TextBlock>().First();
        await Until(() => status.Text!.StartsWith("usage: "), "the usage", 10);
    }
}

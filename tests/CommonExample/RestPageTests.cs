/*
 * Feeds the example's rest page, then checks the sound mixer's strips and the single group header
 * in the findings list.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using SelreRa.Avalonia.Common.Example;
using SelreRa.Avalonia.Common.Shell;
using static SelreRa.Tests.Common.ProgramUi;
using Xunit;

namespace SelreRa.Tests.CommonExample;

/// <summary>The example's page of the rest, on its own made clips.</summary>
public sealed class RestPageTests : ExamplePageTest
{
    [AvaloniaFact]
    public async Task The_sound_files_mixer_has_a_strip_per_channel_and_clip_As_black_second_heads_its_findings()
    {
        var page = await FedAsync((i, s) => new RestPage(i, s), p => p.Ready);

        // Faders are identified by their automation names rather than by position in the tree.
        IEnumerable<string?> Faders() => page.SoundMixer.GetLogicalDescendants().OfType<Slider>().Select(AutomationProperties.GetName);
        // The mixer may fill after Ready completes, so the test polls until two sliders exist
        // before checking their names.
        await Until(() => Faders().Count() == 2, "the sound file's strips");
        Assert.Equal(["L fader", "R fader"], Faders());
        var header = Assert.Single(page.Findings.Children.OfType<ContentControl>().Select(c => c.Content).OfType<FindingGroupHeader>());
        // The header's text blocks are checked in tree order: the glyph, the check name, the
        // finding count and the severity.
        Assert.Equal(["▾", "Black Frames", "1 finding", "Info"], header.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
    }
}

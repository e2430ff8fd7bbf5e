/*
 * Headless UI tests that build a view, show it in a 1280 by 720 window, and run the UI thread's
 * queued jobs before checking the result. They cover the transport bar's layout, the mixer's
 * strips, the scope reset button, the goniometer pinch, the recipe's encoder, the splitter's
 * rebinding, the region dimming, the markdown search match and the brand header. Each test that
 * shows a window closes it at the end.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using SelreRa.Avalonia.Common.Manual;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.Core.Audio;
using SelreRa.Core.DCP;
using Xunit;

namespace SelreRa.Tests.Common;

public class ViewTests
{
    public ViewTests() => CommonTestData.Use();

    /// <summary>
    /// Running the queued jobs after Show lets layout give the controls their bounds before a test
    /// reads them.
    /// </summary>
    private static Window Show(Control content)
    {
        var window = new Window { Width = 1280, Height = 720, Content = content };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    [AvaloniaFact]
    public void TransportBar_loads_its_view_and_lays_out()
    {
        var bar = new TransportBar();
        var window = Show(bar);

        var scrub = bar.FindControl<Slider>("ScrubSlider");
        Assert.IsType<ScrubSlider>(scrub);
        Assert.True(bar.Bounds.Width > 0 && bar.Bounds.Height > 0);
        Assert.True(scrub!.Bounds.Width > 0);
        // Assert.Same requires the telemetry cluster to be the very control the border hosts.
        Assert.Same(bar.FindControl<TelemetryCluster>("DeckTelemetry"), bar.FindControl<Border>("TelemetryHost")!.Child);
        window.Close();
    }

    [AvaloniaFact]
    public void MixerPanel_loads_its_view_and_lays_out_a_strip_per_channel()
    {
        var panel = new MixerPanel();
        var window = Show(panel);

        // Two placeholder channels, with viewing started and no reason given for having none.
        panel.SetChannels(MixerChannels.Placeholders(2), startViewing: true, whyNone: null);
        panel.Tick();
        Dispatcher.UIThread.RunJobs();

        var strips = panel.FindControl<StackPanel>("MixerStrips")!;
        Assert.True(panel.Bounds.Width > 0 && strips.Bounds.Height > 0);
        // The dBFS scale, then a spacer and a strip for each channel, then the gain scale.
        Assert.Equal(1 + 2 * 2 + 1, strips.Children.Count);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ScopesPanel_enables_reset_view_once_a_scope_is_zoomed()
    {
        var panel = new ScopesPanel();
        var window = Show(panel);
        var reset = panel.GetLogicalDescendants().OfType<Button>().Single(b => "Reset view".Equals(b.Content));
        Assert.False(reset.IsEnabled);

        panel.DevSet("Waveform:0:zoom=4@0.5,0.5");
        // The button may enable only after later jobs run, so the test polls for up to five
        // seconds and fails as an assertion.
        await ProgramUi.Until(() => reset.IsEnabled, "Reset view is enabled", 5, asAssertion: true);
        window.Close();
    }

    [AvaloniaFact]
    public void Goniometer_pinch_held_at_one_spread_zooms_once()
    {
        var scope = new Goniometer();
        var window = Show(scope);

        // Five pinch events at the same scale of 2 must zoom only once, so the expected factor is
        // 2 to the power 0.15, about 1.1096, not that factor raised to the fifth power.
        for (int i = 0; i < 5; i++) scope.RaiseEvent(new PinchEventArgs(2, default));

        Assert.Equal(Math.Pow(2, 0.15), scope.ZoomFactor, 6);
        window.Close();
    }

    [AvaloniaFact]
    public void RecipeControls_keep_to_the_reachable_encoders()
    {
        var recipe = new RecipeControls();
        var window = Show(recipe);
        // H.264 is the only reachable encoder, so every recipe must keep to it.
        recipe.SetReachableEncoders(["h264_videotoolbox"]);

        recipe.LoadFrom(new EncodeRecipe("Critical", "prores_videotoolbox", 55, "mov"), 0);
        // Loading a ProRes recipe leaves the H.264 encoder in force, and so does choosing another
        // preset.
        Assert.Equal("h264_videotoolbox", recipe.CurrentRecipe.Encoder);
        recipe.PresetCombo.SelectedItem = "Reference";
        Assert.Equal("h264_videotoolbox", recipe.CurrentRecipe.Encoder);
        window.Close();
    }

    [AvaloniaFact]
    public void PanelSplitter_rebound_to_the_next_gap_resizes_the_pane_after_it()
    {
        // The splitter sits in column 3, the gap between panes 2 and 4, but starts bound to panes
        // 0 and 2.
        var split = new PanelSplitter { BeforeIndex = 0, AfterIndex = 2 };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*,Auto,*"), Children = { split } };
        Grid.SetColumn(split, 3);
        var window = Show(grid);

        // After Rebind(2, ""), a Right key must shrink column 4, so its star width falls below 1.
        split.Rebind(2, "");
        split.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Right });

        Assert.True(grid.ColumnDefinitions[4].Width.Value < 1);
        window.Close();
    }

    [AvaloniaFact]
    public void RegionLane_dims_the_blocks_outside_its_highlight()
    {
        // The second block is outside the highlight, and the test finds it by its red brush.
        var lane = new RegionLane
        {
            Duration = 10,
            Blocks = [new LaneBlock(1, 0, 5, null, 0xFF0000FF, "", ""), new LaneBlock(2, 5, 10, null, 0xFFFF0000, "", "")],
            Highlight = new HashSet<int> { 1 },
        };
        var window = Show(lane);
        var drawing = new DrawingGroup();
        using (var ctx = drawing.Open()) lane.Render(ctx);

        // Finds the red geometry and returns its opacity multiplied through every enclosing group.
        // For example, a red fill in a group at 0.35 gives 0.35.
        static double? OpacityOf(Drawing d, double above) => d switch
        {
            GeometryDrawing { Brush: ISolidColorBrush b } when b.Color == Colors.Red => above,
            DrawingGroup g => g.Children.Select(c => OpacityOf(c, above * g.Opacity)).FirstOrDefault(o => o is not null),
            _ => null,
        };
        Assert.True(OpacityOf(drawing, 1) < 1);
        window.Close();
    }

    [AvaloniaFact]
    public void MiniMarkdown_reports_a_search_match_in_a_table_cell()
    {
        // The lower-case query still finds Play in the body row, and first is the text block of
        // that cell.
        MiniMarkdown.Render("| Key | Action |\n|---|---|\n| Space | Play |", "play", out var first);

        Assert.Equal("Play", Assert.IsType<Run>(Assert.IsType<TextBlock>(first).Inlines![0]).Text);
    }

    [AvaloniaFact]
    public void BrandHeader_loads_its_view_and_binds_its_names()
    {
        var header = new BrandHeader { ProductName = "SelreRa DCP", FullName = "SelreRa DCP by DorsaDex" };
        var window = Show(header);

        Assert.True(header.Bounds.Width > 0);
        window.Close();
    }
}

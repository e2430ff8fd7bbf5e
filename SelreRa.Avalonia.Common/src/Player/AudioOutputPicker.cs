/*
 * Builds the preview's output-device panel: a bold heading, a wrapped hint and a stretched combo
 * box, all with the same tooltip. The combo goes to AudioOutput.Bind, so its items and selection
 * follow the saved device index.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace SelreRa.Avalonia.Common.Player;

/// <summary>The preview's audio control: the output device, and nothing else.</summary>
public sealed class AudioOutputPicker : UserControl
{
    public AudioOutputPicker()
    {
        var header = new TextBlock { Text = "Output device", FontWeight = FontWeight.SemiBold };
        ToolTip.SetTip(header, AudioOutput.Tip);
        var status = new TextBlock { Text = "Where playback is heard. System default follows macOS. Takes effect the next time playback starts. No cost.", TextWrapping = TextWrapping.Wrap };
        status.Classes.Add("hint");
        ToolTip.SetTip(status, AudioOutput.Tip);
        var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, MaxWidth = 420 };
        AutomationProperties.SetName(combo, "Audio output device");
        ToolTip.SetTip(combo, AudioOutput.Tip);
        // Bind fills the list now, refills it on each drop-down open and saves picks. Item 0 is
        // system default, so item n selects device n-1.
        AudioOutput.Bind(combo);
        Content = new StackPanel { Spacing = Tok.Double("Raldenix.Space.Related", 8), Children = { header, status, combo } };
    }
}

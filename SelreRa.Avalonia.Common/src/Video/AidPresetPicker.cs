/*
 * Builds one panel for choosing the Blanking aid colours: a radio button per preset, each followed
 * by a swatch row of its role colours, then a custom-colour text field per role. Checking a button
 * writes AidPalette.Preset, and a text field commits through TrySetCustom. Each AidPalette.Changed
 * posts Refresh to the UI thread, which re-checks the current preset's button, rebuilds every
 * swatch row and shows the custom fields only under Custom.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace SelreRa.Avalonia.Common.Video;

/// <summary>The picker + per-role colour fields for <see cref="AidPalette"/>, as one control both the Blanking
/// overlay menu and Settings → UI host, so the two drive the same settings and cannot drift apart.</summary>
public sealed class AidPresetPicker : StackPanel
{
    /// <summary>
    /// True only while Refresh sets IsChecked, so the button handlers do not write those
    /// programmatic changes back into AidPalette.Preset.
    /// </summary>
    private bool _sync;
    private readonly List<(AidPreset Preset, RadioButton Button, StackPanel Swatches)> _rows = new();
    private readonly StackPanel _custom = new() { Spacing = 4 };

    public AidPresetPicker()
    {
        Spacing = 4;

        foreach (var p in System.Enum.GetValues<AidPreset>())
        {
            var swatches = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4,
                                            VerticalAlignment = VerticalAlignment.Center };
            var label = new TextBlock { Text = AidPalette.Label(p), VerticalAlignment = VerticalAlignment.Center,
                                        MinWidth = 120 };
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            content.Children.Add(label);
            content.Children.Add(swatches);
            var btn = new RadioButton { GroupName = "aid.preset", Content = content };
            ToolTip.SetTip(btn, AidPalette.Tip(p));
            global::Avalonia.Automation.AutomationProperties.SetName(btn, "Overlay color preset: " + AidPalette.Label(p));
            var captured = p;
            // Only the button that becomes checked writes the preset; the button it unchecks in
            // the same group raises this too and is ignored.
            btn.IsCheckedChanged += (_, _) => { if (!_sync && btn.IsChecked == true) AidPalette.Preset = captured; };
            Children.Add(btn);
            _rows.Add((p, btn, swatches));
        }

        foreach (var role in System.Enum.GetValues<AidRole>())
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(new TextBlock { Text = AidPalette.RoleLabel(role), MinWidth = 168,
                                             VerticalAlignment = VerticalAlignment.Center });
            var box = new TextBox { Width = 96, Watermark = "#RRGGBB",
                                    Text = AidPalette.Colour(AidPreset.Custom, role).ToString().Replace("#FF", "#") };
            ToolTip.SetTip(box, "A color for this role, as #RRGGBB. Used while Custom is chosen.");
            global::Avalonia.Automation.AutomationProperties.SetName(box, "Custom color: " + AidPalette.RoleLabel(role));
            var captured = role;
            // Unparseable text is not saved, and the box keeps what was typed.
            box.LostFocus += (_, _) => AidPalette.TrySetCustom(captured, box.Text ?? "");
            box.KeyDown += (_, e) => { if (e.Key == global::Avalonia.Input.Key.Enter) AidPalette.TrySetCustom(captured, box.Text ?? ""); };
            row.Children.Add(box);
            _custom.Children.Add(row);
        }
        Children.Add(_custom);

        AidPalette.Changed += () => global::Avalonia.Threading.Dispatcher.UIThread.Post(Refresh);
        // The constructor never calls Refresh, so nothing is checked or coloured until the control
        // is attached.
        AttachedToVisualTree += (_, _) => Refresh();
    }

    private void Refresh()
    {
        _sync = true;
        foreach (var (preset, btn, swatches) in _rows)
        {
            btn.IsChecked = AidPalette.Preset == preset;
            // Rebuilt on every refresh because custom colours and theme tokens can change between
            // refreshes.
            swatches.Children.Clear();
            foreach (var role in System.Enum.GetValues<AidRole>())
                swatches.Children.Add(new Border {
                    Width = 18, Height = 12, CornerRadius = Tok.Radius("Raldenix.RadiusSm"),
                    Background = new SolidColorBrush(AidPalette.Colour(preset, role), 1.0).ToImmutable(),
                });
        }
        _custom.IsVisible = AidPalette.Preset == AidPreset.Custom;
        _sync = false;
    }
}

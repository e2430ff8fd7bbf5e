/*
 * Routes colon-split text commands to the mixer panel's preset and routing actions, and adds a
 * bus-name check and a menu item builder. DevRouting returns true when it handles a command, and
 * false for unknown commands, failed guards or an unmatched preset name.
 */
#pragma warning disable SIENAIX01
using System;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using SelreRa.Core;
using SelreRa.Core.Audio;

namespace SelreRa.Avalonia.Common.Shell;

public partial class MixerPanel : UserControl {
    private bool DevRouting(string[] p) {
        switch (p[0]) {
            // The parts after the first are joined back with ':' so that names containing colons
            // survive the split, e.g. "savepreset:a:b" saves "a:b".
            case "savepreset" when p.Length >= 2: SaveAsPreset(string.Join(':', p.Skip(1)), true); return true;
            case "applypreset" when p.Length >= 2: { var match = _store?.Presets().FirstOrDefault(x => x.Name == string.Join(':', p.Skip(1))); if (match is not null) { ApplyPreset(match); return true; } return false; }
            case "revert": RevertToAutomatic(); return true;
            // Keeps the stored preset's Offer flag, or uses true when no stored preset has that
            // name.
            case "updatepreset" when _routingPreset is not null: SaveAsPreset(_routingPreset, (_store?.Presets().FirstOrDefault(x => x.Name == _routingPreset))?.Offer ?? true); return true;
            case "routingmenu":
                // Targets the second Button in BusBridge's first DockPanel. The command still
                // returns true if that button is absent.
                if (BusBridge.Children.OfType<DockPanel>().FirstOrDefault()?.Children.OfType<Button>().Skip(1).FirstOrDefault() is Button routingMenu)
                    routingMenu.Flyout?.ShowAt(routingMenu);
                return true;
            case "applymenu":
                if (BusBridge.Children.OfType<DockPanel>().FirstOrDefault()?.Children.OfType<Button>().Skip(1).FirstOrDefault() is Button applyMenu && applyMenu.Flyout is MenuFlyout mf) {
                    // Focus is posted at Background priority so it runs after the flyout opens.
                    mf.ShowAt(applyMenu); Dispatcher.UIThread.Post(() => { mf.Items.OfType<MenuItem>().FirstOrDefault()?.Focus(); }, DispatcherPriority.Background);
                }
                return true;
            case "saveform": OpenSavePresetForm(); return true;
            case "manage": OpenPresetsSheet(); return true;
            default: return false;
        }
    }

    /// <summary>
    /// An exact name comparison; with no layout loaded, every name counts as free.
    /// </summary>
    private bool IsBusNameFree(string n) => _busLayout is null || _busLayout.Buses.All(b => b.Name != n);

    internal static MenuItem MenuEntry(string header, string tip, Action act, bool enabled = true) {
        var m = new MenuItem { Header = header, IsEnabled = enabled };
        ToolTip.SetTip(m, tip);
        m.Click += (_, _) => act();
        return m;
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Avalonia.Controls;

namespace SelreRa.Avalonia.Common.Player;

/// <summary>The preview's output device: the back end of the Preferences control, so what Preferences shows and what
/// playback uses are the same value. Persists; takes effect the next playback start.</summary>
public static class AudioOutput
{
    /// <summary>
    /// The stored value is a device index, not a name. If devices are reordered, the index can
    /// point at a different device.
    /// </summary>
    public const string DevicePrefKey = "audio.outputDevice";
    public const string SystemDefault = "System default";
    public const string Tip = "Which output device playback uses. System default follows macOS. Takes effect the next time playback starts.";

    /// <summary>
    /// Weak keys, so a discarded combo and its Fill closure can be collected.
    /// </summary>
    private static readonly ConditionalWeakTable<ComboBox, Action> Fills = new ConditionalWeakTable<ComboBox, Action>();

    /// <summary>Application start: restores the saved device index.</summary>
    public static void Restore() => AudioMix.OutputDeviceIndex = UserPrefs.Get(DevicePrefKey, -1);

    public static string[] Devices() => AudioDevices.List();

    public static void Choose(int index)
    {
        AudioMix.OutputDeviceIndex = index;
        UserPrefs.Set(DevicePrefKey, index);
    }

    /// <summary>The name of the device in use; an out-of-range or negative index means system default.</summary>
    public static string ChosenName()
    {
        int idx = AudioMix.OutputDeviceIndex;
        var devices = Devices();
        return idx >= 0 && idx < devices.Length ? devices[idx] : SystemDefault;
    }

    /// <summary>Wires a ComboBox to the output-device list. The list is rebuilt each time the drop-down opens, and Refill
    /// rebuilds it on demand.</summary>
    public static void Bind(ComboBox combo)
    {
        // The `filling` flag is per combo, shared by Fill and the selection handler below.
        ConditionalWeakTable<ComboBox, Action> fills = Fills;
        bool filling = false;
        void Fill()
        {
            filling = true;
            try
            {
                var devices = Devices();
                int idx = AudioMix.OutputDeviceIndex;
                // Item 0 is always System default, so device i sits at item i + 1.
                var items = new List<ComboBoxItem> { new() { Content = SystemDefault } };
                int model = 0;
                for (int i = 0; i < devices.Length; i++)
                {
                    items.Add(new ComboBoxItem { Content = devices[i] });
                    if (i == idx) model = items.Count - 1;
                }
                // A saved index beyond the list (the device is no longer attached) falls back to the system default.
                if (idx >= devices.Length) { model = 0; AudioMix.OutputDeviceIndex = -1; }
                // Setting ItemsSource and SelectedIndex raises SelectionChanged. The `filling`
                // flag keeps that from being saved back as a user choice.
                combo.ItemsSource = items;
                combo.SelectedIndex = model;
            }
            finally { filling = false; }
        }
        combo.SelectionChanged += (_, _) =>
        {
            // Maps item 0 back to -1 (system default) and item k to device k - 1. A cleared
            // selection (-1) is ignored.
            if (!filling && combo.SelectedIndex >= 0) Choose(combo.SelectedIndex <= 0 ? -1 : combo.SelectedIndex - 1);
        };
        combo.DropDownOpened += (_, _) => Fill();   // the set can change while closed; the drop-down shows it current
        fills.AddOrUpdate(combo, Fill);
        Fill();
    }

    /// <summary>Rebuild a Bind combo now rather than the next time its drop-down opens.</summary>
    public static void Refill(ComboBox combo)
    {
        if (Fills.TryGetValue(combo, out var fill))
            fill();
    }

    /// <summary>A native "Audio Output" submenu with one radio item per device. Rebuilds on each update so devices attached
    /// since construction appear.</summary>
    public static NativeMenuItem Menu(Action<string>? log = null)
    {
        var menu = new NativeMenu();
        var item = new NativeMenuItem("Audio Output") { Menu = menu };
        void Build()
        {
            menu.Items.Clear();
            var devices = Devices();
            // An index that is stale or out of range checks the System default item.
            int chosen = AudioMix.OutputDeviceIndex >= 0 && AudioMix.OutputDeviceIndex < devices.Length ? AudioMix.OutputDeviceIndex : -1;
            void Add(string header, int index)
            {
                var it = new NativeMenuItem(header) { ToggleType = NativeMenuItemToggleType.Radio, IsChecked = index == chosen };
                it.Click += (_, _) =>
                {
                    log?.Invoke("[menu] Audio Output: " + header);
                    Choose(index);
                };
                menu.Items.Add(it);
            }
            Add(AudioOutput.SystemDefault, -1);
            if (devices.Length > 0) menu.Items.Add(new NativeMenuItemSeparator());
            for (int i = 0; i < devices.Length; i++) Add(devices[i], i);
        }
        menu.NeedsUpdate += (_, _) => Build();
        Build();
        return item;
    }
}

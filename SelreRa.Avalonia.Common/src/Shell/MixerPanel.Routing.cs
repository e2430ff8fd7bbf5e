/*
 * Manages where each mixer channel is routed for the open file. AttachRouting records the store,
 * file key and labels, and saves the current bus layout as the automatic one. It then either
 * restores the routing the store kept for the file or holds the first matching preset as an offer.
 * The Routing chip, its menu, the save form and the suggestion box lead to ApplyPreset,
 * SaveAsPreset, RevertToAutomatic and the presets sheet. Each of these updates the shared
 * _busLayout, _routing, _routingPreset and _offer fields, logs the change, raises RoutingAction
 * and rebuilds the strips or the bridge.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SelreRa.Core.Audio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using static SelreRa.Core.Audio.AudioBusModel;

namespace SelreRa.Avalonia.Common.Shell;

// The Routing half of MixerPanel: where each channel goes, kept with the file and as named presets.
// This keeps a file's buses with the file, offers a preset whose channels match, and reverts.
public partial class MixerPanel
{
    // === Routing ===========================================================================
    /// <summary>
    /// The file and the store its bus routing is read from and kept in. <paramref name="labels"/> are
    /// the track codes in channel order. A routing kept for the file is applied; otherwise the first
    /// preset that matches is offered. The strips are then rebuilt for the buses.
    /// </summary>
    public void AttachRouting(RoutingStore store, string fileKey, IReadOnlyList<string>? labels)
    {
        // The fields and controls below must only be touched on the UI thread. From any other
        // thread the call re-posts itself with the same arguments and returns at once, so the
        // routing is attached later.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => AttachRouting(store, fileKey, labels));
            return;
        }

        _store = store;
        _fileKey = fileKey;
        _fileLabels = labels ?? Array.Empty<string>();
        // Whatever layout is current on entry becomes the automatic layout that Revert returns to.
        // If it is null, Revert stays disabled and the kept or offered branch below is skipped.
        _autoLayout = _busLayout;
        // Reset every piece of routing state first, so a kept preset name or a pending offer from
        // the previous file does not carry over to this one.
        _routing = RoutingSource.Automatic;
        _routingPreset = null;
        _offer = null;

        if (_store is { } kept && _fileKey is not null && _busLayout is not null)
        {
            var routing = kept.File(_fileKey);
            if (routing is not null)
            {
                _busLayout = routing.Layout;
                _routingPreset = routing.FromPreset;
                // Shown as Preset only if the named preset still exists and RoutingStore.Same
                // finds its layout equal to the kept one. If that preset was deleted or edited
                // since, the source becomes KeptForFile, but the preset name is still kept in
                // _routingPreset.
                _routing = routing.FromPreset is { } name
                           && kept.Presets().FirstOrDefault(p => p.Name == name) is { } p
                           && RoutingStore.Same(p.Layout, routing.Layout)
                    ? RoutingSource.Preset : RoutingSource.KeptForFile;
                // The kept layout may lack buses that were being listened to, so the listen set is
                // checked against it.
                ResetListen();
                MixLog("routing: kept for this file" + (routing.FromPreset is null ? "" : " (from preset " + routing.FromPreset + ")")
                       + " -> " + Describe(_busLayout));
            }
            else if (RoutingStore.Offers(kept.Presets(), _fileLabels).FirstOrDefault() is { } offer)
            {
                // Only the first offer is held, and it is not applied. BuildPresetSuggestion turns
                // it into a box the user must click, and only while the source stays Automatic.
                _offer = offer;
                MixLog("routing: preset " + offer.Preset.Name + " offered" + (offer.ByCountOnly
                       ? " (by channel count: the file's tracks are unlabeled)" : " (labels match)"));
            }
        }

        // Store problems are logged before the rebuild, so problems from File or Presets above
        // appear first.
        ReportStore();
        RebuildForBuses();
        ApplyFold();
    }

    /// <summary>The monitored bus is the one listened to at first, when none of the chosen ones is left.</summary>
    private void ResetListen()
    {
        // Drops every listened bus name that the current layout no longer has. With no layout at
        // all, every name is dropped. Example: listening to {A, B} with a new layout of B and C
        // leaves {B}.
        _listen.RemoveWhere(n => _busLayout?.Buses.FirstOrDefault(b => b.Name == n) is null);
        // Only when nothing is left is the bus flagged Monitor added. With no such bus, the set
        // stays empty.
        if (_listen.Count == 0 && _busLayout?.Buses.FirstOrDefault(b => b.Monitor) is { } monitored)
            _listen.Add(monitored.Name);
    }

    private void ReportStore()
    {
        if (_store?.Problems is { Count: > 0 } problems)
        {
            foreach (var p in problems) MixLog("routing store: " + p);
            // The list is cleared after logging so each problem is reported once, not again on the
            // next ReportStore.
            problems.Clear();
        }
    }

    /// <summary>The current buses are the file's now; keep them with it, AND where it came from.</summary>
    private void Keep(string what)
    {
        // Any change to the buses answers the pending offer, so the suggestion box is dropped.
        _offer = null;
        var layout = _busLayout;
        if (layout is null) return;

        // Recomputes the source label from the buses themselves. After a preset is applied and
        // then edited, the layout no longer matches, so the source turns KeptForFile. The preset
        // name stays, which lets the menu offer "Update preset".
        var preset = _routingPreset is { } name
                     ? _store?.Presets().FirstOrDefault(p => p.Name == name) : null;
        _routing = preset is not null && RoutingStore.Same(preset.Layout, layout) ? RoutingSource.Preset : RoutingSource.KeptForFile;
        // Without a store or file key, _routing is still updated but nothing is saved and
        // RoutingAction is not raised.
        if (_store is null || _fileKey is null) { MixLog("routing: " + what + " (not kept: this file has no content key)"); return; }
        // The whole current layout is saved under the file key, together with the preset it came
        // from, if any.
        _store.SaveFile(new FileRouting(_fileKey, layout, _routingPreset));
        ReportStore();
        RoutingAction?.Invoke("kept", _routingPreset);
    }

    /// <summary>What the menu says the buses came from, for the flyout button.</summary>
    private string RoutingWord => _routing switch
    {
        RoutingSource.KeptForFile => "Kept for this file",
        RoutingSource.Preset => "Preset: " + _routingPreset,
        _ => "Automatic",
    };

    private string RoutingTip => _routing switch
    {
        RoutingSource.KeptForFile => "You changed these buses. The change is kept with this file, by its content, so a copy or a moved file opens with it. Click to save it as a preset, apply a preset or go back to automatic.",
        RoutingSource.Preset => "These buses come from the preset \"" + _routingPreset + "\". Click to save, apply another preset or go back to automatic.",
        _ => "These buses were built from the file's own labels and structure; nothing has been changed. Click to apply a preset or save these as one.",
    };

    /// <summary>
    /// The channel count used to match presets. It is the label count when the file has labels,
    /// otherwise the number of strip sources, otherwise 0. Example: an unlabeled 16-track file has
    /// no labels, so 16 strip sources give 16.
    /// </summary>
    private int RoutedChannels => _fileLabels.Count > 0 ? _fileLabels.Count : _stripSources?.Count ?? 0;

    /// <summary>The Routing button: what the current channel-to-bus layout is, and the things Raldenix offers with it.</summary>
    private Button BuildRoutingChip()
    {
        var b = new Button { Margin = new Thickness(0, 0, Tok.Double("Raldenix.Space.Hair", 4), 0), Classes = { "mini" } };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = Tok.Double("Raldenix.Space.Hair", 4) };
        row.Children.Add(new TextBlock { Text = "Routing:", Opacity = 0.6, FontSize = Tok.Size("Raldenix.FontSizeMicro"), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock { Text = RoutingWord, FontSize = Tok.Size("Raldenix.FontSizeMicro"), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock { Text = "▾", Opacity = 0.6, FontSize = Tok.Size("Raldenix.FontSizeMicro"), VerticalAlignment = VerticalAlignment.Center });
        b.Content = row;
        // The accessible name repeats the visible label, so screen readers announce the routing
        // source too.
        AutomationProperties.SetName(b, "Routing: " + RoutingWord);
        ToolTip.SetTip(b, RoutingTip);
        // The menu is built here from the routing state at this moment. Its items and enabled
        // states do not follow later changes until the chip is built again.
        b.Flyout = BuildRoutingMenu();
        return b;
    }

    private MenuFlyout BuildRoutingMenu()
    {
        var menu = new MenuFlyout { Placement = PlacementMode.TopEdgeAlignedRight };
        // Saving needs both a store and a file key. Without them, the item is disabled and its tip
        // explains why.
        var canSave = _store is not null && _fileKey is not null;
        var cantSave = "Routings are not kept for this file: it could not be read for its content key.";
        menu.Items.Add(MenuItem("Save as preset…", canSave
            ? "Save these buses and where each channel goes under a name, to apply to other files with the same channels."
            : cantSave, () => OpenSavePresetForm(), canSave));

        // Without a store, the list is empty and the whole Apply submenu is disabled.
        var presets = _store?.Presets() ?? new List<RoutingPreset>();
        var apply = new MenuItem { Header = "Apply preset", IsEnabled = presets.Count > 0 };
        ToolTip.SetTip(apply, presets.Count > 0
            ? "Replace these buses with a saved preset. Only a preset made for the same number of channels fits."
            : "No presets saved yet.");
        foreach (var p in presets)
        {
            // Presets that do not fit stay listed but disabled, with a tip giving both channel
            // counts.
            var fits = RoutingStore.Fits(p, RoutedChannels);
            var preset = p;
            // The check mark appears only when the buses still match this preset, not merely
            // because they started from it.
            apply.Items.Add(MenuItem(p.Name + "  ·  " + p.Channels + " ch"
                                     + (_routing == RoutingSource.Preset && _routingPreset == p.Name ? "  ✓" : ""),
                fits ? "Apply " + p.Name + ": " + string.Join("; ", RoutingStore.Describe(p.Layout)) + "."
                     : "Does not fit: made for " + p.Channels + " channels; this file has " + RoutedChannels + ".",
                () => ApplyPreset(preset), fits));
        }
        menu.Items.Add(apply);

        // Enabled only when the buses are not automatic and an automatic layout was captured at
        // attach time.
        menu.Items.Add(MenuItem("Revert to automatic",
            "Forget the changes kept for this file and build the buses from its labels again.",
            RevertToAutomatic, _routing != RoutingSource.Automatic && _autoLayout is not null));

        // Shown only for buses that started from a preset that still exists and now differ from
        // it. The preset's own Offer flag is passed on, so overwriting it does not change whether
        // it is offered.
        if (_routing == RoutingSource.KeptForFile && _routingPreset is { } from
            && presets.Any(p => p.Name == from))
            menu.Items.Add(MenuItem("Update preset “" + from + "”",
                "Save these buses over the preset " + from + ", which they started from. Files it was applied to before keep their buses.",
                () => SaveAsPreset(from, presets.First(p => p.Name == from).Offer), true));

        menu.Items.Add(new Separator());
        // Managing presets needs only the store, not a file key.
        menu.Items.Add(MenuItem("Manage presets…", _store is not null ? "Rename, duplicate or delete presets, and choose which are offered for matching files. Presets are shared by every SelreRa app."
            : cantSave, () => OpenPresetsSheet(), _store is not null));
        return menu;
    }

    private void ApplyPreset(RoutingPreset p)
    {
        // The layout and preset name are set before Keep, so Keep saves the new layout and
        // compares it with this preset. Keep raises "kept" and then this method raises "apply", so
        // listeners get two notifications.
        _busLayout = p.Layout;
        _routingPreset = p.Name;
        _offer = null;
        ResetListen();
        MixLog("routing: applied preset " + p.Name + " -> " + Describe(p.Layout));
        Keep("applied " + p.Name);
        RoutingAction?.Invoke("apply", p.Name);
        // RebuildForBuses is called because the bus set itself changed.
        RebuildForBuses();
        ApplyFold();
    }

    /// <summary>Back to the file's own labels, and forget the kept buses so the file does not come back to them.</summary>
    private void RevertToAutomatic()
    {
        // Nothing to return to if no automatic layout was captured.
        if (_autoLayout is null) return;
        // Forgets the kept routing so the next attach does not restore it. _offer is not restored,
        // so no suggestion reappears until the file is attached again.
        if (_fileKey is not null) _store?.ForgetFile(_fileKey);
        _busLayout = _autoLayout;
        _routing = RoutingSource.Automatic;
        _routingPreset = null;
        ResetListen();
        // Any problem from ForgetFile is logged here.
        ReportStore();
        MixLog("routing: reverted to automatic -> " + Describe(_busLayout));
        RoutingAction?.Invoke("revert", null);
        RebuildForBuses();
        ApplyFold();
    }

    /// <summary>
    /// ONE place for saving a preset: the save form and the Routing menu both come to it. The buses are
    /// the current ones, minus any bus made from the mono tracks; the preset keeps the file's labels and
    /// channel count, and the current buses are then kept with the file.
    /// </summary>
    private void SaveAsPreset(string name, bool offer)
    {
        // With no store or no current layout, the call does nothing and logs nothing.
        if (_store is null || _busLayout is not { } current) return;
        // The preset's buses come from RoutingStore.PresetLayout. The log compares bus counts, so
        // any shortfall is reported as buses made from the mono tracks.
        var buses = RoutingStore.PresetLayout(current, _autoLayout);
        // The preset records the routed channel count and a copy of the labels, which are what
        // Fits and Offers later compare against.
        _store.SavePreset(new RoutingPreset(name, RoutedChannels, _fileLabels.ToList(), buses, offer));
        // The name must be set before Keep. Keep saves the full current layout, not the reduced
        // one, so whether it reports Preset depends on Same comparing those two.
        _routingPreset = name;
        MixLog("routing: saved preset " + name + (buses.Buses.Count < current.Buses.Count
               ? " (without " + (current.Buses.Count - buses.Buses.Count) + " bus(es) made from the mono tracks)" : ""));
        Keep("saved preset " + name);
        RoutingAction?.Invoke("save", name);
        // The bus set has not changed, so only the bridge is rebuilt, to show the new source and
        // preset.
        BuildBridge();
    }

    /// <summary>Save the current buses under a name: a flyout from the bus row, with the name, and whether other files' matching channels are offered it.</summary>
    private void OpenSavePresetForm()
    {
        // The flyout anchors to the first DockPanel in the bridge, or to the bridge itself if
        // there is none.
        Control anchor = BusBridge.Children.OfType<DockPanel>().FirstOrDefault() as Control ?? BusBridge;
        var fly = new Flyout { Placement = PlacementMode.Right };
        var col = new StackPanel { Spacing = Tok.Double("Raldenix.Space.Hair", 4), Margin = new Thickness(Tok.Double("Raldenix.Space.Related", 8)), Width = 280 };

        col.Children.Add(new TextBlock { Text = "Save as preset", FontSize = Tok.Size("Raldenix.FontSizeCaption") });
        var name = new TextBox { Text = "", Watermark = "Name, e.g. Broadcast 16-track" };
        ToolTip.SetTip(name, "The preset's name, as the Routing menu shows it.");
        col.Children.Add(name);

        // The summary uses the same PresetLayout as SaveAsPreset. SaveAsPreset recomputes it from
        // the layout current when Save is clicked.
        var layout = _busLayout is { } l ? RoutingStore.PresetLayout(l, _autoLayout) : null;
        var summary = new TextBlock
        {
            Text = (layout?.Buses.Count ?? 0) + " buses, " + RoutedChannels + " channels: " + string.Join(", ", layout?.Buses.Select(b => b.Name) ?? Enumerable.Empty<string>()),
            FontSize = Tok.Size("Raldenix.FontSizeMicro"), Opacity = 0.6, TextWrapping = TextWrapping.Wrap,
        };
        ToolTip.SetTip(summary, "What the preset keeps: each bus (name, format, role, language) and where each channel goes. Buses made from the mono tracks are not kept.");
        col.Children.Add(summary);

        var offer = new CheckBox { Content = "Offer it for files with the same channels", IsChecked = true };
        ToolTip.SetTip(offer, "When a file opens whose channels match this preset, the bus bridge offers it. It is never applied without a click.");
        col.Children.Add(offer);

        var save = new Button { Content = "Save preset", HorizontalAlignment = HorizontalAlignment.Right, Classes = { "go" } };
        ToolTip.SetTip(save, "Save the preset. A preset with the same name is replaced.");
        save.Click += (_, _) =>
        {
            // A blank name becomes "Preset". Any other name is trimmed, so "  Live " is saved as
            // "Live".
            var p = string.IsNullOrWhiteSpace(name.Text) ? "Preset" : name.Text.Trim();
            // The flyout is hidden before saving, and SaveAsPreset then rebuilds the bridge.
            fly.Hide();
            SaveAsPreset(p, offer.IsChecked == true);
        };
        col.Children.Add(save);

        fly.Content = col;
        fly.ShowAt(anchor);
    }

    /// <summary>Open the presets sheet; when it closes, catch up with what it changed and rebuild the bus bridge.</summary>
    private void OpenPresetsSheet()
    {
        // The sheet needs a store and a Window as its top level. Without either, nothing opens.
        if (_store is not { } store || TopLevel.GetTopLevel(this) is not Window window) return;
        RoutingPresetsSheet.Show(window, store, _routingPreset, () =>
        {
            // After the sheet closes, the kept file routing's FromPreset is re-read, so a rename
            // made in the sheet is picked up. With no kept routing, the name is dropped only if no
            // preset of that name remains.
            if (_fileKey is { } key && store.File(key) is { } kept) _routingPreset = kept.FromPreset;
            else if (_routingPreset is not null && store.Presets().All(p => p.Name != _routingPreset)) _routingPreset = null;
            // A Preset source with no preset name left falls back to KeptForFile. Same is not
            // checked again here.
            if (_routing == RoutingSource.Preset && _routingPreset is null) _routing = RoutingSource.KeptForFile;
            ReportStore();
            RoutingAction?.Invoke("presets", null);
            BuildBridge();
        });
    }

    /// <summary>The suggestion a saved preset makes for a file whose buses are automatic: one click applies it, and the automatic buses stay one Revert away. Null with nothing to offer.</summary>
    private Control? BuildPresetSuggestion()
    {
        // No box while an offer is missing or after the source has left Automatic.
        if (_offer is not { } o || _routing != RoutingSource.Automatic) return null;
        var name = o.Preset.Name;

        var box = new Border
        {
            BorderBrush = TokenBrush("Raldenix.InfoBrush") ?? Brushes.Transparent,
            BorderThickness = new Thickness(2, 0, 0, 0),
            Background = TokenBrush("Raldenix.Overlay.White10Brush") ?? Brushes.Transparent,
            CornerRadius = Tok.Radius("Raldenix.RadiusXs"),
            Padding = new Thickness(Tok.Double("Raldenix.Space.Related", 8), Tok.Double("Raldenix.Space.Hair", 4)),
            Margin = new Thickness(0, 0, 0, Tok.Double("Raldenix.Space.Hair", 4)),
        };
        var row = new DockPanel();
        var yes = new Button { Content = "Apply", Margin = new Thickness(Tok.Double("Raldenix.Space.Hair", 4), 0, 0, 0), Classes = { "mini" } };
        ToolTip.SetTip(yes, "Replace these buses with the preset " + name + ". Revert to automatic in the Routing menu undoes it.");
        yes.Click += (_, _) => ApplyPreset(o.Preset);
        // Both buttons dock right, and the first one added sits rightmost. The text is added last,
        // so it fills the space that is left.
        DockPanel.SetDock(yes, Dock.Right);
        var no = new Button { Content = "Not now", Classes = { "mini" } };
        ToolTip.SetTip(no, "Keep the automatic buses for this file. The preset stays saved.");
        // Dismissing clears the offer only in memory, so attaching the file again can offer the
        // preset again.
        no.Click += (_, _) => { _offer = null; RoutingAction?.Invoke("dismiss", name); BuildBridge(); };
        DockPanel.SetDock(no, Dock.Right);
        row.Children.Add(yes);
        row.Children.Add(no);
        var text = new TextBlock
        {
            Text = o.ByCountOnly
                ? "This file's " + RoutedChannels + " tracks are unlabeled. The preset “" + name + "” has " + RoutedChannels + " channels: check it fits before applying."
                : "This file's channels match the preset “" + name + "”.",
            FontSize = Tok.Size("Raldenix.FontSizeCaption"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
        };
        ToolTip.SetTip(text, o.ByCountOnly
            ? "This file names none of its tracks, so only the number of channels could be compared. Listen through the buses after applying; Revert to automatic undoes it."
            : "A saved preset fits this file: the same channels with the same labels, in the same order. Apply it, or keep the automatic buses.");
        row.Children.Add(text);
        box.Child = row;
        return box;
    }
}

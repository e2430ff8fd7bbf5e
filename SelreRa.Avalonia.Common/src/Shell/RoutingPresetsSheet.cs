/*
 * Builds and shows a non-modal window that lists the presets from a RoutingStore and lets the user
 * rename, duplicate or delete the selected one, or switch whether it is offered. Each action calls
 * the store, then Drain shows any problems the store collected, Fill rebuilds the list from
 * store.Presets() and reselects by name, and the caller's changed callback runs. The filling flag
 * is shared by Fill, Refresh and the handlers so that selection and checkbox changes made by code
 * are not taken as user actions. Rows are matched by the preset name kept in each item's Tag, not
 * by index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SelreRa.Core.Audio;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// Manages the routing presets — lists them, renames, duplicates, deletes
/// them, and switches a preset on or off for offering. "Save as preset"
/// adds the current arrangement from the mixer; "Update preset" replaces a
/// preset with the arrangement on screen.
/// </summary>
public static class RoutingPresetsSheet
{
    /// <summary>
    /// Returns the window after showing it; select names the preset to highlight first, and changed
    /// runs after every action that reaches the store.
    /// </summary>
    public static Window Show(Window owner, RoutingStore store,
        string? select, Action changed)
    {
        double gap = Tok.Double("Raldenix.Space.Related", 8);
        double space = Tok.Double("Raldenix.Space.Panel", 16);

        ListBox list = new ListBox { Background = Brushes.Transparent, MaxHeight = 220, SelectionMode = SelectionMode.Single };
        AutomationProperties.SetName(list, "Routing presets");

        Border listBox = new Border { Child = list };
        listBox.Classes.Add("formlist");

        Button rename = Mark("Rename…", "Give this preset another name. Files that started from it follow the new name.");
        Button duplicate = Mark("Duplicate", "Make a copy of this preset, to change without touching the original. The copy is not offered for files until you switch it on.");
        Button delete = Mark("Delete…", "Delete this preset. Files it was applied to keep their buses.");
        // The status line starts hidden, and Say shows it only while it holds text, so an empty
        // message takes no room.
        TextBlock said = Hint("");
        said.IsVisible = false;
        ToolTip.SetTip(said, "What the last action did.");

        StackPanel buses = new StackPanel { Spacing = Tok.Double("Raldenix.Space.Hair", 4) };
        CheckBox offer = new CheckBox { Content = "Offer it for files with matching channels" };
        ToolTip.SetTip(offer, "When a file opens whose channels match this preset " +
            "(the same labels in the same order, or the same count when " +
            "the file names none), the bus bridge offers it. It is never " +
            "applied without a click.");

        StackPanel page = new StackPanel { Spacing = space, Margin = SheetChrome.BodyMargin };
        page.Children.Add(new TextBlock
        {
            Text = "Routing presets are shared by every SelreRa app on this Mac. A preset keeps the buses and where each channel goes.",
            TextWrapping = TextWrapping.Wrap, FontSize = Tok.Size("Raldenix.FontSizeBody"),
        });
        StackPanel presetsGroup = new StackPanel { Spacing = gap };
        presetsGroup.Children.Add(Group("PRESETS"));
        presetsGroup.Children.Add(listBox);
        StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = gap };
        actions.Children.Add(rename);
        actions.Children.Add(duplicate);
        actions.Children.Add(delete);
        presetsGroup.Children.Add(actions);
        page.Children.Add(presetsGroup);
        StackPanel busesGroup = new StackPanel { Spacing = gap };
        busesGroup.Children.Add(Group("BUSES IN THIS PRESET"));
        busesGroup.Children.Add(buses);
        busesGroup.Children.Add(offer);
        busesGroup.Children.Add(Hint("To change where channels go, apply the preset to a file, change the buses in the mixer, then choose Routing › Update preset."));
        page.Children.Add(busesGroup);
        page.Children.Add(said);

        Button done = SheetChrome.DialogButton("Done", isDefault: true, isCancel: true);
        ToolTip.SetTip(done, "Close. Each action has already taken effect.");

        DockPanel surface = new DockPanel();
        StackPanel footer = SheetChrome.Footer(done);
        DockPanel.SetDock(footer, Dock.Bottom);
        surface.Children.Add(footer);
        surface.Children.Add(page);

        Window win = SheetChrome.NewWindow("Routing Presets", 620, surface);
        done.Click += (_, _) => win.Close();

        List<RoutingPreset> presets = new List<RoutingPreset>();
        // While true, selection and checkbox events come from code inside Fill or Refresh, and
        // their handlers must do nothing.
        bool filling = false;

        void Say(string text)
        {
            said.Text = text;
            said.IsVisible = text.Length > 0;
        }

        // Joins all store problems into one status line and clears them so they are not shown
        // again after the next action; with no problems the previous message stays.
        void Drain()
        {
            if (store.Problems.Count > 0)
            {
                Say(string.Join(" ", store.Problems));
                store.Problems.Clear();
            }
        }

        // Chosen reads the name from the selected row's Tag, and Current looks it up in the
        // snapshot from the last Fill, giving null when nothing is selected or the name is gone.
        string? Chosen() => (list.SelectedItem as ListBoxItem)?.Tag as string;
        RoutingPreset? Current() => Chosen() is { } n ? presets.FirstOrDefault(p => p.Name == n) : null;

        // Setting ItemsSource and SelectedItem raises SelectionChanged, so filling suppresses
        // those calls and Refresh runs once at the end. If pick is null or no longer exists, as
        // after a delete, the first row is chosen; with no presets the selection is null.
        void Fill(string? pick)
        {
            filling = true;
            presets = store.Presets();
            list.ItemsSource = presets.Select(p =>
            {
                DockPanel row = new DockPanel();
                // The right-hand summary, e.g. 6 channels, one bus, not offered gives "6 ch · 1
                // bus · not offered"; the plural is picked from the bus count.
                TextBlock count = new TextBlock
                {
                    Text = p.Channels + " ch · " + p.Layout.Buses.Count + (p.Layout.Buses.Count == 1 ? " bus" : " buses") + (p.Offer ? "" : " · not offered"),
                    Opacity = 0.6, Margin = new Thickness(gap, 0, 0, 0),
                };
                DockPanel.SetDock(count, Dock.Right);
                row.Children.Add(count);
                row.Children.Add(new TextBlock { Text = p.Name, TextTrimming = TextTrimming.CharacterEllipsis });
                ListBoxItem item = new ListBoxItem { Content = row, Tag = p.Name };
                ToolTip.SetTip(item, p.Name + ": " + string.Join("; ", RoutingStore.Describe(p.Layout)) + ".");
                return item;
            }).ToList();
            list.SelectedItem = list.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag as string == pick)
                ?? list.Items.OfType<ListBoxItem>().FirstOrDefault();
            filling = false;
            Refresh();
        }

        void Refresh()
        {
            RoutingPreset? p = Current();
            // All four controls depend on a selected preset, so an empty list disables them
            // together.
            rename.IsEnabled = duplicate.IsEnabled = delete.IsEnabled = offer.IsEnabled = p != null;
            buses.Children.Clear();
            foreach (string line in p is null ? new List<string>() : RoutingStore.Describe(p.Layout))
            {
                TextBlock t = new TextBlock { Text = line, FontSize = Tok.Size("Raldenix.FontSizeCaption"), TextWrapping = TextWrapping.Wrap };
                ToolTip.SetTip(t, "A bus of this preset: its name, format, role, language and the channels it takes.");
                buses.Children.Add(t);
            }

            // Only reached when the list is empty or nothing is selected, and it replaces the bus
            // lines with a pointer to the mixer.
            if (p is null)
            {
                buses.Children.Add(Hint("No presets yet. In the mixer, choose Routing › Save as preset."));
            }

            // Setting IsChecked raises IsCheckedChanged, and the guard keeps that handler from
            // writing the shown value back to the store.
            filling = true;
            offer.IsChecked = p?.Offer ?? false;
            filling = false;
        }

        list.SelectionChanged += (_, _) => { if (!filling) Refresh(); };
        // Writes the new offer state, then refills with the same name so the row's "not offered"
        // note updates and the selection stays put.
        offer.IsCheckedChanged += (_, _) =>
        {
            if (filling || Current() is not { } p)
            {
                return;
            }

            store.SetOffer(p.Name, offer.IsChecked == true);
            Drain();
            Fill(p.Name);
            changed();
        };

        duplicate.Click += (_, _) =>
        {
            if (Current() is not { } p)
            {
                return;
            }

            // A null result means no copy was made, so the original stays selected and no
            // confirmation is shown, leaving any problem text from Drain visible.
            string? made = store.DuplicatePreset(p.Name);
            Drain();
            Fill(made ?? p.Name);
            changed();
            if (made != null)
            {
                Say("Duplicated as “" + made + "”. The copy is not offered for files until you switch it on.");
            }
        };

        rename.Click += async (_, _) =>
        {
            if (Current() is not { } p)
            {
                return;
            }

            // A small modal is built in place; go becomes true only through the Rename button, so
            // Cancel or closing the window leaves the name unchanged.
            TextBox box = new TextBox { Text = p.Name, Margin = SheetChrome.BodyMargin };
            ToolTip.SetTip(box, "The preset's new name.");
            Button cancel = SheetChrome.DialogButton("Cancel", isCancel: true);
            Button apply = SheetChrome.DialogButton("Rename", isDefault: true);
            Window w = SheetChrome.NewWindow("Rename Preset", 460,
                new StackPanel { Children = { box, SheetChrome.Footer(cancel, apply) } });
            bool go = false;
            cancel.Click += (_, _) => w.Close();
            apply.Click += (_, _) => { go = true; w.Close(); };
            await w.ShowDialog(win);

            // Trimmed text that is empty or equal to the current name ends the action without a
            // store call or message.
            string newName = (box.Text ?? "").Trim();
            if (!go || newName.Length == 0 || newName == p.Name)
            {
                return;
            }

            // A false result is reported as a name clash, after Drain has run.
            if (!store.RenamePreset(p.Name, newName))
            {
                Drain();
                Say("Not renamed: a preset called “" + newName + "” already exists.");
                return;
            }

            Drain();
            Fill(newName);
            changed();
            // p still holds the old name here, which the message uses.
            Say("Renamed “" + p.Name + "” to “" + newName + "”.");
        };

        delete.Click += async (_, _) =>
        {
            if (Current() is not { } p)
            {
                return;
            }

            // The answer is the index of the pressed button in this array, so 1 means Delete;
            // Cancel or any other result leaves the preset.
            int answer = await AskSheet.ShowAsync(win, "Delete Preset",
                "Delete the preset “" + p.Name + "”? Files it was applied to keep their buses. This cannot be undone.",
                new[] { new AskButton("Cancel", IsCancel: true), new AskButton("Delete", Destructive: true) });
            if (answer != 1)
            {
                return;
            }

            store.DeletePreset(p.Name);
            Drain();
            // Passing null selects the first remaining preset, or shows the empty hint when none
            // are left.
            Fill(null);
            changed();
            Say("Deleted “" + p.Name + "”.");
        };

        // The list is filled before the window appears so the first selection and bus lines are
        // ready on show.
        Fill(select);
        win.Show(owner);
        return win;
    }

    /// <summary>
    /// The formhint class carries the hint styling; text wraps to the sheet's width.
    /// </summary>
    internal static TextBlock Hint(string text)
    {
        TextBlock t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        t.Classes.Add("formhint");
        return t;
    }

    /// <summary>
    /// Section heading styled through the formgroup class.
    /// </summary>
    internal static TextBlock Group(string text)
    {
        TextBlock t = new TextBlock { Text = text };
        t.Classes.Add("formgroup");
        return t;
    }

    /// <summary>
    /// A plain button with its tooltip set, used for the three preset actions.
    /// </summary>
    internal static Button Mark(string label, string tip)
    {
        Button b = new Button { Content = label };
        ToolTip.SetTip(b, tip);
        return b;
    }
}

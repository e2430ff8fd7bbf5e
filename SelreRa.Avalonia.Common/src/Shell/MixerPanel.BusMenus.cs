using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SelreRa.Core.Audio;

namespace SelreRa.Avalonia.Common.Shell;

public partial class MixerPanel : UserControl
{
    // The head of the bus bridge: the BUSES caption, with the routing chip and the +Bus entry docked
    // to its right.
    private Control BuildBridgeHead()
    {
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, Tok.Double("Raldenix.Space.Hair", 4)) };

        var add = new Button { Content = "+ Bus" };
        add.Classes.Add("mini");
        // The DockPanel docks in child order, so +Bus is added before the routing chip to sit at
        // the far right; the caption, added last, fills what is left.
        DockPanel.SetDock(add, Dock.Right);
        ToolTip.SetTip(add, "Add a bus: give it a name, a format and a role, then send channels to it from their bus rules.");
        add.Flyout = BuildAddBusForm();
        head.Children.Add(add);

        var routing = BuildRoutingChip();
        DockPanel.SetDock(routing, Dock.Right);
        head.Children.Add(routing);

        var cap = new TextBlock { Text = "BUSES", VerticalAlignment = VerticalAlignment.Center, FontSize = Tok.Size("Raldenix.FontSizeMicro") };
        cap.Classes.Add("eyebrow");
        head.Children.Add(cap);
        return head;
    }

    // The +Bus form - a popup from the bridge header: name, format, role, a confirm. The bus starts
    // empty; channels reach it from their bus rules.
    private Flyout BuildAddBusForm()
    {
        var flyout = new Flyout { Placement = PlacementMode.Top };
        var panel = new StackPanel { Spacing = Tok.Double("Raldenix.Space.Hair", 4), Margin = new Thickness(Tok.Double("Raldenix.Space.Related", 8)), Width = 240 };
        var name = new TextBox { Text = UniqueName("New bus"), Watermark = "Name" };
        ToolTip.SetTip(name, "The bus's name, as the bridge, the loudness and the report show it.");
        var fmt = new ComboBox { ItemsSource = Formats.Select(f => f.Label).ToList(), SelectedIndex = 1, HorizontalAlignment = HorizontalAlignment.Stretch };
        ToolTip.SetTip(fmt, "The bus's format: which channels it has.");
        var role = new ComboBox { ItemsSource = Roles.Select(r => r.Item1).ToList(), SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        ToolTip.SetTip(role, "What the bus is: a program mix (measured and judged), a stem such as M&E (measured and judged), an accessibility mix (measured, not judged) or other (not measured).");
        var go = new Button { Content = "Add bus", HorizontalAlignment = HorizontalAlignment.Right };
        go.Classes.Add("go");
        ToolTip.SetTip(go, "Add the bus. It starts empty: send channels to it from their bus rules.");
        go.Click += (_, _) =>
        {
            if (_busLayout is not { } layout) return;
            // The name is made unique again here, at confirm time, since buses may have been added
            // while the form was open.
            var bus = new AudioBus(UniqueName(string.IsNullOrWhiteSpace(name.Text) ? "New bus" : name.Text.Trim()),
                Formats[Math.Max(0, fmt.SelectedIndex)].C, Roles[Math.Max(0, role.SelectedIndex)].Item2, false);
            flyout.Hide();
            // The new bus has no assignments; channels reach it only through their bus rules.
            Edit(layout with { Buses = layout.Buses.Append(bus).ToList() }, "added " + bus.Name);
        };
        panel.Children.Add(new TextBlock { Text = "Add a bus", FontSize = Tok.Size("Raldenix.FontSizeCaption") });
        panel.Children.Add(name);
        panel.Children.Add(fmt);
        panel.Children.Add(role);
        panel.Children.Add(go);
        flyout.Content = panel;
        return flyout;
    }

    // The bus's context menu: rename, format, role, language, layout confirm, a bus from the soloed
    // channels, delete. Each pick is an Edit.
    private MenuFlyout BuildBusMenu(AudioBus bus)
    {
        MenuItem Item(string header, string tip, Action act)
        {
            var item = new MenuItem { Header = header };
            ToolTip.SetTip(item, tip);
            item.Click += (_, _) => act();
            return item;
        }

        // Swap the bus for its edited self; its channels follow it, save those on a seat it no longer has.
        void Apply(AudioBus next, string what)
        {
            if (_busLayout is not { } layout) return;
            // Assignments on this bus survive only if the edited format still has their seat; they
            // are renamed to the new bus name, so a rename keeps every channel and a format change
            // drops the ones left seatless.
            var assignments = layout.Assignments
                .Where(a => a.BusName != bus.Name || next.Config.Channels.Contains(a.BusChannel))
                .Select(a => a.BusName == bus.Name ? new BusAssignment(a.SourceIndex, next.Name, a.BusChannel) : a)
                .ToList();
            // Buses are matched by the old name, so this must run before anything else renames the
            // bus in the layout.
            Edit(layout with { Buses = layout.Buses.Select(b => b.Name == bus.Name ? next : b).ToList(), Assignments = assignments }, what);
        }

        var menu = new MenuFlyout();
        menu.Items.Add(Item("Rename…", "Give this bus another name.",
            () => OpenTextForm(bus, "Rename " + bus.Name, bus.Name, s =>
            {
                var name = UniqueNameExcept(s, bus.Name);
                Apply(bus with { Name = name }, "renamed " + bus.Name + " to " + name);
            })));

        var format = new MenuItem { Header = "Format" };
        ToolTip.SetTip(format, "Change which channels the bus has. A channel on a seat the new format does not have goes nowhere.");
        foreach (var (label, c) in Formats)
            format.Items.Add(Item(label + (bus.Config.Label == c.Label ? "  ✓" : ""), "Make " + bus.Name + " " + label + ".",
                () => Apply(bus with { Config = c }, bus.Name + " is now " + label)));
        menu.Items.Add(format);

        var roleMenu = new MenuItem { Header = "Role" };
        ToolTip.SetTip(roleMenu, "What the bus is, which decides whether its loudness is judged.");
        foreach (var (label, r) in Roles)
            roleMenu.Items.Add(Item(label + (bus.Role == r ? "  ✓" : ""), "Make " + bus.Name + " a " + label.ToLowerInvariant() + " bus.",
                () => Apply(bus with { Role = r }, bus.Name + " is now a " + label + " bus")));
        menu.Items.Add(roleMenu);

        menu.Items.Add(Item("Language…", "The language of this bus (e.g. eng, en-US), as the loudness and the report name it.",
            () => OpenTextForm(bus, "Language of " + bus.Name, bus.Language ?? "",
                s => Apply(bus with { Language = s.Trim() }, bus.Name + " is in " + s.Trim()))));
        // Confirm is offered only for an assumed bus; once confirmed it drops out of the menu.
        if (bus.Assumed)
            menu.Items.Add(Item("Confirm layout", "Say this bus is what it shows: it is no longer assumed, and its loudness can be judged.",
                () => Apply(bus with { Assumed = false }, "confirmed " + bus.Name)));
        // Only a stem offers this, as its channels sum to both sides one by one rather than
        // folding as seats.
        if (bus.Role == BusRole.Stem)
            menu.Items.Add(Item("Make bus from soloed", "Make a new bus from this bus's soloed channels, in strip order (2 soloed make a stereo bus, 6 a 5.1). They leave this bus.",
                () => MakeFromSoloed(bus)));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Delete bus", "Delete this bus. Its channels go nowhere, or back to the mono tracks if that is where they came from.",
            () => DeleteBus(bus)));
        return menu;
    }

    // A popup to type a bus's name or language.
    private void OpenTextForm(AudioBus bus, string title, string value, Action<string> apply)
    {
        // Anchor to the bus's row on the bridge; the fallback is the bridge.
        var anchor = BusBridge.Children.OfType<Grid>().FirstOrDefault(g =>
                g.Children.OfType<TextBlock>().Any(t => t.Text == bus.Name)) as Control ?? BusBridge;
        var flyout = new Flyout { Placement = PlacementMode.Top };
        var box = new TextBox { Text = value, Width = 220 };
        ToolTip.SetTip(box, title);
        var ok = new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Right };
        ok.Classes.Add("go");
        ToolTip.SetTip(ok, title);
        ok.Click += (_, _) => { flyout.Hide(); apply(box.Text ?? ""); };
        var panel = new StackPanel { Spacing = 4, Margin = new Thickness(8) };
        panel.Children.Add(new TextBlock { Text = title, FontSize = Tok.Size("Raldenix.FontSizeCaption") });
        panel.Children.Add(box);
        panel.Children.Add(ok);
        flyout.Content = panel;
        // Shown on a later dispatcher turn so the menu that opened this form has closed first.
        Dispatcher.UIThread.Post(() => flyout.ShowAt(anchor));
    }

    private string UniqueNameExcept(string want, string self)
    {
        // A blank entry keeps the current name; the bus's own name is left out of the taken set so
        // renaming to itself is not suffixed.
        want = string.IsNullOrWhiteSpace(want) ? self : want.Trim();
        var taken = _busLayout!.Buses.Where(b => b.Name != self).Select(b => b.Name).ToHashSet(StringComparer.Ordinal);
        var name = want; var n = 2;
        while (taken.Contains(name)) name = want + " " + n++;
        return name;
    }

    // The eject: turn the bus's soloed channels into ANOTHER bus - strips in the source's order, so
    // 1 soloed makes a mono bus, 2 a stereo bus, 6 a 5.1 (any other count, a user format). They
    // move out of the source bus. Named "New bus"; the menu's Rename names it after.
    private void MakeFromSoloed(AudioBus from)
    {
        if (_busLayout is not { } layout) return;
        // A strip counts only when it is soloed and its source already feeds this bus; strips
        // soloed on other buses are ignored.
        var soleds = Enumerable.Range(0, StripCount).Where(i => Mixer.GetSolo(i)
            && layout.Assignments.Any(a => a.SourceIndex == SourceOf(i) && a.BusName == from.Name)).ToList();
        if (soleds.Count == 0) { MixLog("buses: no soloed channel in " + from.Name + " to make a bus from"); return; }
        var n = soleds.Count;
        var fmt = n == 1 ? SoundfieldConfig.Mono : n == 2 ? SoundfieldConfig.Stereo
            : n == 6 ? SoundfieldConfig.Five1 : n == 7 ? SoundfieldConfig.Six1
            : n == 8 ? SoundfieldConfig.Seven1Ds : SoundfieldConfig.User(n + "-channel", Enumerable.Range(1, n).Select(k => k.ToString()).ToArray());
        // A one-channel result is made a stem, any wider one a program mix; the Role menu can
        // change it after.
        var bus = new AudioBus(UniqueName("New bus"), fmt, fmt.Count == 1 ? BusRole.Stem : BusRole.Programme, false);
        var srcs = soleds.Select(SourceOf).ToList();
        // Only the soloed sources' seats on the source bus are dropped; their assignments to other
        // buses stay.
        var assignments = layout.Assignments.Where(a => !(a.BusName == from.Name && srcs.Contains(a.SourceIndex))).ToList();
        // Seats are filled in strip order: the k-th soloed strip takes the format's k-th channel,
        // so with 2 soloed the lower strip lands on the first stereo channel.
        for (int k = 0; k < n; k++) assignments.Add(new BusAssignment(srcs[k], bus.Name, fmt.Channels[k]));
        var next = layout with { Buses = layout.Buses.Append(bus).ToList(), Assignments = assignments };
        Edit(next, "made " + bus.Name + " (" + fmt.Label + ") from " + n + " soloed in " + from.Name);
    }

    // Delete: the bus goes, and its channels go back to the mono tracks if that bus exists and has
    // their seat free, else nowhere.
    private void DeleteBus(AudioBus bus)
    {
        if (_busLayout is not { } layout) return;
        var srcs = layout.Assignments.Where(a => a.BusName == bus.Name).Select(a => a.SourceIndex).ToList();
        var rest = layout.Assignments.Where(a => a.BusName != bus.Name).ToList();
        int moved = 0;
        // The name check keeps a deleted "Mono tracks" bus from taking its own channels back.
        var mono = layout.Buses.FirstOrDefault(b => b.Name == "Mono tracks" && b.Name != bus.Name);
        if (mono is not null)
            foreach (var s in srcs)
                if (!rest.Any(a => a.SourceIndex == s) && mono.Config.Channels.Contains(s.ToString())
                    && !rest.Any(a => a.BusName == mono.Name && a.BusChannel == s.ToString()))
                { rest.Add(new BusAssignment(s, mono.Name, s.ToString())); moved++; }
        // The bus's listen state is dropped with it so a later bus given the same name does not
        // inherit it.
        _listen.Remove(bus.Name);
        // Counted after the mono pass, so sources moved back are not also reported as going
        // nowhere.
        var gone = srcs.Count(s => !rest.Any(a => a.SourceIndex == s));
        Edit(layout with { Buses = layout.Buses.Where(b => b.Name != bus.Name).ToList(), Assignments = rest },
            "deleted " + bus.Name
            + (moved > 0 ? "; " + moved + " back to the mono tracks" : "")
            + (gone > 0 ? "; " + gone + " now go nowhere" : ""));
    }

    private string LegsOf(AudioBus bus) => string.Join(", ", bus.Config.Channels.Select(ch =>
        int.TryParse(ch, out int n) && n >= 1 && n <= MixerController.MaxTracks ? NameOf(n - 1) : ch));

    // How the bus reaches the output stereo pair: a stem sums each channel to both sides; any other
    // bus folds its seats (mono: both sides; stereo: as is; surround: the stereo fold).
    private static string FoldOf(AudioBus bus) => bus.Role == BusRole.Stem
        ? "each → L+R"
        : bus.Config.Count switch
        {
            1 => "M → L+R",
            2 => "direct",
            _ => "Lo/Ro → Stereo"
        };

    // Each bridge bar shows the loudest meter of the channels it carries; its light shows whether any
    // of them is over.
    private void UpdateBridge()
    {
        if (_bridgeRows.Count == 0 || _busLayout is null) return;
        var n = StripCount;
        foreach (var (bus, bar, lit) in _bridgeRows)
        {
            double level = 0;
            bool over = false;
            // A strip counts if any of its assignments feeds this bus, so a channel routed to two
            // buses lights both.
            for (int i = 0; i < n; i++)
                if (AssignsOf(i).Any(x => x.BusName == bus.Name))
                {
                    level = Math.Max(level, _meterShown[i]);
                    over |= _over[i];
                }
            // Level is taken as 0..1 here, filling the 64-pixel bar; 0.5 gives a 32-pixel bar.
            bar.Width = 64 * level;
            // An unlit over light stays faintly visible at 0.15 rather than vanishing.
            lit.Opacity = over ? 1 : 0.15;
        }
    }

    // A channel's state light: red when muted, amber when soloed. Its Tag repaints it.
    private Control BuildStatePip(int ch)
    {
        var pip = new Border { Width = 6, Height = 6, CornerRadius = Tok.Radius("Raldenix.RadiusPill"), HorizontalAlignment = HorizontalAlignment.Left };
        StateDisplay(pip, ch);
        // Callers repaint the light by invoking this Tag action after a mute or solo change.
        pip.Tag = new Action(() => StateDisplay(pip, ch));
        ToolTip.SetTip(pip, NameOf(ch) + ": red when muted, amber when soloed. Switch Compact off to change them.");
        return pip;
    }

    public event Action<string, string>? RoutingAction;
}

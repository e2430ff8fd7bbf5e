using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using SelreRa.Core.Audio;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>The bus controls of the mixing surface: a bus header over each strip, the flyout that
/// assigns a strip's channel to buses, and the bus bridge with one row per bus.</summary>
public partial class MixerPanel : UserControl
{
    /// <summary>The strip's bus header: the channels it sends to besides its own, a rule with one
    /// segment per bus in that bus's hue (half opacity where the channel is the strip's own), and the
    /// name, with a disclosure arrow outside compact mode. Clicking it opens the assignment flyout.</summary>
    private Control BuildBusHeader(int strip, TextBlock nameTb, double width)
    {
        if (!HasBuses) return null;
        var assigns = AssignsOf(strip);
        string own = NameOf(strip).TrimEnd('?');
        // The note above the rule lists the channels other than the strip's own.
        var others = assigns.Where(x => !string.Equals(x.BusChannel, own, StringComparison.Ordinal)).ToList();
        var stripNote = new TextBlock
        {
            Text = string.Join("/", others.Select(x => x.BusChannel)),
            FontSize = Tok.Size("Raldenix.FontSizeMicro"), Height = 8, LineHeight = 8,
            TextAlignment = TextAlignment.Center,
            Foreground = others.Count > 0 ? HueBrush(others[0].BusName) : Brushes.Transparent,
        };
        var bar = new Grid { Height = 4, Margin = new Thickness(0, 0, 0, Tok.Double("Raldenix.Space.Hair", 4)) };
        // ThemeKeys: Raldenix.Bus.NoneBrush (its flat fallback is Transparent)
        var segs = new List<(Border Seg, double Opacity)>();
        // With no assignment, one flat segment fills the bar and there are no column definitions.
        // segs stays empty, so the hover handlers do nothing to it.
        if (assigns.Count == 0)
            bar.Children.Add(new Border { CornerRadius = Tok.Radius("Raldenix.RadiusPill"), Background = TokenBrush("Raldenix.Bus.NoneBrush") ?? Brushes.Transparent });
        else
            foreach (var a in assigns.OrderBy(x => HueOf(x.BusName)))
            {
                bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                // A seat on the strip's own channel is drawn at half opacity. Hover raises it to
                // 1, and PointerExited restores the stored value.
                double opacity = string.Equals(a.BusChannel, own, StringComparison.Ordinal) ? .5 : 1;
                var seg = new Border { CornerRadius = Tok.Radius("Raldenix.RadiusPill"), Background = HueBrush(a.BusName), Opacity = opacity };
                // Each segment goes into the column just added, so n assignments give n equal star
                // columns.
                Grid.SetColumn(seg, bar.ColumnDefinitions.Count - 1);
                bar.Children.Add(seg);
                segs.Add((seg, opacity));
            }
        Control nameRun = nameTb;
        // Outside compact mode the name takes its content's width and is followed by a disclosure arrow.
        if (!_compact)
        {
            // NaN is Avalonia's auto size, so the name drops any fixed width and sizes to its text
            // beside the caret.
            nameTb.Width = double.NaN;
            var caret = new TextBlock { Text = "\u2009▾", FontSize = Tok.Size("Raldenix.FontSizeMicro"), Opacity = 0.45, VerticalAlignment = VerticalAlignment.Center };
            nameRun = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Children = { nameTb, caret } };
        }
        var body = new StackPanel { Spacing = 0, Children = { stripNote, bar, nameRun } };
        var chip = new Border { Child = body, Width = width, HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = Tok.Radius("Raldenix.RadiusXs"), Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand) };
        // ThemeKeys: Raldenix.Overlay.White10Brush (its flat fallback is Transparent)
        chip.PointerEntered += (_, _) =>
        {
            chip.Background = TokenBrush("Raldenix.Overlay.White10Brush") ?? Brushes.Transparent;
            foreach (var (seg, _) in segs) seg.Opacity = 1;
        };
        chip.PointerExited += (_, _) =>
        {
            chip.Background = Brushes.Transparent;
            foreach (var (seg, opacity) in segs) seg.Opacity = opacity;
        };
        ToolTip.SetTip(chip, assigns.Count == 0
            ? own + " goes to no bus: it is not heard and not measured. Click to choose a bus."
            : own + " goes to " + string.Join("; ", assigns.Select(x => x.BusName + " " + x.BusChannel)) + ". Click to change its buses.");
        // Handled stops the press from also reaching controls under the chip.
        chip.PointerPressed += (_, e) => { OpenAssign(strip, chip); e.Handled = true; };
        // The chip is recorded only when strip falls within _busRules. Any other index still gets
        // a working header.
        if (strip < _busRules.Length) _busRules[strip] = chip;
        return chip;
    }

    /// <summary>A 13 px spacer in the place of a bus header, only when there are buses.</summary>
    private Control BusRuleSpacer() => HasBuses ? new Border { Height = 13 } : null;

    /// <summary>The assignment flyout: per bus a toggle for each of its channels, and Nowhere to take
    /// the channel out of every bus. Closing it without a change raises <see cref="Sent"/> with null.</summary>
    private void OpenAssign(int strip, Control anchor)
    {
        // With no layout there is nothing to assign, and no flyout opens.
        if (_busLayout == null) return;
        int src = SourceOf(strip);
        var panel = new StackPanel { Margin = new Thickness(Tok.Double("Raldenix.Space.Related", 8)), Spacing = Tok.Double("Raldenix.Space.Hair", 4), Children =
        {
            // ThemeKeys: eyebrow heading - a short title names the action
            new TextBlock { Text = NameOf(strip).TrimEnd('?') + " (source " + src + ") goes to", FontSize = Tok.Size("Raldenix.FontSizeCaption"),
                Classes = { "eyebrow" } },
        } };
        var flyout = new Flyout { Placement = PlacementMode.Bottom };
        var squares = new List<(ToggleButton Chip, string Bus, string Channel)>();
        bool changed = false;
        foreach (var bus in _busLayout.Buses)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = Tok.Double("Raldenix.Space.Hair", 4) };
            var head = new TextBlock { Text = bus.Name, Width = 150, FontSize = Tok.Size("Raldenix.FontSizeCaption"),
                Foreground = HueBrush(bus.Name), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            ToolTip.SetTip(head, bus.Name + " (" + bus.Config.Label + (bus.Assumed ? ", assumed" : "") + ")");
            row.Children.Add(head);
            foreach (string c in bus.Config.Channels)
            {
                // Copies taken per iteration, so the Click lambda below keeps this bus and
                // channel.
                var b0 = bus.Name; var l0 = c;
                var p = new ToggleButton { Content = c, MinWidth = 24, Height = 18 }; p.Classes.Add("viewseg");
                var existing = _busLayout.Assignments.FirstOrDefault(a => a.SourceIndex == src
                    && string.Equals(a.BusName, b0, StringComparison.Ordinal) && string.Equals(a.BusChannel, l0, StringComparison.Ordinal));
                ToolTip.SetTip(p, "Send " + NameOf(strip).TrimEnd('?') + " to " + b0 + " " + l0 + " (click again to take it out of " + b0 + ")."
                    + (existing != null ? " Source " + existing.SourceIndex + " is there now." : ""));
                p.Click += (_, _) =>
                {
                    // This is checked before the edit, against the current layout. It is true when
                    // this source already holds this bus and channel, and it picks the wording of
                    // the log and keep entry.
                    bool toNowhere = _busLayout.Assignments.FirstOrDefault(as_ => as_.SourceIndex == src
                        && string.Equals(as_.BusName, b0, StringComparison.Ordinal) && string.Equals(as_.BusChannel, l0, StringComparison.Ordinal)) != null;
                    // The squares list is built in this loop. A click fires after every toggle
                    // exists, so this sees the checked channels of the same bus, including the one
                    // just toggled.
                    var sel = squares.Where(s => s.Bus == b0 && s.Chip.IsChecked == true).Select(s => s.Channel).ToList();
                    // A null from Send means no seat is left in this bus. The code then tries
                    // Remove for the source. If that is null too, nothing changes and the flyout
                    // stays open.
                    var next = BusAssignmentEdits.Send(_busLayout, src, b0, sel, l0, NameOf(strip).TrimEnd('?'));
                    if (next == null) next = BusAssignmentEdits.Remove(_busLayout, src);
                    if (next != null) { changed = true; Edit(next, toNowhere ? NameOf(strip).TrimEnd('?') + " goes back to " + b0 : NameOf(strip).TrimEnd('?') + " to " + b0 + " " + l0); flyout.Hide(); }
                };
                squares.Add((p, b0, l0));
                row.Children.Add(p);
            }
            panel.Children.Add(row);
        }
        var nowhere = new ToggleButton { Content = "Nowhere", Height = 18, HorizontalAlignment = HorizontalAlignment.Left };
        nowhere.Classes.Add("viewseg");
        ToolTip.SetTip(nowhere, "Take this channel out of every bus: it is not heard and not measured.");
        nowhere.Click += (_, _) => { var next = BusAssignmentEdits.Remove(_busLayout, src); if (next != null) { changed = true; Edit(next, NameOf(strip).TrimEnd('?') + " removed from its bus"); flyout.Hide(); } };
        // Nowhere has null for its bus and channel. The bus filter at the channel toggles never
        // selects it.
        squares.Add((nowhere, null, null));
        panel.Children.Add(nowhere);
        panel.Children.Add(new TextBlock { Text = "One seat in each bus; choose in another bus to send this channel there too.",
            FontSize = Tok.Size("Raldenix.FontSizeMicro"), Opacity = 0.6, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 });
        // Each toggle shows whether this source holds that seat now; Nowhere, whether it holds none.
        void Refresh()
        {
            foreach (var (chip, bus, channel) in squares)
                chip.IsChecked = bus is null
                    ? !_busLayout.Assignments.Any(a => a.SourceIndex == src)
                    : _busLayout.Assignments.Any(a => a.SourceIndex == src
                        && string.Equals(a.BusName, bus, StringComparison.Ordinal) && string.Equals(a.BusChannel, channel, StringComparison.Ordinal));
        }
        // Refresh runs once the toggles exist and before the flyout shows.
        Refresh();
        flyout.Content = panel;
        // Sent is raised with null only when the flyout closes without an edit. Each successful
        // click sets changed before hiding the flyout, so that close raises nothing.
        flyout.Closed += (_, _) => { if (!changed) Sent?.Invoke(null); };
        flyout.ShowAt(anchor);
    }
    /// <summary>The bus bridge, one row per bus: a hue rule, the name, the format and fold, a presence
    /// meter, an over light, a Listen toggle and a settings menu. Shown only when there are buses and
    /// the Buses button is checked.</summary>
    private void BuildBridge()
    {
        // _bridgeRows is cleared together with the rows. It holds only (bus, meterFill,
        // firingLight) of the rows now shown, and it stays empty while the bridge is hidden.
        BusBridge.Children.Clear();
        _bridgeRows.Clear();
        BusBridge.IsVisible = HasBuses && BusesBtn.IsChecked == true;
        // The pattern copies _busLayout into a non-null local for the loop. The early return
        // leaves the bridge empty and hidden.
        if (!BusBridge.IsVisible || _busLayout is not { } layout) return;
        BusBridge.Children.Add(BuildBridgeHead());
        var suggestion = BuildPresetSuggestion();
        if (suggestion != null) BusBridge.Children.Add(suggestion);
        foreach (var bus in layout.Buses)
        {
            // The columns are rule (4), name (*), format and fold (Auto), meter (64), over light
            // (12), Listen (Auto) and settings (Auto). The Grid.SetColumn indices below rely on
            // this order.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("4,*,Auto,64,12,Auto,Auto"),
                Height = ChipWidth,
            };
            // A 3 px bus-hue rule at the row's left.
            row.Children.Add(new Border
            {
                Width = 3, Height = 12, CornerRadius = Tok.Radius("Raldenix.RadiusXs"), Background = HueBrush(bus.Name),
                VerticalAlignment = VerticalAlignment.Center,
            });
            var name = new TextBlock { Text = bus.Name, FontSize = Tok.Size("Raldenix.FontSizeCaption"), VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(Tok.Double("Raldenix.Space.Hair", 4), 0, Tok.Double("Raldenix.Space.Related", 8), 0) };
            ToolTip.SetTip(name, bus.Name + ": " + LegsOf(bus) + (bus.Assumed ? ". Assumed: nothing in the file declares this bus." : "."));
            Grid.SetColumn(name, 1);
            row.Children.Add(name);
            var legs = new TextBlock { Text = bus.Config.Label + (bus.Assumed ? " · assumed" : "") + " · " + FoldOf(bus),
                FontSize = Tok.Size("Raldenix.FontSizeMicro"), Opacity = .6, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, Tok.Double("Raldenix.Space.Related", 8), 0) };
            ToolTip.SetTip(legs, "The bus's soundfield, and how it reaches this Mac's output (stage 2): " + FoldOf(bus) + ".");
            Grid.SetColumn(legs, 2);
            row.Children.Add(legs);

            // Presence meter: a faint track with the level filled in the meter gradient.
            var meterTrack = new Panel { Height = 3, VerticalAlignment = VerticalAlignment.Center };
            // ThemeKeys: Raldenix.Overlay.White10Brush (its flat fallback is Transparent)
            meterTrack.Children.Add(new Border { Background = TokenBrush("Raldenix.Overlay.White10Brush") ?? Brushes.Transparent, CornerRadius = Tok.Radius("Raldenix.RadiusXs") });
            // The width starts at 0, so the meter shows no level until it is set from outside this
            // method.
            var meterFill = new Border { Background = MeterGradient, HorizontalAlignment = HorizontalAlignment.Left, Width = 0, CornerRadius = Tok.Radius("Raldenix.RadiusXs") };
            meterTrack.Children.Add(meterFill);
            ToolTip.SetTip(meterTrack, "Presence: the loudest of this bus's channels now, on the meters' scale.");
            Grid.SetColumn(meterTrack, 3);
            row.Children.Add(meterTrack);

            // Over light, dim until lit.
            var firingLight = new Border { Width = 6, Height = 6, CornerRadius = Tok.Radius("Raldenix.RadiusPill"), Background = TokenBrush("Raldenix.ErrorBrush") ?? Brushes.Transparent, Opacity = .15, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(firingLight, "Over: lights when a channel of this bus has gone over, as the strips' over lights do.");
            Grid.SetColumn(firingLight, 4);
            row.Children.Add(firingLight);

            var listen = new ToggleButton { Content = "Listen", IsChecked = _listen.Contains(bus.Name) };
            listen.Classes.Add("mini");
            ToolTip.SetTip(listen, "Hear this bus, folded to the output as the row says. One bus at a time: switching one on switches the last off; hold Cmd or Shift to add a bus. A soloed channel outside the heard buses is heard on its own.");
            string busName = bus.Name;
            // Remember the modifier at press, for the Click that follows.
            listen.AddHandler(InputElement.PointerPressedEvent, (_, e) => _listenAdds = (e.KeyModifiers & (KeyModifiers.Meta | KeyModifiers.Shift)) != 0, RoutingStrategies.Tunnel);
            listen.Click += (_, _) =>
            {
                if (listen.IsChecked == true)
                {
                    // With no modifier, listening is exclusive. Every other bus is dropped before
                    // this one is added.
                    if (!_listenAdds) _listen.Clear();
                    _listen.Add(busName);
                }
                else _listen.Remove(busName);
                _listenAdds = false;
                // A copy is passed, so later changes to _listen do not show up in a list a handler
                // keeps.
                ListenChanged?.Invoke(_listen.ToList());
                ApplyFold();
                // The bridge is rebuilt so every row's Listen toggle shows _listen again. After a
                // plain click, the toggle of the bus switched off must show unchecked.
                BuildBridge();
            };
            Grid.SetColumn(listen, 5);
            row.Children.Add(listen);

            var settings = new Button { Content = "…", Margin = new Thickness(4, 0, 0, 0) };
            settings.Classes.Add("mini");
            ToolTip.SetTip(settings, "Rename, change the format, role or language, confirm the layout, or delete this bus.");
            settings.Flyout = BuildBusMenu(bus);
            Grid.SetColumn(settings, 6);
            row.Children.Add(settings);

            BusBridge.Children.Add(row);
            _bridgeRows.Add((bus, meterFill, firingLight));
        }
    }

    /// <summary>Raised with the new layout after each bus edit.</summary>
    public event Action<BusLayout> BusesEdited;

    /// <summary>Applies an edited layout: replaces the state, logs it, raises <see cref="BusesEdited"/>,
    /// keeps the edit and rebuilds for the new buses.</summary>
    private void Edit(BusLayout next, string what)
    {
        // The state is replaced before BusesEdited is raised, so handlers that read this panel
        // already see the new layout.
        _busLayout = next;
        MixLog("buses: " + what + " -> " + AudioBusModel.Describe(next));
        BusesEdited?.Invoke(next);
        Keep(what);
        // The rebuild comes last, after logging, the event and Keep.
        RebuildForBuses();
    }

    /// <summary>A bus name not already taken, numbered from 2 when the wanted one is.</summary>
    private string UniqueName(string want)
    {
        var taken = _busLayout?.Buses.Select(b => b.Name).ToHashSet(StringComparer.Ordinal) ?? new HashSet<string>();
        string name = want;
        // Numbering starts at 2. If "Music" and "Music 2" are taken, the result is "Music 3". The
        // wanted name itself is returned when it is free, or when there is no layout.
        for (int i = 2; taken.Contains(name); i++) name = want + " " + i;
        return name;
    }
}

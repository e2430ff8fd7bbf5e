using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SelreRa.Avalonia.Common.Player;
using SelreRa.Core.Audio;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// Several mixers at once, with a choice between them. Each source carries its own track
/// layout, so each one has a mixer of its own.
///
/// The banks sit in columns of equal width. A picker shows one bank at a time, or every bank
/// side by side when the pane is wide enough.
/// </summary>
public sealed class MixerBanks : UserControl
{
    private readonly Grid _grid = new();
    private readonly Grid _outer = new() { RowDefinitions = new RowDefinitions("Auto,*") };
    private readonly StackPanel _picker = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
    /// <summary>
    /// _which is kept when banks are added, so ALL stays at its old index only until the next bank
    /// moves the count.
    /// </summary>
    private int _which;   // bank index, or _banks.Count for ALL

    // From this width up the banks can go side by side; below it they are drawn one at a time.
    private const double SideBySideWidth = 800;

    public MixerBanks()
    {
        Grid.SetRow(_grid, 1);
        _outer.Children.Add(_picker);
        _outer.Children.Add(_grid);
        Content = _outer;

        // Resizing can switch ALL on or off, so the layout is redone on every size change.
        SizeChanged += (_, _) => Layout();
        _timer.Tick += (_, _) => Tick();
        // The timer only runs while the control is on screen, so hidden banks do not poll their
        // channel counts.
        AttachedToVisualTree += (_, _) => _timer.Start();
        DetachedFromVisualTree += (_, _) => _timer.Stop();
    }

    /// <summary>
    /// Add another mixer bank, headed with its name above the mixer. The panel comes back so the
    /// caller can keep a handle on it.
    /// </summary>
    public MixerPanel AddBank(string name, AudioMixer mixer, Func<int> channels)
    {
        var panel = new MixerPanel { Mixer = mixer, IsVisible = true };

        var title = new TextBlock { Text = name, FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, Tok.Double("Raldenix.Space.Related", 8) / 2) };
        ToolTip.SetTip(title, $"The mixer of {name}: one strip per audio channel, with a fader, solo, mute and level meters.");

        // The meters of this bank's own mix, to the right of the mixer.
        var scope = new MixerMeters { Mixer = mixer, Width = 300 };
        scope.UseCard();

        var host = new DockPanel
        {
            Margin = new Thickness(_banks.Count == 0 ? 0 : Tok.Double("Raldenix.Space.Related", 8) * 2, 0, 0, 0),
        };
        DockPanel.SetDock(title, Dock.Top);
        DockPanel.SetDock(scope, Dock.Right);
        host.Children.Add(title);
        host.Children.Add(scope);
        host.Children.Add(panel);

        _grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        // Column index equals bank index, which Layout relies on when it pairs each column with a
        // bank.
        Grid.SetColumn(host, _banks.Count);
        _grid.Children.Add(host);

        _banks.Add(new Bank { Panel = panel, Channels = channels, Host = host, Title = title, Name = name });
        BuildPicker();
        return panel;
    }

    private void BuildPicker()
    {
        _picker.Children.Clear();
        if (_banks.Count < 2) return;   // one bank needs no choice, as on the scopes

        var strip = new Border { Classes = { "segtrack" } };
        var seg = new StackPanel { Orientation = Orientation.Horizontal };
        // One button per bank plus a final ALL button, so button index matches the _which value it
        // sets.
        for (int i = 0; i <= _banks.Count; i++)
        {
            int idx = i;
            bool all = i == _banks.Count;
            var b = new ToggleButton
            {
                Content = all ? "ALL" : _banks[i].Name.ToUpperInvariant(),
                Classes = { "viewseg" },
            };
            ToolTip.SetTip(b, all ? "Show every clip's mixer side by side (needs a wide pane)." : $"Show the mixer of {_banks[i].Name}.");
            b.Click += (_, _) => { _which = idx; Layout(); };
            seg.Children.Add(b);
        }
        strip.Child = seg;
        _picker.Children.Add(strip);
        // Rebuilding clears the checked state of the buttons, so Layout sets it again.
        Layout();
    }

    private void Layout()
    {
        // A single bank stays visible as added, and its column is never collapsed.
        if (_banks.Count < 2) return;

        bool wide = Bounds.Width >= SideBySideWidth;
        // Below the width ALL falls back to the first bank, but _which is kept, so widening the
        // pane brings ALL back.
        int show = _which == _banks.Count && !wide ? 0 : _which;   // ALL needs the width for it

        for (int i = 0; i < _banks.Count; i++)
        {
            _banks[i].Host.IsVisible = show == _banks.Count || show == i;
            // Titles only when every bank shows; a single bank is named by the picker.
            _banks[i].Title.IsVisible = show == _banks.Count;
        }

        if (_picker.Children.Count > 0 && _picker.Children[0] is Border strip && strip.Child is StackPanel seg)
            for (int i = 0; i < seg.Children.Count; i++)
                if (seg.Children[i] is ToggleButton t)
                {
                    t.IsChecked = i == show;
                    // ALL stays clickable only while the pane is wide enough to honour it.
                    if (i == _banks.Count) t.IsEnabled = wide;
                }

        for (int i = 0; i < _grid.ColumnDefinitions.Count; i++)
            _grid.ColumnDefinitions[i].Width = _banks[i].Host.IsVisible
                ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
    }

    private readonly List<Bank> _banks = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(66) };

    private void Tick()
    {
        foreach (var b in _banks)
        {
            // Rebuild a bank's strips only when its channel count actually changes.
            var n = b.Channels();
            // Shown starts at -1, so the first tick always sets the channels, even for zero.
            if (n != b.Shown)
            {
                b.Shown = n;
                // At most 16 strips are built; zero channels shows the empty message instead of
                // strips.
                b.Panel.SetChannels(n > 0 ? DcpChannelModel.Resolve(null, Math.Min(n, 16), ChannelConvention.IsdcfDcp) : null, false, "No audio channels.");
            }
            b.Panel.Tick();
        }
    }

    private sealed class Bank
    {
        public MixerPanel Panel = null!;
        public Func<int> Channels = null!;
        public Control Host = null!;
        public Control Title = null!;
        public int Shown = -1;
        public string Name = "";
    }
}

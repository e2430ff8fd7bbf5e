/*
 * Builds the monitor mixer pane: a shared dBFS scale column, then one vertical strip per channel
 * with a meter bar, peak, edge and OVER ticks, a gain fader, and solo and mute toggles wired to
 * Mixer. BuildMixerPanel runs once per build behind the _mixerBuilt flag. OnMixerStripsSizeChanged
 * clears MixerStrips, resets that flag and rebuilds at a new meter height. Controls that change
 * after building are kept in arrays indexed by channel. Fader and toggle handlers push each change
 * to Mixer and call Apply, and mute and solo changes are logged through MixLog.
 */
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SelreRa.Avalonia.Common.Player;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>The monitor mixer — per-channel level meters and calibrated faders.</summary>
public partial class MixerPanel : UserControl
{
    private void BuildMixerPanel()
    {
        // A second call does nothing until the flag is cleared, so any rebuild must reset
        // _mixerBuilt and empty MixerStrips first, as the resize handler does.
        if (_mixerBuilt) return;
        _mixerBuilt = true;

        // All 16 slots are cleared, not just the channels about to be built, so a rebuild with
        // fewer channels keeps no controls from the previous one; shown, held and peak levels
        // restart at zero.
        for (int c = 0; c < 16; c++)
        {
            _meterBars[c] = null;
            _meterMasks[c] = null;
            _peakTicks[c] = null;
            _muteBtns[c] = null; _soloBtns[c] = null;
            _edgeTicks[c] = null; _overTicks[c] = null;
            _meterShown[c] = 0; _meterHeld[c] = 0; _meterHeldAtMs[c] = 0;
            _peakHold[c] = 0; _peakHeldAtMs[c] = 0;
        }

        // --- MIXER ------------------------------------------------------------
        // Channels sit side by side as vertical strips: a level meter beside a vertical
        // fader, then the solo and mute buttons. The meter scale starts at 0 dBFS at the
        // top, with the SMPTE RP 200 alignment reference at -20 dBFS.
        var meter = new Canvas { Width = 20, Height = _meterH };
        // dBFS graticule at full motion resolution; labels only where they earn space.
        int[] labelled = { 0, 6, 12, 20, 30, 40, 50 };
        // Only labelled values and multiples of 6 get a tick: 18 gets a short dim tick, 20 a
        // labelled one in the reference brush, and 7 none; y grows with dB, so 0 dBFS sits at the
        // top.
        for (int db = 0; db <= 57; db++)
        {
            bool isLabel = System.Array.IndexOf(labelled, db) >= 0;
            if (!isLabel && db % 6 != 0) continue;
            double y = db * MeterPxPerDb;
            var tick = new Border {
                Width = isLabel ? 5 : 3, Height = 1,
                Background = (db == 20
                    ? TokenBrush("Raldenix.Meter.RefLineBrush")
                    : TokenBrush(isLabel ? "Raldenix.Overlay.White40Brush" : "Raldenix.Overlay.White10Brush")) ?? Brushes.Transparent,
            };
            // Labelled ticks are 5 px wide at x 15 and plain ones 3 px at x 17, so both end at the
            // canvas's right edge of 20.
            Canvas.SetLeft(tick, isLabel ? 15 : 17);
            Canvas.SetTop(tick, y);
            meter.Children.Add(tick);
            if (isLabel)
            {
                var label = new TextBlock {
                    Text = db == 0 ? "0" : "-" + db, FontSize = Tok.Size("Raldenix.FontSizeMicro"), Width = 13,
                    TextAlignment = TextAlignment.Right, Foreground = TokenBrush("Raldenix.OkBrush") ?? Brushes.Transparent,
                    Opacity = db == 20 ? 1.0 : 0.6,
                };
                Canvas.SetLeft(label, 0);
                // Shifting up 4.5 px roughly centres the micro-size label on its 1 px tick.
                Canvas.SetTop(label, y - 4.5);
                meter.Children.Add(label);
            }
        }

        var strips = new StackPanel { Spacing = 3 };
        var busSpacer = BusRuleSpacer();
        // BusRuleSpacer can return null, and then nothing is added above the caption.
        if (busSpacer != null) strips.Children.Add(busSpacer);
        strips.Children.Add(new TextBlock {
            Text = "dBFS", FontSize = Tok.Size("Raldenix.FontSizeCaption"), Opacity = 0.75,
            HorizontalAlignment = HorizontalAlignment.Right, Foreground = TokenBrush("Raldenix.OkBrush"),
        });
        strips.Children.Add(meter);

        var mixerArea = new Border { Padding = new Thickness(2, 0), Child = strips };
        ToolTip.SetTip(mixerArea, "METER scale (green), in dBFS: the level of the signal. 0 is full scale; -20 dBFS is the SMPTE RP 200 alignment reference. The faders have their own GAIN scale on the right.");

        // With no channels, the reset button is disabled and only the hint is shown; the scale
        // column built above is never added.
        int n = StripCount;
        ResetBtn.IsEnabled = n > 0;
        if (n == 0)
        {
            // No playable source open: say why instead of leaving the pane empty.
            var hint = new TextBlock {
                Text = _whyNone ?? NoChannelsText, VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            };
            hint.Classes.Add("formhint");
            ToolTip.SetTip(hint, "The mixer shows one strip for each audio channel of what is open. There are none to show.");
            MixerStrips.Children.Add(hint);
            return;
        }
        MixerStrips.Children.Add(mixerArea);
        for (int c = 0; c < n; c++)
        {
            // A copy per iteration, because a C# for-loop variable is shared, so lambdas capturing
            // c would all see its final value n.
            int ch = c;
            MixerStrips.Children.Add(new Border { Width = 4 });

            // A compact strip has no fader, so it is only the 9 px meter column wide.
            var strip = new StackPanel { Spacing = 3, Width = _compact ? 9 : 9 + CapWidth };
            // Compact strips show the stream position instead of the channel name.
            var name = new TextBlock {
                Text = _compact ? SourceOf(c).ToString() : NameOf(c),
                FontSize = Tok.Size(_compact ? "Raldenix.FontSizeMicro" : "Raldenix.FontSizeCaption"),
                Opacity = 0.6, Width = _compact ? 9 : ChipWidth,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            // BuildBusHeader may return null, and then the plain name block is used.
            strip.Children.Add(BuildBusHeader(c, name, _compact ? 9 : ChipWidth) ?? name);

            var meterRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center };
            var barPanel = new Panel { Width = 7, Height = _meterH };
            barPanel.Children.Add(new Border { Background = TokenBrush("Raldenix.Overlay.White10Brush") ?? Brushes.Transparent, CornerRadius = Tok.Radius("Raldenix.RadiusXs") });
            var fill = new Border { Background = MeterGradient, CornerRadius = Tok.Radius("Raldenix.RadiusXs") };
            barPanel.Children.Add(fill);
            // Graticule lines every 2 dB across the bar.
            for (int db = 2; db <= 58; db += 2)
                barPanel.Children.Add(new Border { Height = 1, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, db * MeterPxPerDb, 0, 0),
                    Background = TokenBrush("Raldenix.Overlay.Black22Brush") ?? Brushes.Transparent });
            // Dark level mask over the gradient: the lit part below it is the reading.
            var mask = new Border { Background = MeterMaskBg, Height = _meterH - 1, VerticalAlignment = VerticalAlignment.Top };
            // Added after the fill and graticule so it draws over them; it starts nearly full
            // height, so the bar shows almost no level until the mask is shortened.
            barPanel.Children.Add(mask);
            // -20 dBFS reference line.
            barPanel.Children.Add(new Border { Height = 1, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 20 * MeterPxPerDb, 0, 0), Background = new SolidColorBrush(MeterGreen, 0.5) });
            // Starts hidden with no background set here; only its reference is kept for later use.
            var edgeTick = new Border { Height = 3, VerticalAlignment = VerticalAlignment.Top, IsVisible = false };
            barPanel.Children.Add(edgeTick);
            _edgeTicks[c] = edgeTick;
            // Peak tick: sits at the held peak level.
            var peakTick = new Border { Height = 2, VerticalAlignment = VerticalAlignment.Top, Background = MeterPeak, IsVisible = false };
            barPanel.Children.Add(peakTick);
            _peakTicks[c] = peakTick;
            // Red OVER light, sticky per channel.
            var overTick = new Border { Height = 3, VerticalAlignment = VerticalAlignment.Top, BoxShadow = Glow(MeterRed, 10, 220), IsVisible = _over[c],
                Background = new SolidColorBrush(MeterRed) };
            // _over is not among the arrays cleared at the top, so a lit OVER light survives a
            // resize rebuild and is recreated visible.
            barPanel.Children.Add(overTick);
            _overTicks[c] = overTick;
            // Larger transparent hit area over the OVER light: a click clears it.
            var overHit = new Border { Height = 12, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(-4, -4, 0, 0), Background = Brushes.Transparent };
            ToolTip.SetTip(overHit, NameOf(c) + ": the red light means this channel reached -0.3 dBFS or higher (it may have clipped). It is a level reading, not a count of clipped samples. Click it to clear; Clear Overs clears every channel.");
            // The handler clears both the sticky flag for this channel and its light, using the
            // captured ch and overTick.
            overHit.PointerPressed += (_, _) => {
                _over[ch] = false;
                overTick.IsVisible = false;
            };
            // Added last so the enlarged, transparent hit area is topmost and receives the press
            // rather than the ticks under it.
            barPanel.Children.Add(overHit);
            _meterBars[c] = fill;
            _meterMasks[c] = mask;
            meterRow.Children.Add(barPanel);

            // Gain fader: 0..200 % with unity (100 %) at the centre.
            var fader = new Slider {
                Minimum = 0, Maximum = 200, Value = Mixer.GetGain(c) * 100f,
                Orientation = Orientation.Vertical, Width = CapWidth, Height = _meterH,
            };
            fader.Classes.Add("mixfader"); fader.Classes.Add("fader");
            fader.Resources["SliderVerticalWidth"] = CapWidth;
            fader.Resources["SliderPreContentMargin"] = new GridLength(0);
            fader.Resources["SliderPostContentMargin"] = new GridLength(0);
            AutomationProperties.SetName(fader, NameOf(c) + " fader");
            ToolTip.SetTip(fader, NameOf(c) + " fader — channel gain, read on the white GAIN scale at the right: center = unity (0 dB, 100 %), top = +6 dB (200 %), bottom = silence. Applies to both audio sources: the DCP's realtime PCM and the proxy's AAC track. Hold ⌘ while dragging for fine control.");
            // Position of the cap centre at value 100 on a 0 to 200 range over the meter height;
            // subtracting 0.5 centres the 1 px line on it.
            double unityY = Fader.CapCentre(100, 0, 200, _meterH, CapLength, true) - 0.5;
            var unityLine = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, unityY, 0, 0) };
            // The unity line brightens only when the fader is exactly 100, so 99.6 shows the dim
            // brush.
            void PaintUnity() => unityLine.Background = TokenBrush(fader.Value == 100 ? "Raldenix.Overlay.White40Brush" : "Raldenix.Overlay.White10Brush");
            Fader.OnSignal(fader, PaintUnity);
            // The slider works in percent and Mixer in linear gain: a value of 150 sets gain 1.5,
            // and gain 0.5 from Mixer opens the fader at 50.
            fader.ValueChanged += (_, _) => {
                Mixer.SetGain(ch, (float)(fader.Value / 100));
                Mixer.Apply();
            };
            // Painted once now so the line matches the starting value before any change.
            PaintUnity();
            var faderPanel = new Panel { Width = CapWidth, Height = _meterH };
            faderPanel.Children.Add(unityLine);
            faderPanel.Children.Add(fader);
            // In compact mode the fader is still created and wired but never placed in the row.
            if (!_compact) meterRow.Children.Add(faderPanel);
            strip.Children.Add(meterRow);

            var mute = new ToggleButton { Content = "M", IsChecked = Mixer.GetMute(c) };
            mute.Classes.Add("mix"); mute.Classes.Add("mute");
            ToolTip.SetTip(mute, "Mute " + NameOf(c) + " — drop this channel from the monitor mix.");
            _muteBtns[c] = mute;
            // Mixer is updated and applied before ApplyConsole runs, so ApplyConsole sees the new
            // mute state.
            mute.IsCheckedChanged += (_, _) => {
                bool on = mute.IsChecked == true;
                Mixer.SetMute(ch, on); Mixer.Apply();
                ApplyConsole();
                MixLog(NameOf(ch) + (on ? " muted" : " unmuted"));
            };

            var nums = new StackPanel { Spacing = 2 };
            var solo = new ToggleButton { Content = "S", IsChecked = Mixer.GetSolo(c) };
            solo.Classes.Add("mix"); solo.Classes.Add("solo");
            ToolTip.SetTip(solo, SoloTip(NameOf(c), SoloMode));
            solo.PointerEntered += (_, _) => MainWindow.NotePaletteStrip(ch);
            _soloBtns[c] = solo;
            // The solo state is set and marked as user intent before Apply, and RequestSoloRule
            // runs last with this channel after the change is logged.
            solo.IsCheckedChanged += (_, _) => {
                Mixer.SetSolo(ch, solo.IsChecked == true);
                Mixer.MarkUserSoloIntent();
                Mixer.Apply(); MixLog(NameOf(ch) + (solo.IsChecked == true ? " soloed" : " unsoloed"));
                Mixer.RequestSoloRule(ch);
            };
            // Any click marks this channel before IsChecked changes.
            solo.AddHandler(InputElement.PointerPressedEvent,
                (_, _) => Mixer.NoteSoloClick(ch), RoutingStrategies.Tunnel);
            solo.HorizontalAlignment = HorizontalAlignment.Left;
            mute.HorizontalAlignment = HorizontalAlignment.Left;
            solo.Width = ChipWidth; mute.Width = ChipWidth;
            nums.Children.Add(solo);
            nums.Children.Add(mute);
            // Compact strips show a state pip in place of the buttons.
            strip.Children.Add(_compact ? BuildStatePip(c) : nums);
            // The provenance text from ProvenanceOf is appended to the strip tooltip as returned.
            var stripBody = new Border { Padding = new Thickness(2, 0), Child = strip };
            var provenance = ProvenanceOf(c);
            ToolTip.SetTip(stripBody, NameOf(c) + " — per-channel level meter in dBFS: the fill rises with level and the 2 px tick holds the recent peak. The −20 dBFS reference (SMPTE RP 200) is the green graticule." + provenance);
            MixerStrips.Children.Add(stripBody);
        }
        // The GAIN scale accompanies the faders, so compact mode, which hides them, omits it too.
        if (!_compact)
            MixerStrips.Children.Add(BuildGainScale());
    }

    // The pane grows with the window: strips re-lay at the new meter height,
    // 8 px past the last build so small drags don't thrash the rebuild.
    private void OnMixerStripsSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Ignored while hidden, and during a rebuild, whose own child changes can raise this event
        // again.
        if (!IsVisible || _mixerResizing) return;
        double h = e.NewSize.Height;
        if (h < 80) return;
        // Example: height 400 with no buses gives a target of 340; if _meterH is 335 the 5 px
        // difference is under 8 and nothing is rebuilt. Height 150 gives 90, raised to the 120
        // floor.
        double target = h - 60 - (HasBuses ? HeaderExtra : 0);
        if (target < 120) target = 120;
        if (System.Math.Abs(target - _meterH) < 8) return;
        _meterH = target;
        // The flag is cleared in finally so a failing build cannot leave resizing blocked.
        _mixerResizing = true;
        try { MixerStrips.Children.Clear(); _mixerBuilt = false; BuildMixerPanel(); }
        finally { _mixerResizing = false; }
    }

    /// <summary>
    /// Does nothing when no Log handler is attached; every message is prefixed with [mix].
    /// </summary>
    private void MixLog(string s) { Log?.Invoke("[mix] " + s); }
}

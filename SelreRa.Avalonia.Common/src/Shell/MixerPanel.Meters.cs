/*
 * Drives the mixer panel's meters and its bus layout from the engine's `Mixer` state. The meter
 * update reads per-strip peak, RMS and effective-gain arrays. It converts them to a 0..1 scale
 * spanning -60..0 dB and keeps shown level, peak hold and over latches in arrays indexed by strip.
 * Solo helpers snapshot and restore solo states. The bus methods swap in a new `BusLayout`, then
 * always call `ApplyFold` before rebuilding strips and the bus bridge. That way the engine's fold
 * matches what is drawn. `SourceOf` maps every strip index to an engine source for both folding
 * and assignment lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using SelreRa.Avalonia.Common.Player;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using SelreRa.Core.Audio;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// THE MIXER. Each strip is a fader, a peak meter on a logarithmic scale
/// (0 dB at the top, -60 dB and silence at the bottom), solo and mute.
/// Option-click a solo to hear one channel alone and flip back.
///
/// This control does not decide when a bus is added or let go; it only
/// renders the layout it is given via SetBusLayout. Meters, solo/mute,
/// overs and the bus row all index STRIPS, mapped to engine SOURCES
/// through the strip sources the owner supplies (1..16 unfolded).
/// </summary>
public partial class MixerPanel : UserControl
{
    /// <summary>
    /// Each call advances every strip's meter state by one step, using the wall-clock time since
    /// the previous call for the hold fall rate.
    /// </summary>
    private void UpdateMixerMeters()
    {
        UpdateBridge();
        var count = StripCount;
        var seq = Mixer.LevelSeq;
        // New levels are read only when the engine's sequence number has moved. On a stale call,
        // level and peak stay 0, so the ballistics and peak hold decay instead of repeating old
        // values.
        var fresh = seq != _lastLevelSeq;
        _lastLevelSeq = seq;
        var levels = Mixer.Levels;
        var rms = Mixer.Rms;
        var effective = Mixer.Effective;
        var now = Environment.TickCount64;
        // The first call gives dt 0 because `_lastMeterMs` is still 0. Negative gaps or gaps over
        // one second are also zeroed, so the hold never drops a large step after a stall.
        var dt = _lastMeterMs == 0 ? 0.0 : (now - _lastMeterMs) / 1000.0;
        if (dt < 0 || dt > 1)
            dt = 0;
        _lastMeterMs = now;

        // All 16 solo channels are scanned, not just the visible strips, to decide whether any
        // solo is active for the implied-mute check below.
        var anySolo = false;
        for (var k = 0; k < 16; k++)
        {
            if (Mixer.GetSolo(k))
            {
                anySolo = true;
                break;
            }
        }

        for (var i = 0; i < count; i++)
        {
            var bar = _meterBars[i];
            if (bar == null)
                continue;

            // Cut strips are painted flat red so they cannot read as clipping.
            var cut = i >= effective.Length || !(effective[i] > 0f);
            var fill = cut ? MeterCut : MeterGradient;
            // The brush is reassigned only when it differs by reference, avoiding a property
            // change on every call.
            if (!ReferenceEquals(bar.Background, fill))
                bar.Background = fill;

            // A strip silenced by someone else's solo shows an implied mute.
            if (_muteBtns[i] is { } mute)
            {
                // Implied mute needs an active solo elsewhere, this strip not soloed, and no
                // explicit mute. An explicitly muted strip keeps its plain muted look.
                var implied = anySolo && !Mixer.GetSolo(i) && mute.IsChecked != true;
                if (implied != mute.Classes.Contains("implied"))
                {
                    if (implied)
                        mute.Classes.Add("implied");
                    else
                        mute.Classes.Remove("implied");
                }
            }

            var level = 0.0;
            if (fresh && i < rms.Length && rms[i] > 0.001f)
            {
                // Linear RMS goes to dBFS and then to 0..1 over a 60 dB span, e.g. 0.1 gives -20
                // dB, which gives (−20+60)/60 ≈ 0.667. Values at or below 0.001 (-60 dB) stay 0.
                level = (20.0 * Math.Log10(rms[i]) + 60.0) / 60.0;
                if (level < 0)
                    level = 0;
                else if (level > 1)
                    level = 1;
            }
            // `MeterBallistics.Next` turns the raw level into the displayed one, carrying this
            // strip's held value and hold time through the ref arguments.
            _meterShown[i] = MeterBallistics.Next(_meterShown[i], ref _meterHeld[i], ref _meterHeldAtMs[i], level, fresh, now);

            if (_meterMasks[i] is { } mask)
                mask.Height = _meterH * (1 - _meterShown[i]);

            if (_edgeTicks[i] is { } edge)
            {
                // The edge tick appears only above 0.012 of the scale, so a floor-level meter
                // shows no stray line.
                var lit = _meterShown[i] > 0.012;
                if (edge.IsVisible != lit)
                    edge.IsVisible = lit;
                if (lit)
                {
                    // The tick sits one pixel above the level. It is clamped to the range 0 to
                    // `_meterH`-3 so it stays inside the meter at both ends.
                    var top = _meterH * (1 - _meterShown[i]) - 1;
                    if (top < 0)
                        top = 0;
                    else if (top > _meterH - 3)
                        top = _meterH - 3;
                    edge.Margin = new Thickness(0, top, 0, 0);
                    if (cut)
                    {
                        edge.Background = MeterCut;
                        edge.BoxShadow = default;
                    }
                    else
                    {
                        // Above the cut case, the tick takes its zone colour at the current
                        // height, brightened, with a glow; a new brush is made on each call.
                        var zone = ZoneColor(_meterShown[i]);
                        edge.Background = new SolidColorBrush(Brighten(zone));
                        edge.BoxShadow = Glow(zone, 12, 240);
                    }
                }
            }

            var peak = 0.0;
            if (fresh && i < levels.Length && levels[i] > 0.001f)
            {
                peak = (20.0 * Math.Log10(levels[i]) + 60.0) / 60.0;
                if (peak < 0)
                    peak = 0;
                else if (peak > 1)
                    peak = 1;
            }

            // Peak hold: held for 1.5 s, then falls.
            if (peak >= _peakHold[i])
            {
                _peakHold[i] = peak;
                _peakHeldAtMs[i] = now;
            }
            else if (now - _peakHeldAtMs[i] > 1500)
            {
                // After the 1.5 s hold, the tick falls by `PeakFallPerSecond` times the elapsed
                // seconds. It is never allowed below the current peak or below 0.
                _peakHold[i] -= dt * PeakFallPerSecond;
                if (_peakHold[i] < peak)
                    _peakHold[i] = peak;
                if (_peakHold[i] < 0)
                    _peakHold[i] = 0;
            }

            if (_peakTicks[i] is { } tick)
            {
                // The peak tick is hidden once the hold has decayed to about -60 dB or less.
                var held = _peakHold[i] > 0.001;
                if (tick.IsVisible != held)
                    tick.IsVisible = held;
                if (held)
                {
                    // Clamped to the range 0 to `_meterH`-2 so the peak tick never leaves the
                    // meter.
                    var top = _meterH * (1 - _peakHold[i]) - 1;
                    if (top < 0)
                        top = 0;
                    else if (top > _meterH - 2)
                        top = _meterH - 2;
                    tick.Margin = new Thickness(0, top, 0, 0);
                    if (cut)
                    {
                        // The cut peak brush is shared, so it is compared by reference like the
                        // bar fill; the zone branch builds fresh brushes.
                        if (!ReferenceEquals(tick.Background, MeterPeakCut))
                            tick.Background = MeterPeakCut;
                        tick.BoxShadow = default;
                    }
                    else
                    {
                        var zone = ZoneColor(_peakHold[i]);
                        tick.Background = new SolidColorBrush(Brighten(zone));
                        tick.BoxShadow = Glow(zone, 8, 225);
                    }
                }
            }

            // An over latches at about -0.3 dBFS until cleared.
            if (fresh && i < levels.Length && levels[i] >= 0.96593f && !_over[i])
            {
                // Only the false-to-true transition updates the clear button, so a strip that
                // keeps clipping does not re-evaluate it each call.
                _over[i] = true;
                UpdateClearOvers();
            }
            // Visibility follows the latch both when set here and after a clear elsewhere.
            if (_overTicks[i] is { } over && over.IsVisible != _over[i])
                over.IsVisible = _over[i];
        }
    }

    private void OnReset(object? sender, RoutedEventArgs e) => ResetToFlat();

    /// <summary>
    /// Clearing overs touches only the latches and their ticks; gains, solo and mute are left as
    /// they are.
    /// </summary>
    private void OnClearOvers(object? sender, RoutedEventArgs e)
    {
        for (var i = 0; i < _over.Length; i++)
        {
            _over[i] = false;
            if (_overTicks[i] is { } tick)
                tick.IsVisible = false;
        }
        MixLog("overs cleared (the mix is unchanged)");
        UpdateClearOvers();
    }

    /// <summary>
    /// The clear button is enabled exactly when at least one strip still has an over latched.
    /// </summary>
    private void UpdateClearOvers()
    {
        var any = false;
        foreach (var over in _over)
            any |= over;
        ClearOversBtn.IsEnabled = any;
    }

    /// <summary>Option-click: hear one channel alone; the same gesture on
    /// the same channel puts the previous solos back.</summary>
    private void ExclusiveSolo(int ch)
    {
        // The flag is raised while solo buttons are set from code, and the `finally` drops it even
        // if setting a button throws.
        _applyingExclusive = true;
        try
        {
            // A repeat Option-click on the channel that is already exclusive restores the
            // snapshot. Any button past the snapshot's length is unchecked.
            if (_exclusiveSolo == ch && _soloBeforeExclusive is { } before)
            {
                for (var i = 0; i < 16; i++)
                {
                    if (_soloBtns[i] is { } btn)
                        btn.IsChecked = i < before.Length && before[i];
                }
                _soloBeforeExclusive = null;
                _exclusiveSolo = -1;
                MixLog("solo restored (Option-click " + NameOf(ch) + ")");
                return;
            }

            // The snapshot comes from the mixer before any button changes. With solos on 2 and 5,
            // Option-click 3 saves {2,5} and checks only 3, and a second click on 3 brings 2 and 5
            // back. Clicking 4 instead takes a new snapshot holding only 3.
            var saved = new bool[16];
            for (var i = 0; i < 16; i++)
                saved[i] = Mixer.GetSolo(i);
            for (var i = 0; i < 16; i++)
            {
                if (_soloBtns[i] is { } btn)
                    btn.IsChecked = i == ch;
            }
            _soloBeforeExclusive = saved;
            _exclusiveSolo = ch;
            MixLog("SOLO " + NameOf(ch) + " alone (Option-click)");
        }
        finally
        {
            _applyingExclusive = false;
        }
    }

    /// <summary>
    /// The engine mixer is reset first, then every strip is rebuilt from scratch so faders and
    /// buttons reflect the flat state rather than stale control values.
    /// </summary>
    public void ResetToFlat()
    {
        Mixer.Reset();
        for (var i = 0; i < _over.Length; i++)
            _over[i] = false;
        UpdateClearOvers();
        MixLog("reset (all gains 100%, solo/mute cleared, overs cleared)");
        MixerStrips.Children.Clear();
        _mixerBuilt = false;
        BuildMixerPanel();
    }

    /// <summary>Dev-only bus editing: assign a strip to a bus&#215;leg.</summary>
    public void DevAssign(int strip, string bus, string leg)
    {
        // With no layout there is nothing to edit. Only an existing assignment of the same source
        // to the same bus is replaced, so one source may remain on several buses.
        var b = _busLayout;
        if (b == null)
            return;
        var src = SourceOf(strip);
        _busLayout = b with
        {
            Assignments = b.Assignments
                .Where(a => a.SourceIndex != src || a.BusName != bus)
                .Append(new BusAssignment(src, bus, leg)).ToList()
        };
        Keep("dev send");
        RebuildForBuses();
    }

    /// <summary>Dev-only: a script of bus operations, '|'-separated. Each:
    /// add:NAME:FORMAT:ROLE · send:STRIP:BUS:LEG ·
    /// confirm:NAME:no|mono|stereo|other · delete:NAME ·
    /// menu:BUSNAME (that CHIP's three-dot) · addform (the create flyout) ·
    /// listen:BUS · listen+:BUS ·
    /// assign:STRIP (open that strip's GEAR); any other step goes to the
    /// routing script.</summary>
    public void DevRun(string script)
    {
        // Empty steps are skipped. Any exception from a step, such as a non-numeric strip for
        // `int.Parse` or a missing field, is logged and the next step still runs.
        foreach (var raw in script.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var p = raw.Split(':');
            try
            {
                switch (p[0])
                {
                    // If a guard fails (short step, no layout, or unknown format or role label),
                    // the switch falls through to `default` and the step goes to `DevRouting`. A
                    // format without a config becomes stereo, and a role with no label uses the
                    // default role.
                    case "add"
                        when p.Length >= 4
                            && _busLayout is { } bl
                            && Formats.FirstOrDefault(x => x.Label == p[2]) is { } f
                            && Roles.FirstOrDefault(x => x.Label == p[3]) is { } r:
                        Edit(bl with
                        {
                            Buses = bl.Buses.Append(new AudioBus(
                                UniqueName(p[1]), f.Cfg ?? SoundfieldConfig.Stereo,
                                r.Label == null ? default : r.Role)).ToList()
                        }, "dev add " + p[1]);
                        break;
                    case "send" when p.Length >= 4:
                        DevAssign(int.Parse(p[1]), p[2], p[3]);
                        break;
                    // "no" clears `Monitor` and both confirmations. "mono" and "stereo" set the
                    // matching flag, and "other" sets only `Monitor`. Without a layout or a
                    // matching bus, the step goes to `DevRouting`.
                    case "confirm" when _busLayout?.Buses.FirstOrDefault(b => b.Name == p[1]) is { } bus:
                        Edit(_busLayout with
                        {
                            Buses = _busLayout.Buses
                                .Select(b => b == bus
                                    ? b with { Monitor = p[2] is "mono" or "stereo" or "other",
                                               ConfirmedMono = p[2] is "mono",
                                               ConfirmedStereo = p[2] is "stereo" }
                                    : b).ToList()
                        }, "dev confirm");
                        break;
                    case "delete" when _busLayout?.Buses.FirstOrDefault(b => b.Name == p[1]) is { } bus:
                        DeleteBus(bus);
                        break;
                    // The first grid in the bridge holding a text block with the bus name is taken
                    // as that chip. Its last button is the three-dot one, and nothing happens if
                    // either is absent.
                    case "menu":
                        // The three-dot's own flyout, found through the chip
                        // that bears the name.
                        var ch = BusBridge.Children.OfType<Grid>()
                            .FirstOrDefault(g => g.Children.OfType<TextBlock>()
                                .Any(t => t.Text == p[1]));
                        var dot = ch?.Children.OfType<Button>().LastOrDefault();
                        if(dot != null)
                            dot.Flyout?.ShowAt(dot);
                        break;
                    case "addform":
                        // The create flyout is reached through the first button of the bridge's
                        // first dock panel.
                        if(BusBridge.Children.OfType<DockPanel>().FirstOrDefault()?.Children.OfType<Button>().FirstOrDefault() is { } pl)
                            pl.Flyout?.ShowAt(pl);
                        break;
                    case "assign" when p.Length >= 2:
                        DevOpenAssign(int.Parse(p[1]));
                        break;
                    case "listen" when p.Length >= 2:    // exclusive: one bus alone for a check
                        // "listen" replaces the listened set with one bus, while "listen+" adds to
                        // it. Both refold the engine before redrawing the bridge.
                        _listen.Clear();
                        _listen.Add(p[1]);
                        ApplyFold();
                        BuildBridge();
                        break;
                    case "listen+" when p.Length >= 2:
                        _listen.Add(p[1]);
                        ApplyFold();
                        BuildBridge();
                        break;
                    // Any unmatched step, including guarded cases whose guard failed, goes to the
                    // routing script.
                    default:
                        DevRouting(p);
                        break;
                }
            }
            catch (Exception x)
            {
                MixLog("dev bus script step '" + raw + "' failed: " + x.Message);
            }
        }
    }

    /// <summary>The script's "assign:STRIP": opens the assignment flyout
    /// on that strip's bus rule, the same gesture as a click.</summary>
    public void DevOpenAssign(int strip)
    {
        // Out-of-range strips and strips with no bus rule are logged instead of throwing.
        if (strip >= 0 && strip < _busRules.Length && _busRules[strip] is { } g)
            OpenAssign(strip, g);
        else MixLog("dev: no bus rule on strip " + strip);
    }

    public event Action<int, string, string>? BusAssignmentChanged;

    public event Action<IReadOnlyCollection<string>>? ListenChanged;

    /// <summary>Whether the session has any buses.</summary>
    public bool HasBuses => _busLayout?.Buses is { Count: > 0 };

    /// <summary>
    /// When called off the UI thread, the call is posted to the UI thread and repeated there, so
    /// all state below is changed on one thread.
    /// </summary>
    public void SetBusLayout(BusLayout? layout, IReadOnlyList<int>? stripSources = null)
    {
        if (!global::Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() => SetBusLayout(layout, stripSources));
            return;
        }
        // An empty layout counts as no buses.
        _busLayout = layout is { Buses.Count: > 0 } ? layout : null;
        // A new layout discards any file-specific labels, routing preset and pending offer, and
        // goes back to automatic routing based on this layout.
        _stripSources = stripSources;
        _fileKey = null;
        _fileLabels = Array.Empty<string>();
        _autoLayout = _busLayout;
        _routing = RoutingSource.Automatic;
        _routingPreset = null;
        _offer = null;
        // Every listen flag in the file is a bus the user chose to hear.
        _listen.Clear();
        if (_busLayout != null)
            foreach (var b in _busLayout.Buses.Where(b => b.Monitor))
                _listen.Add(b.Name);
        // The bus controls show only when the file has buses.
        BusesBtn.IsVisible = CompactBtn.IsVisible = HasBuses;
        // Without buses, compact mode and both toggles are switched off. With buses, the buses
        // toggle is turned on.
        if (!HasBuses)
        {
            _compact = false;
            CompactBtn.IsChecked = false;
            BusesBtn.IsChecked = false;
        }
        else if (BusesBtn.IsChecked != true)
            BusesBtn.IsChecked = true;
        MixLog(HasBuses
            ? "buses -> " + AudioBusModel.Describe(_busLayout)
            : "buses -> none");
        RebuildForBuses();
    }

    /// <summary>
    /// No layout clears the fold. Otherwise the fold is built from the layout, the listened buses
    /// and the source id behind each of the 16 strips.
    /// </summary>
    private void ApplyFold()
    {
        var b = _busLayout;
        if (b == null)
            Mixer.SetFold(null);
        else
        {
            // With no strip sources supplied, this yields sources 1..16 for strips 0..15.
            var ids = Enumerable.Range(0, 16).Select(SourceOf).ToList();
            Mixer.SetFold(MonitorFold.From(b, _listen, 16, ids));
            MixLog("heard -> " + (_listen.Count == 0 ? "no bus" : string.Join(", ", _listen)));
        }
    }

    public BusLayout? CurrentBusLayout => _busLayout;
    /// <summary>
    /// A new list is returned, so callers hold a copy that does not follow later listen changes.
    /// </summary>
    public IReadOnlyCollection<string> ListenedBuses => _listen.ToList();

    /// <summary>
    /// The fold is applied before the strips are rebuilt. Strips are built only while the panel is
    /// visible, and `_mixerBuilt` is cleared so they count as unbuilt when hidden.
    /// </summary>
    private void RebuildForBuses()
    {
        ApplyFold();
        MixerStrips.Children.Clear();
        _mixerBuilt = false;
        if (IsVisible)
            BuildMixerPanel();
        BuildBridge();
    }

    private void OnBusesToggled() => BuildBridge();

    private void OnCompactToggled()
    {
        // Compact mode holds only while the toggle is checked and the layout has buses.
        _compact = CompactBtn.IsChecked == true && HasBuses;
        RebuildForBuses();
    }

    /// <summary>Engine source (1..16) behind a strip: bus strips carry
    /// their own source ids; unfolded atmos is source = index + 1.</summary>
    private int SourceOf(int strip)
        => _stripSources is { } s && strip < s.Count ? s[strip] : strip + 1;

    /// <summary>
    /// Returns only the first assignment of the strip's source; `AssignsOf` gives all of them.
    /// </summary>
    private BusAssignment? AssignOf(int strip)
    {
        var src = SourceOf(strip);
        return _busLayout?.Assignments.FirstOrDefault(a => a.SourceIndex == src);
    }

    /// <summary>A strip may belong to several buses: every assignment of
    /// its source.</summary>
    private List<BusAssignment> AssignsOf(int strip)
    {
        var src = SourceOf(strip);
        // Gives an empty list when there is no layout.
        return _busLayout?.Assignments.Where(a => a.SourceIndex == src).ToList() ?? new();
    }

    /// <summary>The bus's hue (1..6), by its order in the layout's buses,
    /// so a strip and its bus read as one channel in one colour.</summary>
    private int HueOf(string bus)
    {
        // Hues cycle every six buses, e.g. the seventh bus (index 6) reuses hue 1. An unknown name
        // gives index -1, which is clamped to 0, so it also gets hue 1.
        var i = _busLayout?.Buses.ToList().FindIndex(b => b.Name == bus) ?? -1;
        return Math.Max(0, i) % 6 + 1;
    }

    /// <summary>
    /// Falls back to a transparent brush when the theme has no token for that hue.
    /// </summary>
    private IBrush HueBrush(string bus) =>
        TokenBrush("Raldenix.Bus." + HueOf(bus) + "Brush") ?? Brushes.Transparent;
}

using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using SelreRa.Avalonia.Common.Player;
using SelreRa.Core.Audio;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>The mixer's state: the channels it shows, its meters, its buses and routing, and the look of its
/// meters.</summary>
public partial class MixerPanel : UserControl
{
    private const int Slots = AudioMixer.Channels;

    /// <summary>The mix this panel shows and drives.</summary>
    public AudioMixer Mixer { get; set; } = AudioMixer.Default;

    /// <summary>Host output for the panel's log lines.</summary>
    public Action<string>? Log { get; set; }

    /// <summary>A strip's bus edit closed; null when it closed with nothing changed.</summary>
    public event Action<BusLayout?>? Sent;

    private IReadOnlyList<DcpChannel>? _channels;
    private string? _whyNone;
    private bool _viewing;

    // Strip controls and meter state, one slot per channel.
    private readonly Border?[] _meterBars = new Border?[Slots];
    private readonly Border?[] _meterMasks = new Border?[Slots];
    private readonly Border?[] _peakTicks = new Border?[Slots];
    private readonly Border?[] _edgeTicks = new Border?[Slots];
    private readonly Border?[] _overTicks = new Border?[Slots];
    private readonly ToggleButton?[] _muteBtns = new ToggleButton?[Slots];
    private readonly ToggleButton?[] _soloBtns = new ToggleButton?[Slots];
    private readonly double[] _meterShown = new double[Slots];
    private readonly double[] _meterHeld = new double[Slots];
    private readonly long[] _meterHeldAtMs = new long[Slots];
    private readonly double[] _peakHold = new double[Slots];
    private readonly long[] _peakHeldAtMs = new long[Slots];
    /// <summary>The sticky OVER lights.</summary>
    private readonly bool[] _over = new bool[Slots];
    private readonly Control?[] _busRules = new Control?[Slots];
    private readonly List<(AudioBus Bus, Border Bar, Border Lit)> _bridgeRows = new();
    private readonly HashSet<string> _listen = new(StringComparer.Ordinal);

    private int _lastLevelSeq = -1;
    private long _lastMeterMs;
    private bool _mixerBuilt, _mixerResizing, _compact;
    private int _exclusiveSolo = -1;
    private bool[]? _soloBeforeExclusive;
    private bool _applyingExclusive;
    private bool _listenAdds;

    // Buses and routing.
    private BusLayout? _busLayout, _autoLayout;
    private IReadOnlyList<int>? _stripSources;
    private RoutingStore? _store;
    private string? _fileKey;
    private IReadOnlyList<string> _fileLabels = Array.Empty<string>();
    private RoutingSource _routing = RoutingSource.Automatic;
    private string? _routingPreset;
    private PresetOffer? _offer;

    /// <summary>Meter height in pixels: the strips' full scale, 60 dB.</summary>
    private double _meterH = 240;
    private double MeterPxPerDb => _meterH / 60;
    /// <summary>Width of a name, solo or mute chip.</summary>
    private const double ChipWidth = 20;
    /// <summary>Height the bus header adds over a strip.</summary>
    private const double HeaderExtra = 21;
    /// <summary>How fast a held peak falls, in meter scale a second (20 dB/s).</summary>
    private const double PeakFallPerSecond = 1.0 / 3;
    private static double CapWidth => Tok.Double("Raldenix.Fader.CapWidth", 14);
    private static double CapLength => Tok.Double("Raldenix.Fader.CapLength", 10);

    private static readonly (string? Label, BusRole Role)[] Roles =
    {
        ("Program mix", BusRole.Programme),
        ("Stem", BusRole.Stem),
        ("Accessibility", BusRole.Accessibility),
        ("Other", BusRole.Custom),
    };

    private sealed record BusFormat(string Label, SoundfieldConfig? Cfg)
    {
        public SoundfieldConfig C => Cfg ?? SoundfieldConfig.Stereo;
    }

    private static readonly BusFormat[] Formats =
    {
        new(SoundfieldConfig.Mono.Label, SoundfieldConfig.Mono),
        new(SoundfieldConfig.Stereo.Label, SoundfieldConfig.Stereo),
        new(SoundfieldConfig.Five1.Label, SoundfieldConfig.Five1),
        new(SoundfieldConfig.Six1.Label, SoundfieldConfig.Six1),
        new(SoundfieldConfig.Seven1Ds.Label, SoundfieldConfig.Seven1Ds),
        new(SoundfieldConfig.Seven1Sdds.Label, SoundfieldConfig.Seven1Sdds),
    };

    public MixerPanel()
    {
        InitializeComponent();
        BusesBtn.IsCheckedChanged += (_, _) => OnBusesToggled();
        CompactBtn.IsCheckedChanged += (_, _) => OnCompactToggled();
        BusesBtn.IsVisible = CompactBtn.IsVisible = false;
        UpdateClearOvers();
    }

    /// <summary>
    /// The channels to show, one strip each (none: the reason is shown instead). With
    /// <paramref name="startViewing"/> the meters start following the mix.
    /// </summary>
    public void SetChannels(IReadOnlyList<DcpChannel>? channels, bool startViewing, string? whyNone)
    {
        // The strips may come from a background thread (the source feed reads them off it); the call is re-posted
        // to the UI thread, as SetBusLayout does.
        if (!global::Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() => SetChannels(channels, startViewing, whyNone));
            return;
        }
        _channels = channels;
        _whyNone = whyNone;
        _viewing = startViewing;
        Mixer.Roles = channels;
        MixerStrips.Children.Clear();
        _mixerBuilt = false;
        if (IsVisible) BuildMixerPanel();
    }

    /// <summary>One redraw: builds the strips when due, follows the mix's state and moves the meters.</summary>
    public void Tick()
    {
        if (!_mixerBuilt) BuildMixerPanel();
        ApplyConsole();
        if (_viewing) UpdateMixerMeters();
    }

    private int StripCount => MixerChannels.StripCount(_channels, Slots);

    private static string NoChannelsText => MixerChannels.NoChannelsText;

    /// <summary>A strip's name: its channel's label, with a ? where the label is not certain.</summary>
    private string NameOf(int strip)
    {
        if (_channels is not { } ch || strip < 0 || strip >= ch.Count) return "Ch" + (strip + 1);
        var c = ch[strip];
        var name = c.Label.Length > 0 ? c.Label : "Ch" + c.Index;
        return c.IsUncertain ? name + "?" : name;
    }

    /// <summary>Where a strip's name comes from, for its tooltip.</summary>
    private string ProvenanceOf(int strip)
    {
        if (_channels is not { } ch || strip < 0 || strip >= ch.Count) return "";
        var c = ch[strip];
        return c.Provenance switch
        {
            ChannelProvenance.Labelled => " The file names this channel " + (c.RawLabel.Length > 0 ? "\"" + c.RawLabel + "\"." : c.Label + "."),
            ChannelProvenance.ConventionUnambiguous => " The file does not name this channel; its place fixes it as " + c.Label + ".",
            ChannelProvenance.Ambiguous => " The file does not name this channel and its place does not fix it"
                + (c.Candidates is { Count: > 0 } k ? ": it is one of " + string.Join(", ", k) + "." : "."),
            ChannelProvenance.Unrecognised => " The file names this channel \"" + c.RawLabel + "\", a name the label table does not know.",
            _ => " Nothing identifies this channel.",
        };
    }

    /// <summary>How solo behaves, as the reader chose it.</summary>
    private static SoloMode SoloMode => SoloRules.Parse(UserPrefs.Get<string>(SoloRules.PrefKey, SoloRules.DefaultValue));

    private static string SoloTip(string name, SoloMode mode) => mode == SoloMode.Only
        ? "Solo " + name + " — hear this channel alone (the others are silenced); again to hear them all. Option-click: hear it alone and flip back."
        : "Solo " + name + " — add this channel to the ones heard; the channels not soloed are silenced. Option-click: hear it alone and flip back.";

    /// <summary>The console follows the mix: each strip's solo and mute show what the mix holds, and the compact
    /// state lights repaint.</summary>
    private void ApplyConsole()
    {
        for (int i = 0; i < StripCount; i++)
        {
            bool mute = Mixer.GetMute(i), solo = Mixer.GetSolo(i);
            if (_muteBtns[i] is { } m && m.IsChecked != mute) m.IsChecked = mute;
            if (_soloBtns[i] is { } s && s.IsChecked != solo) s.IsChecked = solo;
        }
        foreach (var c in MixerStrips.GetVisualDescendants().OfType<Border>())
            if (c.Tag is Action repaint) repaint();
    }

    /// <summary>A compact strip's state light: red muted, amber soloed, faint otherwise.</summary>
    private void StateDisplay(Border pip, int ch)
    {
        var key = Mixer.GetMute(ch) ? "Raldenix.ErrorBrush" : Mixer.GetSolo(ch) ? "Raldenix.WarnBrush" : "Raldenix.Overlay.White10Brush";
        pip.Background = TokenBrush(key) ?? Brushes.Transparent;
    }

    /// <summary>The faders' GAIN scale: +6 dB at the top, unity, -6 and -12 dB, silence at the bottom, where the
    /// faders put their caps.</summary>
    private Control BuildGainScale()
    {
        var scale = new Canvas { Width = 26, Height = _meterH, VerticalAlignment = VerticalAlignment.Top };
        foreach (var (pct, text) in new[] { (200.0, "+6"), (100.0, "0"), (50.0, "-6"), (25.0, "-12"), (0.0, "-∞") })
        {
            double y = Fader.CapCentre(pct, 0, 200, _meterH, CapLength, true);
            var tick = new Border { Width = pct == 100 ? 5 : 3, Height = 1, Background = TokenBrush("Raldenix.Overlay.White40Brush") ?? Brushes.Transparent };
            Canvas.SetLeft(tick, 0);
            Canvas.SetTop(tick, y);
            scale.Children.Add(tick);
            var label = new TextBlock
            {
                Text = text, FontSize = Tok.Size("Raldenix.FontSizeMicro"),
                Foreground = TokenBrush("Raldenix.TextPrimaryBrush") ?? Brushes.White, Opacity = pct == 100 ? 1 : 0.6,
            };
            Canvas.SetLeft(label, 7);
            Canvas.SetTop(label, y - 4.5);
            scale.Children.Add(label);
        }
        var body = new StackPanel { Spacing = 3, Children = { new TextBlock { Text = "GAIN", FontSize = Tok.Size("Raldenix.FontSizeCaption"), Opacity = 0.75 }, scale } };
        ToolTip.SetTip(body, "GAIN scale (white), in dB: where a fader's cap sits. 0 is unity (100 %), +6 dB the top (200 %), the bottom silence.");
        return new Border { Padding = new Thickness(4, 0, 0, 0), Child = body };
    }

    /// <summary>A menu entry with its tooltip, its action and whether it can be chosen.</summary>
    private static MenuItem MenuItem(string header, string tip, Action act, bool enabled)
    {
        var item = new MenuItem { Header = header, IsEnabled = enabled };
        ToolTip.SetTip(item, tip);
        item.Click += (_, _) => act();
        return item;
    }

    private IBrush? TokenBrush(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out var v) ? v as IBrush : Tok.Brush(key);

    // The meters' look: green to the -20 dBFS reference, amber to -6, red above; cut channels grey.
    private static Color MeterGreen => Tok.Color("Raldenix.Meter.Green", Color.FromRgb(0x3C, 0xC8, 0x64));
    private static Color MeterAmber => Tok.Color("Raldenix.Meter.Amber", Color.FromRgb(0xF0, 0xB4, 0x28));
    private static Color MeterRed => Tok.Color("Raldenix.Meter.Red", Color.FromRgb(0xF0, 0x46, 0x3C));
    private static readonly IBrush MeterCut = new SolidColorBrush(Color.FromRgb(0x5A, 0x5A, 0x5A));
    private static readonly IBrush MeterPeak = new SolidColorBrush(Colors.White);
    private static readonly IBrush MeterPeakCut = new SolidColorBrush(Color.FromRgb(0x8C, 0x8C, 0x8C));
    private static readonly IBrush MeterMaskBg = new SolidColorBrush(Color.FromArgb(0xD8, 0x10, 0x10, 0x12));

    /// <summary>Top to bottom: red at 0 dBFS, amber from -6, green from -20.</summary>
    private static IBrush MeterGradient => new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
        GradientStops =
        {
            new GradientStop(MeterRed, 0),
            new GradientStop(MeterAmber, 6 / 60.0),
            new GradientStop(MeterAmber, 20 / 60.0),
            new GradientStop(MeterGreen, 20 / 60.0 + 0.02),
            new GradientStop(MeterGreen, 1),
        },
    };

    /// <summary>The colour of a meter reading (0..1 over 60 dB).</summary>
    private static Color ZoneColor(double shown) =>
        shown >= 54 / 60.0 ? MeterRed : shown >= 40 / 60.0 ? MeterAmber : MeterGreen;

    private static Color Brighten(Color c) =>
        Color.FromArgb(c.A, (byte)(c.R + (255 - c.R) / 2), (byte)(c.G + (255 - c.G) / 2), (byte)(c.B + (255 - c.B) / 2));

    private static BoxShadows Glow(Color c, double blur, byte alpha) =>
        new(new BoxShadow { Blur = blur, Color = Color.FromArgb(alpha, c.R, c.G, c.B) });

    /// <summary>Notes the strip under the pointer for a host's palette; this program has no such palette, so nothing reads it.</summary>
    private static class MainWindow
    {
        public static int PaletteStrip { get; private set; } = -1;

        public static void NotePaletteStrip(int ch) => PaletteStrip = ch;
    }
}

using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Path = Avalonia.Controls.Shapes.Path;
using Rectangle = Avalonia.Controls.Shapes.Rectangle;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using SelreRa.Avalonia.Common.Player;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>The bar's parts from its view, the state the other parts share, and its events.</summary>
public partial class TransportBar : UserControl
{
    private readonly Button _toStart, _stepBack, _playPause, _stepFwd, _toEnd;
    private readonly Button _markInBtn, _markOutBtn, _clearMarks, _loop, _mute;
    private readonly Slider _scrub, _volume;
    private readonly TextBlock _tc, _fps, _dur, _markLabel, _scrubTipText;
    private readonly PathIcon _playPauseIcon, _loopIcon, _muteIcon;
    private readonly Path _playRing;
    private readonly Canvas _markCanvas, _reelCanvas, _noteCanvas;
    private readonly Border _markInTick, _markOutTick, _markRange, _telemetryHost, _ghost;
    private readonly Grid _volTickGrid, _scrubRow, _deckGrid;
    private readonly Rectangle _volUnityTick;
    private readonly Popup _scrubTip;
    private readonly TelemetryCluster _deckTelemetry;
    private readonly ToggleButton _statsBtn;
    private readonly ContentControl _audioSlotHost, _endSlotHost, _outputSlotHost;
    private readonly StackPanel _centerTransport, _markPairs;
    private readonly CurveLane _loudLane, _pictureLane;
    private readonly ZoomLane _zoomLane;
    private readonly WaveformLane _waveLane;
    private readonly Button _inValueBtn, _outValueBtn;
    private readonly TextBlock _inValueText, _outValueText;
    private readonly DispatcherTimer _uiTimer;

    // Parts the rest of the class reaches by their view names.
    private Grid ScrubRow = null!;
    private StackPanel ZoomLabelRow = null!, WaveformLabelRow = null!;
    private Button ZoomOutBtn = null!, ZoomInBtn = null!;
    private TextBlock ZoomSpanText = null!, WaveformLabel = null!, LoudnessLabel = null!, PictureLabel = null!, TcLabel = null!, DurLabel = null!;
    private FollowModeButton ZoomFollowBtn = null!;
    private ToggleButton WaveformSplitBtn = null!;
    private Canvas ViewCanvas = null!;
    private Border ViewBracket = null!;
    private LaneBlockHandle LaneBlockHandle = null!;

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        ScrubRow = Part<Grid>(nameof(ScrubRow));
        ZoomLabelRow = Part<StackPanel>(nameof(ZoomLabelRow));
        WaveformLabelRow = Part<StackPanel>(nameof(WaveformLabelRow));
        ZoomOutBtn = Part<Button>(nameof(ZoomOutBtn));
        ZoomInBtn = Part<Button>(nameof(ZoomInBtn));
        ZoomSpanText = Part<TextBlock>(nameof(ZoomSpanText));
        WaveformLabel = Part<TextBlock>(nameof(WaveformLabel));
        LoudnessLabel = Part<TextBlock>(nameof(LoudnessLabel));
        PictureLabel = Part<TextBlock>(nameof(PictureLabel));
        TcLabel = Part<TextBlock>(nameof(TcLabel));
        DurLabel = Part<TextBlock>(nameof(DurLabel));
        ZoomFollowBtn = Part<FollowModeButton>(nameof(ZoomFollowBtn));
        WaveformSplitBtn = Part<ToggleButton>(nameof(WaveformSplitBtn));
        ViewCanvas = Part<Canvas>(nameof(ViewCanvas));
        ViewBracket = Part<Border>(nameof(ViewBracket));
        LaneBlockHandle = Part<LaneBlockHandle>(nameof(LaneBlockHandle));
    }

    private ProxyPlayer? _player;
    /// <summary>The player the volume, mute and loop were last pushed to.</summary>
    private ProxyPlayer? _appliedTo;
    private bool _muted;
    private ProxyPlayer.LoopMode _loopMode;
    private bool _userSeeking, _wasPlayingBeforeScrub, _scrubPressed, _shiftDown;
    private KeyModifiers _clickMods;
    /// <summary>Stop is held: the shuttle keys step instead.</summary>
    private bool _kHeld;
    /// <summary>A handled shortcut used space; its key-up is swallowed.</summary>
    private bool _spaceOwned;
    private bool _unityTickPlaced;
    private Button? _resetLanes;
    private LaneDivider? _divWave, _divPicture;
    private Control? _fitHost;
    private bool _fitting;
    private double _wantL, _wantW, _wantP;
    private SelreRa.Core.Audio.WaveformSeries? _zoomWave;

    private const string LaneHeightsPref = "transport.laneHeights";
    private const double LoudDefault = 26, WaveDefault = 44, PictureDefault = 26;
    /// <summary>The least the viewer above the lanes keeps.</summary>
    private const double ViewerMinHeight = 256;

    /// <summary>The host drives its own surface: the bar's controls are inert and only report.</summary>
    public bool HostDriven { get; set; }

    /// <summary>What the duration readout shows (0 total, 1 remaining, 2 out to out+1).</summary>
    public int DurationMode { get; set; }

    private bool WaveIsVisible => _waveLane.IsVisible;

    /// <summary>What the duration readout can show.</summary>
    private enum DurationReadout { Duration, Remaining, OutToOut }

    /// <summary>The monitor viewer above the lanes, when the host has one; else the control above the bar gives way.</summary>
    public Control? Viewer0 { get; set; }

    private bool UpperIsMonitor => Viewer0 is not null;

    /// <summary>The control just above the bar in its panel, which takes what the lanes give up (the parent when there is none).</summary>
    private Control WidenHost()
    {
        if (Parent is Grid grid && Grid.GetRow(this) > 0)
            foreach (var c in grid.Children)
                if (Grid.GetRow(c) == Grid.GetRow(this) - 1) return c;
        if (Parent is Panel panel && panel.Children.IndexOf(this) is > 0 and var i) return panel.Children[i - 1];
        return Parent as Control ?? this;
    }

    /// <summary>Set the visible lanes to <paramref name="total"/> between them: growth goes to the waveform (or the
    /// lowest lane shown), a cut comes from the loudness and picture lanes before the waveform.</summary>
    private void ResizeLanesToTotal(double total)
    {
        double delta = total - LanesTotal;
        if (Math.Abs(delta) < 0.5) return;
        if (delta > 0)
        {
            if (_waveLane.IsVisible) WaveH = WaveReal + delta;
            else if (_pictureLane.IsVisible) PicH += delta;
            else if (_loudLane.IsVisible) LoudH += delta;
        }
        else
        {
            double cut = -delta;
            var order = new (Control Lane, Func<double> Get, Action<double> Set, double Min)[]
            {
                (_loudLane, () => LoudH, v => LoudH = v, 18),
                (_pictureLane, () => PicH, v => PicH = v, 18),
                (_waveLane, () => WaveReal, v => WaveH = v, _waveLane.MinLaneHeight),
            };
            foreach (var a in order)
            {
                if (!a.Lane.IsVisible || cut <= 0) continue;
                double give = Math.Min(cut, Math.Max(0, a.Get() - a.Min));
                if (give > 0) { a.Set(a.Get() - give); cut -= give; }
            }
        }
        SaveLanes(_loudLane, _waveLane, _pictureLane);
    }

    /// <summary>A short message for the host's status line.</summary>
    public event Action<string>? Notice;
    public event Action? MarksChanged;
    /// <summary>A mark gesture while the host drives: which end, and what to do.</summary>
    public event Action<bool, MarkGesture>? MarkRequested;
    /// <summary>A mark dragged to a frame while the host drives.</summary>
    public event Action<bool, long>? MarkAdjusted;
    /// <summary>The timecode readout dragged to a frame while the host drives.</summary>
    public event Action<long>? TimecodeDragged;
    public event Action? DurationModeChanged;
}

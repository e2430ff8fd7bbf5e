using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Rendering;
using Avalonia.Threading;
using SelreRa.Avalonia.Common.Player;
using SelreRa.Core.Common;
using SelreRa.Core.Timeline;

namespace SelreRa.Avalonia.Common.Shell;

public partial class TransportBar : UserControl
{
    /// <summary>How the zoom strip's window tracks the scrub.</summary>
    public SelreRa.Core.Timeline.FollowMode ZoomFollowMode
    {
        get => _zw.Mode;
        set => SetZoomMode(value, notify: false);
    }

    /// <summary>Fires when the reader toggles the strip's mode — the host persists it.</summary>
    public event Action<SelreRa.Core.Timeline.FollowMode>? ZoomModeChanged;

    private void SetZoomMode(SelreRa.Core.Timeline.FollowMode mode, bool notify)
    {
        _zw.SetMode(mode);
        ZoomFollowBtn.Mode = _zw.Mode;
        UpdateZoom();
        // Both events are raised only when the user acts. Setting the property passes notify
        // false, so the host is not told about a value it set itself.
        if (notify) { ZoomChanged?.Invoke(_zw.Span, _zw.Follow); ZoomModeChanged?.Invoke(_zw.Mode); }
    }

    /// <summary>The strip's ◎ — bring the playhead into view, wherever it is.</summary>
    public void RevealZoomPlayhead()
    {
        // The duration is floored at 1 ms so the zoom window never works with a zero or negative
        // length.
        var maxSec = Math.Max(0.001, _scrub.Maximum / _zoomFps);
        _zw.Reveal(maxSec, _scrub.Value / _zoomFps);
        UpdateZoom();
    }

    public void SetStripFps(double fps)
    {
        _zoomFps = Math.Max(1, fps);
        _zoomLane.Fps = _zoomFps;
        // Timecode needs a whole frame rate, so 23.976 rounds to 24. The rate never drops below 1.
        int tcFps = Math.Max(1, (int)Math.Round(_zoomFps));
        _zoomLane.FormatTc = fr => FormatTc(fr, tcFps);
        UpdateZoom();
    }

    public void SetCues(IReadOnlyList<SelreRa.Core.TimedText.CueSpan> spans)
    {
        _zoomCues = spans;
        _zoomLane.SetCues(spans.Select(c => new ZoomCue(c.StartFrame, c.EndFrame, c.Text)).ToList());
    }

    /// <summary>A finding's dot colour, named by severity alone: 1 advisory, 2 review, 3 and above an error;
    /// anything else is a Note.</summary>
    private static string NoteToken(int severity) => severity switch
    {
        1 => "Raldenix.InfoBrush",
        2 => "Raldenix.WarnBrush",
        >= 3 => "Raldenix.ErrorBrush",
        _ => "Raldenix.NoteBrush",
    };

    /// <summary>Reels and severity-coloured Notes reach the zoom strip too.</summary>
    private void RefreshZoomData()
    {
        _zoomLane.SetData(
            _notes.Select(n => new ZoomNote(n.Frame, n.OutFrame, NoteToken(n.Severity), n.Brief ?? n.Label)).ToList(),
            _reelStarts.ToList(), _zoomIn, _zoomOut);
    }

    private void UpdateZoom()
    {
        // The strip is its own surface (its collapse is the zoom toggle) — not the scrub's plays-only gate.
        if (!_zoomLane.IsVisible) { ViewBracket.IsVisible = false; return; }
        var maxSec = Math.Max(0.001, _scrub.Maximum / _zoomFps);
        var curSec = _scrub.Value / _zoomFps;
        // If the host supplies PlaybackActive, that decides whether the window follows. Otherwise
        // the player's state is used.
        var (startSec, spanSec) = _zw.Update(maxSec, curSec, PlaybackActive?.Invoke() ?? _player?.IsPlaying == true);
        // Frame values are floored at 1 so the zoom ratio never divides by zero. Example: 2400
        // frames with a 10 s span at 24 fps gives 240 frames, so Zoom is 10.
        double maxF = Math.Max(1, _scrub.Maximum), spanF = Math.Max(1, spanSec * _zoomFps), startF = startSec * _zoomFps;
        _zoomLane.Duration = maxF;
        _zoomLane.Zoom = Math.Max(1, maxF / spanF);
        // Scroll is the start's fraction of the scrollable range. When the span fills the whole
        // duration there is no range to scroll, so it is 0.
        _zoomLane.Scroll = maxF - spanF > 1e-6 ? startF / (maxF - spanF) : 0;
        // The strip's playhead is the transport playhead.
        _zoomLane.Playhead = _scrub.Value;
        ZoomSpanText.Text = ScrubZoom.SpanText(spanSec);
        _zoomLane.StatusText = _zw.StatusText;
        PositionViewBracket();
    }

    /// <summary>Position + size the lane's view bracket (the viewer's window on the strip).
    /// Hidden when the whole reel is in view — the window is the whole strip.</summary>
    private void PositionViewBracket()
    {
        if (!_zoomLane.IsVisible || _scrub.Maximum <= 0) { ViewBracket.IsVisible = false; return; }
        double maxF = _scrub.Maximum;
        // Zoom is floored at 1 so the frames in view never exceed the duration.
        double viewF = _zoomLane.Duration / Math.Max(1, _zoomLane.Zoom);        // frames in view
        double startF = _zoomLane.Scroll * Math.Max(0, maxF - viewF);
        // When at least 99.9% of the strip is in view, it counts as showing the whole reel, which
        // absorbs rounding.
        bool whole = viewF >= maxF * 0.999;
        ViewBracket.IsVisible = !whole;
        if (whole) return;
        double x1 = ScrubFrameToX(startF), x2 = ScrubFrameToX(startF + viewF);
        double top = ViewCanvas.Bounds.Height;
        const double h = 14;                              // the grip — centred on the strip
        Canvas.SetLeft(ViewBracket, x1 - 1);
        Canvas.SetTop(ViewBracket, Math.Max(0, (top - h) / 2));
        // The bracket stays at least 4 px wide so a deep zoom can still be grabbed. The extra 2 px
        // cover the 1 px offset on each side.
        ViewBracket.Width = Math.Max(4, x2 - x1 + 2);
        ViewBracket.Height = h;
    }

    // The zoom strip's keys (context Zoom, inert while the strip is collapsed).
    public bool HandleZoomKey(global::Avalonia.Input.KeyEventArgs e)
    {
        // Keys fall through unhandled while the strip is hidden or timecode is being typed, so
        // typed digits are not taken as zoom keys.
        if (!_zoomLane.IsVisible || IsEnteringTimecode) return false;
        switch (SuiteKeys.Match(e, SelreRa.Core.Keys.KeyContext.Viewer, -1))
        {
            case "zoom.in": StepZoom(true); return true;
            case "zoom.out": StepZoom(false); return true;
            case "zoom.fit": ToggleZoomFit(); return true;
            case "zoom.find": RevealZoomPlayhead(); return true;
        }
        return false;
    }
    private void ToggleZoomFit()
    {
        _zw.ToggleFit(Math.Max(0.001, _scrub.Maximum / _zoomFps));
        UpdateZoom(); ZoomChanged?.Invoke(_zw.Span, _zw.Follow);
    }
    private void StepZoom(bool zoomIn)
    {
        _zw.StepZoom(zoomIn, Math.Max(0.001, _scrub.Maximum / _zoomFps), _scrub.Value / _zoomFps);
        UpdateZoom(); ZoomChanged?.Invoke(_zw.Span, _zw.Follow);
    }
    private void OnZoomWheel(double newZoom, double frac)
    {
        _zw.Wheel(newZoom, frac, Math.Max(0.001, _scrub.Maximum / _zoomFps), _scrub.Maximum / _zoomFps);
        UpdateZoom(); ZoomChanged?.Invoke(_zw.Span, _zw.Follow);
    }
    private void OnZoomScroll(double scroll)
    {
        _zw.Scroll(scroll, Math.Max(0.001, _scrub.Maximum / _zoomFps));
        UpdateZoom(); ZoomChanged?.Invoke(_zw.Span, _zw.Follow);
    }
    private string ZoomHover(long frame)
    {
        int tcFps = Math.Max(1, (int)Math.Round(_zoomFps));
        string text = FormatTc(frame, tcFps);
        // The hover tolerance is about 6 px worth of frames at the current zoom, so it shrinks as
        // the strip zooms in.
        double tol = _zoomLane.Duration / Math.Max(1, _zoomLane.Zoom) / Math.Max(1, _zoomLane.Bounds.Width) * 6;
        var hits = _notes.Where(n => Math.Abs(n.Frame - frame) <= tol
            || (n.OutFrame is long o && frame >= n.Frame && frame <= o)).ToList();   // a range hovers any frame within it
        if (hits.Count > 0) text += " · " + (hits.Count == 1 ? hits[0].Label : hits.Count + " notes");
        if (SelreRa.Core.TimedText.TimedTextCueSpans.At(_zoomCues, frame) is { } cue) text += " · Subtitle: " + cue.Text;
        if (_zoomWave?.TextAt(frame / _zoomFps) is { } spoken) text += " · " + spoken;
        if (_zoomLane.SilenceTextAt(frame) is { } quiet) text += " · " + quiet;
        return text;
    }

    // The strip's gestures, wired by the host.
    public event Action? StripScrubBegan, StripScrubEnded;
    public event Action<long>? StripScrubMoved;
    public event Action<long, bool>? StripJumpRequested;   // frame,(Shift=play)

    /// <summary>Loudness strip height.</summary>
    private double LoudH { get => _loudLane.Height; set => _loudLane.Height = value; }
    /// <summary>Waveform lane height — set through SetBaseHeight (its default is the user's choice, not a layout value).</summary>
    private double WaveH { get => _waveLane.BaseHeight; set => _waveLane.SetBaseHeight(value); }
    /// <summary>The waveform keeps rows it is waiting for; the strip stands at its real height.</summary>
    private double WaveReal => _waveLane.Height;
    private double PicH { get => _pictureLane.Height; set => _pictureLane.Height = value; }
    /// <summary>
    /// A lane differing from its default by more than half a pixel counts as user-set and shows
    /// Reset lanes.
    /// </summary>
    private bool LanesCustom => Math.Abs(_wantL - LoudDefault) > 0.5 || Math.Abs(_wantW - WaveDefault) > 0.5
                                || Math.Abs(_wantP - PictureDefault) > 0.5;

    private void WireLaneDividers()
    {
        try
        {
            // Prefs hold "loud|wave|picture" in invariant culture, matching SaveLanes. Anything
            // other than three parseable parts is ignored and the defaults stay. Parsed values are
            // clamped: 18 to 400, with 24 as the waveform's lower bound.
            var p = UserPrefs.Get<string>(LaneHeightsPref, "").Split('|');
            if (p.Length == 3
                && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lv)
                && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var wv)
                && double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var pv))
            {
                LoudH = Math.Clamp(lv, 18, 400); WaveH = Math.Clamp(wv, 24, 400); PicH = Math.Clamp(pv, 18, 400);
            }
        } catch { }
        // Setting the waveform's height re-applies its own minimum over the saved choice.
        _waveLane.BaseHeight = _waveLane.BaseHeight;
        // The wanted heights must be captured after the saved prefs load and before any fitting,
        // otherwise the first fit would measure against the defaults.
        RememberWanted();    // the wanted heights are what fitting measures against

        PropertyChanged += (_, e) => { if (e.Property == BoundsProperty) FitLanes(); };
        AttachedToVisualTree += (_, _) =>
        {
            if (Parent is Control host && !ReferenceEquals(_fitHost, host))
            {
                UnhookFitHost();
                _fitHost = host;
                // Resizing the host changes the room left for this bar. Only one host is hooked at
                // a time, and the old one is unhooked on re-attach or detach so handlers do not
                // pile up.
                host.PropertyChanged += OnFitHostChanged;        // the viewer's size — retained mode wires no layout events
            }
        };
        DetachedFromVisualTree += (_, _) => UnhookFitHost();

        _divWave = MakeDivider(3);
        _divPicture = MakeDivider(4);
        _resetLanes = new Button { Content = "Reset lanes", IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 4, 0, 0) };
        _resetLanes.Classes.Add("mini");
        ToolTip.SetTip(_resetLanes, "The timeline lanes are not at their standard heights. Return them. (Drag the line between two lanes to change them; double-click a line to reset.)");
        _resetLanes.Click += (_, _) => ResetLanes();
        Grid.SetRow(_resetLanes, 2); Grid.SetColumn(_resetLanes, 3); Grid.SetColumnSpan(_resetLanes, 2);
        ScrubRow.Children.Add(_resetLanes);
        foreach (Control l in new Control[] { _loudLane, _waveLane, _pictureLane })
            l.PropertyChanged += (_, e) => { if (e.Property == IsVisibleProperty) UpdateDividers(); };
        WireLaneBlockHandle();
        UpdateDividers();
    }

    private System.Collections.Generic.IEnumerable<Control> VisibleLanes =>
        new Control[] { _loudLane, _waveLane, _pictureLane }.Where(l => l.IsVisible);
    private double LanesTotal => VisibleLanes.Sum(l => l.Height);
    private double LanesMin => (_loudLane.IsVisible ? 18 : 0) + (_pictureLane.IsVisible ? 18 : 0)
                               + (_waveLane.IsVisible ? _waveLane.MinLaneHeight : 0);

    /// <summary>The one handle between the picture and the lanes: it advertises the timeline's height
    /// (WAI-ARIA's splitter).</summary>
    private void WireLaneBlockHandle()
    {
        var h = LaneBlockHandle;
        ToolTip.SetTip(h, "Drag to give the timeline more or less of the window; the picture gets the rest. Double-click, or Reset lanes, returns the standard sizes.");
        AutomationProperties.SetName(h, "Picture and timeline divider");
        h.Heights = () => (LanesTotal, UpperIsMonitor ? Viewer0.Bounds.Height : WidenHost().Bounds.Height);
        h.Apply = (lanes, viewer) =>
        {
            if (UpperIsMonitor) Viewer0.Height = viewer;   // a control above the bar is given no height: its row gives it the rest
            // The monitor's height is set first and then the lanes take the rest. The flag makes the
            // Bounds change that follows skip FitLanes.
            _fitting = true;                                       // the drag accounts for the resize itself,
            try { ResizeLanesToTotal(lanes); } finally { _fitting = false; }   // so the fitter must not re-apply it
        };
        h.ResetRequested += ResetLanes;
    }

    /// <summary>Drag a lane's edge: the dragged lane and the one below it trade height, and every
    /// other lane keeps still. Only what no lane can hold moves the bar.</summary>
    private void ResizeLanes(double delta)
    {
        var order = new List<(double Height, double Min)>();
        var set = new List<Action<double>>();
        if (_loudLane.IsVisible) { order.Add((LoudH, 18)); set.Add(v => LoudH = v); }
        if (_waveLane.IsVisible) { order.Add((WaveReal, _waveLane.MinLaneHeight)); set.Add(v => WaveH = v); }
        if (_pictureLane.IsVisible) { order.Add((PicH, 18)); set.Add(v => PicH = v); }
        // Heights arrive in top-to-bottom order for the visible lanes only, so applied[i] lines up
        // with set[i].
        var applied = SelreRa.Core.Timeline.LaneLayout.Resize(order, delta);
        for (int i = 0; i < applied.Length; i++) set[i](applied[i]);
    }

    private LaneDivider MakeDivider(int row)
    {
        var d = new LaneDivider { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, 0, 8, 0), IsVisible = false };
        Grid.SetRow(d, row); Grid.SetColumn(d, 2);
        d.ResetRequested += ResetLanes;
        ScrubRow.Children.Add(d);
        return d;
    }

    private void UpdateDividers()
    {
        // Each divider grips its lane's own edge.
        var order = new (Control Lane, Func<double> Get, Action<double> Set, double Min)[]
        {
            (_loudLane, () => LoudH, v => LoudH = v, 18.0),
            (_waveLane, () => WaveReal, v => WaveH = v, 24.0),
            (_pictureLane, () => PicH, v => PicH = v, 18.0),
        };
        ApplyDivider(_divWave!, 1);
        ApplyDivider(_divPicture!, 2);
        if (LaneBlockHandle is { } b) { b.IsVisible = VisibleLanes.Any(); b.UpperMin = ViewerMinHeight; b.LowerMin = LanesMin; }
        // Reset only appears when at least two lanes are visible, since a single lane has no
        // divider to drag.
        if (_resetLanes != null) _resetLanes.IsVisible = LanesCustom
            && new[] { _loudLane.IsVisible, _waveLane.IsVisible, _pictureLane.IsVisible }.Count(x => x) >= 2;

        void ApplyDivider(LaneDivider d, int which)
        {
            bool wIsVisible = WaveIsVisible;
            // No lane below it: the bottommost visible lane has no lane to trade heights with.
            bool below = which switch
            {
                1 => _waveLane.IsVisible || _pictureLane.IsVisible,
                2 => _pictureLane.IsVisible,
                _ => false,
            };
            d.IsVisible = below;
            if (!below) return;
            // The picture line lands on the picture's own edge, to within the waveform's minimum lane.
            var margin = d == _divPicture && wIsVisible
                ? Math.Max(0, _pictureLane.Height - _waveLane.MinLaneHeight) : 0.0;
            d.Margin = new Thickness(8, margin, 8, 0);
            var upper = order[which - 1];            // loud / wave / picture
            // The grip stays between 3 and 40 px tall whatever the height of the lane above.
            d.Height = Math.Max(3, Math.Min(upper.Get(), 40));
            d.Set(upper.Get(),
                  (from a in order where a.Lane != upper.Lane select a.Lane.IsVisible)
                      .Skip(d == _divPicture ? 1 : 0).FirstOrDefault() ? d == _divPicture ? _waveLane.MinLaneHeight : 18 : 0,
                  v => { upper.Set(v); SaveLanes(upper.Lane); }, Math.Max(upper.Min, 1));   // wanted as it moves, so the fitter keeps it
        }
    }

    private void OnFitHostChanged(object? o, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == BoundsProperty) FitLanes();
    }

    private void UnhookFitHost()
    {
        if (_fitHost != null) _fitHost.PropertyChanged -= OnFitHostChanged;
        _fitHost = null;
    }

    /// <summary>Remember what each lane WANTS to be. Whatever the window actually gives, when it widens
    /// again the lanes find their wishes.</summary>
    private void RememberWanted(params Control[] touched)
    {
        bool all = touched.Length == 0;
        if (all || touched.Contains(_loudLane))    _wantL = LoudH;
        if (all || touched.Contains(_waveLane))    _wantW = WaveH;
        if (all || touched.Contains(_pictureLane)) _wantP = PicH;
    }

    /// <summary>Fit the lanes to the viewer — which is the rest of the window, not a number of its own.
    /// The lanes keep what they want up to the viewer's floor (`ViewerMinHeight`, 256); the rest is
    /// handed back as the window grows.</summary>
    /// <remarks>The rest of the window is measured as the parent's height against this control's own.</remarks>
    private void FitLanes()
    {
        // The _fitting guard stops the fitter re-entering when its own height changes raise Bounds
        // again, and it also keeps it out while a handle drag resizes the lanes. Either height
        // being zero or less means layout has not run yet.
        if (_fitting || Parent is not Control parent || parent.Bounds.Height <= 0 || Bounds.Height <= 0) return;
        // The loud strip and the picture give first, the waveform last.
        var lanes = new (Control Lane, Func<double> Get, Action<double> Set, double Min, double Want)[]
        { (_loudLane, () => LoudH, v => LoudH = v, 18, _wantL),
          (_pictureLane, () => PicH, v => PicH = v, 18, _wantP),
          (_waveLane, () => WaveH, v => WaveH = v, _waveLane.MinLaneHeight, _wantW) };

        // Excess is how far this control outgrows the room the parent leaves above the viewer
        // floor. Example: parent 900, floor 256, bar 700 gives 700 - 644 = 56 to take back from
        // the lanes.
        double excess = Bounds.Height - (parent.Bounds.Height - ViewerMinHeight);
        _fitting = true;
        try
        {
            if (excess > 0.5)            // too tall: give the viewer its minimum
            {
                foreach (var a in lanes)
                {
                    // Order matters here: loud first, then picture, then waveform, so the waveform
                    // shrinks only after the other two are at their minimums.
                    if (!a.Lane.IsVisible || excess <= 0) continue;
                    // The waveform is measured at its real height, not its base height, because
                    // its base can sit below the rows it is holding.
                    double h = ReferenceEquals(a.Lane, _waveLane) ? WaveReal : a.Get();
                    // A lane gives no more than the excess and never goes below its own minimum.
                    // Whatever all the lanes together cannot give stays as overflow.
                    double give = Math.Min(excess, Math.Max(0, h - a.Min));
                    if (give > 0) { a.Set(h - give); excess -= give; }
                }
            }
            else if (excess < -0.5)      // room again: hand the height back
            {
                double owed = -excess;
                // Height is handed back in reverse order, waveform first, so the lane that gave
                // last gets its height back first.
                foreach (var a in lanes.Reverse())
                {
                    if (!a.Lane.IsVisible || owed <= 0) continue;
                    // Room is capped by Want minus the current height, so a lane is never grown
                    // past the height the user chose. A negative gap counts as no room.
                    double room = Math.Min(owed, a.Want - a.Get());   // never past what it wants
                    if (room > 0.5) { a.Set(a.Get() + room); owed -= room; }
                }
                UpdateDividers();        // the lines grip the heights given back, not those of the last save
            }
        }
        finally { _fitting = false; }
    }

    private void SaveLanes(params Control[] touched)
    {
        // Any save records the current heights as wanted, so a later fit grows the lanes back
        // toward them.
        RememberWanted(touched);     // whoever moved it, what it now WANTS is remembered
        UserPrefs.Set(LaneHeightsPref, string.Join("|",
            new[] { _wantL, _wantW, _wantP }.Select(v => v.ToString("0.#", CultureInfo.InvariantCulture))));
        UpdateDividers();
    }

    /// <summary>Back to the standard layout: each lane its standard size.</summary>
    public void ResetLanes()
    {
        LoudH = LoudDefault;
        WaveH = WaveDefault;
        PicH = PictureDefault;
        SaveLanes();                  // remembers the lanes' sizes
    }

    /// <summary>Shows or hides the picture strip together with its caption.</summary>
    public bool PictureStripVisible
    {
        get => _pictureLane.IsVisible;
        set { _pictureLane.IsVisible = value; PictureLabel.IsVisible = value; }
    }
    /// <summary>Caption over the picture strip (the edit's position).</summary>
    public void SetPictureStatus(string text) => PictureLabel.Text = text;
}

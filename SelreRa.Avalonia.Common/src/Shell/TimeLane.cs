using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Rendering;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>How a block's area is patterned over its fill.</summary>
public enum LanePattern { Solid, Hatch, Cross, Stripes, Dots, Dashes, Chevrons }

/// <summary>The edge drawn around a filled block.</summary>
public enum LaneOutline { None, Dashed, Dotted }

/// <summary>A horizontal reference line on a <see cref="CurveLane"/>.</summary>
public sealed record CurveGuide(double Value, string TokenKey, bool Dashed, string Label);

/// <summary>The lanes' small text: caption-sized labels and a clock for lane times in seconds.</summary>
public static class LaneText
{
    public static FormattedText Make(string text, IBrush brush) =>
        new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Inter"),
            Tok.Size("Raldenix.FontSizeCaption"), brush);

    public static string Clock(double seconds)
    {
        if (double.IsNaN(seconds) || seconds < 0) seconds = 0;
        var whole = (long)Math.Floor(seconds);
        long h = whole / 3600, m = whole / 60 % 60, s = whole % 60;
        double frac = seconds - whole;
        string text = h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m}:{s:00}";
        return frac >= 0.05 ? text + "." + ((int)(frac * 10)).ToString(CultureInfo.InvariantCulture) : text;
    }
}

/// <summary>
/// One timeline lane over a shared clock: <see cref="Duration"/> units long, shown at <see cref="Zoom"/> (1 = all of
/// it) from <see cref="Scroll"/> (0..1 of what is left over). It draws the track, the lane's own content, the
/// playhead and, when asked, a chip pointing at an off-screen playhead. A press scrubs (when <see cref="Scrubs"/>),
/// Ctrl/⌘-wheel asks for zoom about the pointer and the wheel otherwise asks to pan.
/// </summary>
public abstract class TimeLane : Control
{
    private double _duration = 1, _zoom = 1, _scroll, _playhead = double.NaN;
    private bool _scrubbing;
    private Rect _chip;

    public double Duration { get => _duration; set { _duration = value; InvalidateVisual(); } }
    public double Zoom { get => _zoom; set { _zoom = Math.Max(1, value); InvalidateVisual(); } }
    public double Scroll { get => _scroll; set { _scroll = Math.Clamp(value, 0, 1); InvalidateVisual(); } }
    /// <summary>The playhead in lane units; NaN hides it.</summary>
    public double Playhead { get => _playhead; set { _playhead = value; InvalidateVisual(); } }
    public bool Scrubs { get; set; }
    public bool PlayheadCap { get; set; } = true;
    public string? TrackTokenKey { get; set; }
    public double TrackRadius { get; set; }
    public string PlayheadTokenKey { get; set; } = "Raldenix.TextPrimaryBrush";
    /// <summary>Shows a chip at the edge while the playhead is outside the window; a click on it asks to reveal it.</summary>
    public bool OffscreenChip { get; set; }

    public event Action<double>? SeekRequested;
    public event Action? ScrubBegan;
    public event Action? ScrubEnded;
    /// <summary>The zoom wanted and the fraction (0..1) of the width it is about.</summary>
    public event Action<double, double>? ZoomRequested;
    public event Action<double>? ScrollRequested;
    public event Action? RevealRequested;

    protected TimeLane() { ClipToBounds = true; }

    /// <summary>Lane units in one second.</summary>
    protected virtual double UnitsPerSecond => 1;

    protected abstract void DrawLane(DrawingContext ctx, double W, double H);
    protected virtual void OnLaneHover(Point p) { }
    protected virtual bool OnLanePressed(Point p) => false;

    /// <summary>The visible window: its first unit and its length.</summary>
    protected (double Start, double Span) Window()
    {
        double span = Math.Max(1e-9, _duration / _zoom);
        return (_scroll * Math.Max(0, _duration - span), span);
    }

    protected double XOf(double t, double W)
    {
        var (t0, span) = Window();
        return (t - t0) / span * W;
    }

    protected double UnitAt(double x)
    {
        var (t0, span) = Window();
        return t0 + x / Math.Max(1, Bounds.Width) * span;
    }

    protected double TimeAt(double x) => Math.Clamp(UnitAt(x), 0, Math.Max(0, _duration));

    protected IBrush Res(string key, IBrush fallback) =>
        this.TryFindResource(key, ActualThemeVariant, out var v) && v is IBrush b ? b : fallback;

    public override void Render(DrawingContext ctx)
    {
        double W = Bounds.Width, H = Bounds.Height;
        if (W <= 0 || H <= 0) return;
        if (TrackTokenKey is not null)
            ctx.DrawRectangle(Res(TrackTokenKey, Brushes.Transparent), null, new Rect(0, 0, W, H), TrackRadius, TrackRadius);
        using (ctx.PushClip(new Rect(0, 0, W, H)))
            DrawLane(ctx, W, H);
        _chip = default;
        if (double.IsNaN(_playhead)) return;
        var brush = Res(PlayheadTokenKey, Brushes.White);
        double x = XOf(_playhead, W);
        if (x >= 0 && x <= W)
        {
            ctx.DrawRectangle(brush, null, new Rect(x - 0.5, 0, 1, H));
            if (PlayheadCap)
            {
                var cap = new StreamGeometry();
                using (var g = cap.Open())
                {
                    g.BeginFigure(new Point(x - 4, 0), true);
                    g.LineTo(new Point(x + 4, 0));
                    g.LineTo(new Point(x, 5));
                    g.EndFigure(true);
                }
                ctx.DrawGeometry(brush, null, cap);
            }
        }
        else if (OffscreenChip)
        {
            var (t0, span) = Window();
            bool right = x > W;
            double away = (right ? _playhead - (t0 + span) : t0 - _playhead) / Math.Max(1e-9, UnitsPerSecond);
            var ft = LaneText.Make((right ? "" : "◀ ") + LaneText.Clock(away) + (right ? " ▶" : ""), Res("Raldenix.TextPrimaryBrush", Brushes.White));
            double cw = ft.Width + 8, ch = ft.Height + 2;
            _chip = new Rect(right ? W - cw - 2 : 2, 2, cw, ch);
            ctx.DrawRectangle(Res("Raldenix.BgTertiaryBrush", Brushes.Black), new Pen(brush), _chip, 3, 3);
            ctx.DrawText(ft, new Point(_chip.X + 4, _chip.Y + 1));
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var p = e.GetPosition(this);
        if (_chip.Width > 0 && _chip.Contains(p)) { RevealRequested?.Invoke(); e.Handled = true; return; }
        if (OnLanePressed(p)) { e.Handled = true; return; }
        if (!Scrubs) return;
        _scrubbing = true;
        e.Pointer.Capture(this);
        ScrubBegan?.Invoke();
        SeekRequested?.Invoke(TimeAt(p.X));
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var p = e.GetPosition(this);
        if (_scrubbing) SeekRequested?.Invoke(TimeAt(p.X));
        else OnLaneHover(p);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        EndScrub(e.Pointer);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        if (_scrubbing) { _scrubbing = false; ScrubEnded?.Invoke(); }
    }

    private void EndScrub(IPointer pointer)
    {
        if (!_scrubbing) return;
        _scrubbing = false;
        pointer.Capture(null);
        ScrubEnded?.Invoke();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        double W = Math.Max(1, Bounds.Width);
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
        {
            if (e.Delta.Y == 0) return;
            ZoomRequested?.Invoke(_zoom * (e.Delta.Y > 0 ? 1.25 : 0.8), Math.Clamp(e.GetPosition(this).X / W, 0, 1));
            e.Handled = true;
            return;
        }
        if (_zoom <= 1) return;
        double d = e.Delta.X != 0 ? e.Delta.X : e.Delta.Y;
        if (d == 0) return;
        // One notch moves a tenth of the visible window.
        double step = 0.1 / Math.Max(1e-9, _zoom - 1);
        ScrollRequested?.Invoke(Math.Clamp(_scroll - d * step, 0, 1));
        e.Handled = true;
    }
}

/// <summary>The clock row: a tick and a label every step, the step chosen so labels stay apart.</summary>
public sealed class RulerLane : TimeLane
{
    private static readonly double[] Steps = [0.5, 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600];

    public RulerLane() { Height = 18; Scrubs = true; }

    protected override void DrawLane(DrawingContext ctx, double W, double H)
    {
        var (t0, span) = Window();
        double ups = Math.Max(1e-9, UnitsPerSecond);
        double step = Steps[^1];
        foreach (double s in Steps)
            if (s * ups / span * W >= 90) { step = s; break; }
        var dim = Res("Raldenix.TextDimBrush", Brushes.Gray);
        var grid = new Pen(Res("Raldenix.Overlay.White24Brush", Brushes.Gray));
        for (double t = Math.Ceiling(t0 / ups / step) * step; t * ups <= t0 + span; t += step)
        {
            double x = XOf(t * ups, W);
            ctx.DrawLine(grid, new Point(x, H - 5), new Point(x, H));
            var ft = LaneText.Make(LaneText.Clock(t), dim);
            if (x + 3 + ft.Width < W) ctx.DrawText(ft, new Point(x + 3, 0));
        }
    }

    protected override void OnLaneHover(Point p) => ToolTip.SetTip(this, LaneText.Clock(TimeAt(p.X) / Math.Max(1e-9, UnitsPerSecond)));
}

/// <summary>
/// The grip on the line under a lane: dragging it sets the lane's height (never under its least), a double-click asks
/// for the standard heights back. Only the grip along its top takes the pointer; below it a press reaches the lane.
/// </summary>
public sealed class LaneDivider : Border, ICustomHitTest
{
    private const double Grip = 5;
    private Action<double>? _apply;
    private double _height, _min;
    private double? _startY;
    private double _startHeight;

    public event Action? ResetRequested;

    public LaneDivider()
    {
        Background = Brushes.Transparent;
        Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
        ToolTip.SetTip(this, "Drag to change the lane's height; double-click to reset.");
    }

    /// <summary>The lane's height now, the least the lane below keeps (0 with none), how to apply a height and the lane's own least.</summary>
    public void Set(double height, double lowerMin, Action<double> apply, double min)
    {
        _height = height; _apply = apply; _min = min;
    }

    public bool HitTest(Point point) => new Rect(0, 0, Bounds.Width, Math.Min(Grip, Bounds.Height)).Contains(point);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (e.ClickCount == 2) { _startY = null; ResetRequested?.Invoke(); e.Handled = true; return; }
        if (_apply is null) return;
        _startY = e.GetPosition(null).Y;
        _startHeight = _height;
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_startY is not double y0 || _apply is null) return;
        double h = Math.Max(_min, _startHeight + e.GetPosition(null).Y - y0);
        _height = h;
        _apply(h);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_startY is null) return;
        _startY = null;
        e.Pointer.Capture(null);
    }
}

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using SelreRa.Core.Audio;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>Phase goniometer: x = (R-L)/√2 spreads wide stereo, y = (R+L)/√2 is mono at the top,
/// and whatever is 180° opposed falls to the bottom. A dot cloud is wide, a vertical line is
/// mono, a horizontal line is out of phase.</summary>
public sealed class Goniometer : Control
{
    // Snapshots kept for the fading trail.
    private const int Trails = 4;

    // Smoothed correlation: picks the trace colour, so a brief dip does not change it.
    private double _corrEma = double.NaN;

    /// <summary>
    /// The 1.0001 and 0.5 px margins absorb rounding from repeated wheel and pinch factors, so a
    /// view that is back home does not count as zoomed.
    /// </summary>
    public bool IsZoomed => _zoom > 1.0001 || Math.Abs(_pan.X) + Math.Abs(_pan.Y) > 0.5;
    public double ZoomFactor => _zoom;

    /// <summary>Back to the whole scope.</summary>
    public void ResetView()
    { _zoom = 1; _pan = default; Cursor = null; InvalidateVisual(); ViewChanged?.Invoke(); }

    /// <summary>Fit to signal: zoom so that 98% of the dots sit within 0.8 of the outer ring,
    /// straight from the sample pairs in the trail.</summary>
    public void FitToSignal() { if (SignalFitFactor() is { } z) SetZoom(z); }

    /// <summary>How hard a fit would zoom (null when there are too few dots or the signal is
    /// near silent).</summary>
    public double? SignalFitFactor()
    {
        var r = new List<double>();
        foreach (var p in _trail)
            for (int i = 0; i + 1 < p.Length; i += 2)
            {
                // This is the distance from the centre in plot units, sqrt(((R-L)² + (L+R)²) / 2),
                // which equals sqrt(L² + R²). So a full-scale mono pair (1, 1) lands at about
                // 1.41, beyond the outer ring.
                double l = p[i], rr = p[i + 1]; r.Add(Math.Sqrt(((rr - l) * (rr - l) + (l + rr) * (l + rr)) / 2));
            }
        if (r.Count < 8) return null;
        r.Sort();
        // This takes the 98th percentile, and the Math.Min keeps the index inside the list when
        // Count * 0.98 rounds up to the end. Example: 100 radii give index 98.
        double q = r[(int)Math.Min(r.Count - 1, r.Count * 0.98)];
        // Below 0.003 the signal counts as silence, and dividing by it would only ever hit
        // MaxZoom. A q of 0.1 gives 8×.
        return q < 0.003 ? null : Math.Clamp(0.8 / q, 1, MaxZoom);
    }

    /// <summary>Sets the zoom (1 = whole scope, up to MaxZoom) and re-centres the view.</summary>
    public void SetZoom(double z)
    {
        _zoom = Math.Clamp(z, 1, MaxZoom);
        // Pan is in screen pixels under the old zoom, so it no longer matches after an explicit
        // zoom and is cleared.
        _pan = default; // re-centre under the new zoom
        Cursor = IsZoomed ? new Cursor(StandardCursorType.Hand) : null;
        InvalidateVisual(); ViewChanged?.Invoke();
    }

    /// <summary>Steps whole scope → 2× → 4× → fit to the measured signal → back home.</summary>
    public void StepZoom()
    {
        if (!IsZoomed)  { SetZoom(2); return; }
        if (_zoom < 3.5)   { SetZoom(4); return; }
        // The fit step is offered only when it would zoom in further than the current 4×.
        // Otherwise the cycle goes straight back home.
        if (_zoom < 4.5 && SignalFitFactor() is { } f && f > 4.5) { SetZoom(f); return; }
        ResetView();
    }

    // Raised whenever zoom or pan changes.
    public event Action? ViewChanged;

    private double _zoom = 1;
    private Point _pan;
    private Point? _dragFrom;
    private Point _dragPan;
    // Gesture scale seen at the previous pinch event; 1 between gestures.
    private double _pinchLast = 1;
    // Last few snapshots of the channel pairs: the newest is live, the rest fade out, because
    // the signal has no time axis and the previous points are what makes the picture trace.
    private readonly Queue<float[]> _trail = new();
    public Goniometer()
    {
        Focusable = true;
        ToolTip.SetTip(this, "Phase scope. Each dot is a left and right sample pair: a vertical line is mono, a cloud is wide stereo, a horizontal line is out of phase. The rings are 0, -6, -12 and -18 dBFS.\n\nThe trace is green while the pair holds together (correlation, smoothed over about a second, from 0 to +1). It turns amber when that stays below 0, because a mono fold-down would then lose level, and red below -0.5, where the channels nearly cancel. A brief dip is normal and does not change the color.\n\nUnder it: the correlation (+1 identical, 0 unrelated, -1 opposite) and the balance (positive: left louder).\n\nScroll or pinch to zoom, or click the corner glyph to step 2x, 4x, fit to the signal and back to the whole scope; double-click or Cmd+0 resets. While zoomed, the frame is lit and the corner badge shows the factor.");
        AutomationProperties.SetName(this, "Phase scope");
        PointerWheelChanged += (_, e) =>
        {
            // Only vertical scrolls zoom; horizontal ones go unhandled so the parent scroll host
            // receives them.
            double dy = Math.Abs(e.Delta.Y) >= Math.Abs(e.Delta.X) ? e.Delta.Y : 0;
            // A purely horizontal scroll is left unhandled.
            if (dy == 0) return;
            double w = Bounds.Width;
            // The drawing square is the smaller of the width and the height left above the meters.
            // This must match Render and ClampPan, or the zoom anchor drifts.
            double side = Math.Min(w, Bounds.Height - BarsHeight); // the square the vectors occupy
            double cx = w / 2, cy = side / 2;
            var p = e.GetPosition(this);
            double z = Math.Clamp(_zoom * Math.Pow(1.25, dy), 1, MaxZoom);
            double k = z / _zoom;
            // Keeps the scope point under the cursor fixed: that point sits at (p - c - pan) / _zoom
            // from the centre before the zoom, and the new pan puts it back under p at the new
            // factor k. Example: cursor 100 px right of centre, no pan, zoom 1 → 1.25 gives pan.X
            // = 100 - 125 = -25.
            _pan = new(p.X - cx - (p.X - cx - _pan.X) * k, p.Y - cy - (p.Y - cy - _pan.Y) * k);
            _zoom = z; ClampPan(); Cursor = IsZoomed ? new Cursor(StandardCursorType.Hand) : null;
            InvalidateVisual(); ViewChanged?.Invoke(); e.Handled = true;
        };

        PointerPressed += (_, e) =>
        {
            Focus();
            // Dragging only pans while zoomed. Pointer capture keeps the move events arriving when
            // the pointer leaves the control.
            if (IsZoomed && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            { _dragFrom = e.GetPosition(this); _dragPan = _pan; Cursor = new(StandardCursorType.SizeAll); e.Pointer.Capture(this); }
        };
        PointerMoved += (_, e) =>
        {
            if (_dragFrom is { } d)
            {
                var p = e.GetPosition(this);
                // The pan is measured from the drag start, not added step by step, so clamping
                // during a drag does not build up error.
                _pan = new(_dragPan.X + p.X - d.X, _dragPan.Y + p.Y - d.Y);
                ClampPan(); InvalidateVisual(); ViewChanged?.Invoke();
            }
        };
        PointerReleased += (_, _) => { _dragFrom = null; Cursor = IsZoomed ? new(StandardCursorType.Hand) : null; };
        DoubleTapped += (_, _) => ResetView();
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Home
                || ((e.Key == Key.D0 || e.Key == Key.NumPad0) && (e.KeyModifiers.HasFlag(KeyModifiers.Meta) || e.KeyModifiers.HasFlag(KeyModifiers.Control))))
            { ResetView(); e.Handled = true; }
        };

        Gestures.AddPinchHandler(this, (_, e) =>
        {
            // The 0.15 exponent damps the pinch scale, so a gesture scale of 2 zooms by about 1.11
            // overall. The 0.1 floor keeps a zero or negative scale out of Math.Pow.
            double sc = Math.Max(0.1, e.Scale), step = sc / _pinchLast;
            _pinchLast = sc;
            _zoom = Math.Clamp(_zoom * Math.Pow(step, 0.15), 1, MaxZoom);
            ClampPan(); InvalidateVisual(); ViewChanged?.Invoke();
            e.Handled = true;
        });
        Gestures.AddPinchEndedHandler(this, (_, _) => _pinchLast = 1);
    }

    private void ClampPan()
    {
        double side = Math.Min(Bounds.Width, Bounds.Height - BarsHeight);
        // The pan limit grows with zoom: half the side per extra zoom step plus a quarter side of
        // slack. Example: side 200 at 3× gives 100 * 2 + 50 = 250 px each way.
        double m = side / 2 * (_zoom - 1) + side * 0.25;
        _pan = new(Math.Clamp(_pan.X, -m, m), Math.Clamp(_pan.Y, -m, m));
        // At whole-scope zoom any leftover pan is dropped, so IsZoomed turns false again after a
        // pinch or wheel back to 1.
        if (_zoom <= 1.0001) _pan = default;
    }

    /// <summary>Vertical space below the square for the meters.</summary>
    public static double ChromeHeight => BarsHeight;
    public double MaxSide { get; set; }
    public const double MaxZoom = 12, MinSide = 120;
    private const double BarsHeight = 74;
    public PhaseSnapshot Snapshot
    {
        get => _snap;
        set
        {
            _snap = value;
            // This is an exponential moving average with weight 0.15 per snapshot. A NaN reading
            // resets it, and the next valid reading seeds it directly instead of blending with
            // NaN.
            _corrEma = double.IsNaN(value.Correlation) ? double.NaN
                : double.IsNaN(_corrEma) ? value.Correlation : _corrEma + 0.15 * (value.Correlation - _corrEma);
            // An empty snapshot clears the trail, so silence leaves no stale trace. Otherwise the
            // queue holds at most Trails arrays, with the oldest first.
            if (value.Pairs.Length > 0) { _trail.Enqueue(value.Pairs); while (_trail.Count > Trails) _trail.Dequeue(); }
            else _trail.Clear();
            InvalidateVisual();
        }
    }
    private PhaseSnapshot _snap = PhaseSnapshot.None;

    protected override Size MeasureOverride(Size available)
    {
        // 260 is the fallback width when the parent gives unbounded width.
        double side = double.IsInfinity(available.Width) ? 260 : available.Width;
        if (MaxSide > 0) side = Math.Min(side, MaxSide);
        // Square, but letterboxed to the available height when there isn't room for both the
        // square and the meters.
        double h = double.IsInfinity(available.Height) ? side
            : Math.Max(MinSide, Math.Min(side, available.Height - BarsHeight));
        // The height always includes the meter strip, and the width never exceeds the square side.
        return new(Math.Min(side, Math.Max(h, MinSide)), h + BarsHeight);
    }

    private static IBrush B(string key) => Tok.Brush(key) ?? Brushes.Transparent;
    private static Color C(string key) => Tok.Color(key, default);

    public override void Render(DrawingContext ctx)
    {
        double w = Bounds.Width, side = Math.Min(w, Bounds.Height - BarsHeight);
        // Below 40 px there is no room for the scope with its 26 px label margin, so nothing is
        // drawn.
        if (side <= 40) return;
        // R leaves 26 px around the outer ring for the ±M/±S labels, and has a floor of 10.
        double cx = w / 2, cy = side / 2, R = Math.Max(10, side / 2 - 26);
        double fs = Tok.Size("Raldenix.FontSizeCaption");
        double fb = Tok.Size("Raldenix.FontSizeSmall");
        // Dim brush for the tick labels: they are scales, not content.
        IBrush ink = B("Raldenix.TextDimBrush");
        var ground = new SolidColorBrush(C("Raldenix.Scope.Ground"));

        // Small corner radius; the frame is lit when zoomed.
        var sc = Tok.Radius("Raldenix.RadiusSm");
        double cr = sc.TopLeft;
        var box = new Rect(cx - side / 2, 0, side, side);
        ctx.DrawRectangle(ground, new Pen(B("Raldenix.Overlay.White10Brush"), 1), box, cr, cr);

        // Soft radial glow laid over the pane after the grid and labels.
        var paneGlow = new RadialGradientBrush { Center = new(0.5, 0.5, RelativeUnit.Relative), GradientOrigin = new(0.5, 0.5, RelativeUnit.Relative), RadiusX = RelativeScalar.Parse("70%"), RadiusY = RelativeScalar.Parse("70%") };
        paneGlow.GradientStops.Add(new(C("Raldenix.Overlay.White05"), 0));
        paneGlow.GradientStops.Add(new(Colors.Transparent, 1));

        // Clipping to the rounded box keeps zoomed rings and trace inside the frame. It is
        // disposed before the bars are drawn, so the bars are not clipped.
        var clip = ctx.PushClip(new RoundedRect(box, cr));
        Pen grid = new Pen(B("Raldenix.Overlay.White10Brush"), .75), strong = new Pen(B("Raldenix.Overlay.White24Brush"), .75);
        (double k, string s)[] rings = [(1, "0"), (.5, "-6"), (.25, "-12"), (.125, "-18")];
        foreach (var (k, _) in rings) ctx.DrawEllipse(null, k == 1 ? strong : grid, A(cx, cy), R * k * _zoom, R * k * _zoom);
        ctx.DrawLine(grid, A(cx - R, cy), A(cx + R, cy));                 // M/S axes
        ctx.DrawLine(grid, A(cx, cy - R), A(cx, cy + R));
        double d = R / Math.Sqrt(2);
        ctx.DrawLine(grid, A(cx - d, cy + d), A(cx + d, cy - d));         // L/R axes
        ctx.DrawLine(grid, A(cx - d, cy - d), A(cx + d, cy + d));
        for (int deg = 0; deg < 360; deg += 15)   // 15° ticks, longer every 45°
        {
            double a = deg * Math.PI / 180, rad = (deg % 45 == 0) ? 6 : 3;
            ctx.DrawLine(strong, A(cx + Math.Sin(a) * (R - rad), cy - Math.Cos(a) * (R - rad)), A(cx + Math.Sin(a) * R, cy - Math.Cos(a) * R));
        }
        foreach (var (k, tag) in rings)
        {
            // The rings run from largest to smallest, so once one is too small to label, every
            // later one is too.
            if (R * k * _zoom < 24) break;                                    // ring too small to label
            // The offset places the label at 30° from vertical on the ring (cos 60° = .5, sin 60°
            // ≈ .866).
            var pa = A(cx + R * k * .5 + 3, cy - R * k * .866 - 1);        // clear of the M/S labels on the axes
            DrawLabel(tag, pa.X, pa.Y, fs, left: true, knock: true);
        }
        DrawZoomedLabel("L", cx - d - 11, cy - d - 11, fb, B("Raldenix.TextPrimaryBrush")); DrawZoomedLabel("R", cx + d + 11, cy - d - 11, fb, B("Raldenix.TextPrimaryBrush"));

        // Positive mono at the top, negative at the bottom.
        DrawZoomedLabel("+M", cx, cy - R - 13, fs); DrawZoomedLabel("-M", cx, cy + R + 13, fs);
        DrawZoomedLabel("-S", cx - R - 13, cy, fs); DrawZoomedLabel("+S", cx + R + 13, cy, fs);
        // The labels say what they mean: vertical is mono, horizontal out of phase.
        if (R > 80) { DrawZoomedLabel("MONO", cx + 8, cy - R * .66, fs, left: true, knock: true); DrawZoomedLabel("OUT OF PHASE", cx + R * .3, cy + 9, fs, left: true, knock: true); }
        ctx.DrawRectangle(paneGlow, null, box, cr, cr);
        if (IsZoomed)
            ctx.DrawRectangle(null, new Pen(B("Raldenix.AccentBrush"), 1.5), box.Deflate(.75), cr, cr);

        // The vector trail: newest revision bold, older ones fading out behind it.
        double g = _corrEma;
        var vector = double.IsNaN(g) || g >= 0 ? C("Raldenix.Scope.Green") : g >= -0.5 ? C("Raldenix.Warn") : C("Raldenix.Error");
        var revisions = _trail.ToArray();
        for (int ri = 0; ri < revisions.Length; ri++)
        {
            bool live = ri == revisions.Length - 1;
            // Older revisions get more opacity as they get newer. With Trails = 4, the three old
            // ones scale 0.12, 0.24 and 0.36 before their own per-brush factors.
            double age = live ? 1 : .12 + .12 * ri;
            var pairs = revisions[ri];
            int n = pairs.Length / 2;
            var inv = new SolidColorBrush(vector, live ? .95 : age * .6);
            var tie = new SolidColorBrush(vector, live ? .09 : age * .04);
            Point? prev = null;
            var inter = new Pen(new SolidColorBrush(vector, live ? .3 : age * .15), .8);
            for (int i = 0; i < n; i++)
            {
                // (L, R) → plot coords: x spreads wide stereo (R−L), y is mono (L+R), both
                // normalised by √2; mono sits at the top, inverted at the bottom. The view's
                // zoom and pan are applied once, by A.
                double l = pairs[i * 2], r = pairs[i * 2 + 1];
                double X = cx + (r - l) / Math.Sqrt(2) * R;
                double Y = cy - ((l + r) / Math.Sqrt(2)) * R;
                double x = X, y = Y;
                var p = A(x, y);
                // Points far outside the pane are skipped and break the line; long jumps are
                // not joined.
                if (Math.Abs(p.X - cx) > side * 1.2 || Math.Abs(p.Y - cy) > side * 1.2) { prev = null; continue; }
                // Neighbours more than half a side apart (Manhattan distance) are not joined, so
                // wraps and transients do not streak across the scope.
                if (prev is { } a && Math.Abs(a.X - p.X) + Math.Abs(a.Y - p.Y) < side * .5) ctx.DrawLine(inter, a, p);
                // Older revisions draw only every third dot to keep the trail light. The live one
                // draws a halo on every second dot.
                if (live || i % 3 == 0)
                { if (live && i % 2 == 0) ctx.DrawEllipse(tie, null, p, 3.2, 3.2); ctx.DrawEllipse(inv, null, p, .95, .95); }
                prev = p;
            }
        }
        // Centre crosshair on top.
        ctx.DrawLine(strong, A(cx - 3, cy), A(cx + 3, cy)); ctx.DrawLine(strong, A(cx, cy - 3), A(cx, cy + 3));
        clip.Dispose();

        // Bars below the square: correlation -1 at left, +1 at right, and the left-right
        // balance between the channels' energies.
        var redGreen = new LinearGradientBrush { StartPoint = new(0, 0, RelativeUnit.Relative), EndPoint = new(1, 0, RelativeUnit.Relative) };
        redGreen.GradientStops.Add(new(C("Raldenix.Error"), 0));
        redGreen.GradientStops.Add(new(C("Raldenix.Warn"), .5));
        redGreen.GradientStops.Add(new(C("Raldenix.Ok"), 1));

        // Each bar gets a position marker and a numeric readout once there is a reading.
        double s = cx - side / 2, barW = side, top0 = side + 10, bh = 10;
        DrawLabel("PHASE CORRELATION", s, top0 - 3, fs, left: true);
        double barTop = top0 + 8;
        ctx.DrawRectangle(redGreen, null, new Rect(s, barTop, barW, bh), 2, 2);
        foreach (double t in new[] { -1d, -.5, 0d, .5, 1 })
        {
            double x = s + (t + 1) / 2 * barW;
            ctx.DrawLine(strong, new Point(x, barTop + bh), new Point(x, barTop + bh + 4));
            DrawLabel(t == 0 ? "0" : t.ToString("+0.#;-0.#", System.Globalization.CultureInfo.InvariantCulture), x, barTop + bh + 10, fs, ink, left: t == -1, right: t == 1);
        }
        if (!double.IsNaN(_snap.Correlation))
        {
            // Correlation -1…+1 maps linearly onto the bar width, so 0 lands in the middle.
            double mx = s + (_snap.Correlation + 1) / 2 * barW;
            ctx.DrawRectangle(B("Raldenix.TextPrimaryBrush"), null, new Rect(mx - 2, barTop - 3, 4, bh + 6), 1, 1);
            DrawLabel(_snap.Correlation.ToString("+0.00;-0.00;0.00", System.Globalization.CultureInfo.InvariantCulture), s + barW, top0 - 3, fb, B("Raldenix.TextPrimaryBrush"), right: true);
        }

        double top1 = barTop + bh + 26;
        DrawLabel("BALANCE  L <-> R", s, top1 - 3, fs, left: true);
        if (!double.IsNaN(_snap.BalanceDb))
            DrawLabel(_snap.BalanceDb.ToString("+0.0;-0.0;0.0", System.Globalization.CultureInfo.InvariantCulture) + " dB", s + barW, top1 - 3, fb, B("Raldenix.TextPrimaryBrush"), right: true);
        double barTop1 = top1 + 6, bh1 = 6;
        ctx.DrawRectangle(B("Raldenix.Overlay.White10Brush"), null, new Rect(s, barTop1, barW, bh1), 2, 2);
        ctx.DrawLine(strong, new Point(s + barW / 2, top1 + 3), new Point(s + barW / 2, top1 + 15));
        if (!double.IsNaN(_snap.BalanceDb))
        {
            // MaxZoom is used here as the 12 dB full scale. The sign is flipped because positive
            // balance means left is louder, which moves the marker left. Example: +6 dB places it
            // a quarter bar left of centre.
            double mx = cx + Math.Clamp((-_snap.BalanceDb / MaxZoom), -1, 1) * barW / 2; // ±12 dB → the ends
            ctx.DrawRectangle(B("Raldenix.TextPrimaryBrush"), null, new Rect(mx - 2, top1 + 3, 4, 12), 1, 1);
        }

        void DrawLabel(string s, double x, double y, double size, IBrush? brush = null, bool left = false, bool right = false, bool knock = false)
        {
            var t = new FormattedText(s, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face, size, brush ?? ink);
            // The anchor is the left edge, the right edge, or the centre of the text. The y value
            // is always the vertical centre.
            double X = left ? x : right ? x - t.Width : x - t.Width / 2;
            // The knock-out box paints the ground colour behind the text, so grid lines do not run
            // through the label.
            if (knock) ctx.DrawRectangle(ground, null, new Rect(X - 2, y - t.Height / 2, t.Width + 4, t.Height), 2, 2);
            ctx.DrawText(t, new Point(X, y - t.Height / 2));
        }
        void DrawZoomedLabel(string t, double x, double y, double size, IBrush? br = null, bool left = false, bool knock = false)
        { var p = A(x, y); DrawLabel(t, p.X, p.Y, size, br, left, knock: knock); }

        // Digital zoom about the centre, then the pan.
        Point A(double x, double y) =>
            new(cx + _pan.X + (x - cx) * _zoom, cy + _pan.Y + (y - cy) * _zoom);
    }

    private static readonly Typeface Face = new("Inter, Helvetica Neue, Arial");
}

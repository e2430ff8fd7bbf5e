/*
 * Renders a video scope (waveform, parade, histogram, vectorscope, CIE chart or a picture look)
 * into a bitmap and draws a grey graticule over it. Zoom and pan are kept separately for each
 * mode. Property setters store state, mark the pixels dirty and invalidate the control. Render
 * re-resolves through Resolve and ResolveCore only when the pixels are dirty or the size has
 * changed, blends the previous buffer for persistence and copies the result into a
 * WriteableBitmap, then redraws the graticule on every pass. Wheel, pinch, key and drag handlers
 * map layout points to analysed coordinates with ToScope and pass new windows through SetWin,
 * which stores them per mode, drops the persistence buffer and raises ViewChanged. On the unzoomed
 * vectorscope, a left drag reports a hue band through DragRange instead of panning.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SelreRa.Core.Scopes;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// A video scope in a pane. Scope pixels resolve into a writeable bitmap at
/// the control's pixel size, the grey reference grid draws on top in layout
/// units, and the empty state reads as text — never a hollow frame. This
/// control owns the view: zoom about the pointer with modifier axis
/// constraints, pan by drag while zoomed, and double-click / <c>0</c> /
/// Home back to the full window. State is per mode;
/// <see cref="ViewChanged"/> lets the pane surface the window and zoom.
/// </summary>
public sealed class ScopeView : Control
{
    /// <summary>
    /// One typeface serves every label; the comma-separated family list gives fallbacks in order.
    /// </summary>
    private static readonly Typeface Face = new("Inter, Helvetica Neue, Arial");
    /// <summary>The graticule gutter that carries the level numbers left of
    /// the trace area.</summary>
    private const double Gutter = 36.0;
    /// <summary>The gutter width in layout units (waveform and parade modes,
    /// nothing otherwise).</summary>
    private double Gut => _mode is ScopeMode.LumaWaveform or ScopeMode.Parade ||
                       _mode is ScopeMode.Overlay or ScopeMode.YCbCrParade ? Gutter : 0;
    /// <summary>
    /// The primary frame drives every mode; when the second frame is set, the waveform and
    /// vectorscope draw both frames in the two clip colours and combine them over the ground.
    /// </summary>
    private ScopeFrame? _frame, _secondFrame;
    private ScopeMode _mode;
    /// <summary>
    /// This is the starting value used until Options is assigned.
    /// </summary>
    private ScopeRenderOptions _options = new(default, 1.0, 0.1, false);
    private ScopeScale _scale;
    private double _persistence;
    private bool _logHistogram = true;
    /// <summary>
    /// _prev is the last resolved buffer, kept only while persistence is above zero; _picture is
    /// the caller's BGRA buffer for the picture modes, used only when its size matches the resolve
    /// size.
    /// </summary>
    private byte[]? _prev, _picture;
    private int _pictureW, _pictureH;
    private HueRange? _hue;
    private WriteableBitmap? _bitmap;
    /// <summary>
    /// Set by every change that alters scope pixels and cleared by Render after a resolve; changes
    /// that only affect the graticule leave it false, so the bitmap is reused.
    /// </summary>
    private bool _dirty = true;
    // Per-mode view windows; Full when absent.
    private readonly System.Collections.Generic.Dictionary<ScopeMode, ScopeWindow> _wins = new();
    /// <summary>
    /// The layout point where a pan drag began; it is non-null only between press and release while
    /// zoomed.
    /// </summary>
    private Point? _dragFrom;
    // Gesture scale seen at the previous pinch event; 1 between gestures.
    private double _pinchLast = 1;
    /// <summary>The hue under the press of a hue-range drag.</summary>
    private double? _hueFrom;

    /// <summary>A hue range swept on the vectorscope.</summary>
    public Action<HueRange>? DragRange { get; set; }

    /// <summary>The hue (degrees, Cb the x axis) of a vectorscope point.</summary>
    private double HueAt(Point p)
    {
        var (x, y) = ToScope(p);
        return HueRange.Norm(Math.Atan2(y - 0.5, x - 0.5) * 180 / Math.PI);
    }
    /// <summary>
    /// The window captured at the pan press, so each move pans from this fixed origin by the total
    /// offset and errors do not build up across events.
    /// </summary>
    private ScopeWindow _dragWin;

    /// <summary>The in-pane empty-state text.</summary>
    public string EmptyText { get; set; } = "No picture yet.";

    /// <summary>
    /// Focusable lets the key shortcuts reach the control after OnPressed focuses it; ClipToBounds
    /// keeps zoomed content and labels inside the pane.
    /// </summary>
    public ScopeView()
    {
        Focusable = true;
        ClipToBounds = true;
        PointerWheelChanged += OnWheel;
        PointerPressed += OnPressed;
        PointerMoved += OnMoved;
        PointerReleased += OnReleased;
        DoubleTapped += (_, _) => ResetView();
        KeyDown += (_, e) =>
        {
            // ⌘0 / Ctrl+0 / Home read as "fit".
            if ((e.Key is Key.D0 or Key.NumPad0) && e.KeyModifiers.HasFlag(KeyModifiers.Meta) ||
                (e.Key is Key.D0 or Key.NumPad0) && e.KeyModifiers.HasFlag(KeyModifiers.Control) ||
                e.Key == Key.Home)
            {
                ResetView();
                e.Handled = true;
            }
        };
        // Trackpad pinch: zoom about its origin, both axes; the wheel keeps
        // its constraints.
        Gestures.AddPinchHandler(this, (_, e) =>
        {
            // A pinch event's scale is raised to the 0.15 power to damp it, so a scale of 2 zooms
            // by about 1.11 overall. Scales below 0.1 are floored at 0.1, and a non-positive
            // scale leaves the zoom unchanged.
            double sc = e.Scale > 0 ? Math.Max(0.1, e.Scale) : _pinchLast, step = sc / _pinchLast;
            // Each event zooms only by its ratio to the previous scale, because the gesture scale
            // is cumulative; for example, 1.0 → 1.2 → 1.5 gives steps of 1.2 and 1.25, each then
            // damped.
            _pinchLast = sc;
            ZoomAtPointer(e.ScaleOrigin, Math.Pow(step, 0.15), true, true);
            e.Handled = true;
        });
        // Resetting to 1 at the end of a gesture makes the next pinch's first event step from 1
        // rather than from the last gesture's final scale.
        Gestures.AddPinchEndedHandler(this, (_, _) => _pinchLast = 1);
    }

    /// <summary>
    /// Any frame change forces a re-resolve; a null frame makes ResolveCore paint plain ground and
    /// the graticule show EmptyText.
    /// </summary>
    public ScopeFrame? Frame { get => _frame; set { _frame = value; _dirty = true; InvalidateVisual(); } }
    public ScopeFrame? SecondFrame { get => _secondFrame; set { _secondFrame = value; _dirty = true; InvalidateVisual(); } }
    /// <summary>
    /// Switching mode drops the persistence buffer, so the old mode's trace is not blended into the
    /// new one, and sets the cursor from the new mode's own stored window.
    /// </summary>
    public ScopeMode Mode { get => _mode; set { _mode = value; _prev = null; _dirty = true; Cursor = IsZoomed ? new Cursor(StandardCursorType.Hand) : null; InvalidateVisual(); ViewChanged?.Invoke(); } }
    public ScopeRenderOptions Options { get => _options; set { _options = value; _dirty = true; InvalidateVisual(); } }

    /// <summary>Adopt a fresh source pixel buffer so a picture look
    /// re-resolves against it.</summary>
    public void SetPicture(byte[]? bgra, int w, int h) { _picture = bgra; _pictureW = w; _pictureH = h; _dirty = true; InvalidateVisual(); }
    /// <summary>The output pixel size the view resolves at: the layout size
    /// at the render scaling.</summary>
    public (int W, int H) PixelSize
    {
        get
        {
            // This uses the same sizing arithmetic as Render, so a picture built at this size
            // matches the bitmap and ResolveCore passes it through. At 1.5 scaling, a
            // 201-unit-wide layout truncates to 301 pixels, and a zero size is raised to 1.
            var scale = VisualRoot is TopLevel tl ? tl.RenderScaling : 1;
            return (Math.Max(1, (int)(Bounds.Width * scale)), Math.Max(1, (int)(Bounds.Height * scale)));
        }
    }
    /// <summary>
    /// Only the graticule labels depend on the scale, so the pixels are not marked dirty.
    /// </summary>
    public ScopeScale Scale { get => _scale; set { _scale = value; InvalidateVisual(); } }
    /// <summary>0 = off; above it blends the previous frame in.</summary>
    public double Persistence { get => _persistence; set { _persistence = value; _prev = null; _dirty = true; InvalidateVisual(); } }
    /// <summary>
    /// The hue range only changes the bounds drawn on the vectorscope graticule, so no re-resolve
    /// is needed.
    /// </summary>
    public HueRange? HueRange { get => _hue; set { _hue = value; InvalidateVisual(); } }
    public bool LogHistogram { get => _logHistogram; set { _logHistogram = value; _dirty = true; InvalidateVisual(); } }

    /// <summary>Fires after the visible window or the zoom changed.</summary>
    public event Action? ViewChanged;

    /// <summary>The active mode's window.</summary>
    private ScopeWindow Win => _wins.TryGetValue(_mode, out var w) ? w : ScopeWindow.Full;
    /// <summary>
    /// Modes with no entry report ScopeWindow.Full, because SetWin removes full windows instead of
    /// storing them.
    /// </summary>
    public ScopeWindow WindowFor(ScopeMode m) => _wins.TryGetValue(m, out var w) ? w : ScopeWindow.Full;
    /// <summary>
    /// IsZoomed and ZoomFactor read the active mode's window only; other modes may be zoomed
    /// independently.
    /// </summary>
    public bool IsZoomed => !Win.IsFull;
    public double ZoomFactor => Win.Zoom;

    /// <summary>Reset to the full window (one mode, or all).</summary>
    public void ResetView(bool allModes = false)
    {
        // Dropping _prev stops the zoomed trace from ghosting into the reset view through
        // persistence.
        _prev = null;
        // Removing the entry, rather than storing a full window, is what makes Win and IsZoomed
        // fall back to Full.
        if (allModes) _wins.Clear(); else _wins.Remove(_mode);
        _dirty = true;
        Cursor = null;
        InvalidateVisual();
        ViewChanged?.Invoke();
    }

    /// <summary>Set the zoom about an analysed point, centred on it.</summary>
    public void ZoomTo(double factor, double nx, double ny)
    {
        // Zooming about the point from the full window keeps the point fixed in place, but not
        // necessarily centred. The pan then shifts the window by the point's offset from the
        // window centre, so the point ends up in the middle.
        var w = ScopeWindow.Full.ZoomAbout(nx, ny, factor, horizontal: true, vertical: true);
        SetWin(w.Pan(nx - (w.X0 + w.X1) / 2, ny - (w.Y0 + w.Y1) / 2));
    }

    /// <summary>
    /// This is the single entry point for window changes: a full window deletes the mode's entry,
    /// and any other window replaces it.
    /// </summary>
    private void SetWin(ScopeWindow w)
    {
        _prev = null;
        if (w.IsFull) _wins.Remove(_mode); else _wins[_mode] = w;
        _dirty = true;
        // The hand cursor appears only when zoomed and not mid-drag; during a pan the SizeAll
        // cursor set at the press is kept.
        Cursor = IsZoomed && _dragFrom is null ? new Cursor(StandardCursorType.Hand) : Cursor;
        InvalidateVisual();
        ViewChanged?.Invoke();
    }

    // ── Geometry (layout px) ──

    /// <summary>Centre-anchored and picture modes zoom both axes together.</summary>
    private bool Uniform => _mode is
        ScopeMode.Vectorscope or ScopeMode.Cie or
        ScopeMode.FalseColour or ScopeMode.HueMask or ScopeMode.ClipMap;

    /// <summary>The centre square's physical size (vectorscope/CIE) and centre.
    /// The vectorscope keeps one step per unit on both axes; CIE keeps x and y
    /// at equal steps across its 0.8 × 0.9 span.</summary>
    private (double Kx, double Ky, double Xc, double Yc) VecFrame(double W, double H)
    {
        var w = Win;
        double xc = (w.X0 + w.X1) / 2, yc = (w.Y0 + w.Y1) / 2;
        // The CIE square is sized so that analysed x and y, which span 0.8 and 0.9 in
        // chromaticity, get equal pixel steps. At W=800 and H=450, H·0.8/0.9 is 400, so s=400 and
        // sy=450.
        if (_mode == ScopeMode.Cie)
        {
            double s = Math.Min(W, H * 0.8 / 0.9), sy = s * 0.9 / 0.8;
            return (s / w.DX, sy / w.DY, xc, yc);
        }
        // The vectorscope uses the shorter side as one chroma unit; both scales divide by DX, so
        // the vertical scale follows the horizontal span.
        double unit = Math.Min(W, H);
        return (unit / w.DX, unit / w.DX, xc, yc); // equal steps per unit of chroma on both axes
    }

    /// <summary>Layout px → analysed [0,1]² (y up).</summary>
    private (double X, double Y) ToScope(Point p)
    {
        var (W, H) = (Bounds.Width, Bounds.Height);
        var w = Win;
        // Centre-anchored modes invert the VecFrame mapping; y is subtracted because layout y
        // grows downwards while analysed y grows upwards.
        if (_mode is ScopeMode.Vectorscope or ScopeMode.Cie)
        {
            var (kx, ky, xc, yc) = VecFrame(W, H);
            return (xc + (p.X - W / 2) / kx, yc - (p.Y - H / 2) / ky);
        }
        double gut = Gut;
        // In other modes x is measured from the gutter edge and clamped to the trace area, while y
        // is not clamped. With W=336 and the 36-unit gutter, p.X=186 maps to the window's middle:
        // (186−36)/300 = 0.5.
        return (w.X0 + Math.Clamp((p.X - gut) / Math.Max(1, W - gut), 0, 1) * w.DX,
                w.Y0 + (1 - p.Y / H) * w.DY);
    }

    /// <summary>Zoom about the point under the pointer, per axis.</summary>
    private void ZoomAtPointer(Point at, double factor, bool horizontal, bool vertical)
    {
        var before = Win;
        var (x, y) = ToScope(at);
        // The pointer is re-expressed as a fraction across the current window; a degenerate span
        // falls back to the middle, and the clamp below keeps gutter or off-chart points on the
        // edge.
        double nx = before.DX <= 0 ? 0.5 : (x - before.X0) / before.DX;
        double ny = before.DY <= 0 ? 0.5 : (y - before.Y0) / before.DY;
        // Vector and picture modes ignore the modifier constraints, so their aspect never
        // distorts.
        if (Uniform) horizontal = vertical = true;
        SetWin(before.ZoomAbout(Math.Clamp(nx, 0, 1), Math.Clamp(ny, 0, 1),
            factor, horizontal, vertical));
    }

    // ── Input (zoom about the pointer position) ──

    private void OnWheel(object? s, PointerWheelEventArgs e)
    {
        // Only vertical-dominant scrolling zooms; a mainly horizontal swipe is ignored and left
        // unhandled.
        double wheel = Math.Abs(e.Delta.Y) >= Math.Abs(e.Delta.X) ? e.Delta.Y : 0;
        if (wheel == 0) return;
        // One wheel notch of +1 zooms by 1.25 and −1 by 0.8. Holding Alt locks the horizontal axis
        // and Shift locks the vertical one, so each modifier zooms only the other axis.
        ZoomAtPointer(e.GetPosition(this), Math.Pow(1.25, wheel),
            horizontal: !e.KeyModifiers.HasFlag(KeyModifiers.Alt),
            vertical: !e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        e.Handled = true;
    }

    private void OnPressed(object? s, PointerPressedEventArgs e)
    {
        // Taking focus here is what lets ⌘0, Ctrl+0 and Home reach the KeyDown handler after a
        // click.
        Focus();
        // Unzoomed, a left drag round the vectorscope sweeps the hue range it asks for.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && !IsZoomed && _mode == ScopeMode.Vectorscope && DragRange is not null)
        {
            // The press hue is the fixed end of the band; pointer capture keeps move and release
            // events arriving even when the pointer leaves the pane.
            _hueFrom = HueAt(e.GetPosition(this));
            e.Pointer.Capture(this);
            return;
        }
        // Panning needs a left press and a zoomed window; otherwise the press only focuses the
        // control.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || !IsZoomed) return;
        _dragFrom = e.GetPosition(this);
        _dragWin = Win;
        Cursor = new Cursor(StandardCursorType.SizeAll);
        e.Pointer.Capture(this);
    }

    private void OnMoved(object? s, PointerEventArgs e)
    {
        if (_hueFrom is { } from)
        {
            // The band runs the short way round from the press to the pointer, centred between them.
            double to = HueAt(e.GetPosition(this));
            // The sweep is the signed hue difference folded into −180..180. From 350° to 10°:
            // (10−350)%360 = −340, plus 540 gives 200, %360 gives 200, minus 180 gives +20.
            double sweep = ((to - from) % 360 + 540) % 360 - 180;
            // The band is centred halfway along the sweep, at 350+10 = 360 normalised, with a
            // width of 20. The width never drops below 4°, even for a click without movement.
            DragRange?.Invoke(new HueRange(HueRange.Norm(from + sweep / 2), Math.Max(4, Math.Abs(sweep))));
            return;
        }
        if (_dragFrom is not { } start) return;
        var p = e.GetPosition(this);
        var (W, H) = (Bounds.Width, Bounds.Height);
        var w0 = _dragWin;
        double dxs, dys;
        // Vector modes convert pixels through their fixed per-unit scale; the signs are reversed
        // so that dragging right moves the window left and the content follows the pointer.
        if (_mode is ScopeMode.Vectorscope or ScopeMode.Cie)
        {
            var (kx, ky, _, _) = VecFrame(W, H);
            dxs = -(p.X - start.X) / kx;
            dys = +(p.Y - start.Y) / ky; // view y-down reads the scope's up
        }
        else
        {
            // Other modes scale the offset by the window span captured at the press. Dragging
            // across the whole trace width pans by one full window width.
            dxs = -(p.X - start.X) / Math.Max(1, W - Gut) * w0.DX;
            dys = +(p.Y - start.Y) / H * w0.DY;
        }
        SetWin(w0.Pan(dxs, dys));
    }

    private void OnReleased(object? s, PointerReleasedEventArgs e)
    {
        // Ending a hue drag releases capture and leaves the pan state untouched.
        if (_hueFrom is not null) { _hueFrom = null; e.Pointer.Capture(null); return; }
        _dragFrom = null;
        // The hand cursor is restored while zoomed, replacing the SizeAll cursor used during the
        // drag.
        Cursor = IsZoomed ? new Cursor(StandardCursorType.Hand) : null;
    }

    // ── Render ──

    private static ScopeRgb Rgb(string key) { var c = Tok.Color(key); return new(c.R, c.G, c.B); }
    /// <summary>
    /// A key with no brush falls back to transparent, so the line is not drawn rather than failing.
    /// </summary>
    private static IBrush Line(string key) => Tok.Brush(key) ?? Brushes.Transparent;

    /// <summary>
    /// Overlay draws red, green and blue traces over each other; every other waveform draws a
    /// single luma trace.
    /// </summary>
    private (ScopeChannels Channel, ScopeRgb Colour)[] Traces() => _mode == ScopeMode.Overlay ?
        [(ScopeChannels.Red, Rgb("Raldenix.Scope.Red")), (ScopeChannels.Green, Rgb("Raldenix.Scope.Green")),
         (ScopeChannels.Blue, Rgb("Raldenix.Scope.Blue"))] :
        [(ScopeChannels.Luma, Rgb("Raldenix.Scope.Luma"))];
    private static ScopeRgb Ground() => Rgb("Raldenix.Scope.Ground");

    /// <summary>
    /// This returns the analysed window that fills the whole pane around the view centre, which the
    /// vector and CIE resolvers receive.
    /// </summary>
    private ScopeWindow PaneWindow(int w, int h)
    {
        var (_, _, xc, yc) = VecFrame(w, h);
        // The half-extents are half the pane divided by the per-unit scale. For a 400×200
        // vectorscope with DX=1, the unit is 200, so ax=1 and ay=0.5; pixel and layout sizes give
        // the same window because the scale cancels.
        double ax = w / 2.0 / VecFrame(w, h).Kx, ay = h / 2.0 / VecFrame(w, h).Ky;
        return new ScopeWindow(xc - ax, xc + ax, yc - ay, yc + ay);
    }

    /// <summary>The resolver runs beside the graticule gutter (none for
    /// modes without one) so the grid's numbers sit on empty ground.</summary>
    private byte[] Resolve(int w, int h)
    {
        var scale = VisualRoot is TopLevel tl ? tl.RenderScaling : 1;
        // The 36-unit gutter is converted to pixels (72 at 2× scaling) so the resolved trace lines
        // up with the graticule, which is drawn in layout units.
        int gut = (int)(Gut * scale);
        // The split is skipped for modes without a gutter and for panes too narrow to leave more
        // than 16 pixels of trace.
        if (gut > 0 && w - gut > 16)
        {
            var core = ResolveCore(w - gut, h);
            // An empty frame with no traces produces a full-width canvas of plain ground, so the
            // gutter under the level numbers stays empty.
            var canvas = ScopeResolver.Waveform(new ScopeFrame(0, 0, 0, ScopeInterpretation.Default),
                w, h, Array.Empty<(ScopeChannels, ScopeRgb)>(), Ground(), _options);
            // Each core row of (w−gut)·4 bytes is copied to the same row of the canvas, offset
            // right by the gutter.
            for (int y = 0; y < h; y++)
                Buffer.BlockCopy(core, y * (w - gut) * 4, canvas, (y * w + gut) * 4, (w - gut) * 4);
            return canvas;
        }
        return ResolveCore(w, h);
    }

    private byte[] ResolveCore(int w, int h)
    {
        var ground = Ground();
        var win = Win;
        // With no frame, the pane is just ground, and DrawGraticule shows the empty-state text
        // over it.
        if (_frame is null) return ScopeResolver.Waveform(new ScopeFrame(0, 0, 0, ScopeInterpretation.Default),
            w, h, [], ground, _options);
        var red = Rgb("Raldenix.Scope.Red");
        var grn = Rgb("Raldenix.Scope.Green");
        var blu = Rgb("Raldenix.Scope.Blue");
        var lum = Rgb("Raldenix.Scope.Luma");
        var clipA = Rgb("Raldenix.Scope.ClipA");
        var clipB = Rgb("Raldenix.Scope.ClipB");
        var black = new ScopeRgb(0, 0, 0);
        switch (_mode)
        {
            // Resolve passes the full width for these modes because they have no gutter, so a
            // picture made at PixelSize matches w×h and is returned as is.
            case ScopeMode.HueMask or ScopeMode.FalseColour or ScopeMode.ClipMap:
                // Picture looks need the pixels; with none at this size the
                // ground shows.
                return _picture is { } p && _pictureW == w && _pictureH == h ? p :
                    ScopeResolver.Waveform(new ScopeFrame(0, 0, 0, ScopeInterpretation.Default),
                        w, h, [], ground, _options);
            case ScopeMode.Cie:
                // Vector-style resolvers get PaneWindow; the other modes get the stored window
                // directly.
                return ScopeResolver.Chromaticity(_frame, w, h, ground, _options, PaneWindow(w, h));
            case ScopeMode.Parade:
                return ScopeResolver.Parade(_frame, w, h, [(ScopeChannels.Red, red), (ScopeChannels.Green, grn),
                    (ScopeChannels.Blue, blu)], ground, _options, 2, win);
            case ScopeMode.YCbCrParade:
                return ScopeResolver.Parade(_frame, w, h, [(ScopeChannels.Luma, lum),
                    (ScopeChannels.Cb, blu), (ScopeChannels.Cr, red)], ground, _options, 2, win);
            case ScopeMode.Overlay:
                return ScopeResolver.Waveform(_frame, w, h, Traces(), ground, _options, win);
            case ScopeMode.Histogram:
                return ScopeResolver.Histogram(_frame, w, h, [(ScopeChannels.Red, red),
                    (ScopeChannels.Green, grn), (ScopeChannels.Blue, blu)], ground, _logHistogram, win);
            case ScopeMode.Vectorscope:
                var vp = PaneWindow(w, h);
                // A single frame draws on the theme ground. With two frames, each is drawn on
                // black in its own clip colour, and Combine merges them over the ground.
                if (_secondFrame is null) return ScopeResolver.Vectorscope(_frame, w, h, ground, _options, null, vp);
                return ScopeResolver.Combine(
                    ScopeResolver.Vectorscope(_frame, w, h, black, _options, clipA, vp),
                    ScopeResolver.Vectorscope(_secondFrame, w, h, black, _options, clipB, vp), ground);
            // The default branch also serves LumaWaveform; it switches to the two-clip comparison
            // when a second frame is present.
            default:
                if (_secondFrame is null) return ScopeResolver.Waveform(_frame, w, h, Traces(), ground, _options, win);
                return ScopeResolver.Combine(
                    ScopeResolver.Waveform(_frame, w, h, [(ScopeChannels.Luma, clipA)], black, _options, win),
                    ScopeResolver.Waveform(_secondFrame, w, h, [(ScopeChannels.Luma, clipB)], black, _options, win),
                    ground);
        }
    }

    public override void Render(DrawingContext ctx)
    {
        var scale = VisualRoot is TopLevel tl ? tl.RenderScaling : 1;
        int w = Math.Max(1, (int)(Bounds.Width * scale));
        int h = Math.Max(1, (int)(Bounds.Height * scale));
        // The bitmap is recreated only when the pixel size changes; its DPI of 96 times the
        // scaling makes one pixel match the device pixel.
        if (_bitmap is null || _bitmap.PixelSize.Width != w || _bitmap.PixelSize.Height != h)
        {
            _bitmap = new WriteableBitmap(new PixelSize(w, h), new Vector(96 * scale, 96 * scale),
                PixelFormat.Bgra8888, AlphaFormat.Opaque);
            _dirty = true;
        }
        // Without a change, the existing bitmap is drawn again, and only the graticule is
        // recomputed.
        if (_dirty)
        {
            var pixels = Resolve(w, h);
            // Persistence applies only when the previous buffer has the same length, so a resize
            // or mode change starts clean.
            if (_persistence > 0 && _prev is { Length: var n } && n == pixels.Length)
                for (int i = 0; i < n; i += 4)
                    for (int c = 0; c < 3; c++)
                    {
                        // Each colour channel keeps the brighter of the new value and the dimmed
                        // old value; alpha is left alone. At persistence 0.5, an old 200 becomes
                        // 100 and lifts a new 40 to 100.
                        byte dimmed = (byte)(_prev[i + c] * _persistence);
                        if (dimmed > pixels[i + c]) pixels[i + c] = dimmed;
                    }
            // The blended buffer becomes the next frame's history, so trails fade geometrically
            // over successive renders.
            _prev = _persistence > 0 ? pixels : null;
            using var fb = _bitmap.Lock();
            // The copy goes row by row because the locked buffer's RowBytes stride can exceed w·4.
            for (int y = 0; y < h; y++)
                Marshal.Copy(pixels, y * w * 4, fb.Address + y * fb.RowBytes, w * 4);
            _dirty = false;
        }
        // The pixel-sized source is scaled into the layout rectangle, which is 1:1 in device
        // pixels.
        ctx.DrawImage(_bitmap, new Rect(0, 0, w, h), new Rect(0, 0, Bounds.Width, Bounds.Height));
        // The graticule is drawn after the image, in layout units, clipped to the pane.
        using (ctx.PushClip(new Rect(0, 0, Bounds.Width, Bounds.Height))) DrawGraticule(ctx);
    }

    // ── Grey graticule (layout units) ──

    private void Text(DrawingContext ctx, string s, double x, double y, IBrush brush, bool right = false)
    {
        var ft = new FormattedText(s, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, Face, Tok.Size("Raldenix.FontSizeCaption"), brush);
        // Text is centred vertically on y; with right set, x marks the text's right edge.
        ctx.DrawText(ft, new Point(right ? x - ft.Width : x, y - ft.Height / 2));
    }

    private void DrawGraticule(DrawingContext ctx)
    {
        var grid = Line("Raldenix.Overlay.White10Brush");
        var axis = Line("Raldenix.Overlay.White16Brush");
        var label = Line("Raldenix.TextDimBrush");
        var pen = new Pen(axis);
        var faint = new Pen(grid);
        // With no frame, the default interpretation is used, so the badge still has a label to
        // show.
        var interp = _frame?.Interpretation ?? ScopeInterpretation.Default;
        double W = Bounds.Width, H = Bounds.Height;
        var win = Win;

        // The empty state returns early, so neither the badge nor the zoom chip appears over the
        // text.
        if (_frame is null)
        {
            // The message wraps to the pane width minus 48, but never narrower than 40 units, and
            // is centred.
            var empty = new FormattedText(EmptyText, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, Face, Tok.Size("Raldenix.FontSizeSmall"), label)
            { MaxTextWidth = Math.Max(40, W - 48), TextAlignment = TextAlignment.Center };
            ctx.DrawText(empty, new Point((W - empty.Width) / 2, (H - empty.Height) / 2));
            return;
        }
        else if (_mode is ScopeMode.Vectorscope)
        {
            DrawVectorGraticule(ctx, interp, pen, faint, label);
        }
        else if (_mode is ScopeMode.Cie)
        {
            DrawCieGraticule(ctx, pen, faint, label);
        }
        else if (_mode is ScopeMode.HueMask or ScopeMode.FalseColour or ScopeMode.ClipMap)
        {
            DrawPictureKey(ctx, label);
        }
        else if (_mode is ScopeMode.Histogram)
        {
            // The histogram graticule has only vertical lines, about four per visible span,
            // snapped to power-of-two steps.
            double step = StepFor(win.DX, 4);
            for (double v = Math.Ceiling(win.X0 / step) * step; v <= win.X1 + 1e-9; v += step)
            {
                double x = win.ToView(v, 0, W, H).X;
                ctx.DrawLine(faint, new Point(x, 0), new Point(x, H));
            }
        }
        else
        {
            double gut = Gut;
            double tW = W - gut;
            // The window's vertical span is expressed in 10-bit code values, so each scale chooses
            // its step from the same number.
            double spanDu = win.DY * 1023;
            // Legal range places 0 % and 100 % at codes 64 and 940 (876 codes apart); full range
            // places them at 0 and 1023.
            bool legal = interp.Range == ScopeRange.Legal;
            var items = new System.Collections.Generic.List<(double U, string Label, bool Legal)>();
            if (_scale == ScopeScale.Percent)
            {
                double lo = legal ? 64.0 : 0, span = legal ? 876.0 : 1023;
                // The first candidate that gives at least five lines is used. With legal range and
                // DY=0.1, the span of 102.3 codes is 11.7 %, so 10 and 5 give too few lines and 2
                // gives 5.8.
                double step = 10;
                foreach (double c in new[] { 10.0, 5, 2, 1, 0.5 })
                { step = c; if (spanDu / span * 100 / c >= 5) break; }
                // The window edges are converted to percentages so the loop runs only over visible
                // multiples of the step.
                double p0 = (win.Y0 * 1023 - lo) / span * 100, p1 = (win.Y1 * 1023 - lo) / span * 100;
                for (double p = Math.Ceiling(p0 / step) * step; p <= p1 + 1e-6; p += step)
                {
                    // The percentage is converted back to a 10-bit code so every scale feeds the
                    // same drawing loop.
                    double u = lo + span * p / 100;
                    if (u < 0 || u > 1023) continue;
                    // Only 0 % and 100 % get a "%" suffix, and under legal range they are flagged
                    // as limit marks.
                    items.Add((u, p.ToString(step < 1 ? "0.0" : "0", System.Globalization.CultureInfo.InvariantCulture)
                        + (Math.Abs(p - 100) < 1e-6 || Math.Abs(p) < 1e-6 ? " %" : ""),
                        legal && (Math.Abs(p) < 1e-6 || Math.Abs(p - 100) < 1e-6)));
                }
            }
            else if (_scale == ScopeScale.Bits8)
            {
                // 8-bit code grid; legal range marks at 16 and 235.
                int step = 1;
                while (step * 8 < spanDu / 1023.0 * 255) step *= 2;
                step = Math.Max(1, step);
                // The step doubles until at most about eight lines fit. For a full window, 255
                // codes give a step of 32, so lines fall at 0, 32 … 224, each mapped to
                // v·1023/255.
                for (int v = (int)(Math.Ceiling(win.Y0 * 255 / step) * step); v <= win.Y1 * 255 + 1e-6 && v <= 255; v += step)
                    items.Add((v * 1023.0 / 255, v.ToString(System.Globalization.CultureInfo.InvariantCulture), false));
                // The legal marks are added separately, so they appear even when they are not on
                // the step grid.
                if (legal) { items.Add((64, "16", true)); items.Add((940, "235", true)); }
            }
            else
            {
                int step = 1;
                while (step * 8 < spanDu) step *= 2;
                // A sorted set removes duplicates when a grid line coincides with 0, 64, 940 or
                // 1023. For a full window, the step is 128.
                var us = new System.Collections.Generic.SortedSet<int>();
                for (int v = (int)(Math.Ceiling(win.Y0 * 1023 / step) * step); v <= win.Y1 * 1023 + 1e-6; v += step)
                    if (v <= 1023) us.Add(v);
                if (legal) { us.Add(64); us.Add(940); }
                // The range ends are added in every case; the visibility check below drops them
                // when they fall outside the window.
                us.Add(0); us.Add(1023);
                foreach (int u in us) items.Add((u, u.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    legal && (u == 64 || u == 940)));
            }
            foreach (var (u, lbl, legalMark) in items)
            {
                // Items outside the vertical window are skipped, which prunes the forced marks
                // when zoomed.
                if (u / 1023 < win.Y0 - 1e-9 || u / 1023 > win.Y1 + 1e-9) continue;
                double y = win.ToView(0, u / 1023, tW, H).Y;
                // The mid-code line near 512 uses the stronger axis brush. Legal marks use the
                // warning brush, dashed, and fall back to the axis brush.
                var style = !legalMark ? (Math.Abs(u - 512) < 1 ? axis : grid) : (Tok.Brush("Raldenix.WarnBrush") ?? axis);
                ctx.DrawLine(new Pen(style, 1, legalMark ? new DashStyle(new[] { 4.0, 3 }, 0) : null),
                    new Point(gut, y), new Point(W, y));
                // Labels within 6 units of the top or bottom edge are left out so they are not
                // clipped; the line itself is still drawn.
                if (y > 6 && y < H - 6)
                    Text(ctx, lbl, gut - 5, y, legalMark ? (Tok.Brush("Raldenix.WarnBrush") ?? label) : label, right: true);
            }
            // Parade channel-pane dividers.
            if (_mode is ScopeMode.Parade or ScopeMode.YCbCrParade)
                for (int i = 1; i < 3; i++)
                    ctx.DrawLine(pen, new Point(gut + tW * i / 3, 0), new Point(gut + tW * i / 3, H));
        }

        // Interpretation badge: the working assumption named — top-right, dim.
        var badge = new FormattedText(interp.Label.ToUpperInvariant(),
            System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face,
            Tok.Size("Raldenix.FontSizeCaption"), label);
        // The translucent ground plate keeps the badge and chip readable over the trace.
        var ground = new SolidColorBrush(Tok.Color("Raldenix.Scope.Ground"), 0.85);
        ctx.DrawRectangle(ground, null, new Rect(W - badge.Width - 14, 3, badge.Width + 10, badge.Height + 4), 3, 3);
        ctx.DrawText(badge, new Point(W - badge.Width - 9, 5));

        // Zoom chip (bottom-left): the magnification and the way back.
        if (IsZoomed)
        {
            // The zoom factor is formatted with at most one decimal, for example 2 or 2.5.
            var chip = new FormattedText($"ZOOM {Win.Zoom:0.#}×  ·  DOUBLE-CLICK TO RESET",
                System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face,
                Tok.Size("Raldenix.FontSizeCaption"), Line("Raldenix.TextPrimaryBrush"));
            ctx.DrawRectangle(ground, null, new Rect(6, H - chip.Height - 10, chip.Width + 10, chip.Height + 4), 3, 3);
            ctx.DrawText(chip, new Point(11, H - chip.Height - 8));
        }
    }

    /// <summary>A power-of-two step giving about <paramref name="perWindow"/>
    /// grid lines across the span.</summary>
    private static double StepFor(double span, int perWindow)
    {
        // The raw step is rounded down to a power of two and floored at 1/1024. A span of 1 with
        // four lines gives 0.25; a span of 0.3 gives 0.075, which becomes 0.0625.
        double raw = span / perWindow;
        return Math.Pow(2, Math.Floor(Math.Log2(Math.Max(raw, 1.0 / 1024))));
    }

    /// <summary>Analysed [0,1]² → layout px for the active mode.</summary>
    private Func<double, double, Point> Mapper()
    {
        double W = Bounds.Width, H = Bounds.Height;
        var win = Win;
        // Vector modes map around the pane centre through VecFrame, mirroring ToScope.
        if (_mode is ScopeMode.Vectorscope or ScopeMode.Cie)
        {
            var (kx, ky, xc, yc) = VecFrame(W, H);
            return (nx, ny) => new Point(W / 2 + (nx - xc) * kx, H / 2 - (ny - yc) * ky);
        }
        double gut = Gut;
        // Other modes map through the window into the trace width, then shift right past the
        // gutter.
        return (nx, ny) => { var (sx, sy) = win.ToView(nx, ny, W - gut, H); return new Point(gut + sx, sy); };
    }

    /// <summary>Vectorscope (centre-anchored, zoom-aware): circle, axes,
    /// 75 % ring, degree ticks, the hue-range bounds when set, the skin-tone
    /// line, and 75 % target corners for the interpretation's primaries and
    /// secondaries.</summary>
    private void DrawVectorGraticule(DrawingContext ctx, ScopeInterpretation interp, Pen pen, Pen faint,
        IBrush label)
    {
        var M = Mapper();
        // The radius of 0.5 unit is the full chroma circle; the 75 % ring sits inside it.
        double unit = VecFrame(Bounds.Width, Bounds.Height).Kx;
        var center = M(0.5, 0.5);
        double r = 0.5 * unit;
        ctx.DrawEllipse(null, pen, center, r, r);
        ctx.DrawEllipse(null, faint, center, r * 0.75, r * 0.75);
        ctx.DrawLine(faint, new Point(center.X - r, center.Y), new Point(center.X + r, center.Y));
        ctx.DrawLine(faint, new Point(center.X, center.Y - r), new Point(center.X, center.Y + r));
        // Tick marks are placed every 5°: 10 units long at multiples of 30°, 6 at multiples of 10°
        // and 3 otherwise. Angles run anticlockwise from the +Cb axis, so y is subtracted.
        for (int deg = 0; deg < 360; deg += 5)
        {
            double rad = deg * Math.PI / 180;
            int len = deg % 30 == 0 ? 10 : deg % 10 == 0 ? 6 : 3;
            ctx.DrawLine(pen, new Point(center.X + Math.Cos(rad) * r, center.Y - Math.Sin(rad) * r),
                new Point(center.X + Math.Cos(rad) * (r + len), center.Y - Math.Sin(rad) * (r + len)));
        }
        // The hue bounds are drawn only for a restricted range; a 3-unit halo under the 1-unit
        // dashed line keeps it visible on both light and dark trace.
        if (_hue is { IsAll: false } h)
        {
            var boundsBrush = Tok.Brush("Raldenix.Overlay.White90Brush") ?? label;
            var boundsHalo = Tok.Brush("Raldenix.Overlay.Black40Brush") ?? label;
            foreach (double deg in new[] { h.Low, h.High })
            {
                double ang = deg * Math.PI / 180;
                var p = new Point(center.X + Math.Cos(ang) * r, center.Y - Math.Sin(ang) * r);
                ctx.DrawLine(new Pen(boundsHalo, 3), center, p);
                ctx.DrawLine(new Pen(boundsBrush, 1, new DashStyle(new[] { 4.0, 3 }, 0)), center, p);
            }
            var geom = new StreamGeometry();
            using (var gc = geom.Open())
            {
                double a0 = h.Low * Math.PI / 180, a1 = h.High * Math.PI / 180;
                gc.BeginFigure(new Point(center.X + Math.Cos(a0) * r, center.Y - Math.Sin(a0) * r), false);
                // The arc runs anticlockwise from Low to High; bands wider than 180° need the
                // large arc to take the long way round.
                gc.ArcTo(new Point(center.X + Math.Cos(a1) * r, center.Y - Math.Sin(a1) * r), new Size(r, r),
                    0, isLargeArc: h.Width > 180, SweepDirection.CounterClockwise);
                gc.EndFigure(false);
            }
            ctx.DrawGeometry(null, new Pen(boundsHalo, 4), geom);
            ctx.DrawGeometry(null, new Pen(boundsBrush, 2), geom);
        }
        // The skin-tone line is drawn at a fixed 123° from the centre out to the circle, in the
        // warning brush.
        double skin = 123.0 * Math.PI / 180;
        ctx.DrawLine(new Pen(Tok.Brush("Raldenix.WarnBrush") ?? label, 1, new DashStyle(new[] { 4.0, 3 }, 0)),
            center, new Point(center.X + Math.Cos(skin) * r, center.Y - Math.Sin(skin) * r));

        var (wr, wg, wb) = interp.Weights;
        foreach (var (name, dr, dg, db) in new[] { ("R", 1.0, 0.0, 0.0), ("Yl", 1.0, 1.0, 0.0),
            ("G", 0.0, 1.0, 0.0), ("Cy", 0.0, 1.0, 1.0), ("B", 0.0, 0.0, 1.0), ("Mg", 1.0, 0.0, 1.0) })
        {
            double pr = dr * 0.75, pg = dg * 0.75, pb = db * 0.75;
            double luma = wr * pr + wg * pg + wb * pb;
            // The 75 % targets come from the interpretation's luma weights. For 75 % red with
            // BT.709 weights, luma is 0.159, Cb is −0.159/(2·0.9278) ≈ −0.086 and Cr is
            // 0.591/(2·0.7874) ≈ 0.375.
            double cb = (pb - luma) / (2 * (1 - wb)), cr = (pr - luma) / (2 * (1 - wr));
            var p = M(cb + 0.5, cr + 0.5);
            // The bracket arm grows with the zoomed unit but never drops below 5 units; each
            // corner's two arms are 0.7 times that length.
            double len = Math.Max(5, unit * 0.025), s = len * 0.7;
            // For each diagonal, the tip lies outside the target and its two arms point back
            // inwards, forming the four corners of a square.
            foreach (var (sx, sy) in new[] { (-1, -1), (1, -1), (-1, 1), (1, 1) })
            {
                var tip = new Point(p.X + sx * len, p.Y + sy * len);
                ctx.DrawLine(pen, tip, new Point(tip.X - sx * s, tip.Y));
                ctx.DrawLine(pen, tip, new Point(tip.X, tip.Y - sy * s));
            }
            Text(ctx, name, p.X + len + 4, p.Y + len, label);
        }
    }

    /// <summary>CIE 1931 xy: a zoom-aware grid, the spectral locus with
    /// nanometre ticks and labels, the Rec.709 / P3-D65 / Rec.2020 triangles,
    /// the D65 white point and a Rec.709 readout.</summary>
    private void DrawCieGraticule(DrawingContext ctx, Pen pen, Pen faint, IBrush label)
    {
        var M = Mapper();
        // P converts chromaticity x,y to analysed coordinates by dividing by 0.8 and 0.9, so the
        // analysed square spans x 0–0.8 and y 0–0.9.
        Point P(double x, double y) => M(x / 0.8, y / 0.9);
        double W = Bounds.Width, Hh = Bounds.Height;
        var win = Win;
        // The grid tightens as the zoom grows: 0.1 below 3×, 0.05 from 3×, 0.02 from 8× and 0.01
        // from 16×.
        double step = win.Zoom >= 16 ? 0.01 : win.Zoom >= 8 ? 0.02 : win.Zoom >= 3 ? 0.05 : 0.1;
        // The bottom-left and top-right pane corners give the smallest and largest visible
        // analysed coordinates, because analysed y points up.
        var vTL = ToScope(new Point(0, Hh));
        var vBR = ToScope(new Point(W, 0));
        // Each loop starts at the first step multiple inside both the view and the chart, and
        // stops at the smaller of the view edge and the chart edge.
        for (double v = Math.Ceiling(Math.Max(0, vTL.X) * 0.8 / step) * step;
             v <= Math.Min(1, vBR.X) * 0.8 + 1e-9; v += step)
        {
            var p = P(v, 0);
            ctx.DrawLine(faint, new Point(p.X, 0), new Point(p.X, Hh));
            // Finer steps show two decimals; coarser steps drop a trailing zero.
            Text(ctx, v.ToString(step < 0.05 ? "0.00" : "0.0#", System.Globalization.CultureInfo.InvariantCulture),
                p.X, Hh - 8, label);
        }
        for (double v = Math.Ceiling(Math.Max(0, vTL.Y) * 0.9 / step) * step;
             v <= Math.Min(1, vBR.Y) * 0.9 + 1e-9; v += step)
        {
            var p = P(0, v);
            ctx.DrawLine(faint, new Point(0, p.Y), new Point(W, p.Y));
            Text(ctx, v.ToString(step < 0.05 ? "0.00" : "0.0#", System.Globalization.CultureInfo.InvariantCulture),
                14, p.Y, label);
        }
        // The locus as a closed curve through the spectrum, a tick at every
        // sample, longer every 50 nm, nm labels every 50 from 450.
        var locus = new StreamGeometry();
        using (var gc = locus.Open())
        {
            gc.BeginFigure(P(ScopeGamuts.Locus[0].x, ScopeGamuts.Locus[0].y), false);
            foreach (var (_, x, y) in ScopeGamuts.Locus.Skip(1))
                gc.LineTo(P(x, y));
            // Closing the figure joins the last sample back to the first, forming the straight
            // purple edge.
            gc.EndFigure(true);
        }
        ctx.DrawGeometry(null, pen, locus);
        // The first and last samples get no tick, because each tick's direction uses the
        // neighbours on both sides.
        for (int i = 1; i < ScopeGamuts.Locus.Length - 1; i++)
        {
            var prev = P(ScopeGamuts.Locus[i - 1].x, ScopeGamuts.Locus[i - 1].y);
            var next = P(ScopeGamuts.Locus[i + 1].x, ScopeGamuts.Locus[i + 1].y);
            var v = P(ScopeGamuts.Locus[i].x, ScopeGamuts.Locus[i].y);
            double dx = next.X - prev.X, dy = next.Y - prev.Y, len = Math.Sqrt(dx * dx + dy * dy);
            // Coincident neighbours would give a zero-length direction, so that sample is skipped.
            if (len < 1e-6) continue;
            // Normal to the local direction of the locus.
            double nx2 = dy / len, ny2 = -dx / len;
            // Ticks are 9 units long at multiples of 50 nm and 4 units at other samples.
            double tick = ScopeGamuts.Locus[i].nm % 50 == 0 ? 9 : 4;
            ctx.DrawLine(pen, v, new Point(v.X + nx2 * tick, v.Y + ny2 * tick));
        }
        foreach (var l in ScopeGamuts.Locus)
            if (l.nm % 50 == 0 && l.nm >= 450)
                Text(ctx, l.nm + " nm", P(l.x, l.y).X + (l.nm <= 520 ? -34 : 6), P(l.x, l.y).Y, label);
        Text(ctx, "X", W - 12, Hh - 22, label);
        Text(ctx, "Y", 12, 12, label);
        // Gamuts: Rec.709 solid, P3-D65 dashed in the warning brush, Rec.2020 dotted.
        var pipe = Tok.Brush("Raldenix.WarnBrush") ?? label;
        foreach (var (g, brush, dash) in new[] { (ScopeGamuts.Rec709, label, (double[]?)null),
            (ScopeGamuts.P3D65, pipe, new[] { 4.0, 3 }), (ScopeGamuts.Rec2020, label, new[] { 1.0, 3 }) })
        {
            var tri = new StreamGeometry();
            using (var gc = tri.Open())
            {
                gc.BeginFigure(P(g.Red.x, g.Red.y), false);
                gc.LineTo(P(g.Green.x, g.Green.y));
                gc.LineTo(P(g.Blue.x, g.Blue.y));
                gc.EndFigure(true);
            }
            // A null dash array gives a solid line for Rec.709.
            ctx.DrawGeometry(null, new Pen(brush, 1, dash is null ? null : new DashStyle(dash, 0)), tri);
            // Each gamut name is right-aligned just left of its red primary.
            Text(ctx, g.Name, P(g.Red.x, g.Red.y).X - 4, P(g.Red.x, g.Red.y).Y, brush, right: true);
        }
        var white = P(ScopeGamuts.Rec709.White.x, ScopeGamuts.Rec709.White.y);
        // The white point is marked by two concentric circles, 7 and 3 units across.
        ctx.DrawEllipse(null, pen, white, 7, 7);
        ctx.DrawEllipse(null, pen, white, 3, 3);
        Text(ctx, "D65", white.X + 12, white.Y, label);

        // Rec.709 primaries and white readout, top-right.
        var info = new[] { $"{ScopeGamuts.Rec709.Name} (D65)", $"R: {ScopeGamuts.Rec709.Red.x:0.0000}, {ScopeGamuts.Rec709.Red.y:0.0000}",
            $"G: {ScopeGamuts.Rec709.Green.x:0.0000}, {ScopeGamuts.Rec709.Green.y:0.0000}",
            $"B: {ScopeGamuts.Rec709.Blue.x:0.0000}, {ScopeGamuts.Rec709.Blue.y:0.0000}",
            $"W: {ScopeGamuts.Rec709.White.x:0.0000}, {ScopeGamuts.Rec709.White.y:0.0000}" };
        // The widest line sets the plate width; each row is the caption size plus 4 units tall.
        double lh = Tok.Size("Raldenix.FontSizeCaption") + 4, maxW = 0;
        foreach (var line in info)
            maxW = Math.Max(maxW, new FormattedText(line, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, Face, Tok.Size("Raldenix.FontSizeCaption"), label).Width);
        var ground = new SolidColorBrush(Tok.Color("Raldenix.Scope.Ground"), 0.85);
        ctx.DrawRectangle(ground, null, new Rect(W - maxW - 18, 26, maxW + 12, lh * info.Length + 6), 3, 3);
        for (int i = 0; i < info.Length; i++)
            Text(ctx, info[i], W - 12, 29 + lh * i + lh / 2, label, right: true);
    }

    /// <summary>Hue mask / false colour / clips key, bottom-left.</summary>
    private void DrawPictureKey(DrawingContext ctx, IBrush label)
    {
        // Any mode that is not HueMask or ClipMap gets the false-colour key, since only the three
        // picture modes call this method.
        string key = _mode switch
        {
            ScopeMode.HueMask => "IN COLOR = INSIDE THE HUE RANGE   GRAY = OUTSIDE IT",
            ScopeMode.ClipMap => "RED = A CHANNEL AT 255   BLUE-VIOLET = PURE BLACK",
            _ => "VIOLET <2 %   BLUE <10 %   GREEN MID GRAY   PINK SKIN   YELLOW >90 %   RED CLIPPED",
        };
        // The key sits 8 units above the bottom edge, centred vertically on that line.
        Text(ctx, key, 8, Bounds.Height - 8, label);
    }
}

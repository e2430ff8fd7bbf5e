using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Rendering;
using SelreRa.Core.Imaging;

namespace SelreRa.Avalonia.Common.Video;

/// <summary>Edits the four blanking margins by direct manipulation over the picture.</summary>
/// <remarks>
/// <para>While editing, drag a corner to move its two edges together, or drag an edge line or the grip at
/// its centre to move that edge alone. The arrow keys nudge the selected edge; Tab chooses the edge.</para>
/// <para>Geometry comes from <see cref="PictureFit"/>, the same fit the view itself uses, so what this
/// control draws and where it draws it cannot drift apart. Margins are held as pixel counts of the decoded
/// frame, clockwise from top.</para>
/// </remarks>
public sealed class BlankingReferenceEditor : Control, ICustomHitTest
{
    /// <summary>The smallest picture left once the margins are applied, in px. A drag or nudge that would go
    /// below it stops at the floor rather than being rejected.</summary>
    public const int MinPicturePx = 32;

    // All measured in screen DIPs.

    /// <summary>Reach, in screen DIPs, of the centre-edge grips and the single-edge line bands.</summary>
    private const double HandleSize = 10;
    private const double HitBand = 6;       // the single-edge line bands

    /// <summary>Half-size of the square around a corner or centre-edge grip that counts as a hit.</summary>
    private const double HandleHit = 8;

    private int _vw, _vh;                    // the decoded frame (pixels)
    private int _l, _t, _r, _b;              // the four margins (pixels)
    private bool _hasMargins;                // false ⇒ nothing computed yet — draw nothing
    private bool _editing;                   // whether the editing controls are shown
    private bool _dragL, _dragT, _dragR, _dragB;   // the edge(s) moving now — chosen at the start of the stroke and fixed for it
    private EdgeKind? _hover;                // the single edge under the pointer
    private EdgeKind? _keyEdge;              // the edge the keyboard adjusts

    /// <summary>The order Tab walks through the edges.</summary>
    private static readonly EdgeKind[] TabOrder = { EdgeKind.Left, EdgeKind.Top, EdgeKind.Right, EdgeKind.Bottom };

    /// <summary>Shown beside the picture while a margin is being dragged; assigned by the host window.</summary>
    public BlankingLoupe? Loupe { get; set; }

    /// <summary>Side of the square drawn at each corner, in screen DIPs.</summary>
    private const double CornerSize = 6;

    /// <summary>Long side of a centre-edge pill grip, in screen DIPs; the same for both orientations.</summary>
    private const double PillLong = 28;

    /// <summary>Short side of the same pill, in screen DIPs.</summary>
    private const double PillShort = 10;

    /// <summary>Raised with the four margins (left, top, right, bottom) whenever a drag or nudge changes them.</summary>
    public event System.Action<int, int, int, int>? MarginsChanged;

    /// <summary>Raised when a drag begins, with the single edge it moves, or null for a corner.</summary>
    public event System.Action<EdgeKind?>? DragStarted;

    /// <summary>Raised when a drag ends.</summary>
    public event System.Action? DragEnded;

    /// <summary>The edge the operator is touching right now and its margin, or null and 0 when none.</summary>
    public event System.Action<EdgeKind?, int>? HoverChanged;

    /// <summary>Raised when an edge is pressed while not editing. The control asks; the host turns editing on
    /// through <see cref="IsEditing"/>.</summary>
    public event System.Action? EditRequested;

    /// <summary>Whether the editing controls are shown.</summary>
    public bool IsEditing
    {
        get => _editing;
        set { _editing = value; Cursor = null; if (!value) _keyEdge = null; InvalidateVisual(); }
    }

    /// <summary>Optional snapping of a dragged edge: given the edge and a proposed position, returns the snapped
    /// position, or null to leave it.</summary>
    public System.Func<EdgeKind, int, int?>? Snapper { get; set; }

    /// <summary>The edge a keyboard adjustment would move. Null until one is chosen.</summary>
    public EdgeKind? SelectedEdge => _keyEdge;

    /// <summary>Raised by Enter while editing.</summary>
    public event System.Action? ApplyRequested;

    /// <summary>Raised by Escape while editing.</summary>
    public event System.Action? CancelRequested;

    /// <summary>The pixel aspect ratio of the shown frame.</summary>
    private double _par = 1.0;

    /// <summary>Keyboard path. Tab (Shift+Tab backwards) chooses the edge; the arrows move it by 1 px, or by
    /// 10 px with Shift; Enter and Escape apply or cancel.</summary>
    public bool HandleKey(KeyEventArgs e)
    {
        if (!_editing || !_hasMargins) return false;
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        switch (e.Key)
        {
            case Key.Tab:
            {
                int cur = _keyEdge is { } k ? System.Array.IndexOf(TabOrder, k) : -1;
                // Steps one place forward, or back with Shift, wrapping at both ends; with no edge
                // chosen yet, Tab picks Left and Shift+Tab picks Bottom. The extra add of the
                // length keeps the index non-negative, since C# % keeps the sign of a negative
                // operand: from Left (0) backwards, (0 - 1) % 4 is -1, and (-1 + 4) % 4 is 3,
                // Bottom.
                _keyEdge = TabOrder[((cur + (shift ? -1 : 1)) % TabOrder.Length + TabOrder.Length) % TabOrder.Length];
                InvalidateVisual();
                HoverChanged?.Invoke(_keyEdge, Margin(_keyEdge.Value));
                return true;
            }
            case Key.Enter: ApplyRequested?.Invoke(); return true;
            case Key.Escape: CancelRequested?.Invoke(); return true;

            case Key.Left or Key.Right or Key.Up or Key.Down:
                // The first arrow with no edge chosen picks Top and acts on it in the same press.
                var ek = _keyEdge ??= EdgeKind.Top;
                int inc = shift ? 10 : 1;
                // The sign follows the picture, not the margin: an arrow pointing into the picture
                // grows that margin, one pointing out shrinks it. Down on Top adds, Up on Top
                // takes away.
                int delta = (e.Key, ek) switch
                {
                    (Key.Down, EdgeKind.Top) or (Key.Up, EdgeKind.Bottom) or (Key.Right, EdgeKind.Left) or (Key.Left, EdgeKind.Right) => inc,
                    (Key.Down, EdgeKind.Bottom) or (Key.Up, EdgeKind.Top) or (Key.Right, EdgeKind.Right) or (Key.Left, EdgeKind.Left) => -inc,
                    _ => 0,
                };
                if (delta != 0) Nudge(ek, delta);
                else { InvalidateVisual(); HoverChanged?.Invoke(ek, Margin(ek)); } // an arrow along the edge only selects it
                return true;
            default: return false;
        }
    }

    /// <summary>Moves one margin by a signed amount, held at zero and at the <see cref="MinPicturePx"/> floor.
    /// A nudge past either end is simply not taken.</summary>
    private void Nudge(EdgeKind edge, int delta)
    {
        int l = _l, t = _t, r = _r, bb = _b;
        switch (edge)
        {
            // The upper bound leaves MinPicturePx of picture beside the opposite margin;
            // Math.Max(0, …) stops the bound going negative when the frame is already smaller than
            // the floor, so Clamp never gets a max below its min. With _vw 1920 and r 100, l can
            // reach 1788 at most.
            case EdgeKind.Left:   l = Math.Clamp(l + delta, 0, Math.Max(0, _vw - r - MinPicturePx)); break;
            case EdgeKind.Right:  r = Math.Clamp(r + delta, 0, Math.Max(0, _vw - l - MinPicturePx)); break;
            case EdgeKind.Top:    t = Math.Clamp(t + delta, 0, Math.Max(0, _vh - bb - MinPicturePx)); break;
            default:              bb = Math.Clamp(bb + delta, 0, Math.Max(0, _vh - t - MinPicturePx)); break;
        }
        // A nudge clamped to no change raises no events, so a held arrow at a limit fires nothing.
        if (l == _l && t == _t && r == _r && bb == _b) return;
        _l = l; _t = t; _r = r; _b = bb;
        InvalidateVisual();
        MarginsChanged?.Invoke(l, t, r, bb);
        HoverChanged?.Invoke(edge, Margin(edge));
    }

    /// <summary>Records the presented geometry of the file being inspected.</summary>
    public void SetSessionGeometry(int videoWidth, int videoHeight, double pixelAspectRatio)
    {
        _vw = videoWidth;
        _vh = videoHeight;
        _par = pixelAspectRatio;
        InvalidateVisual();
    }

    /// <summary>Places the margins over the current frame; call this every time the inspection recomputes.</summary>
    public void SetMargins(int left, int top, int right, int bottom)
    {
        _l = left;
        _t = top;
        _r = right;
        _b = bottom;
        _hasMargins = true;
        InvalidateVisual();
    }

    /// <summary>Removes the margins; nothing is drawn until they are set again.</summary>
    public void ClearMargins()
    {
        _hasMargins = false;
        InvalidateVisual();
    }

    // ── geometry ──────────────────────────────────────────────────────────────────

    private bool TryFit(out PictureFit fit)
    {
        // Snapped to the device pixel grid so the drawn edges land on whole device pixels.
        fit = PictureFit.Compute(Bounds.Width, Bounds.Height, _vw, _vh, _par)
            .SnappedTo(TopLevel.GetTopLevel(this)?.RenderScaling ?? 1);
        // Also false before SetSessionGeometry gives a non-zero frame size, so hit testing,
        // dragging and drawing all stay off and never divide by a zero extent.
        return fit.IsValid && fit.IsAspectFitted && _vw > 0 && _vh > 0;
    }

    /// <summary>The on-screen x of the left or right edge.</summary>
    private double X(in PictureFit f, EdgeKind e) => e == EdgeKind.Left
        ? f.XFromLeft(PictureFit.MarginFraction(_l, _vw))
        : f.XFromRight(PictureFit.MarginFraction(_r, _vw));

    /// <summary>The on-screen y of the top or bottom edge.</summary>
    private double Y(in PictureFit f, EdgeKind e) => e == EdgeKind.Top
        ? f.YFromTop(PictureFit.MarginFraction(_t, _vh))
        : f.YFromBottom(PictureFit.MarginFraction(_b, _vh));

    // ── hit testing ───────────────────────────────────────────────────────────────
    // Geometry only: the same test drives the pointer cursor, the hover and the drag itself, so they cannot
    // disagree.

    /// <summary>Converts a fraction of the picture into whole frame pixels.</summary>
    private static int ToPx(double fraction, int extent)
    {
        // Rounds to the nearest pixel with .NET's default banker's rounding, so an exact half goes
        // to the even neighbour: 0.25 of a 10 px extent gives 2, not 3.
        return (int)Math.Round(fraction * extent);
    }

    /// <summary>The named spot a point is on. Corners and centre grips answer only while editing; the edge
    /// lines answer always. A corner moves both its edges.</summary>
    private Part Locate(global::Avalonia.Point p)
    {
        bool Near(double x, double y) => Math.Abs(p.X - x) <= HandleHit && Math.Abs(p.Y - y) <= HandleHit;

        // With no margins or no usable fit, nothing is hit, so the pointer passes through the
        // whole control.
        if (!_hasMargins || !TryFit(out var f)) return Part.None;
        double left = X(f, EdgeKind.Left), right = X(f, EdgeKind.Right), top = Y(f, EdgeKind.Top), bottom = Y(f, EdgeKind.Bottom);

        if (_editing)
        {
            // A corner wins over its centre grip and edge line wherever their squares overlap,
            // which happens when the picture left between the margins is small on screen.
            if (Near(left, top)) return Part.TL;
            if (Near(right, top)) return Part.TR;
            if (Near(left, bottom)) return Part.BL;
            if (Near(right, bottom)) return Part.BR;
            // The edge centres: one grip per edge moves that edge alone. Corners are tested first.
            double mx = (left + right) / 2, my = (top + bottom) / 2;
            if (Near(mx, top)) return Part.TC;
            if (Near(mx, bottom)) return Part.BC;
            if (Near(left, my)) return Part.ML;
            if (Near(right, my)) return Part.MR;
        }

        // The line bands reach HitBand past the picture on each side, so an edge line can be
        // grabbed just outside the frame.
        bool inX = p.X >= f.X - HitBand && p.X <= f.Right + HitBand;
        bool inY = p.Y >= f.Y - HitBand && p.Y <= f.Bottom + HitBand;
        // Vertical lines are tested before horizontal ones, so where two bands cross outside
        // editing the left or right edge wins.
        if (inY && Math.Abs(p.X - left) <= HitBand) return Part.LineL;
        if (inY && Math.Abs(p.X - right) <= HitBand) return Part.LineR;
        if (inX && Math.Abs(p.Y - top) <= HitBand) return Part.LineT;
        if (inX && Math.Abs(p.Y - bottom) <= HitBand) return Part.LineB;
        return Part.None;
    }

    /// <summary>Only the edges and grips take the pointer; everything else passes through.</summary>
    public bool HitTest(global::Avalonia.Point point) => Locate(point) != Part.None;

    private static EdgeKind? SingleEdge(Part p) => p switch
    {
        Part.ML or Part.LineL => EdgeKind.Left,
        Part.MR or Part.LineR => EdgeKind.Right,
        Part.TC or Part.LineT => EdgeKind.Top,
        Part.BC or Part.LineB => EdgeKind.Bottom,
        _ => null,
    };

    /// <summary>Corners get a diagonal resize cursor; an edge gets the ordinary two-way one.</summary>
    private static StandardCursorType CursorFor(Part p) => p switch
    {
        Part.TL or Part.BR => StandardCursorType.TopLeftCorner,
        Part.TR or Part.BL => StandardCursorType.TopRightCorner,
        Part.ML or Part.MR or Part.LineL or Part.LineR => StandardCursorType.SizeWestEast,
        Part.TC or Part.BC or Part.LineT or Part.LineB => StandardCursorType.SizeNorthSouth,
        _ => StandardCursorType.Arrow,
    };

    /// <summary>The current margin on one edge (pixels).</summary>
    private int Margin(EdgeKind e) => e switch
    { EdgeKind.Left => _l, EdgeKind.Top => _t, EdgeKind.Right => _r, _ => _b };

    // ── pointer ───────────────────────────────────────────────────────────────────

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var p = e.GetPosition(this);
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            // Only a stroke that started on a part moves margins; a pressed button that began
            // elsewhere falls through to hover tracking.
            if (_dragL || _dragT || _dragR || _dragB) { Drag(p); return; }
        }

        // Which edge the pointer has moved onto — tracked whether or not editing is on.
        var found = Locate(p);
        var edge = SingleEdge(found);
        Cursor = found == Part.None ? null : new Cursor(CursorFor(found));
        if (edge != _hover)
        {
            _hover = edge;
            InvalidateVisual();
            HoverChanged?.Invoke(edge, edge is { } e2 ? Margin(e2) : 0);
        }
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // Leaving during a drag keeps the hover, because the pointer is captured and the release
        // clears the state.
        if (_dragL || _dragT || _dragR || _dragB) return; // capture keeps the drag; its end clears
        if (_hover is not null) { _hover = null; InvalidateVisual(); HoverChanged?.Invoke(null, 0); }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var pt = e.GetCurrentPoint(this).Properties;
        if (!pt.IsLeftButtonPressed) return;

        var found = Locate(e.GetPosition(this));
        if (found == Part.None) return;
        // Outside editing the press is used up to ask for editing and does not start a drag; a
        // second press after the host turns editing on does.
        if (!_editing) { EditRequested?.Invoke(); e.Handled = true; return; }
        // Which edges move is fixed here for the whole stroke: a corner sets two flags, a grip or
        // line sets one.
        _dragL = found is Part.TL or Part.ML or Part.BL or Part.LineL;
        _dragR = found is Part.TR or Part.MR or Part.BR or Part.LineR;
        _dragT = found is Part.TL or Part.TC or Part.TR or Part.LineT;
        _dragB = found is Part.BL or Part.BC or Part.BR or Part.LineB;
        // Capture keeps move and release events coming here after the pointer leaves the control,
        // so the drag can finish outside it.
        e.Pointer.Capture(this);

        // The pressed edge keeps its identity for the whole drag, even if the pointer ends up over another.
        DragStarted?.Invoke(SingleEdge(found));

        // Fed here too, because no motion event is guaranteed between down and up.
        FeedLoupe(e.GetPosition(this));

        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // A release with no drag running is left to others and not marked handled.
        if (!_dragL && !_dragT && !_dragR && !_dragB) return;
        _dragL = _dragT = _dragR = _dragB = false;
        e.Pointer.Capture(null);
        Loupe?.Hide();
        InvalidateVisual();
        DragEnded?.Invoke();
        e.Handled = true;
    }

    private void Drag(global::Avalonia.Point p)
    {
        if (!TryFit(out var f)) return;
        int l = _l, t = _t, r = _r, b = _b;

        // Each dragged edge is placed where the pointer is, as a whole number of frame pixels.
        if (_dragL) l = Math.Max(0, ToPx((p.X - f.X) / f.Width, _vw));
        if (_dragR) r = Math.Max(0, ToPx((f.Right - p.X) / f.Width, _vw));
        if (_dragT) t = Math.Max(0, ToPx((p.Y - f.Y) / f.Height, _vh));
        if (_dragB) b = Math.Max(0, ToPx((f.Bottom - p.Y) / f.Height, _vh));

        // Snapping applies only when a single edge is being dragged.
        if (SingleEdgeOfDrag() is not null && Snapper is { } snap)
        {
            if (_dragT && snap(EdgeKind.Top, t) is { } tS) t = tS;
            if (_dragL && snap(EdgeKind.Left, l) is { } lS) l = lS;
            // Bottom and right are snapped by the index of their last picture row/column.
            if (_dragB)
            {
                // For Bottom the snapper gets the index of the last picture row rather than the
                // margin: with _vh 1080 and b 40 it gets 1039. A snapped row cS gives b = _vh -
                // cS, so snapping to 1040 gives b 40. An answer equal to c is ignored and b stays
                // as dragged.
                int c = _vh - 1 - b;
                if (snap(EdgeKind.Bottom, c) is { } cS && cS != c) b = _vh - cS;
            }
            else if (_dragR)
            {
                int c = _vw - 1 - r;
                if (snap(EdgeKind.Right, c) is { } cS && cS != c) r = _vw - cS;
            }
        }

        // Keep at least MinPicturePx of picture on each axis.
        if (_vw - l - r < MinPicturePx)
        {
            if (_dragL) l = Math.Max(0, _vw - r - MinPicturePx);
            else if (_dragR) r = Math.Max(0, _vw - l - MinPicturePx);
        }
        if (_vh - t - b < MinPicturePx)
        {
            if (_dragT) t = Math.Max(0, _vh - b - MinPicturePx);
            else if (_dragB) b = Math.Max(0, _vh - t - MinPicturePx);
        }
        // The loupe is still fed when margins don't change, so it follows the pointer along a held
        // edge.
        if (l == _l && t == _t && r == _r && b == _b) { FeedLoupe(p); return; }
        _l = l; _t = t; _r = r; _b = b;

        FeedLoupe(p);
        InvalidateVisual();
        MarginsChanged?.Invoke(l, t, r, b);
        // Corner drags change margins without a hover report, since they move two edges.
        if (SingleEdgeOfDrag() is { } one) HoverChanged?.Invoke(one, Margin(one));
    }

    /// <summary>Re-aims the loupe at the current drag. Only a single-edge drag feeds it.</summary>
    private void FeedLoupe(global::Avalonia.Point p)
    {
        var loupe = Loupe;
        // Corner drags and idle calls leave the loupe as it is.
        if (loupe is null || SingleEdgeOfDrag() is not { } edge || !TryFit(out var f)) return;
        // The picture that remains inside the four margins.
        var canvas = new global::Avalonia.Rect(
            X(f, EdgeKind.Left), Y(f, EdgeKind.Top),
            Math.Max(0, X(f, EdgeKind.Right) - X(f, EdgeKind.Left)),
            Math.Max(0, Y(f, EdgeKind.Bottom) - Y(f, EdgeKind.Top)));
        loupe.Show(p,
            new global::Avalonia.Point((p.X - f.X) / f.Width * _vw, (p.Y - f.Y) / f.Height * _vh),
            edge, Margin(edge),
            canvas,
            new global::Avalonia.Rect(f.X, f.Y, f.Width, f.Height));
    }

    /// <summary>The edge being dragged when exactly one is; null for a corner or when not dragging.</summary>
    private EdgeKind? SingleEdgeOfDrag() =>
       (_dragL ? 1 : 0) + (_dragR ? 1 : 0) + (_dragT ? 1 : 0) + (_dragB ? 1 : 0) == 1
       ? (_dragL ? EdgeKind.Left : _dragR ? EdgeKind.Right : _dragT ? EdgeKind.Top : EdgeKind.Bottom) : null;

    // ── drawing ───────────────────────────────────────────────────────────────────

    /// <summary>A theme brush at the given opacity, or transparent when the resource is not a solid colour.</summary>
    private static IBrush Dim(string key, double a) =>
        Res(key, Brushes.Black) is ISolidColorBrush c ? new SolidColorBrush(c.Color, a).ToImmutable() : Brushes.Transparent;

    /// <summary>
    /// Looks the key up under the app's current theme variant; it falls back when there is no
    /// application, no such resource, or the resource is not a brush.
    /// </summary>
    private static IBrush Res(string key, IBrush fallback) =>
        global::Avalonia.Application.Current is { } app && app.TryFindResource(key, app.ActualThemeVariant, out var v) && v is IBrush b ? b : fallback;

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // Nothing is drawn outside editing, though hover and edit requests still work through hit
        // testing.
        if (!_editing || !_hasMargins || !TryFit(out var f)) return;

        var core = AidPalette.Brush(AidRole.Expected);
        var hot = Res("Raldenix.TextPrimaryBrush", Brushes.White);
        var shadow = new SolidColorBrush(AidPalette.Halo, 0.45).ToImmutable();
        var pillFill = Dim("Raldenix.BgPrimaryBrush", 0.82);
        var pillRim = Dim("Raldenix.TextPrimaryBrush", 0.18);
        double left = X(f, EdgeKind.Left), right = X(f, EdgeKind.Right);
        double top = Y(f, EdgeKind.Top), bottom = Y(f, EdgeKind.Bottom);
        double mx = (left + right) / 2, my = (top + bottom) / 2; // centres of the edges
        // The edge to highlight: the hovered one, else the keyboard's.
        var lit = _hover ?? _keyEdge;

        void Line(EdgeKind edge, global::Avalonia.Point a, global::Avalonia.Point b)
        {
            // The wider shadow goes first so the thin coloured line sits on top of it.
            context.DrawLine(new Pen(shadow, 2.5), a, b);
            context.DrawLine(new Pen(lit == edge ? hot : core, 1, null, PenLineCap.Flat, PenLineJoin.Miter, 10), a, b);
        }
        void Corner(double x, double y)
            => context.DrawRectangle(Dim("Raldenix.BgPrimaryBrush", 0.35),new Pen(core, 1, null, PenLineCap.Flat, PenLineJoin.Miter, 10),new Rect(x - CornerSize / 2, y - CornerSize / 2, CornerSize, CornerSize));
        // A rounded pill with three dots along its long side.
        void Grip(double x, double y, bool horizontalEdge, bool hot2)
        {
            var longD = horizontalEdge ? PillLong : PillShort;
            var shortD = horizontalEdge ? PillShort : PillLong;
            context.DrawRectangle(pillFill, new Pen(hot2 ? hot : pillRim, 1, null, PenLineCap.Flat, PenLineJoin.Miter, 10), new RoundedRect(new Rect(x - longD / 2, y - shortD / 2, longD, shortD), 5));
            var dot = hot2 ? hot : Dim("Raldenix.TextPrimaryBrush", 0.8);
            for (int i = -1; i <= 1; i++)
                context.DrawEllipse(dot, null, horizontalEdge ? new global::Avalonia.Point(x + i * 6, y) : new global::Avalonia.Point(x, y + i * 6), 1.1, 1.1);
        }

        Line(EdgeKind.Left, new global::Avalonia.Point(left, f.Y), new global::Avalonia.Point(left, f.Bottom));
        Line(EdgeKind.Right, new global::Avalonia.Point(right, f.Y), new global::Avalonia.Point(right, f.Bottom));
        Line(EdgeKind.Top, new global::Avalonia.Point(f.X, top), new global::Avalonia.Point(f.Right, top));
        Line(EdgeKind.Bottom, new global::Avalonia.Point(f.X, bottom), new global::Avalonia.Point(f.Right, bottom));
        Corner(left, top); Corner(right, top); Corner(left, bottom); Corner(right, bottom);
        // A grip lights only with its own edge.
        Grip(mx, top, true, lit is EdgeKind.Top);
        Grip(mx, bottom, true, lit is EdgeKind.Bottom);
        Grip(left, my, false, lit is EdgeKind.Left);
        Grip(right, my, false, lit is EdgeKind.Right);

        // During a single-edge drag the label follows the dragged edge even if hover or Tab
        // pointed elsewhere; with a corner drag it falls back to the lit edge.
        if ((SingleEdgeOfDrag() ?? lit) is { } e)
        {
            double m = Margin(e);
            var labelText = new FormattedText($"{e.ToString().ToLowerInvariant()}: {m}px", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Menlo, Consolas, monospace"), 11, Res("Raldenix.TextMutedBrush", Brushes.Gray));
            double labelW = labelText.Width + 12, labelH = labelText.Height + 4;
            double lx, ly;
            const double pad = 15;
            switch (e)
            {
                // The label sits pad DIPs inside the picture from its edge, centred along it, so
                // it stays between the margins.
                case EdgeKind.Top: lx = left + (right - left - labelW) / 2; ly = top + pad; break;
                case EdgeKind.Bottom: lx = left + (right - left - labelW) / 2; ly = bottom - pad - labelH; break;
                case EdgeKind.Left: lx = left + pad; ly = top + (bottom - top - labelH) / 2; break;
                default: lx = right - pad - labelW; ly = top + (bottom - top - labelH) / 2; break;
            }

            context.DrawRectangle(Dim("Raldenix.BgPrimaryBrush", 0.88),
                new Pen(Dim("Raldenix.TextPrimaryBrush", 0.12)),
                new RoundedRect(new Rect(lx, ly, labelW, labelH), 4));
            context.DrawText(labelText, new global::Avalonia.Point(lx + 6, ly + 2));
        }
    }

    /// <summary>Redraws with the new aid colours.</summary>
    private void AidPaletteContextChanged()
    {
        // Posted to the UI thread because the palette's Changed event may be raised from another
        // thread, and InvalidateVisual must run on the UI thread.
        global::Avalonia.Threading.Dispatcher.UIThread.Post(InvalidateVisual);
    }

    public BlankingReferenceEditor()
    {
        // Clips drawing to the control so grips and labels near the frame border don't spill over
        // nearby controls.
        ClipToBounds = true;
        // Takes keyboard focus so the edges can be nudged with the keys.
        Focusable = true;
        // The static event holds this control, so the control stays reachable for as long as the
        // palette is.
        AidPalette.Changed += AidPaletteContextChanged;
    }

    private enum Part { None, TL, TC, TR, ML, MR, BL, BC, BR, LineL, LineT, LineR, LineB }
}

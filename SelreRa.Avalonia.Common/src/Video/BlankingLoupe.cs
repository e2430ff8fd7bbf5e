using System.Globalization;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using SelreRa.Core.Imaging;

namespace SelreRa.Avalonia.Common.Video;

/// <summary>
/// A 3× zoom magnifier shown while an edge marker is being placed — the hide/crop workflow
/// (MAC-UI-SPEC §10.3, ui‑guidelines §6). It looks <b>across</b> the cut so the seam is checkable: for a
/// Bottom/Top marker it is a horizontal strip centred on the cursor, a <b>line</b> marking the cut crossing
/// the boundary row in the accent hair, tagged "bottom: 832 px" above a "3× · bottom edge" legend, on a dark
/// card with a soft drop shadow. It pops up as the marker drag starts and dismisses <b>400 ms</b> after it
/// stops. The picture uses the current video frame, magnified with nearest-neighbour filtering — never blurred.
/// </summary>
public sealed class BlankingLoupe : Control
{
    /// <summary>Loupe footprint and magnification (MAC-UI-SPEC §10.3: a 300×80 strip at 3×).</summary>
    const int LoupeW = 300;
    const int LoupeH = 80;
    const int Zoom = 3;
    const double StripH = 18;          // the "3× · … edge" legend strip at the loupe's foot
    const double LingerMs = 400;       // dismiss ~400 ms after the drag stops
    const double HairWeight = 1.5;     // the accent cut hair (FIG-27)

    WriteableBitmap? _frame;           // the current video frame, copied row-by-row into Skia byte order
    int _fw, _fh;                      // its video-pixel dimensions
    bool _visible;
    EdgeKind _edge;
    Point _cursor;                     // the cursor, in control (overlay-local) coordinates
    Point _cursorVideo;                // the cursor, in video pixels
    int _value;                        // the marker boundary being set, in video pixels from its own margin
    Rect _rect;                        // the frame's screen rectangle (control coords)
    Rect _render;                      // the picture's on-screen rectangle, the loupe stays within it

    readonly DispatcherTimer _linger = new() { Interval = TimeSpan.FromMilliseconds(LingerMs) };

    public BlankingLoupe()
    {
        // The loupe overlays the marker, so it must not take pointer input away from the drag.
        IsHitTestVisible = false;
        ClipToBounds = true;
        RenderOptions.SetBitmapInterpolationMode(this, BitmapInterpolationMode.None); // nearest-neighbour
        // The timer is stopped in its own tick so it fires once per release.
        _linger.Tick += (_, _) => { _linger.Stop(); HideNow(); };
    }

    /// <summary>Supply the current video frame (or null to clear it). Pixels are copied into a
    /// writeable bitmap's native (opaque BGRA) buffer once per refresh.</summary>
    public void SetFrame(RaldenixImage? frame)
    {
        // A null or empty frame clears the picture. The card, hair and tag still draw, and the
        // hair falls at offset 0.
        if (frame is not { IsEmpty: false } f) { _frame?.Dispose(); _frame = null; return; }
        var bmp = new WriteableBitmap(new PixelSize(f.Width, f.Height), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Opaque);
        using (var locked = bmp.Lock())
            for (int y = 0; y < f.Height; y++)
                Marshal.Copy(f.Pixels, y * f.Stride, locked.Address + y * locked.RowBytes, f.Width * 4);
        _frame?.Dispose();
        _frame = bmp;
        _fw = f.Width;
        _fh = f.Height;
    }

    bool Horizontal => _edge is EdgeKind.Top or EdgeKind.Bottom;
    static string Name(EdgeKind e) => e.ToString().ToLowerInvariant();

    /// <summary>Pop the loupe up for a marker drag.</summary>
    /// <param name="cursor">The cursor, in control coordinates (loupe sits over the video frame).</param>
    /// <param name="cursorVideo">The cursor, in video pixels.</param>
    /// <param name="edge">The marker edge being set; orientation follows it.</param>
    /// <param name="value">The boundary, as pixels from that edge's margin.</param>
    /// <param name="boxRect">The marker frame's screen rectangle (its edge is the cut).</param>
    /// <param name="pictureRect">The picture's on-screen rectangle; the loupe is kept inside it.</param>
    public void Show(Point cursor, Point cursorVideo, EdgeKind edge, int value, Rect boxRect, Rect pictureRect)
    {
        // A pending dismissal from an earlier release is cancelled, so a new drag is never hidden
        // partway through.
        _linger.Stop();
        _edge = edge;
        _cursor = cursor;
        _cursorVideo = cursorVideo;
        _value = value;
        _rect = boxRect;
        _render = pictureRect;
        _visible = true;
        InvalidateVisual();
    }

    /// <summary>Let go of the marker: linger briefly, then hide.</summary>
    public void Hide()
    {
        // Stopping before starting restarts the full 400 ms wait on every release instead of
        // continuing an earlier countdown.
        _linger.Stop();
        _linger.Start();
    }

    public void HideNow()
    {
        _linger.Stop();
        _visible = false;
        InvalidateVisual();
    }

    /// <summary>
    /// The fallback is used when there is no running application or the theme has no such key, or
    /// the resource is not a brush.
    /// </summary>
    static IBrush Res(string key, IBrush fallback)
        => Application.Current is { } app && app.TryFindResource(key, app.ActualThemeVariant, out var v)
           && v is IBrush b ? b : fallback;

    /// <summary>
    /// Non-solid brushes pass through without the alpha applied.
    /// </summary>
    static IBrush WithAlpha(IBrush src, double alpha)
        => src is ISolidColorBrush s ? new SolidColorBrush(s.Color, alpha).ToImmutable() : src;

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (!_visible) return;

        bool h = Horizontal;
        // Left and right edges swap the footprint to 80 wide by 300 tall, so the strip still lies
        // across the cut.
        double w = h ? LoupeW : LoupeH;
        double hh = h ? LoupeH : LoupeW;

        // Centre a strip half-off the boundary row/column, perpendicular to the cut (so the line reads).
        double cx, cy;
        if (h)
        {
            double cut = _edge == EdgeKind.Top ? _rect.Top : _rect.Bottom;
            cx = _cursor.X - w / 2; cy = cut - hh / 2;
        }
        else
        {
            double cut = _edge == EdgeKind.Left ? _rect.Left : _rect.Right;
            cx = cut - w / 2; cy = _cursor.Y - hh / 2;
        }
        // The card is only clamped when the picture rectangle has a size; otherwise it follows the
        // raw cut and cursor position. Max is applied after Min, so a picture smaller than the
        // card pins the card to its left or top edge.
        if (_render.Width > 0 && _render.Height > 0)
        {
            cx = Math.Max(_render.Left, Math.Min(_render.Right - w, cx));
            cy = Math.Max(_render.Top, Math.Min(_render.Bottom - hh, cy));
        }
        var card = new Rect(cx, cy, w, hh);
        double picW = w;
        // This goes to zero rather than negative if the card were shorter than the legend strip.
        double picH = Math.Max(0, hh - StripH);

        var dark = WithAlpha(Res("Raldenix.BgPrimaryBrush", Brushes.Black), 0.90);
        var outline = WithAlpha(Res("Raldenix.TextPrimaryBrush", Brushes.White), 0.32);
        var radius = new RoundedRect(card, 6);
        context.DrawRectangle(dark, new Pen(outline), radius,
            new BoxShadows(new BoxShadow { OffsetX = 0, OffsetY = 4, Blur = 20, Color = Color.FromArgb(190, 0, 0, 0) }));

        using (context.PushClip(radius))
        {
            // ── The magnified frame (nearest-neighbour): the region around the cursor's video px on the
            //    boundary, shown in the strip, with the seam line drawn at the boundary row. ──
            double bx = 0, bline = 0;        // midpoint column (for vertical strips) and hair y (for horizontal)
            if (_frame is { } frame)
            {
                int lw, lh, srcX, srcY;
                if (h)          // a 100 px-wide × 21 px-tall slice riding the boundary
                {
                    // Ceiling is used so the sampled slice always covers the picture area. 300/3 gives 100
                    // columns, and (80 - 18)/3 = 20.67 rounds up to 21 rows, so the last row is slightly
                    // squeezed rather than leaving a gap.
                    lw = (int)Math.Ceiling((double)LoupeW / Zoom);
                    lh = (int)Math.Ceiling((LoupeH - StripH) / Zoom);
                    // Bottom margins count up from the frame's foot, so the boundary row is height
                    // minus value. For example, a 1080-row frame with value 248 puts the cut at
                    // row 832, which matches the tag's example.
                    int edgeVy = _edge == EdgeKind.Bottom ? _fh - _value : _value;
                    srcX = (int)Math.Round(_cursorVideo.X - lw / 2.0);
                    srcY = edgeVy - lh / 2;
                }
                else            // 27 px wide × 100 px tall, riding the left/right boundary
                {
                    lw = (int)Math.Ceiling((double)LoupeH / Zoom);
                    lh = (int)Math.Ceiling((double)LoupeW / Zoom);
                    int edgeVx = _edge == EdgeKind.Right ? _fw - _value : _value;
                    srcX = edgeVx - lw / 2;
                    srcY = (int)Math.Round(_cursorVideo.Y - lh / 2.0);
                }
                // Keep the sampled region inside the frame.
                srcX = Math.Clamp(srcX, 0, Math.Max(0, _fw - lw));
                srcY = Math.Clamp(srcY, 0, Math.Max(0, _fh - lh));
                context.DrawImage(frame,
                    new Rect(srcX, srcY, lw, lh),
                    new Rect(card.X, card.Y, picW, picH));          // nearest-neighbour
                if (h)
                    bline = ((_edge == EdgeKind.Bottom ? _fh - _value : _value) - srcY) * (picH / lh)
                            + (_edge == EdgeKind.Bottom ? -0.75 : 0.75);      // the crossing, 1½ px
                else
                    bx = ((_edge == EdgeKind.Right ? _fw - _value : _value) - srcX) * (picW / lw)
                            + (_edge == EdgeKind.Right ? -0.75 : 0.75);
            }
            var fail = AidPalette.Brush(AidRole.Fail);
            var hair = new Pen(fail, HairWeight, new DashStyle(new double[] { 10.0 / 3.0, 2.0 }, 0));   // the cut hair (FIG-27)
            if (h)
                context.DrawLine(hair, new Point(card.X, card.Y + bline), new Point(card.X + picW, card.Y + bline));
            else
                context.DrawLine(hair, new Point(card.X + bx, card.Y), new Point(card.X + bx, card.Y + picH));

            // ── The tag: "bottom: 832 px" — "<edge>: <px> px", in the probed edge's own word. ──
            var typeface = new Typeface("Menlo, Consolas, monospace", FontStyle.Normal, FontWeight.Normal);
            // The invariant culture keeps the number free of locale digit grouping.
            var tag = new FormattedText($"{Name(_edge)}: {_value} px", CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, typeface, 11, fail);
            {
                // Rides beside the boundary hair (whose line is the boundary row itself), flipping clear of
                // the picture's edge — never another mark (ui-guidelines §6).
                double tx, ty;
                if (h)
                {
                    tx = 6;
                    // The tag goes above the hair when the hair is in the lower half and below it
                    // otherwise. The floor of 2 keeps it inside the card's top.
                    ty = bline > picH / 2 ? Math.Max(2, bline - 16) : bline + 4;
                }
                else { tx = bx > picW / 2 ? 6 : Math.Min(picW - 60, bx + 6); ty = 4; }
                context.DrawText(tag, new Point(card.X + tx, card.Y + ty));
            }

            // ── The "3× · <edge> edge" legend strip at the foot. ──
            var strip = new Rect(card.X, card.Y + picH, picW, StripH);
            context.DrawRectangle(new SolidColorBrush(Colors.Black, 0.40), null, strip);
            context.DrawLine(new Pen(WithAlpha(Res("Raldenix.TextPrimaryBrush", Brushes.White), 0.07)), strip.TopLeft, strip.TopRight);
            var legend = new FormattedText($"{Zoom}× · {Name(_edge)} edge", CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, typeface, 9, Res("Raldenix.TextMutedBrush", Brushes.Gray));
            context.DrawText(legend, new Point(strip.X + 6, strip.Y + (StripH - legend.Height) / 2));
        }
    }
}

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace SelreRa.Avalonia.Common.Controls;

/// <summary>
/// The picker's square at the current hue: saturation across, value up. A press or drag picks; the arrow keys move
/// the mark a step (ten with Shift).
/// </summary>
public sealed class ColourSpectrum : Control
{
    private const int Pixels = 64;
    private Hsv _position = new(0, 0, 0);
    private WriteableBitmap? _image;
    private double _imageHue = double.NaN;
    private bool _dragging;

    /// <summary>A place picked by the reader.</summary>
    public event Action<Hsv>? Picked;

    public Hsv Position
    {
        get => _position;
        set { _position = value; InvalidateVisual(); }
    }

    public ColourSpectrum()
    {
        Width = 200;
        Height = 150;
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Cross);
    }

    public override void Render(DrawingContext ctx)
    {
        var r = new Rect(Bounds.Size);
        if (r.Width <= 0 || r.Height <= 0) return;
        try
        {
            // The image depends only on hue, so saturation and value changes reuse it and only a
            // hue change repaints.
            if (_image is null || _imageHue != _position.H) Paint();
            // The 64 by 64 image is stretched over the whole control.
            ctx.DrawImage(_image!, new Rect(0, 0, Pixels, Pixels), r);
        }
        catch (Exception)
        {
            // No device to draw into: the square still picks.
        }
        // Saturation runs left to right and value bottom to top, so y is inverted: V = 1 sits at
        // the top edge.
        var at = new Point(_position.S * r.Width, (1 - _position.V) * r.Height);
        // A wide black ring under a thin white one keeps the mark visible on both light and dark
        // colours.
        ctx.DrawEllipse(null, new Pen(Brushes.Black, 3), at, 5, 5);
        ctx.DrawEllipse(null, new Pen(Brushes.White, 1.5), at, 5, 5);
    }

    private void Paint()
    {
        // Created once and reused; later hue changes only rewrite its pixels.
        _image ??= new WriteableBitmap(new PixelSize(Pixels, Pixels), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
        var row = new int[Pixels];
        using var fb = _image.Lock();
        for (int y = 0; y < Pixels; y++)
        {
            for (int x = 0; x < Pixels; x++)
            {
                // Dividing by Pixels - 1 puts exactly 0 in the first column and row and exactly 1
                // in the last: x = 63 gives S = 1.0.
                var c = ColourMath.ToRgb(new Hsv(_position.H, x / (Pixels - 1.0), 1 - y / (Pixels - 1.0)));
                // Packs opaque alpha, red, green, blue into one int, which on a little-endian
                // machine lands in memory in Bgra8888 byte order.
                row[x] = unchecked((int)(0xFF000000u | (uint)c.R << 16 | (uint)c.G << 8 | c.B));
            }
            // Each row starts RowBytes after the last, which may be more than 64 × 4 bytes.
            System.Runtime.InteropServices.Marshal.Copy(row, 0, fb.Address + y * fb.RowBytes, Pixels);
        }
        _imageHue = _position.H;
    }

    private void PickAt(Point p)
    {
        // Max(1, …) avoids dividing by zero before layout. The clamp keeps a captured drag outside
        // the square on its edge.
        double s = Math.Clamp(p.X / Math.Max(1, Bounds.Width), 0, 1);
        double v = Math.Clamp(1 - p.Y / Math.Max(1, Bounds.Height), 0, 1);
        Position = _position with { S = s, V = v };
        Picked?.Invoke(_position);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _dragging = true;
        // Capture keeps move and release events coming while the drag leaves the control.
        e.Pointer.Capture(this);
        Focus();
        PickAt(e.GetPosition(this));
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragging) PickAt(e.GetPosition(this));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!_dragging) return;
        _dragging = false;
        e.Pointer.Capture(null);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        double step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 0.1 : 0.01;
        var (ds, dv) = e.Key switch
        {
            Key.Left => (-step, 0d),
            Key.Right => (step, 0d),
            Key.Up => (0d, step),
            Key.Down => (0d, -step),
            _ => (0d, 0d),
        };
        // Other keys stay unhandled so they reach the parent.
        if (ds == 0 && dv == 0) return;
        Position = _position with { S = Math.Clamp(_position.S + ds, 0, 1), V = Math.Clamp(_position.V + dv, 0, 1) };
        Picked?.Invoke(_position);
        e.Handled = true;
    }
}

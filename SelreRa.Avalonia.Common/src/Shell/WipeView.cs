/*
 * Shows a caller-supplied BGRA picture stretched over the control, draws dashed guides for the
 * current wipe mode and two bottom-corner labels, and turns pointer input into wipe parameter
 * changes. The host reads PixelSize, renders a picture of that size, and passes it to SetPicture,
 * which marks it dirty. Render copies the bytes into a cached WriteableBitmap only while dirty. A
 * left press or a captured drag maps the position to the field the current mode uses and raises
 * Dragged. A double tap raises Dragged with the reset parameters, and a right press raises
 * ContextRequested2 with the position.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SelreRa.Core.Compare;

namespace SelreRa.Avalonia.Common.Shell;

public sealed class WipeView : Control
{
	private static readonly Typeface Face = new(new FontFamily("Inter, Helvetica Neue, Arial"));

	private WriteableBitmap? _bitmap;
	/// <summary>
	/// SetPicture keeps the caller's array reference, and Render copies it into the bitmap only
	/// after _dirty is set.
	/// </summary>
	private byte[]? _px;
	private int _w, _h;
	private bool _dirty;

	public event Action<WipeParams>? Dragged;
	public event Action<global::Avalonia.Point>? ContextRequested2;

	private WipeParams _params = WipeParams.Default;
	/// <summary>
	/// Setting this only redraws. Dragged is raised by pointer input, not here.
	/// </summary>
	public WipeParams Params { get => _params; set { _params = value; InvalidateVisual(); } }
	public bool Guides { get; set; } = true;
	public string LabelFirst { get; set; } = "";
	public string LabelSecond { get; set; } = "";
	public string EmptyText { get; set; } = "Load both clips and the overlay follows what the viewers show.";

	public WipeView()
	{
		ClipToBounds = true;
		Focusable = true;
		PointerPressed += (_, e) =>
		{
			var p = e.GetCurrentPoint(this);
			if (p.Properties.IsRightButtonPressed)
			{
				ContextRequested2?.Invoke(e.GetPosition(this));
				return;
			}
			if (p.Properties.IsLeftButtonPressed)
			{
				Move(e.GetPosition(this));
				// Capturing keeps PointerMoved reaching this control outside its bounds, and the
				// moved handler acts only while the capture holds.
				e.Pointer.Capture(this);
			}
		};
		PointerMoved += (_, e) => { if (ReferenceEquals(e.Pointer.Captured, this)) Move(e.GetPosition(this)); };
		PointerReleased += (_, e) => { if (ReferenceEquals(e.Pointer.Captured, this)) e.Pointer.Capture(null); };
		DoubleTapped += (_, _) => Dragged?.Invoke(_params.Reset());
		Cursor = new Cursor(StandardCursorType.SizeAll);
	}

	/// Output pixel size of the visual. The host turns this into a picture size.
	public (int w, int h) PixelSize
	{
		get
		{
			var scale = (VisualRoot as TopLevel)?.RenderScaling ?? 1.0;
			// The cast truncates and each side is at least 1. For example, 200.5 wide at scaling
			// 1.5 gives 300.
			return (Math.Max(1, (int)(Bounds.Width * scale)), Math.Max(1, (int)(Bounds.Height * scale)));
		}
	}

	public void SetPicture(byte[] bgra, int w, int h)
	{
		_px = bgra; _w = w; _h = h; _dirty = true;
		InvalidateVisual();
	}

	private void Move(global::Avalonia.Point at)
	{
		// Math.Max avoids dividing by a zero width. Clamping keeps a drag past the edge at 0 or 1.
		var x = Math.Clamp(at.X / Math.Max(1, Bounds.Width), 0.0, 1.0);
		var y = Math.Clamp(at.Y / Math.Max(1, Bounds.Height), 0.0, 1.0);
		// Horizontal x maps to the parameter each mode uses, e.g. Checkerboard at x=0.5 gives
		// round(2+15)=17 bands and Difference gives gain round(0.5+7.75,1)=8.3.
		var next = _params.Mode switch
		{
			WipeMode.Horizontal => _params with { X = x },
			WipeMode.Vertical => _params with { Y = y },
			WipeMode.Diagonal => _params with { X = x, Y = y },
			WipeMode.Box => _params with { X = x, Y = y },
			WipeMode.Mix => _params with { X = x },
			WipeMode.VenetianBlind => _params with { Ratio = x },
			WipeMode.Checkerboard => _params with { Bands = Math.Clamp((int)Math.Round(2 + x * 30), 2, 32) },
			WipeMode.Difference => _params with { Gain = Math.Round(0.5 + x * 15.5, 1) },
			_ => _params,
		};
		// Listeners and redraw fire only when the value actually changes, so a drag that leaves
		// the mode's field unchanged is silent.
		if (next != _params) { _params = next; Dragged?.Invoke(next); InvalidateVisual(); }
	}

	public override void Render(DrawingContext ctx)
	{
		var scale = (VisualRoot as TopLevel)?.RenderScaling ?? 1.0;

		var W = Bounds.Width; var H = Bounds.Height;
		ctx.FillRectangle(Tok.Brush("Raldenix.PictureBlackBrush") ?? Brushes.Black, new Rect(0, 0, W, H));

		// The picture is used only when its byte count matches w*h*4 (2×2 needs 16). Otherwise the
		// centred placeholder text is drawn instead.
		if (_px == null || _px.Length != _w * _h * 4)
		{
			var ft = new FormattedText(EmptyText, System.Globalization.CultureInfo.InvariantCulture,
				FlowDirection.LeftToRight, Face, Tok.Size("Raldenix.FontSizeBody"),
				Tok.Brush("Raldenix.TextDimBrush") ?? Brushes.Gray)
			{ MaxTextWidth = Math.Max(40, W - 32), TextAlignment = TextAlignment.Center };
			ctx.DrawText(ft, new global::Avalonia.Point((W - ft.MaxTextWidth) / 2, (H - ft.Height) / 2));
			return;
		}

		// A size change needs a new bitmap, and forcing dirty makes sure the new bitmap gets
		// filled.
		if (_bitmap == null || _bitmap.PixelSize.Width != _w || _bitmap.PixelSize.Height != _h)
		{
			_bitmap = new WriteableBitmap(new PixelSize(_w, _h), new Vector(96 * scale, 96 * scale),
				PixelFormat.Bgra8888, AlphaFormat.Opaque);
			_dirty = true;
		}
		if (_dirty)
		{
			using (var buffer = _bitmap.Lock())
			{
				// The copy goes row by row because the locked buffer's RowBytes can be wider than
				// _w*4.
				for (var y = 0; y < _h; y++)
					System.Runtime.InteropServices.Marshal.Copy(_px, y * _w * 4, buffer.Address + y * buffer.RowBytes, _w * 4);
			}
			_dirty = false;
		}
		// The source rectangle is in bitmap pixels and the target is the full control, so the
		// picture is stretched without keeping its aspect ratio.
		ctx.DrawImage(_bitmap, new Rect(0, 0, _w, _h), new Rect(0, 0, W, H));

		// Guides and labels sit above the whole wipe, independent of mode.
		if (Guides) DrawGuides(ctx, W, H);
		DrawLabels(ctx, W, H);
	}

	private void DrawGuides(DrawingContext ctx, double W, double H)
	{
		var white = Tok.Brush("Raldenix.Overlay.White90Brush") ?? Brushes.White;
		var black = Tok.Brush("Raldenix.Overlay.Black40Brush") ?? Brushes.Black;

		void Line(global::Avalonia.Point a, global::Avalonia.Point b)
		{
			// A wide dark line sits under a thin dashed light line, so the guide stays visible on
			// both bright and dark content.
			ctx.DrawLine(new Pen(black, 3), a, b);
			ctx.DrawLine(new Pen(white, 1, new DashStyle(new[] { 4d, 3d }, 0)), a, b);
		}

		var x = _params.X * W;
		var y = _params.Y * H;
		switch (_params.Mode)
		{
			case WipeMode.Horizontal:
				Line(new(x, 0), new(x, H));
				break;
			case WipeMode.Vertical:
				Line(new(0, y), new(W, y));
				break;
			case WipeMode.Diagonal:
				// This draws the line x'+y' = x+y through the point, at 45 degrees. With W=H=100
				// and the point at (50,50), it runs from (100,0) to (0,100).
				Line(new(x + y, 0), new(x + y - H, H));
				break;
			case WipeMode.Box:
				// The box is centred on the point, and BoxSize is a fraction of each dimension.
				var bw = _params.BoxSize * W; var bh = _params.BoxSize * H;
				var r = new Rect(x - bw / 2, y - bh / 2, bw, bh);
				ctx.DrawRectangle(null, new Pen(black, 3), r);
				ctx.DrawRectangle(null, new Pen(white, 1, new DashStyle(new[] { 4d, 3d }, 0)), r);
				break;
		}
	}

	private void DrawLabels(DrawingContext ctx, double W, double H)
	{
		var label = Tok.Brush("Raldenix.Overlay.White90Brush") ?? Brushes.White;
		var back = Tok.Brush("Raldenix.Overlay.Black40Brush") ?? Brushes.Black;
		var pad = Tok.Double("Raldenix.Space.Related", 8);
		var size = Tok.Size("Raldenix.FontSizeCaption");
		void Tag(string s, double x, bool right)
		{
			if (string.IsNullOrEmpty(s)) return;
			var ft = new FormattedText(s, System.Globalization.CultureInfo.InvariantCulture,
				FlowDirection.LeftToRight, Face, size, label);
			// Right-aligned tags end 8 units left of x.
			var xx = right ? x - ft.Width - 8 : x;
			var y = H - ft.Height - 8;
			// The backing rectangle pads the text by 4 units horizontally and 2 vertically, with
			// rounded corners.
			ctx.DrawRectangle(back, null, new Rect(xx - 4, y - 2, ft.Width + 8, ft.Height + 4), 3, 3);
			ctx.DrawText(ft, new global::Avalonia.Point(xx, y));
		}
		// The first label sits bottom-left and the second sits bottom-right, each inset by pad (8
		// if the token is absent).
		Tag(LabelFirst, pad, false);
		Tag(LabelSecond, W - pad, true);
	}
}

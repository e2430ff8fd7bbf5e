namespace SelreRa.Core.Imaging;

/// <summary>
/// Where the picture actually sits inside the picture control, under Stretch.Uniform:
/// the picture's own rectangle, the one every limit is placed against. It takes no
/// element and no dispatcher; it is pure geometry.
/// </summary>
public readonly struct PictureFit
{
	public double X { get; }
	public double Y { get; }
	public double Width { get; }
	public double Height { get; }
	public bool IsValid { get; }

	/// True when the rectangle was fitted to the video's aspect; false when it is the
	/// whole control because the video size is not known.
	public bool IsAspectFitted { get; }

	public double Right => X + Width;
	public double Bottom => Y + Height;

	public double XFromLeft(double fraction) => X + fraction * Width;
	public double XFromRight(double fraction) => X + Width - fraction * Width;
	public double YFromTop(double fraction) => Y + fraction * Height;
	/// <summary>
	/// A fraction measures inward from the named edge: YFromBottom(0.1) on a 540-high rectangle at
	/// Y 30 gives 516.
	/// </summary>
	public double YFromBottom(double fraction) => Y + Height - fraction * Height;

	/// A margin in the coded image as a fraction of the coded extent on that axis,
	/// clamped to 0..1. Zero or negative coded extent yields zero — no margin to show at all.
	public static double MarginFraction(int marginPixels, int codedExtent)
	{
		if (codedExtent <= 0)
			return 0;
		var fraction = (double)marginPixels / codedExtent;
		// Written this way so that NaN, zero and negative values all give zero.
		if (!(fraction > 0))
			return 0;
		return fraction > 1 ? 1 : fraction;
	}

	/// <summary>
	/// Snap the rectangle's edges to the output pixel grid (output pixels per point).
	/// Each edge is rounded on its own and the size is derived from the rounded edges,
	/// so lines drawn along them land on whole pixels.
	/// </summary>
	public PictureFit SnappedTo(double pixelsPerPoint)
	{
		// A scale that is zero, negative, NaN or infinite leaves the rectangle as it is.
		if (!IsValid || !(pixelsPerPoint > 0) || double.IsInfinity(pixelsPerPoint))
			return this;
		var scale = pixelsPerPoint;
		double Snap(double v) => Math.Round(v * scale, MidpointRounding.AwayFromZero) / scale;
		var left = Snap(X);
		var top = Snap(Y);
		var right = Snap(X + Width);
		var bottom = Snap(Y + Height);
		// The size comes from the rounded edges, so it can differ by one pixel from Width rounded
		// on its own.
		return new PictureFit(left, top, right - left, bottom - top, IsValid, IsAspectFitted);
	}

	private PictureFit(double x, double y, double width, double height, bool isValid, bool isAspectFitted)
	{
		X = x;
		Y = y;
		Width = width;
		Height = height;
		IsValid = isValid;
		IsAspectFitted = isAspectFitted;
	}

	/// <summary>
	/// The picture's rectangle inside a control, under Stretch.Uniform and the given
	/// pixel aspect (1.0 is square pixels; a value that is not positive and finite counts
	/// as 1.0). Not valid where the control is smaller than one point; the whole control
	/// where the video size is not known.
	/// </summary>
	public static PictureFit Compute(double controlW, double controlH, int videoW, int videoH, double pixelAspectRatio)
	{
		// Written this way so that NaN also counts as too small; default has IsValid false.
		if (!(controlW >= 1) || !(controlH >= 1))
			return default;
		if (videoW <= 0 || videoH <= 0)
			return new PictureFit(0, 0, controlW, controlH, true, false);

		// A pixel aspect that is NaN, zero, negative or infinite counts as square.
		var par = pixelAspectRatio > 0 && !double.IsInfinity(pixelAspectRatio) ? pixelAspectRatio : 1.0;
		var displayAspect = (videoW * par) / videoH;
		var controlAspect = controlW / controlH;
		double width, height, x, y;
		// A wider picture fills the width and gets bars above and below: 1920x1080 in 1000x1000
		// gives 562.5 high at Y 218.75. Otherwise it fills the height and is centred across.
		if (displayAspect > controlAspect)
		{
			width = controlW;
			height = controlW / displayAspect;
			x = 0;
			y = (controlH - height) / 2;
		}
		else
		{
			height = controlH;
			width = controlH * displayAspect;
			x = (controlW - width) / 2;
			y = 0;
		}
		return new PictureFit(x, y, width, height, true, true);
	}
}

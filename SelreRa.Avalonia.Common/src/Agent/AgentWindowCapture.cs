using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SelreRa.Core.Imaging;
using SkiaSharp;
using System;
using System.Runtime.InteropServices;

namespace SelreRa.Avalonia.Common.Agent;

/// <summary>
/// Captures what the person is looking at WITHOUT moving anyone's mouse: Avalonia renders the
/// shown window into a bitmap whole, inside the process, so no OS window is ever raised and
/// no Space changes.
/// </summary>
public static class AgentWindowCapture
{
	/// <summary>The window as BGRA pixels, top-left origin; null when the window has no size yet.</summary>
	public static RaldenixImage? Capture(Window window)
	{
		// Bounds are in device-independent units; multiplying by the scaling gives physical
		// pixels, so a 800x600 window at 2.0 yields 1600x1200.
		var scale = window.RenderScaling; // 2.0 on a 2x display
		var w = (int)Math.Round(window.Bounds.Width * scale);
		var h = (int)Math.Round(window.Bounds.Height * scale);
		if (w <= 0 || h <= 0) return null;
		// A DPI of 96 times the scale makes the render fill the physical pixel size rather than
		// the logical one.
		using var rtb = new RenderTargetBitmap(new PixelSize(w, h), new global::Avalonia.Vector(96 * scale, 96 * scale));
		rtb.Render(window); // the whole window: off-screen, never displayed or raised
		var bytes = new byte[w * h * 4];
		// The array is pinned so the native copy can write into it; it is freed in finally even if
		// the copy throws.
		var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
		try { rtb.CopyPixels(new PixelRect(0, 0, w, h), handle.AddrOfPinnedObject(), bytes.Length, w * 4); }
		finally { handle.Free(); }
		// Any other format is taken to be BGRA already and is left as copied.
		if (rtb.Format is { } f && f == PixelFormats.Rgba8888)
			// Swap red and blue to get BGRA.
			for (var i = 0; i < bytes.Length; i += 4) (bytes[i], bytes[i + 2]) = (bytes[i + 2], bytes[i]);
		return new RaldenixImage(w, h, w * 4, bytes);
	}

	/// <summary>A screenshot as a JPEG sized to answer well in a conversation: at most
	/// maxWidth pixels across, smooth-resampled with SkiaSharp. Everything stays in memory,
	/// nothing is written to disk.</summary>
	public static (byte[] Jpeg, int Width, int Height) EncodeJpeg(RaldenixImage img, int maxWidth)
	{
		var info = new SKImageInfo(img.Width, img.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
		using var bmp = new SKBitmap(info);
		// The copy is capped at the bitmap's size, so a longer pixel array cannot overrun it.
		Marshal.Copy(img.Pixels, 0, bmp.GetPixels(), Math.Min(img.Pixels.Length, info.BytesSize));
		var w = Math.Min(maxWidth, img.Width);
		// Height keeps the aspect ratio and is at least 1: 1600x1200 with maxWidth 800 gives
		// 800x600.
		var h = Math.Max(1, (int)Math.Round(img.Height * (double)w / img.Width));
		// When no shrink is needed the bitmap is only copied, never resampled; maxWidth never
		// enlarges the image.
		using var scaled = w == img.Width ? bmp.Copy()
			: bmp.Resize(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul), new SKSamplingOptions(SKCubicResampler.Mitchell));
		using var image = SKImage.FromBitmap(scaled);
		// Quality 85 on a 0–100 scale.
		using var enc = image.Encode(SKEncodedImageFormat.Jpeg, 85);
		return (enc.ToArray(), w, h);
	}
}

using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using SelreRa.Core.Common;
using SelreRa.Core.DCP;
using SkiaSharp;

namespace SelreRa.Core.Imaging;

/// One frame written as a still image, with the frame's record burnt in when asked. The
/// burn-in is the same compositor the DCP's uses, so what is on it is on the still too.
public static class FrameStill
{
	public const int JpegQuality = 92;

	public static string Extension(FrameStillFormat f)
		=> f switch { FrameStillFormat.Jpeg => "jpg", FrameStillFormat.Tiff => "tif", FrameStillFormat.Dpx => "dpx", _ => "png" };

	public static string FormatName(FrameStillFormat f)
		=> f switch { FrameStillFormat.Jpeg => "JPEG", FrameStillFormat.Tiff => "16-bit TIFF", FrameStillFormat.Dpx => "10-bit DPX", _ => "PNG" };

	public static bool NeedsFull(FrameStillFormat f) => f is FrameStillFormat.Tiff or FrameStillFormat.Dpx;

	public static byte[] Encode(RaldenixImage img, FrameStillFormat format, int quality = JpegQuality)
	{
		// The bitmap is opaque BGRA, so each row copied takes width*4 bytes and any alpha the
		// image holds is taken as opaque.
		using var @out = new SKBitmap(new SKImageInfo(img.Width, img.Height, SKColorType.Bgra8888, SKAlphaType.Opaque));
		var dst = @out.GetPixels();
		// Rows are copied one by one because the source Stride and the bitmap's RowBytes may
		// differ; a single block copy would shear the picture.
		for (int y = 0; y < img.Height; y++) Marshal.Copy(img.Pixels, y * img.Stride, dst + y * @out.RowBytes, img.Width * 4);
		using var image = SKImage.FromBitmap(@out);
		using var data = image.Encode(format == FrameStillFormat.Jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png,
			format == FrameStillFormat.Jpeg ? quality : 100);
		return data.ToArray();
	}

	public static IReadOnlyList<BurnIn> BurnIns(FrameStillInfo info, DateTime saved) =>
	[
		// At the top, in the black bar where the picture has one.
		new BurnIn(BurnInSource.Watermark, BurnInAnchor.AutoBarTop,
			info.Source + "     " + info.App + "  " + saved.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
			HeightFrac: 0.032),
		new BurnIn(BurnInSource.Timecode, BurnInAnchor.TopRight,
			info.TimeLine ?? info.Timecode + "   f " + info.Frame.ToString(CultureInfo.InvariantCulture), HeightFrac: 0.036)
	];

	/// The frame carrying its own record: drawn in, then turned back into BGRA.
	public static RaldenixImage WithBurnIn(RaldenixImage img, FrameStillInfo info, DateTime saved)
	{
		int w = img.Width, h = img.Height;
		// The image's rows may carry padding past w*4 (its Stride); draw only w per row.
		var bgr = new byte[w * h * 3];
		for (int y = 0; y < h; y++)
			for (int x = 0; x < w; x++)
			{
				// s steps by the source Stride, d by the packed width, so the padding is dropped.
				// The compositor takes BGR with the channels reversed, so byte 2 goes first.
				int s = y * img.Stride + x * 4, d = (y * w + x) * 3;
				bgr[d] = img.Pixels[s + 2];
				bgr[d + 1] = img.Pixels[s + 1];
				bgr[d + 2] = img.Pixels[s];
			}
		var c = new BurnInCompositor(BurnIns(info, saved),
			new BurnInContext(info.Fps > 0 ? info.Fps : 24, 0, info.Source, "", 1, 1, info.App, 0, 0));
		var outBgr = c.ComposeFrame(bgr, 0, w, h);
		// The height is taken from what the compositor returns, not from h, so a frame it grows or
		// shrinks keeps its rows intact.
		int height = outBgr.Length / (w * 3);
		var bgra = new byte[w * height * 4];
		for (int i = 0, o = 0; i < outBgr.Length; i += 3, o += 4)
		{
			bgra[o] = outBgr[i + 2];
			bgra[o + 1] = outBgr[i + 1];
			bgra[o + 2] = outBgr[i];
			bgra[o + 3] = 255;
		}
		return new RaldenixImage(w, height, bgra);
	}

	/// The same, on the full-depth picture: the record is drawn onto the 16-bit frame. An
	/// 8-bit copy cannot carry this — the glyphs would be computed from that copy, and the
	/// 16-bit frame would keep the picture they overwrite.
	public static FullFrame WithBurnIn(FullFrame f, FrameStillInfo info, DateTime saved)
	{
		var c = new BurnInCompositor(BurnIns(info, saved),
			new BurnInContext(info.Fps > 0 ? info.Fps : 24, 0, info.Source, "", 1, 1, info.App, 0, 0));
		// The buffer is cloned so the frame passed in keeps its picture without the burn-in.
		var rgb = c.ComposeFrame((byte[])f.Rgb48.Clone(), 0, f.Width, f.Height);
		// Each row is width*6 bytes, so the height is recovered from the returned length.
		return f with { Rgb48 = rgb, Height = rgb.Length / (f.Width * 6) };
	}

	/// A 16-bit-capable still, from the source file at this frame (the panel offers those
	/// formats only for a media file). Burn-in, when chosen, is applied at full depth.
	public static async Task<string> SaveFullAsync(FullFrame f, FrameStillInfo info, FrameStillFormat format,
		string folder, bool burnIn, DateTime? now = null, CancellationToken ct = default)
	{
		var when = now ?? DateTime.Now;
		var pic = burnIn ? WithBurnIn(f, info, when) : f;
		// Encoding runs off the calling thread; the token only stops it from starting.
		var bytes = await Task.Run(() => FullFrames.Encode(pic, format), ct).ConfigureAwait(false);
		return WriteNew(bytes, info, "full", format, folder, when);
	}

	/// Encode the viewed image as one still into <paramref name="folder"/> (made if
	/// missing), named from the source, the timecode, the frame, the kind and the moment.
	/// Never overwrites. Returns the path actually written.
	public static string Save(RaldenixImage img, FrameStillInfo info, string kind, FrameStillFormat format,
		string folder, bool burnIn, DateTime? now = null)
	{
		if (NeedsFull(format)) throw new ArgumentException(
			FormatName(format) + " is written from a full-resolution frame only.", nameof(format));
		var when = now ?? DateTime.Now;
		var picture = burnIn ? WithBurnIn(img, info, when) : img;
		// The quality argument only matters for JPEG.
		return WriteNew(Encode(picture, format, JpegQuality), info, kind, format, folder, when);
	}

	/// Create the still at the first free name, deleting it again on a failed write so
	/// nothing half-written is left behind. Two saves of one frame in one second get
	/// different names rather than overwriting — the second is a different picture.
	private static string WriteNew(byte[] bytes, FrameStillInfo info, string kind, FrameStillFormat format,
		string folder, DateTime when)
	{
		// Creating a folder that already exists is a no-op.
		Directory.CreateDirectory(folder);
		var name = SmartNames.Frame(info.Name ?? Path.GetFileNameWithoutExtension(info.Source),
			info.Timecode, info.Frame, kind, Extension(format), SmartNames.Stamp(when));
		for (int n = 0; ; n++)
		{
			// NextFree is asked again on each pass, so a name taken between the check and the
			// create gets a fresh one.
			var target = SmartNames.NextFree(folder, name);
			FileStream file;
			// CreateNew fails rather than overwriting when another writer took the name first.
			try { file = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None); }
			catch (IOException) when (File.Exists(target) && n < 20) { continue; }
			try
			{
				using (file) file.Write(bytes, 0, bytes.Length);
				return target;
			}
			catch
			{
				// Cleanup failures are swallowed so the original write error is what gets
				// rethrown.
				try { File.Delete(target); } catch (IOException) { } catch (UnauthorizedAccessException) { }
				throw;
			}
		}
	}
}

/// The frame at 16 bits to the channel. Row stride exactly width*6, top row first,
/// R G B, each value little-endian.
public sealed record FullFrame(byte[] Rgb48, int Width, int Height, string Note = "");

/// Reads one frame of a media file as 16-bit RGB, and encodes one to the deepest formats.
public static class FullFrames
{
	/// The ffmpeg arguments for one frame as 16-bit RGB. The seek goes to the middle
	/// between frame n-1 and frame n, at (n - 1/2)/fps, so the frame given is n.
	public static IReadOnlyList<string> GrabArgs(string videoPath, long frameIndex, double fps, string pixFmt)
	{
		// Frame 0 seeks to 0. For frame 10 at 25 fps the seek is 9.5/25 = 0.38 s. An fps below 1
		// counts as 1.
		double seconds = frameIndex <= 0 ? 0 : (frameIndex - 0.5) / Math.Max(1, fps);
		var args = new List<string> { "-v", "error", "-nostdin" };
		args.AddRange(FfmpegInputPolicy.Args("file"));
		args.AddRange(["-ss", seconds.ToString("F6", System.Globalization.CultureInfo.InvariantCulture),
			"-noautorotate", "-i", videoPath, "-vframes", "1"]);
		if (Decut.DecutFrameExtractor.IsRgbPixelFormat(pixFmt))
			args.AddRange(["-vf", "setparams=colorspace=bt709:color_primaries=bt709:color_trc=bt709"]);
		args.AddRange(["-f", "rawvideo", "-pix_fmt", "rgb48le", "pipe:1"]);
		return args;
	}

	public static async Task<FullFrame?> GrabVideoAsync(string videoPath, long frameIndex, double fps,
		int width, int height, string? pixFmt = null, string? ffmpegPath = null, CancellationToken ct = default)
	{
		if (width < 1 || height < 1) return null;
		var expected = width * height * 6;
		var bytes = await RunAsync(FfmpegLocator.ResolveFfmpeg(ffmpegPath), GrabArgs(videoPath, frameIndex, fps, pixFmt), null, ct).ConfigureAwait(false);
		// Output of any other length than width*height*6 bytes, including a failed run, gives
		// null.
		return bytes != null && bytes.Length == expected ? new FullFrame(bytes, width, height, "16-bit from the file") : null;
	}

	/// write the picture at the depth a format holds, from its own RGB48
	public static byte[] Encode(FullFrame f, FrameStillFormat format) => format switch
	{
		FrameStillFormat.Tiff => Tiff16(f),
		FrameStillFormat.Dpx => Dpx10(f),
		_ => FrameStill.Encode(ToBgra(f), format)
	};

	/// a baseline 16-bit TIFF: RGB48, one strip, uncompressed — every reader takes it.
	public static byte[] Tiff16(FullFrame f)
	{
		const int entries = 12, ifd = 8;
		// The IFD is 2 bytes of count, 12 entries of 12 bytes and a 4-byte next-IFD offset:
		// 8+2+144+4 = 158, so the BitsPerSample array starts at 158.
		const int bpsAt = ifd + 2 + entries * 12 + 4;
		// Three 16-bit values put the X resolution at 164 and the Y resolution at 172; each is an
		// 8-byte rational, so pixels start at 180.
		const int xAt = bpsAt + 6, yAt = xAt + 8;
		int pixAt = yAt + 8, size = f.Width * f.Height * 6;
		var o = new byte[pixAt + size];
		void U16(int at, int v) { o[at] = (byte)v; o[at + 1] = (byte)(v >> 8); }
		void U32(int at, long v) { o[at] = (byte)v; o[at + 1] = (byte)(v >> 8); o[at + 2] = (byte)(v >> 16); o[at + 3] = (byte)(v >> 24); }
		int e = ifd + 2;
		void Tag(int tag, int type, int count, long value) { U16(e, tag); U16(e + 2, type); U32(e + 4, count);
			// A single SHORT sits in the low two bytes of the value field; anything else is
			// written as a 32-bit value or offset.
			if (type == 3 && count == 1) U16(e + 8, (int)value); else U32(e + 8, value); e += 12; }
		// "II" marks little-endian, which matches the RGB48 layout, so the pixels are copied as
		// they are.
		o[0] = 0x49; o[1] = 0x49; U16(2, 42); U32(4, ifd);
		U16(ifd, entries);
		// Tags must be written in ascending order and their count must equal entries.
		Tag(256, 4, 1, f.Width); Tag(257, 4, 1, f.Height); Tag(258, 3, 3, bpsAt); Tag(259, 3, 1, 1);
		Tag(262, 3, 1, 2); Tag(273, 4, 1, pixAt); Tag(277, 3, 1, 3); Tag(278, 4, 1, f.Height);
		Tag(279, 4, 1, size); Tag(282, 5, 1, xAt); Tag(283, 5, 1, yAt); Tag(296, 3, 1, 2);
		// A next-IFD offset of zero ends the file after one image.
		U32(e, 0);
		U16(bpsAt, 16); U16(bpsAt + 2, 16); U16(bpsAt + 4, 16);
		U32(xAt, 72); U32(xAt + 4, 1); U32(yAt, 72); U32(yAt + 4, 1);
		Buffer.BlockCopy(f.Rgb48, 0, o, pixAt, size);
		return o;
	}

	/// an SMPTE DPX 2.0 file: 10-bit RGB, three values to a 32-bit word, method A
	/// packing, 2048-byte header.
	public static byte[] Dpx10(FullFrame f)
	{
		const int headerSize = 2048;
		// One 32-bit word per pixel: a 1920x1080 frame is 2048 + 8,294,400 bytes.
		int pixels = f.Width * f.Height, total = headerSize + pixels * 4;
		var o = new byte[total];
		void U16(int at, int v) { o[at] = (byte)(v >> 8); o[at + 1] = (byte)v; }
		void U32(int at, long v) { o[at] = (byte)(v >> 24); o[at + 1] = (byte)(v >> 16); o[at + 2] = (byte)(v >> 8); o[at + 3] = (byte)v; }
		// At most len-1 bytes are copied, so each text field keeps a terminating zero.
		void Text(int at, int len, string s) { Array.Clear(o, at, len); var b = System.Text.Encoding.ASCII.GetBytes(s); Buffer.BlockCopy(b, 0, o, at, Math.Min(b.Length, len - 1)); }
		// Header fields left unwritten stay 0xFF, which DPX reads as undefined.
		Array.Fill(o, (byte)0xFF, 0, headerSize);
		U32(0, 0x53445058); // "SDPX", big-endian
		U32(4, headerSize);
		Text(8, 8, "V2.0"); U32(16, total); U32(20, 1);
		U32(24, 1664); U32(28, 384);
		U32(32, 0);
		Text(36, 100, ""); Text(136, 24, DateTime.UtcNow.ToString("yyyy:MM:dd:HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "UTC");
		Text(160, 100, "SelreRa"); Text(260, 200, ""); Text(460, 200, "");
		// Image header: one element, RGB (descriptor 50), 10 bits.
		int ie = 768;
		U16(ie, 0); U16(ie + 2, 1); U32(ie + 4, f.Width); U32(ie + 8, f.Height);
		U32(ie + 12, 0); U32(ie + 16, 0); U32(ie + 24, 1023);
		o[ie + 32] = 50; o[ie + 33] = 0; o[ie + 34] = 0; o[ie + 35] = 10; // descriptor, transfer, colorimetric, bitDepth
		U16(ie + 36, 1); U16(ie + 38, 0); U32(ie + 40, headerSize); U32(ie + 44, 0); U32(ie + 48, 0);
		Text(ie + 52, 32, "");
		for (int i = 0; i < pixels; i++)
		{
			int p = i * 6; // R G B little-endian 16
			uint r = To10(f.Rgb48[p] | f.Rgb48[p + 1] << 8), g = To10(f.Rgb48[p + 2] | f.Rgb48[p + 3] << 8), b = To10(f.Rgb48[p + 4] | f.Rgb48[p + 5] << 8);
			// Method A puts R in bits 31..22, G in 21..12 and B in 11..2, leaving the low two bits
			// zero.
			U32(headerSize + i * 4, (r << 22) | (g << 12) | (b << 2)); // A packing, MSB first
		}
		return o;
	}

	/// <summary>
	/// Rounded scaling: 65535 gives 1023 and 32768 gives 512.
	/// </summary>
	private static uint To10(int v) => (uint)((v * 1023 + 32767) / 65535);

	/// the 8-bit view of the same frame: the interchange format every still reader takes
	public static RaldenixImage ToBgra(FullFrame f)
	{
		int n = f.Width * f.Height;
		var bgra = new byte[n * 4];
		for (int i = 0; i < n; i++)
		{
			int p = i * 6;
			int o = i * 4;
			bgra[o + 2] = To8(f.Rgb48[p] | f.Rgb48[p + 1] << 8);     // R
			bgra[o + 1] = To8(f.Rgb48[p + 2] | f.Rgb48[p + 3] << 8); // G
			bgra[o + 0] = To8(f.Rgb48[p + 4] | f.Rgb48[p + 5] << 8); // B
			bgra[o + 3] = 255;
		}
		return new RaldenixImage(f.Width, f.Height, bgra);
	}

	/// <summary>
	/// Rounded scaling: 65535 gives 255 and 128 gives 0.
	/// </summary>
	private static byte To8(int v) => (byte)((v * 255 + 32767) / 65535);

	private static async Task<byte[]?> RunAsync(string ffmpeg, IReadOnlyList<string> args, byte[]? stdin, CancellationToken ct)
	{
		using var proc = new System.Diagnostics.Process { StartInfo = new(ffmpeg) { RedirectStandardOutput = true,
			RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false, CreateNoWindow = true } };
		foreach (var a in args) proc.StartInfo.ArgumentList.Add(a);
		proc.Start();
		// Cancellation kills the whole process tree; a process that has already ended is ignored.
		using var reg = ct.Register(() => { try { if (!proc.HasExited) proc.Kill(true); } catch { } });
		// Stderr is drained at the same time as stdout, so ffmpeg cannot block on a full stderr
		// pipe.
		var err = proc.StandardError.ReadToEndAsync(CancellationToken.None);
		var outTask = Task.Run(async () => { using var ms = new MemoryStream(); await proc.StandardOutput.BaseStream.CopyToAsync(ms).ConfigureAwait(false); return ms.ToArray(); });
		// Stdin is always closed, even when there is nothing to send, so ffmpeg sees end of input.
		// A broken pipe is ignored.
		try { if (stdin != null) await proc.StandardInput.BaseStream.WriteAsync(stdin, CancellationToken.None).ConfigureAwait(false); }
		catch (IOException) { }
		finally { try { proc.StandardInput.Close(); } catch { } }
		var bytes = await outTask.ConfigureAwait(false);
		await proc.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
		// Checked only after the process has exited, so a killed run throws rather than returning
		// partial bytes.
		ct.ThrowIfCancellationRequested();
		return proc.ExitCode == 0 ? bytes : null;
	}
}

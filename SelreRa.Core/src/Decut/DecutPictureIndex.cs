using System.Diagnostics;
using System.Globalization;
using SelreRa.Core.Common;

namespace SelreRa.Core.Decut;

public static class DecutPictureIndex
{
	public const int WorkWidth = 384, RenderStep = 4, SmallWidth = 96;
	public const double SourceRate = 2;

	private static string D(double x) => x.ToString("0.######", CultureInfo.InvariantCulture);

	/// <summary>
	/// The height keeps the aspect ratio at WorkWidth and is rounded to an even number, since
	/// SourceRate is 2. For 1920x1080: 384*1080/1920 = 216, /2 = 108, *2 = 216.
	/// </summary>
	private static int WorkHeight(int w, int h) => Math.Max(2, (int)Math.Round(WorkWidth * (double)h / Math.Max(1, w) / SourceRate) * 2);

	public static readonly TimeSpan StallLimit = TimeSpan.FromMinutes(2);

	/// <summary>
	/// Runs one decoder process and hands each complete frame of exactly frameBytes to onFrame. The
	/// same buffer is reused for every frame, so a callback that keeps the bytes must copy them, as
	/// the callers here do through Clone, Grey or Rgb224.
	/// </summary>
	private static async Task<int> StreamAsync(ProcessStartInfo psi, int frameBytes, Action<byte[]> onFrame, CancellationToken ct)
	{
		psi.RedirectStandardOutput = true;
		psi.RedirectStandardError = true;
		psi.RedirectStandardInput = true;
		psi.UseShellExecute = false;
		psi.CreateNoWindow = true;
		using var proc = new Process { StartInfo = psi };
		var err = new System.Text.StringBuilder();
		// Stderr is read asynchronously so a chatty decoder cannot fill its pipe and block. The
		// text is capped at about 4000 characters, and only its last line is reported.
		proc.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (err) if (err.Length < 4000) err.AppendLine(e.Data); };
		proc.Start();
		// Closing stdin right away means a tool that waits for input sees end of input instead of
		// blocking.
		proc.StandardInput.Close();
		proc.BeginErrorReadLine();
		// The clock starts at process launch, so the first frame must also arrive within
		// StallLimit or the watchdog stops the decode.
		long lastFrame = Environment.TickCount64;
		bool stalled = false;
		using var reg = ct.Register(() => { try { if (!proc.HasExited) proc.Kill(true); } catch (InvalidOperationException) { } });
		// Three stalled builds sat forever with no error — a decode that stops producing frames must
		// end the read with a message, never hang the job.
		using var watchdog = new Timer(_ =>
		{
			// Checked every 5 seconds, so a stall is noticed between 2:00 and about 2:05 after the
			// last frame. Kill(true) takes the whole process tree, in case the tool runs child
			// processes.
			if (Environment.TickCount64 - Interlocked.Read(ref lastFrame) > StallLimit.TotalMilliseconds) { stalled = true; try { if (!proc.HasExited) proc.Kill(true); } catch (InvalidOperationException) { } }
		}, null, 5000, 5000);
		// The read runs on a dedicated thread — thread-pool reads share one port with the decode
		// workers and starve them.
		int frames = await Task.Factory.StartNew(() =>
		{
			var buf = new byte[frameBytes];
			int n = 0;
			var stream = proc.StandardOutput.BaseStream;
			while (true)
			{
				int got = 0;
				while (got < frameBytes)
				{
					int k = stream.Read(buf, got, frameBytes - got);
					if (k <= 0) break;
					got += k;
				}
				// A short trailing read is dropped, so only whole frames are ever counted or
				// delivered.
				if (got < frameBytes) break;
				onFrame(buf);
				n++;
				Interlocked.Exchange(ref lastFrame, Environment.TickCount64);
			}
			return n;
		}, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).ConfigureAwait(false);
		await proc.WaitForExitAsync().ConfigureAwait(false);
		// Cancellation is checked after the process exits, so a cancelled read throws even if
		// frames arrived.
		ct.ThrowIfCancellationRequested();
		if (stalled)
			throw new InvalidOperationException($"The picture read stopped delivering frames for {StallLimit.TotalMinutes} minutes and was stopped ({frames} frames read).");
		// A nonzero exit is an error only when no frame arrived. Output that stops early but
		// delivered frames returns the shorter count.
		if (frames == 0 && proc.ExitCode != 0)
			throw new InvalidOperationException($"The picture read failed (exit {proc.ExitCode}): {err.ToString().Trim().Split('\n').LastOrDefault()}");
		return frames;
	}

	private static CameraRaw.CameraRawSettings RawSettings => CameraRaw.R3dReader.AnalysisSettings with { Level = "eighth" };

	private static async Task<ProcessStartInfo> RoutedAsync(List<string> args, string path, string ffmpeg, CancellationToken ct)
	{
		// Clips the camera-raw reader cannot handle go straight to FFmpeg. Handled ones are probed
		// first, then piped through the reader's FFmpeg start.
		if (!CameraRaw.R3dReader.IsR3d(path) || !CameraRaw.R3dReader.Handles(path)) return Ffmpeg(ffmpeg, args);
		await CameraRaw.R3dReader.ProbeAsync(path, ct: ct).ConfigureAwait(false);
		return CameraRaw.R3dReader.FfmpegStartInfo(args, Common.FfmpegLocator.ResolveFfmpeg(ffmpeg));
	}

	private static ProcessStartInfo Ffmpeg(string ffmpeg, IEnumerable<string> args)
	{
		var psi = new ProcessStartInfo(Common.FfmpegLocator.ResolveFfmpeg(ffmpeg));
		foreach (var a in args) psi.ArgumentList.Add(a);
		return psi;
	}

	private static List<string> InputArgs(string path, double seekSeconds = -1)
	{
		var args = new List<string> { "-v", "error", "-nostdin" };
		// A negative seek means no -ss, so decoding starts at the first frame.
		if (seekSeconds >= 0) args.AddRange(["-ss", D(seekSeconds)]);
		args.AddRange(FfmpegInputPolicy.Args("file"));
		args.AddRange(["-i", path, "-an"]);
		return args;
	}

	// Painted from the metadata, superseded by an embedded profile where one exists — the tag never
	// reinterprets real pixel data (docs/04-OPBOUWADVIES.md).
	private static string RgbTag(DecutProbe pr) =>
		DecutFrameExtractor.IsRgbPixelFormat(pr.PixFmt) ? "setparams=colorspace=bt709:color_primaries=bt709:color_trc=bt709," : "";

	public sealed record SmallFrames(byte[] Pixels, int W, int H, int Count)
	{
		/// <summary>
		/// Frames are stored back to back, each W*H bytes. Frame i starts at i*W*H.
		/// </summary>
		public ReadOnlySpan<byte> Frame(int i) => Pixels.AsSpan(i * W * H, W * H);

		/// <summary>Thumbnail features of every frame, built from the small frames.</summary>
		public PictureFeatures Features(PictureBox box) => PictureFeatures.Build(Count, i => DecutPicture.Thumb(Pixels.AsSpan(i * W * H, W * H), W, H, box, 68, 64));
	}

	/// <summary>One frame as a square 224x224 RGB24 thumbnail of the whole picture.</summary>
	public static byte[] Rgb224(ReadOnlySpan<byte> px, int w, int h, bool bgra)
	{
		const int n = 224;
		var planes = new byte[3][];
		for (int p = 0; p < 3; p++)
		{
			var flat = new byte[w * h];
			// BGRA stores red at offset 2, so plane p reads byte 2-p to keep the planes in R, G, B
			// order.
			int src = bgra ? 2 - p : p;
			for (int i = 0; i < flat.Length; i++) flat[i] = px[i * (bgra ? 4 : 3) + src];
			planes[p] = DecutPicture.Thumb(flat, w, h, PictureBox.Whole, n, n).Select(v => (byte)Math.Clamp((int)Math.Round(v), 0, 255)).ToArray();
		}
		var rgb = new byte[n * n * 3];
		for (int i = 0; i < n * n; i++) { rgb[i * 3] = planes[0][i]; rgb[i * 3 + 1] = planes[1][i]; rgb[i * 3 + 2] = planes[2][i]; }
		return rgb;
	}

	private static string EmbeddingCache(string cacheDir, string key, string tag, string kind) =>
		Path.Combine(cacheDir, key + ".emb." + kind + "." + tag + ".bin");

	/// <summary>
	/// Layout: int count, int dim, count doubles of seconds, then count*dim halves. An empty result
	/// writes dim 0. The file is written to .tmp and then moved, so a crash never leaves a
	/// half-written cache under the final name.
	/// </summary>
	private static void Save(string file, PictureEmbeddings e)
	{
		using (var o = new BinaryWriter(File.Create(file + ".tmp")))
		{
			int dim = e.Vectors.Length != 0 ? e.Vectors[0].Length : 0;
			o.Write(e.Seconds.Length);
			o.Write(dim);
			foreach (var s in e.Seconds) o.Write(s);
			foreach (var v in e.Vectors)
				foreach (var x in v) o.Write((Half)x);
		}
		File.Move(file + ".tmp", file, true);
	}

	private static PictureEmbeddings? Load(string file)
	{
		if (!File.Exists(file)) return null;
		using var r = new BinaryReader(File.OpenRead(file));
		int n = r.ReadInt32(), dim = r.ReadInt32();
		var seconds = new double[n];
		for (int i = 0; i < n; i++) seconds[i] = r.ReadDouble();
		var vectors = new float[n][];
		for (int i = 0; i < n; i++)
		{
			vectors[i] = new float[dim];
			// Halves lose precision against the embedder's floats, so a cached vector can differ
			// slightly from a freshly computed one.
			for (int j = 0; j < dim; j++) vectors[i][j] = (float)r.ReadHalf();
		}
		return new PictureEmbeddings(seconds, vectors);
	}

	/// <param name="render">Every fourth rendered frame, or the 2x/sec source read — see PictureEmbedder.</param>
	public static async Task<PictureEmbeddings> EmbeddingsAsync(string path, DecutProbe pr, bool render, string key, string cacheDir, DecutPictureEmbedder embedder, string ffmpeg, CancellationToken ct)
	{
		// The cache name includes the embedder tag and the pass kind ("r" or "s"). A different
		// model or pass never reads another's vectors.
		var cached = Load(EmbeddingCache(cacheDir, key, embedder.Tag, render ? "r" : "s"));
		if (cached is not null) return cached;

		var seconds = new List<double>();
		var vectors = new List<float[]>();
		var batch = new List<byte[]>();
		// Frames go to the embedder in batches of up to 32. The final partial batch is sent by the
		// Flush after the read.
		void Flush() { if (batch.Count == 0) return; vectors.AddRange(embedder.Embed(batch)); batch.Clear(); }

		if (CameraRaw.R3dReader.IsR3d(path) && CameraRaw.R3dReader.Handles(path))
		{
			var info = await CameraRaw.R3dReader.ProbeAsync(path, RawSettings, ct).ConfigureAwait(false);
			// For the source pass, the raw stride approximates 2 frames per second. At 24 fps:
			// round(24/2) = 12, so every 12th frame is read.
			int step = render ? RenderStep : Math.Max(1, (int)Math.Round(info.Fps / SourceRate)), i = 0;
			int w = info.DecodeWidth, h = info.DecodeHeight;
			// Mirrors AbsoluteFrames for the source rate: the rendered pass strides from the true
			// first frame, otherwise it samples every time-code frame the codec renames.
			// --stride/--phase, not select=not(mod(n,...)): the playback metadata omits a frame,
			// and the frames the cut indexed must not shift on the clip the SDK head drops.
			var extra = RawSettings.ToolArgs().Concat(["--stride", step.ToString(CultureInfo.InvariantCulture), "--phase", "0"]);
			await StreamAsync(CameraRaw.R3dReader.ToolStart("frames", path, extra), w * h * 4, px =>
			{
				// Frame i of the stride lies at i*step/fps. With step 4 at 25 fps, i = 3 gives
				// 12/25 = 0.48 s.
				seconds.Add(i * step / info.Fps);
				i++;
				batch.Add(Rgb224(px, w, h, true));
				if (batch.Count == 32) Flush();
			}, ct).ConfigureAwait(false);
		}
		else
		{
			// Same tag the stream pass renders with, so both model inputs see one colour space.
			int sw = 224;
			int i = 0;
			string select = render ? "select=not(mod(n\\," + RenderStep + "))," : "fps=" + D(SourceRate) + ",";
			var args = InputArgs(path);
			args.AddRange(["-vf", RgbTag(pr) + select + "scale=" + sw + ":" + sw + ":flags=area", "-fps_mode", "passthrough", "-f", "rawvideo", "-pix_fmt", "rgb24", "pipe:1"]);
			await StreamAsync(Ffmpeg(ffmpeg, args), sw * sw * 3, px =>
			{
				// Rendered frames are every RenderStep-th source frame. For the source pass, fps=2
				// makes frame i sit at i/2 seconds. The 1e-6 floor keeps a zero fps from dividing
				// by zero.
				seconds.Add(render ? i * RenderStep / Math.Max(1e-6, pr.Fps) : i / (double)SourceRate);
				i++;
				// Cloned because StreamAsync reuses its read buffer for the next frame.
				batch.Add((byte[])px.Clone());
				if (batch.Count == 32) Flush();
			}, ct).ConfigureAwait(false);
		}
		Flush();
		var result = new PictureEmbeddings([.. seconds], [.. vectors]);
		Save(EmbeddingCache(cacheDir, key, embedder.Tag, render ? "r" : "s"), result);
		return result;
	}

	private static byte[] Grey(ReadOnlySpan<byte> bgra, int w, int h)
	{
		var g = new byte[w * h];
		// Weights 77+150+29 sum to 256, so the shift by 8 keeps the result within 0-255. Red is
		// read from offset 2 and blue from offset 0 of each BGRA pixel.
		for (int i = 0; i < g.Length; i++) g[i] = (byte)((bgra[i * 4 + 2] * 77 + bgra[i * 4 + 1] * 150 + bgra[i * 4] * 29) >> 8);
		return g;
	}

	/// <summary>One picture frame, full decode size — the cover thumbnail's source.</summary>
	public static async Task<(byte[] Grey, int W, int H)> GreyFrameAsync(string path, DecutProbe pr, long frame, string ffmpeg, CancellationToken ct)
	{
		byte[]? got = null; int gw = 0, gh = 0;
		if (CameraRaw.R3dReader.IsR3d(path) && CameraRaw.R3dReader.Handles(path))
		{
			var info = await CameraRaw.R3dReader.ProbeAsync(path, RawSettings, ct).ConfigureAwait(false);
			gw = info.DecodeWidth; gh = info.DecodeHeight;
			var extra = RawSettings.ToolArgs().Concat(["--start", frame.ToString(CultureInfo.InvariantCulture), "--count", "1"]);
			await StreamAsync(CameraRaw.R3dReader.ToolStart("frames", path, extra), gw * gh * 4, px =>
			{ got ??= Grey(px, gw, gh); }, ct).ConfigureAwait(false);
		}
		else
		{
			gw = WorkWidth; gh = WorkHeight(pr.Width, pr.Height);
			// The seek lands half a frame before the wanted one, so the first decoded frame is
			// that frame. Frame 10 at 25 fps seeks to 9.5/25 = 0.38 s. Frame 0 or less seeks to 0.
			var args = InputArgs(path, frame <= 0 ? 0 : (frame - .5) / Math.Max(1e-6, pr.Fps));
			args.AddRange(["-frames:v", "1", "-vf", RgbTag(pr) + "scale=" + gw + ":" + gh + ":flags=area,format=gray", "-fps_mode", "passthrough", "-f", "rawvideo", "-pix_fmt", "gray", "pipe:1"]);
			await StreamAsync(Ffmpeg(ffmpeg, args), gw * gh, px => { got ??= (byte[])px.Clone(); }, ct).ConfigureAwait(false);
		}
		// A decode that ends without a frame, for example past the clip's end, throws here rather
		// than returning an empty picture.
		return got is not null ? (got, gw, gh) : throw new InvalidOperationException($"No frame {frame} in {Path.GetFileName(path)}");
	}

	/// <summary>
	/// One window of frames, decoders start seeking there. Reads the shared small-frame cache when the
	/// stream pass already built it; otherwise one pass fills the window.
	/// </summary>
	public static async Task<SmallFrames> GreyWindowAsync(string path, DecutProbe pr, string key, string cacheDir,
		long start, int count, string ffmpeg, CancellationToken ct)
	{
		if (File.Exists(Path.Combine(cacheDir, key + ".grey" + SmallWidth.ToString(CultureInfo.InvariantCulture) + ".bin")))
		{
			var all = await GreyFramesAsync(path, pr, key, cacheDir, ffmpeg, ct).ConfigureAwait(false);
			// The window is clamped to the cached frames. A start past the end yields zero frames,
			// and a count running over the end is shortened.
			int at = (int)Math.Clamp(start, 0, all.Count), take = Math.Clamp(count, 0, all.Count - at);
			int area = all.W * all.H;
			return new SmallFrames(all.Pixels.AsSpan(at * area, take * area).ToArray(), all.W, all.H, take);
		}
		// The small height keeps the aspect ratio. For 1920x1080: 96*1080/1920 = 54.
		int sw = SmallWidth, sh = Math.Max(2, (int)Math.Round(SmallWidth * (double)pr.Height / Math.Max(1, pr.Width)));
		using var ms = new MemoryStream();
		if (CameraRaw.R3dReader.IsR3d(path) && CameraRaw.R3dReader.Handles(path))
		{
			var info = await CameraRaw.R3dReader.ProbeAsync(path, RawSettings, ct).ConfigureAwait(false);
			int w = info.DecodeWidth, h = info.DecodeHeight;
			var extra = RawSettings.ToolArgs().Concat(["--start", Math.Max(0, start).ToString(CultureInfo.InvariantCulture), "--count", count.ToString(CultureInfo.InvariantCulture)]);
			await StreamAsync(CameraRaw.R3dReader.ToolStart("frames", path, extra), w * h * 4, px =>
			{
				var small = DecutPicture.Shrink(Grey(px, w, h).Select(v => (float)v).ToArray(), w, h, sw, sh);
				var b = small.Select(v => (byte)Math.Clamp((int)Math.Round(v), 0, 255)).ToArray();
				ms.Write(b);
			}, ct).ConfigureAwait(false);
		}
		else
		{
			// Same tag the stream pass renders with, so window frames match the cached ones.
			var args = InputArgs(path, start <= 0 ? 0 : (start - .5) / Math.Max(1e-6, pr.Fps));
			args.AddRange(["-frames:v", count.ToString(CultureInfo.InvariantCulture), "-vf", RgbTag(pr) + "scale=" + sw + ":" + sh + ":flags=area,format=gray", "-fps_mode", "passthrough", "-f", "rawvideo", "-pix_fmt", "gray", "pipe:1"]);
			await StreamAsync(Ffmpeg(ffmpeg, args), sw * sh, px => ms.Write(px, 0, sw * sh), ct).ConfigureAwait(false);
		}
		var pixels = ms.ToArray();
		// The count comes from the bytes received, so it can be lower than the requested count
		// near the clip's end.
		return new SmallFrames(pixels, sw, sh, pixels.Length / (sw * sh));
	}

	/// <summary>
	/// Where an uncached small-frame build finishes to — null when cached already, or for a layout
	/// whose frame size the build could not know. The seam source pass writes here, so a recut reads
	/// the frames it would otherwise decode again.
	/// </summary>
	public static (string TargetDir, string Hashes, int Width, int Height)? SmallFramesTarget(string cacheDir, string key, DecutProbe pr)
	{
		var final = Path.Combine(cacheDir, key + ".grey" + SmallWidth.ToString(CultureInfo.InvariantCulture) + ".bin");
		// A zero width or height is refused, because the frame size written into the header would
		// be unknown.
		if (File.Exists(final) || pr.Width <= 0 || pr.Height <= 0) return null;
		return (final + ".raw", final, SmallWidth, Math.Max(2, (int)Math.Round(SmallWidth * (double)pr.Height / Math.Max(1, pr.Width))));
	}

	/// <summary>Tags a raw handoff with its frame size and commits it, or drops it beside a partial read.</summary>
	public static void AdoptSmallFrames(string raw, string final, int w, int h, int frames)
	{
		try
		{
			if (!File.Exists(raw)) return;
			long size = new FileInfo(raw).Length;
			// The raw file must hold exactly frames*w*h bytes. A partial or mismatched handoff is
			// deleted rather than cached.
			if (frames <= 0 || size != (long)frames * w * h) { File.Delete(raw); return; }
			using (var o = File.Create(final + ".tmp"))
			{
				// Header: width then height as 4-byte ints in machine byte order, the same header
				// GreyFramesAsync reads back.
				o.Write(BitConverter.GetBytes(w));
				o.Write(BitConverter.GetBytes(h));
				using var fin = File.OpenRead(raw);
				fin.CopyTo(o);
			}
			File.Move(final + ".tmp", final, true);
			File.Delete(raw);
		}
		catch (IOException) { try { File.Delete(raw); } catch (IOException) { } }
	}

	/// <summary>
	/// Every frame of the clip at one shared size, cached whole: the withering matrix compares
	/// frame pairs, which would otherwise each re-decode both frames.
	/// </summary>
	public static async Task<SmallFrames> GreyFramesAsync(string path, DecutProbe pr, string key, string cacheDir, string ffmpeg, CancellationToken ct)
	{
		var file = Path.Combine(cacheDir, key + ".grey" + SmallWidth.ToString(CultureInfo.InvariantCulture) + ".bin");
		if (File.Exists(file))
		{
			var all = await File.ReadAllBytesAsync(file, ct).ConfigureAwait(false);
			int w = BitConverter.ToInt32(all, 0), h = BitConverter.ToInt32(all, 4);
			// The frame count is derived from the file length after the 8-byte header.
			return new SmallFrames(all[8..], w, h, (all.Length - 8) / (w * h));
		}
		int sw = SmallWidth, sh = Math.Max(2, (int)Math.Round(SmallWidth * (double)pr.Height / Math.Max(1, pr.Width)));
		using var ms = new MemoryStream();
		var args = InputArgs(path);
		// Rec.709-tagged unscale, same as the thumbnails and verify frames — withering compares frames
		// against each other, so it must share the colour space everything else is scored in.
		args.AddRange(["-vf", RgbTag(pr) + "scale=" + sw + ":" + sh + ":flags=area,format=gray", "-f", "rawvideo", "-pix_fmt", "gray", "pipe:1"]);
		await StreamAsync(await RoutedAsync(args, path, ffmpeg, ct).ConfigureAwait(false), sw * sh, px => ms.Write(px, 0, sw * sh), ct).ConfigureAwait(false);
		var bytes = ms.ToArray();
		// Written to .tmp and then moved, so readers see either no cache or a complete one.
		using (var o = File.Create(file + ".tmp"))
		{
			o.Write(BitConverter.GetBytes(sw));
			o.Write(BitConverter.GetBytes(sh));
			o.Write(bytes);
		}
		File.Move(file + ".tmp", file, true);
		return new SmallFrames(bytes, sw, sh, bytes.Length / (sw * sh));
	}

	/// <summary>
	/// What the picture pass keeps from a frame: its thumbnail features — nothing that depends on
	/// the cut, so it holds while the rungs rewrite. Embeddings stay in their own pass.
	/// </summary>
	/// <param name="ffmpeg">Manual path for tools without their own resolution; null keeps the sidecar/bundled/PATH order.</param>
	public static async Task<PictureFeatures> FeaturesAsync(string path, DecutProbe pr, PictureBox box, string? ffmpeg, CancellationToken ct)
	{
		var f = new PictureFeatures();
		int w = WorkWidth, h = WorkHeight(pr.Width, pr.Height);
		var args = InputArgs(path);
		args.AddRange(["-vf", RgbTag(pr) + "scale=" + w + ":" + h + ":flags=area,format=gray", "-f", "rawvideo", "-pix_fmt", "gray", "pipe:1"]);
		// ffmpeg may be null here. It is passed on as is to RoutedAsync and the path resolution it
		// calls.
		await StreamAsync(await RoutedAsync(args, path, ffmpeg!, ct).ConfigureAwait(false), w * h, px =>
		{
			f.Add(DecutPicture.Thumb(px, w, h, box, 68, 64));
		}, ct).ConfigureAwait(false);
		return f;
	}
}

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using SelreRa.Core.Common;
using SelreRa.Core.CameraRaw;

namespace SelreRa.Core.Decut;

/// <summary>
/// Streams every video frame from FFmpeg as 8-bit gray, in decode order,
/// ready for perceptual hashing. Frames are numbered 0..N-1 by decode order.
///
/// Memory: one frame buffer, reused per frame — never the whole clip.
/// Cancellation: the FFmpeg process is killed in the same call that cancels
/// enumeration, so a cancelled scan leaves no orphaned process.
/// </summary>
public static class DecutFrameExtractor {
	/// <summary>
	/// Re-tags the input as BT.709 before the gray conversion; used for
	/// RGB-family pixel formats.
	/// </summary>
	public const string RgbTagFilter =
		"setparams=colorspace=bt709:color_primaries=bt709:color_trc=bt709";

	/// <summary>
	/// One decode, two hashes per frame: a 9x8 stretch padded to 17 wide on
	/// top, a 17x16 area-average below, stacked into one gray plane.
	/// </summary>
	public const string ConformDualChain =
		"split[a][b];[a]scale=9:8,format=gray,pad=17:8[x];" +
		"[b]scale=17:16:flags=area,format=gray[y];[x][y]vstack,format=gray";

	/// <summary>Bytes of one stacked conform frame: 17x8 + 17x16.</summary>
	public const int ConformFrameBytes = 408;

	public static bool IsRgbPixelFormat(string? pixFmt) {
		if (string.IsNullOrEmpty(pixFmt)) return false;
		var f = pixFmt.ToLowerInvariant();
		return f.StartsWith("gbr", StringComparison.Ordinal)
			|| f.StartsWith("rgb", StringComparison.Ordinal)
			|| f.StartsWith("bgr", StringComparison.Ordinal)
			|| f.StartsWith("argb", StringComparison.Ordinal)
			|| f.StartsWith("abgr", StringComparison.Ordinal)
			|| f.StartsWith("bgra", StringComparison.Ordinal)
			|| f.StartsWith("rgba", StringComparison.Ordinal);
	}

	/// <summary>
	/// True only for the first run, for an untagged decode that failed and
	/// produced nothing.
	/// </summary>
	public static bool ShouldRetryWithTag(int framesProduced, int exitCode, bool alreadyTagged)
		=> !alreadyTagged && framesProduced == 0 && exitCode != 0;

	/// <summary>
	/// The -vf filter string. Separate from the process spawn so it's unit-
	/// testable.
	/// </summary>
	public static string BuildFilter(int width, int height, string? pixFmt)
	{
		var chain = string.Create(CultureInfo.InvariantCulture, $"scale={width}:{height},format=gray");
		return IsRgbPixelFormat(pixFmt) ? RgbTagFilter + "," + chain : chain;
	}

	/// <summary>
	/// The -vf for a conform decode: the VideoToolbox download hop when
	/// <paramref name="vtDownloadFormat"/> is given, else the RGB tag for
	/// RGB-family formats, followed by the dual chain.
	///
	/// A non-empty <paramref name="framings"/> set turns the one decode into
	/// an N-way split: branch 0 is the plain chain, each further branch runs
	/// its framing first; the branch outputs are stacked vertically. Empty or
	/// null keeps the single chain.
	/// </summary>
	public static string BuildConformFilter(string? pixFmt, string? vtDownloadFormat,
		IReadOnlyList<string>? framings = null) {
		// On the VideoToolbox path the frame is scaled to 256x144 on the GPU before download. The
		// RGB re-tag is never applied there, because the two are exclusive alternatives.
		var hw = vtDownloadFormat != null
			? $"scale_vt=w=256:h=144,hwdownload,format={vtDownloadFormat}"
			: IsRgbPixelFormat(pixFmt) ? RgbTagFilter : "";
		if (framings == null || framings.Count == 0)
			return hw.Length > 0 ? hw + "," + ConformDualChain : ConformDualChain;
		// The number of branches is one more than the number of framings, because branch 0 is the
		// unframed chain. For example, two framings give split=3 and vstack=inputs=3. The output
		// is then 3 * 408 bytes per frame, in the same branch order that ExtractConformHashesAsync
		// slices.
		var n = framings.Count + 1;  // branch 0 = the canonical wiring
		var sb = new System.Text.StringBuilder();
		sb.Append(hw.Length > 0 ? hw + "," : "")
			.Append("split=").Append(n.ToString(CultureInfo.InvariantCulture));
		for (var i = 0; i < n; i++) sb.Append("[s").Append(i).Append(']');
		sb.Append(';');
		for (var i = 0; i < n; i++) {
			// Branch i uses framing i - 1. An empty framing string adds no leading filter, so that
			// branch matches branch 0.
			var lead = i == 0 ? "" : framings[i - 1];
			sb.Append("[s").Append(i).Append(']')
				.Append(lead.Length > 0 ? lead + "," : "")
				.Append($"split[a{i}][b{i}];[a{i}]scale=9:8,format=gray,pad=17:8[x{i}];" +
					$"[b{i}]scale=17:16:flags=area,format=gray[y{i}];[x{i}][y{i}]vstack[o{i}];");
		}
		for (var i = 0; i < n; i++) sb.Append("[o").Append(i).Append(']');
		sb.Append("vstack=inputs=").Append(n.ToString(CultureInfo.InvariantCulture))
			.Append(",format=gray");
		return sb.ToString();
	}

	/// <summary>
	/// The full argument list of a conform decode. A
	/// <paramref name="vtDownloadFormat"/> inserts the
	/// <c>-hwaccel -hwaccel_output_format</c> block before <c>-i</c>.
	///
	/// <paramref name="small"/> adds a second output on the software path:
	/// the decode is split, one leg feeds the conform chain to stdout, the
	/// other is area-scaled to the given size and written as a raw gray
	/// plane to <c>small.Path</c> (<c>-y</c> overwrites). Ignored on the
	/// VideoToolbox branch.
	/// </summary>
	public static IReadOnlyList<string> BuildConformArgs(string videoPath, string? pixFmt,
		string? vtDownloadFormat, IReadOnlyList<string>? framings = null,
		(string Path, int Width, int Height)? small = default) {
		var args = new List<string> {
			"-v", "error", "-nostdin",
		};
		// -y is a global option and has to come before any input. It is only added when a second
		// file output is written.
		if (small != null && vtDownloadFormat == null)
			args.Add("-y");
		args.AddRange(FfmpegInputPolicy.Args("file"));
		if (vtDownloadFormat != null) {
			args.AddRange(new[] {
				"-hwaccel", "videotoolbox",
				"-hwaccel_output_format", "videotoolbox_vld",
			});
		}
		// The small-frame leg returns early, so the VideoToolbox arguments above are never
		// combined with it. Its -filter_complex also has no -an, and the audio is simply not
		// mapped.
		if (small != null && vtDownloadFormat == null) {
			var s = small.Value;
			var leg = IsRgbPixelFormat(pixFmt)
				? RgbTagFilter + ","
				: "";
			// The conform chain is built here with no pixel format and no VT format, so it carries
			// no tag of its own. The RGB tag sits once in front of the outer split and covers both
			// legs.
			var wide = BuildConformFilter(null, null, framings);
			var chain = leg + "split[cm][cs];" +
				"[cm]" + wide + "[cout];" +
				"[cs]scale=" +
				s.Width.ToString(CultureInfo.InvariantCulture) + ":" +
				s.Height.ToString(CultureInfo.InvariantCulture) +
				":flags=area,format=gray[cg]";
			args.AddRange(new[] {
				"-i", videoPath,
				"-filter_complex", chain,
				"-map", "[cout]",
				"-f", "rawvideo", "-pix_fmt", "gray", "pipe:1",
				"-map", "[cg]",
				"-f", "rawvideo", "-pix_fmt", "gray",
				s.Path,
			});
			return args;
		}
		// A labelled multi-input graph needs -filter_complex, while the single linear chain works
		// as -vf.
		var multiCore = framings != null && framings.Count > 0;
		args.AddRange(new[] {
			"-i", videoPath,
			"-an",
			multiCore ? "-filter_complex" : "-vf",
			BuildConformFilter(pixFmt, vtDownloadFormat, framings),
			"-f", "rawvideo",
			"-pix_fmt", "gray",
			"pipe:1",
		});
		return args;
	}

	/// <summary>
	/// The VideoToolbox hwdownload format for an H.264/HEVC decode (8-bit
	/// 4:2:0 -> NV12, 10-bit 4:2:0 -> P010, 10-bit 4:2:2 -> P210). NULL for
	/// other codecs and formats — the caller then keeps the software path.
	/// </summary>
	public static string? VideoToolboxDownloadFormat(string? codec, string? pixFmt) {
		var c = (codec ?? "").ToLowerInvariant();
		var f = (pixFmt ?? "").ToLowerInvariant();
		if (c != "h264" && c != "hevc") return null;
		return f switch {
			"yuv420p" or "yuvj420p" => "nv12",
			"yuv420p10le" => "p010le",
			"yuv422p10le" => "p210le",
			_ => null,
		};
	}

	/// <summary>
	/// One decode that yields both the coarse 9x8 dHash per frame and the
	/// fine 256-bit hash of the area-averaged half. <paramref name="DecodePath"/>
	/// is "vt" for the hardware decode, "sw" for the software decode.
	/// </summary>
	public sealed record ConformHashes(ulong[] Coarse, ulong[] Fine, string DecodePath) {
		/// <summary>
		/// Per wired framing, the hashes of the frame as seen by that
		/// framing: its coarse and its fine. Empty unless the scan wired
		/// extra framings.
		/// </summary>
		public IReadOnlyList<(ulong[] Coarse, ulong[] Fine)> Framed { get; init; }
			= [];
	}

	public static async Task<ConformHashes> ExtractConformHashesAsync(
		string videoPath, string? pixFmt, string? vtDownloadFormat = null,
		string? ffmpegPath = null, CancellationToken ct = default,
		IReadOnlyList<string>? framings = null,
		(string Path, int Width, int Height)? small = null)
	{
		ArgumentException.ThrowIfNullOrEmpty(videoPath);
		var n = (framings?.Count ?? 0) + 1;
		var coarse = Enumerable.Range(0, n).Select(_ => new List<ulong>()).ToArray();
		var fine = Enumerable.Range(0, n).Select(_ => new List<ulong>()).ToArray();
		var w = new ulong[4];
		var nine = new byte[9 * 8];
		// Each conform frame is 408 bytes per branch, stacked vertically. With two framings n is
		// 3, so one read is 3 * 408 = 1224 bytes, and branch j starts at byte j * 408.
		var bytes = DecutFrameExtractor.ConformFrameBytes * n;
		void Split(ReadOnlySpan<byte> px) {
			for (var j = 0; j < n; j++) {
				var frame = px.Slice(j * DecutFrameExtractor.ConformFrameBytes,
					DecutFrameExtractor.ConformFrameBytes);
				// Each top row is 17 wide, but only its first 9 bytes are the 9x8 image; the rest
				// is pad. Copying row r's 9 bytes to offset r * 9 rebuilds the packed 72-byte
				// input that DHash expects.
				for (var r = 0; r < 8; r++)
					frame.Slice(r * 17, 9).CopyTo(nine.AsSpan(r * 9));
				coarse[j].Add(FrameHasher.DHash(nine));
				// The area-averaged 17x16 plane starts after the 17 * 8 = 136 top bytes and runs
				// for 272 bytes. The four 64-bit words written to w are copied into fine[j] before
				// the next frame reuses w.
				FrameHasher.DHash256(frame.Slice(17 * 8), w);
				fine[j].AddRange(w);
			}
		}
		static void Clear(List<ulong>[] lists) { foreach (var l in lists) l.Clear(); }
		DecutFrameExtractor.ConformHashes Result(string path) {
			var framed = Enumerable.Range(1, n - 1).Select(j =>
					(coarse[j].ToArray(), fine[j].ToArray()))
				.ToList() as IReadOnlyList<(ulong[], ulong[])>;
			return new DecutFrameExtractor.ConformHashes(coarse[0].ToArray(),
				fine[0].ToArray(), path) { Framed = framed };
		}

		// Hardware decode first. Any failure falls through to the software
		// path, which has the same geometry.
		if (vtDownloadFormat != null) {
			var (vtFrames, vtExit, vtStderr) = await RunArgsAsync(
				BuildConformArgs(videoPath, pixFmt, vtDownloadFormat, framings), bytes, Split,
				null, ffmpegPath, ct).ConfigureAwait(false);
			// This check runs before the exit code is read. A cancelled hardware decode ends with
			// a killed process, and this stops it being treated as a failure that falls back to
			// software.
			ct.ThrowIfCancellationRequested();
			if (vtExit == 0 && vtFrames > 0) return Result("vt");
			// The hardware run may have fed frames to Split before it failed. Without clearing,
			// those partial hashes would sit in front of the software results and shift every
			// frame index.
			Clear(coarse);
			Clear(fine);  // discard any partial split and run the fallback
		}

		var tagged = IsRgbPixelFormat(pixFmt);
		var (framesProduced, exitCode, stderr) = await RunArgsAsync(
			BuildConformArgs(videoPath, tagged ? "rgb24" : null, null,
				framings, small), bytes, Split,
			null, ffmpegPath, ct).ConfigureAwait(false);
		// Retrying only makes sense when the untagged run failed with zero frames. With nothing
		// produced, clearing the lists here only resets state that Split may have touched.
		if (ShouldRetryWithTag(framesProduced, exitCode, tagged)) {
			Clear(coarse);
			Clear(fine);
			(framesProduced, exitCode, stderr) = await RunArgsAsync(
				BuildConformArgs(videoPath, "rgb24", null, framings, small), bytes, Split,
				null, ffmpegPath, ct).ConfigureAwait(false);
		}
		// After cancellation the killed process exits nonzero. Throwing here first makes the
		// caller see OperationCanceledException rather than an extraction failure.
		ct.ThrowIfCancellationRequested();
		if (exitCode != 0)
			throw new InvalidOperationException(
				$"FFmpeg extraction failed (exit {exitCode}): " +
				stderr[Math.Max(0, stderr.Length - 300)..]);
		return Result("sw");
	}

	public sealed record DecutAudio(float[] Samples, bool Available);

	private static async Task<ProcessStartInfo> StartInfoAsync(
		IReadOnlyList<string> args, bool audio, string? ffmpegPath, CancellationToken ct) {
		var ff = FfmpegLocator.ResolveFfmpeg(ffmpegPath);
		// An R3D input is probed first and spawned through the camera-raw
		// reader's own start info.
		var r3d = args.FirstOrDefault(x => R3dReader.IsR3d(x) && R3dReader.Handles(x));
		if (r3d != null) {
			await R3dReader.ProbeAsync(r3d, null, ct).ConfigureAwait(false);
			return R3dReader.FfmpegStartInfo(args, ff, null)!;
		}
		var psi = new ProcessStartInfo(ff) {
			RedirectStandardOutput = true, RedirectStandardError = true,
			RedirectStandardInput = true, UseShellExecute = false, CreateNoWindow = true,
		};
		foreach (var a in args) psi.ArgumentList.Add(a);
		return psi;
	}

	/// <summary>
	/// Extract the whole-file 8 kHz mono f32 audio track.
	/// <c>-nostdin</c> + a closed stdin match the video decodes.
	/// </summary>
	public static IReadOnlyList<string> BuildAudioArgs(string videoPath) {
		var args = new List<string> {
			"-v", "error", "-nostdin",
		};
		args.AddRange(FfmpegInputPolicy.Args("file"));
		args.AddRange(new[] {
			"-i", videoPath,
			"-vn",
			"-ac", "1",
			"-ar", 8000.ToString(CultureInfo.InvariantCulture),
			"-f", "f32le",
			"pipe:1",
		});
		return args;
	}

	/// <summary>
	/// Best-effort: any absent/undecodable audio yields an empty buffer and
	/// <see cref="DecutAudio.Available"/> false. Never throws for media
	/// without audio.
	/// </summary>
	public static async Task<DecutAudio> ExtractAudioAsync(
		string videoPath, string? ffmpegPath = null, CancellationToken ct = default) {
		ArgumentException.ThrowIfNullOrEmpty(videoPath);
		if (R3dReader.Handles(videoPath) &&
			(await R3dReader.ProbeAsync(videoPath, null, ct).ConfigureAwait(false)).AudioChannels == 0) {
			return new DecutAudio([], false);
		}
		using var proc = new Process();
		proc.StartInfo = await StartInfoAsync(BuildAudioArgs(videoPath), true, ffmpegPath, ct).ConfigureAwait(false);
		proc.Start();
		// Closing stdin together with -nostdin stops ffmpeg from waiting on console input.
		proc.StandardInput.Close();
		using var reg = ct.Register(() => { try { if (!proc.HasExited) proc.Kill(true); } catch { } });
		// Stderr is read at the same time as stdout so that neither pipe fills up and stalls the
		// process.
		var err = proc.StandardError.ReadToEndAsync(CancellationToken.None);
		using var ms = new MemoryStream();
		await proc.StandardOutput.BaseStream.CopyToAsync(ms, CancellationToken.None)
			.ConfigureAwait(false);
		await proc.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
		var stderr = (await err.ConfigureAwait(false)).ToLowerInvariant();
		ct.ThrowIfCancellationRequested();
		// Fewer than 4 bytes means not even one sample. These stderr phrases mark media without
		// audio, which is reported as unavailable rather than thrown.
		if (ms.Length < sizeof(float) || stderr.Contains("does not contain any stream") ||
			stderr.Contains("no such audio")) {
			return new DecutAudio([], false);
		}
		// GetBuffer can be longer than Length. Only n whole floats are copied, so a trailing
		// partial sample is dropped.
		var buf = ms.GetBuffer();
		var n = (int)(ms.Length / sizeof(float));
		var samples = new float[n];
		Buffer.BlockCopy(buf, 0, samples, 0, n * sizeof(float));
		return new DecutAudio(samples, true);
	}

	/// <summary>
	/// ffprobe the file's streams and format as JSON. R3D files use the
	/// camera-raw reader's own probe.
	/// </summary>
	public static async Task<DecutProbe> ProbeAsync(
		string filePath, string? ffprobePath = null, CancellationToken ct = default) {
		if (R3dReader.Handles(filePath))
			return ParseProbe((await R3dReader.ProbeAsync(filePath, null, ct).ConfigureAwait(false)).ProbeJson);
		var psi = new ProcessStartInfo(FfmpegLocator.ResolveFfprobe(ffprobePath)) {
			RedirectStandardOutput = true, RedirectStandardError = true,
			RedirectStandardInput = true, UseShellExecute = false, CreateNoWindow = true,
		};
		foreach (var a in new[] { "-v", "quiet", "-print_format", "json", "-show_streams", "-show_format" })
			psi.ArgumentList.Add(a);
		foreach (var a in FfmpegInputPolicy.Args("file"))
			psi.ArgumentList.Add(a);
		psi.ArgumentList.Add(filePath);
		using var proc = new Process { StartInfo = psi };
		proc.Start();
		proc.StandardInput.Close();
		var err = proc.StandardError.ReadToEndAsync(ct);
		var json = await proc.StandardOutput.ReadToEndAsync(ct).ConfigureAwait(false);
		await proc.WaitForExitAsync(ct).ConfigureAwait(false);
		await err.ConfigureAwait(false);
		if (proc.ExitCode != 0)
			throw new InvalidOperationException($"ffprobe failed (exit {proc.ExitCode})");
		return ParseProbe(json);
	}

	/// <summary>
	/// Reads ffprobe JSON: the first video stream, the first audio stream and
	/// the format block. The frame rate defaults to 25 when absent.
	/// </summary>
	public static DecutProbe ParseProbe(string json) {
		static int Int(JsonElement p, string name) =>
			p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out var x) &&
			x.TryGetInt32(out var i) ? i : 0;

		using var doc = JsonDocument.Parse(json);
		var root = doc.RootElement;
		JsonElement? video = null;
		if (root.TryGetProperty("streams", out var streams)) {
			foreach (var s in streams.EnumerateArray()) {
				if (s.TryGetProperty("codec_type", out var t) && t.GetString() == "video") {
					video = s;
					break;
				}
			}
		}
		var v = video.GetValueOrDefault();
		var fmt = root.TryGetProperty("format", out var format) ? format : default;
		var fps = 25d;
		// A missing rate, or one with a zero or unparsable part, keeps 25 fps. For example,
		// "30000/1001" gives about 29.97.
		var rate = (JsonString(v, "r_frame_rate") ?? "25/1").Split('/');
		if (rate.Length == 2 && ParseDouble(rate[0]) > 0d && ParseDouble(rate[1]) > 0d)
			fps = ParseDouble(rate[0]) / ParseDouble(rate[1]);
		// The stream's duration is preferred, and the format's duration is used when the stream
		// has none. If both are absent the duration is 0, which makes the frame count 0.
		var duration = ParseDouble(JsonString(v, "duration") ?? JsonString(fmt, "duration"));
		var bitrateKbps = Math.Round(ParseDouble(JsonString(fmt, "bit_rate")) / 1000d,
			MidpointRounding.AwayFromZero);
		var codecName = (JsonString(v, "codec_name") ?? "").ToLowerInvariant();
		// All ProRes variants fold into "prores", and any codec name containing "dnx" folds into
		// "dnxhd".
		var codec = codecName.StartsWith("prores", StringComparison.Ordinal) ? "prores"
			: codecName.Contains("dnx", StringComparison.Ordinal) ? "dnxhd"
			: codecName;
		var channels = 0;
		var sampleRate = 0;
		if (root.TryGetProperty("streams", out var all)) {
			foreach (var s in all.EnumerateArray()) {
				if (s.TryGetProperty("codec_type", out var t) && t.GetString() == "audio") {
					channels = Int(s, "channels");
					// ffprobe gives sample_rate as a string, so it is parsed rather than read as
					// an integer.
					sampleRate = (int)ParseDouble(JsonString(s, "sample_rate"));
					break;
				}
			}
		}
		var videoKbps = Math.Round(ParseDouble(JsonString(v, "bit_rate")) / 1000d,
			MidpointRounding.AwayFromZero);
		return new DecutProbe(duration, fps, Int(v, "width"), Int(v, "height"), codec,
			bitrateKbps, (long)Math.Ceiling(duration * fps),
			JsonString(v, "pix_fmt") ?? "", JsonString(v, "color_space") ?? "",
			JsonString(v, "color_range") ?? "", channels, sampleRate,
			JsonString(v, "profile") ?? "", videoKbps,
			Tag(root, v, fmt, "timecode"), Tag(root, v, fmt, "reel_name"));
	}

	internal static string? JsonString(JsonElement e, string name) {
		if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var value))
			return null;
		return value.GetString();
	}

	internal static double ParseDouble(string? s) =>
		double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0d;

	/// <summary>
	/// A tag from the video stream, else from any stream, else from the
	/// format block; empty when absent.
	/// </summary>
	private static string Tag(JsonElement root, JsonElement video, JsonElement format, string name) {
		var own = TagValue(video, name);
		if (own != null && own.Length > 0) return own;
		if (root.TryGetProperty("streams", out var streams)) {
			foreach (var s in streams.EnumerateArray()) {
				var t = TagValue(s, name);
				if (t != null && t.Length > 0) return t;
			}
		}
		// The format block is the last fallback, and it can return an empty string when the tag is
		// present but empty.
		return TagValue(format, name) ?? "";
	}

	private static string? TagValue(JsonElement e, string name) {
		if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("tags", out var tags) ||
			tags.ValueKind != JsonValueKind.Object || !tags.TryGetProperty(name, out var value))
			return null;
		return value.GetString();
	}

	/// <summary>
	/// Decode a video at 9x8 gray and return its dHash sequence. RGB-family
	/// formats get the BT.709 re-tag before the gray conversion.
	/// </summary>
	public static async Task<List<ulong>> ExtractDHashesAsync(
		string videoPath, string? pixFmt = null, IProgress<int>? progress = null,
		string? ffmpegPath = null, CancellationToken ct = default)
	{
		var hashes = new List<ulong>();
		await ExtractAsync(videoPath, 9, 8,
			px => hashes.Add(FrameHasher.DHash(px)), pixFmt, progress, ffmpegPath, ct)
			.ConfigureAwait(false);
		return hashes;
	}

	public static async Task<int> ExtractAsync(
		string videoPath, int width, int height, FrameSink onFrame,
		string? pixFmt = null, IProgress<int>? progress = null,
		string? ffmpegPath = null, CancellationToken ct = default)
	{
		ArgumentException.ThrowIfNullOrEmpty(videoPath);
		ArgumentNullException.ThrowIfNull(onFrame);
		// Width must be at least 2 because a difference hash compares neighbouring pixels.
		if (width < 2 || height < 1)
			throw new ArgumentOutOfRangeException(nameof(width));

		var tagged = IsRgbPixelFormat(pixFmt);
		var (framesProduced, exitCode, stderr) =
			await RunOnceAsync(videoPath, width, height, tagged, onFrame, progress, ffmpegPath, ct)
				.ConfigureAwait(false);
		// The RGB tag is retried only for untagged first runs that produced no frames. A second
		// failure then falls through to the exception below.
		if (ShouldRetryWithTag(framesProduced, exitCode, tagged)) {
			(framesProduced, exitCode, stderr) =
				await RunOnceAsync(videoPath, width, height, tagged: true, onFrame, progress,
					ffmpegPath, ct).ConfigureAwait(false);
		}

		ct.ThrowIfCancellationRequested();
		if (exitCode != 0)
			throw new InvalidOperationException(
				$"FFmpeg extraction failed (exit {exitCode}): " +
				stderr[Math.Max(0, stderr.Length - 300)..]);
		progress?.Report(framesProduced);
		return framesProduced;
	}

	private static Task<(int Frames, int ExitCode, string Stderr)> RunOnceAsync(
		string videoPath, int width, int height, bool tagged, FrameSink onFrame,
		IProgress<int>? progress, string? ffmpegPath, CancellationToken ct) =>
		RunArgsAsync(BuildArgs(videoPath, width, height, tagged ? "rgb24" : null),
			width * height, onFrame, progress, ffmpegPath, ct);

	/// <summary>
	/// The one FFmpeg spawn+frame-loop all decode paths share, so
	/// cancellation, stderr drain and frame reading stay in one place.
	/// </summary>
	private static async Task<(int Frames, int ExitCode, string Stderr)> RunArgsAsync(
		IReadOnlyList<string> args, int frameSize, FrameSink onFrame,
		IProgress<int>? progress, string? ffmpegPath, CancellationToken ct) {
		using var proc = new Process();
		proc.StartInfo = await StartInfoAsync(args, false, ffmpegPath, ct).ConfigureAwait(false);
		var stderr = new System.Text.StringBuilder();
		proc.ErrorDataReceived += (_, e) => {
			if (e.Data == null) return;
			lock (stderr) {
				stderr.AppendLine(e.Data);
				// Stderr is capped so a chatty decoder can't grow memory without bound. Past 4000
				// characters, only the newest 2000 are kept.
				if (stderr.Length > 4000) stderr.Remove(0, stderr.Length - 2000);
			}
		};

		proc.Start();
		proc.StandardInput.Close();
		proc.BeginErrorReadLine();  // stderr drained in the background
		// ct is bound ONLY here, next to the process it can kill, rather than
		// on every read: cancelling kills FFmpeg, the reads then see EOF.
		using var reg = ct.Register(() => { try { if (!proc.HasExited) proc.Kill(true); } catch { } });
		var buf = new byte[frameSize];
		var framesProduced = 0;
		var stdout = proc.StandardOutput.BaseStream;
		while (true) {
			var got = 0;
			while (got < frameSize) {
				// Reads take CancellationToken.None on purpose, because cancelling kills the
				// process, which ends the stream. The inner loop fills a whole frame across short
				// pipe reads.
				var r = await stdout.ReadAsync(buf.AsMemory(got, frameSize - got), CancellationToken.None)
					.ConfigureAwait(false);
				if (r == 0) break;
				got += r;
			}
			if (got < frameSize) break;  // EOF (a partial trailing read is dropped)
			// The same buffer is passed for every frame. A sink must copy anything it keeps before
			// returning.
			onFrame(buf);
			// Progress is reported every 100 frames. ExtractAsync reports the final count once the
			// decode has succeeded.
			if (++framesProduced % 100 == 0) progress?.Report(framesProduced);
		}
		await proc.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
		string stderrText;
		lock (stderr) stderrText = stderr.ToString();
		return (framesProduced, proc.ExitCode, stderrText);
	}

	public static IReadOnlyList<string> BuildArgs(string videoPath, int width, int height, string? pixFmt)
	{
		var args = new List<string> {
			"-v", "error", "-nostdin",
		};
		args.AddRange(FfmpegInputPolicy.Args("file"));
		args.AddRange(new[] {
			"-i", videoPath,
			"-vf", BuildFilter(width, height, pixFmt),
			"-f", "rawvideo",
			"-pix_fmt", "gray",
			"pipe:1",
		});
		return args;
	}

	/// <summary>
	/// Args for a single gray frame at <paramref name="seconds"/>.
	/// </summary>
	public static IReadOnlyList<string> BuildFrameAtArgs(string videoPath, double seconds,
		int width, int height, string? pixFmt)
	{
		var args = new List<string> {
			"-v", "error", "-nostdin",
		};
		args.AddRange(FfmpegInputPolicy.Args("file"));
		args.AddRange(new[] {
			"-ss", seconds.ToString("0.###", CultureInfo.InvariantCulture),
			"-i", videoPath,
			"-frames:v", "1",
			"-vf", BuildFilter(width, height, pixFmt),
			"-f", "rawvideo",
			"-pix_fmt", "gray",
			"pipe:1",
		});
		return args;
	}

}

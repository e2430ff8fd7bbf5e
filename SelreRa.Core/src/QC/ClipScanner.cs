using System.Buffers;
using System.Diagnostics;
using SelreRa.Core.Audio;
using SelreRa.Core.CameraRaw;
using SelreRa.Core.Common;

namespace SelreRa.Core.QC;

/// <summary>
/// Streams a clip once through ffmpeg at a low rate and reads every picture value it can
/// read off the raster — per-frame luma min / average / max, exact-black (picture)
/// detection, and thumbnails. The clip's audio is downloaded and analyzed in parallel,
/// so one scan yields everything.
/// </summary>
public static class ClipScanner
{
    /// <summary>Frames sampled per second of clip.</summary>
    public const double SampleRate = 4.0;

    /// <summary>
    /// A "black frame" is one where ≥ this fraction of pixels are picture-black; used by
    /// <see cref="Read"/>.
    /// </summary>
    public const double PictureBlackRatio = 0.98;

    /// <summary>
    /// Reads one decoded BGRA frame (any size) into its luma minimum, average and maximum
    /// (0–1) and whether the frame is picture-black.
    /// </summary>
    public static FrameReading Read(ReadOnlySpan<byte> bgra, int width, int height)
    {
        int pixels = width * height;
        // A zero or negative raster, or a buffer shorter than width × height × 4 bytes, yields an
        // all-zero reading that is never black, so a short frame cannot count as a black frame.
        if (pixels <= 0 || bgra.Length < pixels * 4) return new FrameReading(0f, 0f, 0f, false);
        int minLuma = 255, maxLuma = 0, blackPx = 0;
        long sum = 0;
        for (int i = 0; i < pixels; i++)
        {
            int b = bgra[i * 4], g = bgra[i * 4 + 1], r = bgra[i * 4 + 2];
            // The weights sum to 1024, so grey stays grey after the shift: (255, 255, 255) gives
            // 255 × 1024 >> 10 = 255, and (128, 128, 128) gives 128.
            int luma = (306 * r + 601 * g + 117 * b) >> 10; // BT.601 weights, fixed-point
            if (luma > 255) luma = 255;
            if (luma < minLuma) minLuma = luma;
            if (luma > maxLuma) maxLuma = luma;
            sum += luma;
            // Picture-black: near-zero luma AND chroma (not just dark-with-color).
            int chroma = Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b));
            // Both limits are needed. Pure dark blue (0, 0, 40) has luma 117 × 40 >> 10 = 4 but a
            // channel spread of 40, so it is not counted as black.
            if (luma <= 16 && chroma <= 16) blackPx++;
        }
        // At the 160×90 scan size there are 14,400 pixels, so a black frame needs at least 14,112
        // black pixels. Avg is the mean luma scaled to 0–1.
        return new FrameReading(
            Min: minLuma / 255f,
            Avg: sum / (255f * pixels),
            Max: maxLuma / 255f,
            IsBlack: blackPx >= PictureBlackRatio * pixels);
    }

    /// <summary>Contiguous black runs over the scan samples as <see cref="ClipSpan"/>s.</summary>
    public static IReadOnlyList<ClipSpan> BlackSpans(IReadOnlyList<bool> black, double sampleRate, double duration)
    {
        var spans = new List<ClipSpan>();
        int start = -1;
        double step = 1.0 / sampleRate;
        // The loop runs one index past the end, and that extra index reads as not-black. This
        // closes a run that reaches the last sample.
        for (int i = 0; i <= black.Count; i++)
        {
            bool isBlack = i < black.Count && black[i];
            if (isBlack && start < 0) { start = i; continue; }
            if (!isBlack && start >= 0)
            {
                // A span ends where its first non-black sample starts. At 4 fps, samples 2–5 black
                // give 0.5–1.5 s. The end is clamped to the duration only when the duration is
                // positive.
                spans.Add(new ClipSpan(start * step, Math.Min(duration > 0 ? duration : double.MaxValue, i * step)));
                start = -1;
            }
        }
        return spans;
    }

    // -------------------------------------------------------------- ffmpeg args

    /// <param name="path">The clip file.</param>
    /// <summary>ffmpeg args emitting the video scan as 160×90 rawvideo bgra at the sample rate.</summary>
    public static IReadOnlyList<string> VideoArgs(string path) =>
    [
        "-v", "error", "-nostdin", .. FfmpegInputPolicy.Args("file"),
        "-i", path,
        "-an",
        "-vf", $"fps={SampleRate},scale=160:90:force_original_aspect_ratio=decrease,pad=160:90:(ow-iw)/2:(oh-ih)/2",
        "-f", "rawvideo", "-pix_fmt", "bgra", "pipe:1",
    ];

    /// <param name="path">The clip file.</param>
    /// <param name="channels">The audio channel count to download as.</param>
    /// <summary>
    /// ffmpeg args downloading the whole clip's first audio stream as <paramref name="channels"/>-channel
    /// 48 kHz f32le on stdout.
    /// </summary>
    public static IReadOnlyList<string> AudioArgs(string path, int channels) =>
    [
        "-v", "error", "-nostdin", .. FfmpegInputPolicy.Args("file"),
        "-i", path,
        "-vn",
        "-map", "0:a:0",
        "-ac", channels.ToString(System.Globalization.CultureInfo.InvariantCulture), "-ar", "48000",
        "-f", "f32le", "pipe:1",
    ];

    private static Process Start(IReadOnlyList<string> args, string ffmpegPath)
    {
        string exe = FfmpegLocator.ResolveFfmpeg(ffmpegPath);
        var info = R3dReader.FfmpegStartInfo(args, exe, null)
                   ?? new ProcessStartInfo(exe);
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        info.RedirectStandardInput = true;
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        // Arguments are added only when the start info arrives with an empty list, so a list that
        // is already filled is not appended twice.
        if (info.ArgumentList.Count == 0) foreach (string a in args) info.ArgumentList.Add(a);
        var proc = new Process { StartInfo = info };
        proc.Start();
        // Stdin is redirected and then closed at once, so the child reads end of input instead of
        // sharing the parent's console.
        proc.StandardInput.Close();
        // Stderr is drained in the background so a full stderr pipe cannot stall ffmpeg while
        // stdout is being read.
        _ = proc.StandardError.ReadToEndAsync();
        return proc;
    }

    /// <summary>
    /// Reads <paramref name="count"/> bytes, stopping early when the stream ends; returns the
    /// number of bytes read.
    /// </summary>
    private static async Task<int> ReadFullAsync(Stream s, byte[] buf, int count)
    {
        int got = 0;
        while (got < count)
        {
            // ReadAsync may return fewer bytes than asked for. The loop keeps reading until the
            // chunk is full or the stream returns 0.
            int n = await s.ReadAsync(buf.AsMemory(got, count - got)).ConfigureAwait(false);
            if (n == 0) break;
            got += n;
        }
        return got;
    }

    // ------------------------------------------------------------------ audio

    /// <summary>
    /// Downloads the clip's audio through ffmpeg and reduces it to an
    /// <see cref="AudioAnalysis"/> by streaming it through
    /// <c>AudioLevelAnalyzer.Feed/Finish</c>.
    /// </summary>
    public static async Task<AudioAnalysis?> AudioAsync(string path, double duration, int channels,
        string? ffmpegPath = null, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        if (channels <= 0) return null;
        var feed = new Audio.AudioLevelAnalyzer(channels, 48000);
        using var proc = Start(AudioArgs(path, channels), ffmpegPath!);
        using var reg = ct.Register(() => { try { if (!proc.HasExited) proc.Kill(true); } catch { } });
        const int framesPerChunk = 4800; // 0.1 s at 48 kHz
        // Each frame holds one 4-byte float per channel. For stereo that is 4800 × 2 × 4 = 38,400
        // bytes per chunk.
        int chunkBytes = framesPerChunk * channels * 4;
        var bytes = new byte[chunkBytes];
        var floats = new float[framesPerChunk * channels];
        long fed = 0;
        for (;;)
        {
            int n = await ReadFullAsync(proc.StandardOutput.BaseStream, bytes, chunkBytes).ConfigureAwait(false);
            // Trailing bytes that do not fill a whole frame are dropped.
            int frames = n / (channels * 4);
            if (frames == 0) break;
            // Raw f32le bytes are reinterpreted in host byte order. Only whole frames are copied.
            System.Buffer.BlockCopy(bytes, 0, floats, 0, frames * channels * 4);
            feed.Feed(floats, frames);
            fed += frames;
            // The clip duration is floored at 1 s, so a zero or unknown duration cannot divide by
            // zero.
            progress?.Report(Math.Min(1.0, fed / (48000.0 * Math.Max(1.0, duration))));
            // A short read only happens at end of stream, so no further read is tried.
            if (n < chunkBytes) break; // a ragged tail is the last chunk
        }
        await proc.WaitForExitAsync().ConfigureAwait(false);
        // Cancelling kills ffmpeg, which ends stdout. The exception is raised only after the
        // process has exited, so the exit code is not checked for a killed run.
        ct.ThrowIfCancellationRequested();
        if (proc.ExitCode != 0)
            throw new IOException("ffmpeg could not read the sound (exit " + proc.ExitCode + ").");
        progress?.Report(1.0);
        // A stream that produced no whole frame yields null, not an empty analysis.
        return fed > 0 ? feed.Finish() : null;
    }

    /// <param name="path">The clip file.</param>
    /// <param name="duration">Clip duration in seconds (used to derive the sample count).</param>
    /// <param name="audioChannels">Audio channel count (0 = no audio pass).</param>
    /// <param name="progress">Progress 0–1 across both passes.</param>
    /// <param name="thumbCount">Approximate number of thumbnails to keep.</param>
    /// <summary>The video scan and the audio download in parallel.</summary>
    public static async Task<ClipScan> ScanAsync(string path, double duration, int audioChannels,
        string? ffmpegPath = null, IProgress<double>? progress = null, int thumbCount = 64,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        // This is the expected sample count, at least 1. For a 60 s clip it is 240.
        double expected = Math.Max(1.0, duration * SampleRate);
        // With 240 samples and 64 thumbnails, 240 / 64 = 3.75 rounds to 4. That keeps samples 0,
        // 4, 8 … for 60 thumbnails.
        int every = Math.Max(1, (int)Math.Round(expected / Math.Max(1, thumbCount)));
        double videoDone = 0;
        double audioDone = audioChannels <= 0 ? 1 : 0; // no audio pass ⇒ done up front
        // Overall progress is the mean of the two passes, so each pass counts for half.
        void Report() => progress?.Report(Math.Clamp((videoDone + audioDone) / 2.0, 0.0, 1.0));
        Task<(List<float>, List<float>, List<float>, List<bool>, List<ClipThumb>)> video = Task.Run(async () =>
        {
            var readings = new List<float>();
            var averages = new List<float>();
            var maxima = new List<float>();
            var black = new List<bool>();
            var thumbs = new List<ClipThumb>();
            using var proc = Start(VideoArgs(path), ffmpegPath!);
            using var reg = ct.Register(() => { try { if (!proc.HasExited) proc.Kill(true); } catch { } });
            int step = 160 * 90 * 4;
            var buf = new byte[step];
            // Each frame is 160 × 90 × 4 = 57,600 bytes. A short read ends the scan and its
            // partial frame is discarded.
            while (await ReadFullAsync(proc.StandardOutput.BaseStream, buf, step).ConfigureAwait(false) == step)
            {
                var r = Read(buf, 160, 90);
                int n = readings.Count;
                readings.Add(r.Min); averages.Add(r.Avg); maxima.Add(r.Max); black.Add(r.IsBlack);
                if (n % every == 0)
                    thumbs.Add(new ClipThumb(n / SampleRate, (byte[])buf.Clone()));
                // Progress is reported every 20 samples, which is 5 s of clip at 4 fps.
                if (n % 20 == 0)
                {
                    videoDone = Math.Min(1.0, n / expected);
                    Report();
                }
            }
            // This waits with no token so a killed process is reaped first. Cancellation is raised
            // on the next line.
            await proc.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            if (proc.ExitCode != 0)
                throw new IOException("ffmpeg could not read the picture (exit " + proc.ExitCode + ").");
            videoDone = 1;
            Report();
            return (readings, averages, maxima, black, thumbs);
        }, ct);
        var prog = new InlineProgress(v => { audioDone = v; Report(); });
        Task<AudioAnalysis?> audio = Task.Run(async () =>
        {
            // A non-zero ffmpeg exit turns into no audio analysis, so the video scan still
            // returns.
            try { return await AudioAsync(path, duration, audioChannels, ffmpegPath, prog, ct).ConfigureAwait(false); }
            catch (IOException) { return null; }
        }, ct);
        var (minFrames, avgFrames, maxFrames, blackFrames, thumbList) = await video.ConfigureAwait(false);
        AudioAnalysis? analysis = await audio.ConfigureAwait(false);
        // When no duration is given, it is derived from the sample count: 240 samples are 60 s.
        double dur = duration > 0 ? duration : minFrames.Count / SampleRate;
        return new ClipScan(dur, SampleRate, [.. minFrames], [.. avgFrames], [.. maxFrames],
            BlackSpans(blackFrames, SampleRate, dur), thumbList, analysis);
    }

    private sealed class InlineProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}

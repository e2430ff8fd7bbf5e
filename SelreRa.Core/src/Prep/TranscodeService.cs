using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using SelreRa.Core.Common;
using SelreRa.Core.Encoding;

namespace SelreRa.Core.Prep;

/// <summary>Result of an ffmpeg transcode (see TranscodeService).</summary>
public record PrepTranscodeResult(bool Ok, string OutputPath, bool Cancelled, string Error);

/// <summary>
/// Encode/transcode service driven by an <see cref="EncodeSpec"/>.
///
/// <para>The spec comes from an <see cref="EncodePreset"/> (see <see cref="EncodePresetLibrary"/>)
/// or a custom spec assembled in the encode-preset UI. The service builds the ffmpeg argument list
/// generically from <c>spec.Video</c> / <c>Audio</c> / <c>Color</c> / <c>Container</c> — one generic
/// codec+options path covers every profile.
/// Progress is derived from ffmpeg's <c>time=</c> stderr lines.</para>
///
/// <para>Controlled by <see cref="CancellationToken"/>. On non-zero exit or cancellation the partial
/// output file is removed.</para>
/// </summary>
public sealed class TranscodeService
{
    /// <summary>Identifier of the default Proxy Preset.</summary>
    private const string DefaultPresetName = "Proxy.H264.Fast";

    /// <summary>
    /// Resolve the effective <see cref="EncodeSpec"/> when callers omit it: prefer the Proxy
    /// Preset (<see cref="EncodePresetLibrary"/>), fall back to a default-constructed spec.
    /// </summary>
    public static EncodeSpec ResolveSpec(EncodeSpec? spec)
        => spec ?? EncodePresetLibrary.FindByName(DefaultPresetName)?.Spec ?? new EncodeSpec();

    /// <summary>
    /// Path-extension rule:
    /// if <paramref name="container"/> is a known container whose extension differs from
    /// <paramref name="destPath"/>, return a path with the container's extension substituted (basename
    /// preserved, directory unchanged). Known containers: mov, mp4, mkv, mxf; the comparison is
    /// case-insensitive. Empty/unknown container or empty path → unchanged.
    /// </summary>
    public static string AlignExtension(string destPath, string container)
    {
        if (string.IsNullOrWhiteSpace(container) || string.IsNullOrWhiteSpace(destPath)) return destPath;
        var ext = container.ToLowerInvariant();
        if (ext != "mov" && ext != "mp4" && ext != "mkv" && ext != "mxf") return destPath;
        // The comparison ignores case, so "clip.MOV" with container "mov" stays as is, while
        // "out/clip.mxf" with container "mp4" becomes "out/clip.mp4".
        if (System.IO.Path.GetExtension(destPath).TrimStart('.').ToLowerInvariant() == ext) return destPath;
        // GetDirectoryName gives null for a root path, and "" then keeps the bare file name.
        return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(destPath) ?? "",
                                      System.IO.Path.GetFileNameWithoutExtension(destPath) + "." + ext);
    }

    /// <summary>
    /// Build the ffmpeg argument list for <paramref name="spec"/> reading <paramref name="sourcePath"/>
    /// and writing <paramref name="destPath"/>. <paramref name="sourcePixFmt"/> is the probed source
    /// pixel format used when no explicit PixelFormat is
    /// set. The output extension is aligned to <c>spec.Container</c> via <see cref="AlignExtension"/>.
    /// Public for unit testing without spawning ffmpeg.
    /// </summary>
    public static IReadOnlyList<string> BuildArgs(string sourcePath, string destPath, EncodeSpec spec, string sourcePixFmt = "")
    {
        var inv = CultureInfo.InvariantCulture;
        // -y lets ffmpeg overwrite an existing output without prompting. A prompt would stall,
        // because stdin is not redirected.
        var args = new List<string> { "-y", "-i", sourcePath };

        // ---- video ----
        args.Add("-c:v");
        // An empty codec falls back to prores_ks, so every spec produces a video stream argument.
        args.Add(string.IsNullOrWhiteSpace(spec.Video.Codec) ? "prores_ks" : spec.Video.Codec);
        foreach (var (key, value) in spec.Video.Options)
        {
            // Options with blank keys are skipped, so a half-filled option row in a custom spec
            // adds no stray value.
            if (!string.IsNullOrWhiteSpace(key)) { args.Add("-" + key); args.Add(value); }
        }
        // An explicit PixelFormat wins, then the probed source format, then yuv422p10le.
        // TranscodeAsync passes no probed format, so its jobs use the spec's format or
        // yuv422p10le.
        var pixFmt = !string.IsNullOrWhiteSpace(spec.Video.PixelFormat) ? spec.Video.PixelFormat
                    : string.IsNullOrWhiteSpace(sourcePixFmt) ? "yuv422p10le"
                    : sourcePixFmt;
        args.Add("-pix_fmt"); args.Add(pixFmt);

        // ---- color ----
        var col = spec.Color;
        if (!string.IsNullOrWhiteSpace(col.Range)) { args.Add("-color_range"); args.Add(col.Range); }
        if (!string.IsNullOrWhiteSpace(col.Colorspace)) { args.Add("-colorspace"); args.Add(col.Colorspace); }
        if (!string.IsNullOrWhiteSpace(col.Primaries)) { args.Add("-color_primaries"); args.Add(col.Primaries); }
        if (!string.IsNullOrWhiteSpace(col.Transfer)) { args.Add("-color_trc"); args.Add(col.Transfer); }

        // ---- audio ----
        if (spec.Audio is { } a)
        {
            args.Add("-c:a"); args.Add(a.Codec);
            args.Add("-ar"); args.Add(a.SampleRate.ToString(inv));
            args.Add("-ac"); args.Add(a.Channels.ToString(inv));
            foreach (var (key, value) in a.Options)
            {
                if (!string.IsNullOrWhiteSpace(key)) { args.Add("-" + key); args.Add(value); }
            }
        }
        else args.Add("-an");

        // ---- container ----
        if (string.Equals(spec.Container, "mp4", StringComparison.OrdinalIgnoreCase))
        { args.Add("-movflags"); args.Add("+faststart"); }

        // The output path must stay the last argument, because TranscodeAsync reads it back as
        // args[^1].
        args.Add(AlignExtension(destPath, spec.Container));
        return args;
    }

    public string FfmpegPath { get; set; } = FfmpegLocator.ResolveFfmpeg(null);

    // Compiled once per process. Matches the `time=HH:MM:SS.cc` fragments ffmpeg emits to
    // stderr during an in-progress transcode; used to derive encode progress.
    private static readonly Regex TimeRegex = new(
        @"time=(\d+):(\d+):(\d+)\.(\d+)",
        RegexOptions.Compiled);

    public async Task<PrepTranscodeResult> TranscodeAsync(
        string sourcePath,
        string destPath,
        EncodeSpec? spec = null,
        double sourceDurationSec = 0.0,
        IProgress<int>? progress = null,
        Action<string>? log = null,
        CancellationToken ct = default)
    {
        if (!System.IO.File.Exists(sourcePath))
            return new PrepTranscodeResult(false, null, false, $"Source not found: {sourcePath}");
        if (string.IsNullOrWhiteSpace(destPath))
            return new PrepTranscodeResult(false, null, false, "Destination path is empty.");

        var effective = ResolveSpec(spec);
        var args = BuildArgs(sourcePath, destPath, effective);
        // This can differ from destPath in its extension, so cleanup and the result must use this
        // path.
        var outPath = args[^1]; // destPath aligned to the effective container extension
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(outPath) ?? ".");

        var psi = new ProcessStartInfo(FfmpegPath)
        {
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList passes each item as its own argument, so paths with spaces need no quoting.
        foreach (var arg in args) psi.ArgumentList.Add(arg);

        log?.Invoke($"[TranscodeService] spawn: {FfmpegPath} {string.Join(' ', args)}");

        Process ffmpeg;
        try
        {
            ffmpeg = Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg failed to start.");
        }
        catch (Exception ex)
        {
            log?.Invoke($"[TranscodeService] spawn FAILED: {ex.Message}");
            return new PrepTranscodeResult(false, null, false, $"Failed to start ffmpeg ({FfmpegPath}): {ex.Message}");
        }

        // Drain stderr concurrently to (a) surface ffmpeg progress and (b) prevent pipe deadlock.
        var stderrBuf = new StringBuilder();
        int lineCount = 0;
        // Only stderr is redirected. It must be read while ffmpeg runs or a full pipe blocks the
        // encoder.
        var stderrTask = Task.Run(async () =>
        {
            string? line;
            while ((line = await ffmpeg.StandardError.ReadLineAsync()) != null)
            {
                stderrBuf.AppendLine(line);
                // Only every 20th line is logged, to keep ffmpeg's chatty output out of the log.
                if (++lineCount % 20 == 0) log?.Invoke($"[ffmpeg] {line}");

                // Without a known duration no percentage can be derived, so progress stays silent
                // until the final 100.
                if (sourceDurationSec > 0)
                {
                    var m = TimeRegex.Match(line);
                    if (m.Success)
                    {
                        var h = int.Parse(m.Groups[1].Value);
                        var mi = int.Parse(m.Groups[2].Value);
                        var sec = int.Parse(m.Groups[3].Value);
                        var cs = int.Parse(m.Groups[4].Value);
                        // For example, time=00:01:30.50 gives 90.5 s; with sourceDurationSec 181
                        // that reports 50.
                        var elapsed = h * 3600 + mi * 60 + sec + cs / 100.0;
                        // Capped at 99 so that 100 is only reported after ffmpeg exits with code
                        // 0.
                        progress?.Report((int)Math.Min(99, elapsed * 100.0 / sourceDurationSec));
                    }
                }
            }
        });

        try
        {
            // Cancelling throws OperationCanceledException here without stopping ffmpeg, which is
            // why the catch kills it.
            await ffmpeg.WaitForExitAsync(ct);
            // Awaiting the reader ensures stderrBuf is complete before the tail is taken.
            await stderrTask;
            log?.Invoke($"[TranscodeService] ffmpeg exited {ffmpeg.ExitCode}");

            if (ffmpeg.ExitCode != 0)
            {
                CleanupPartial(outPath);
                var tail = stderrBuf.ToString();
                // Keeps the last 500 characters, where ffmpeg writes its error summary.
                if (tail.Length > 500) tail = tail[^500..];
                return new PrepTranscodeResult(false, null, false,
                    $"ffmpeg exited with code {ffmpeg.ExitCode}. {tail.Trim()}");
            }

            progress?.Report(100);
            return new PrepTranscodeResult(true, outPath, false, null);
        }
        catch (OperationCanceledException)
        {
            // Kill before deleting so ffmpeg no longer holds or writes the partial file.
            try { ffmpeg.Kill(entireProcessTree: true); } catch { /* best-effort */ }
            CleanupPartial(outPath);
            log?.Invoke("[TranscodeService] transcode canceled; partial output removed.");
            return new PrepTranscodeResult(false, null, true, null);
        }
        finally
        {
            // Runs on success, failure and cancellation alike.
            ffmpeg.Dispose();
        }
    }

    private static void CleanupPartial(string path)
    {
        try { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); }
        catch { /* best-effort */ }
    }
}

/*
 * Judges whether a video is too costly to play directly and builds the ffmpeg arguments for a
 * lighter, intra-only H.264 copy. LooksHeavy checks the source's codec, size and bitrate up front,
 * while ShouldOffer checks the frame rate measured during playback. The ffmpeg run writes progress
 * to stdout, which ParseProgress turns into a fraction. Key ties a cached copy to one file state
 * and one RecipeVersion.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace SelreRa.Core.Decut;

public sealed record DecutCopyInfo(string Path, string SourcePath, long Frames, double Fps, int Width, int Height, long Bytes);

public static class DecutPlaybackCopy
{
    // Bump whenever the recipe changes: all keys MUST change.
    public const int RecipeVersion = 1;

    public const int MaxWidth = 1920;

    private const double HeavyMinPixels = 7_464_960d;
    private const double HeavyMinKbps = 400_000d;
    private const double HeavyMaxThroughput = 497_664_000d;
    private const long MinPlayingMs = 2500L;
    private const double ThresholdFactor = 0.85;
    private const string RgbTransfer = "setparams=colorspace=bt709:color_primaries=bt709:color_trc=bt709";
    private const string ScaleFlags = "flags=bicubic";
    private const string Codec = "veryfast";
    private const string Crf = "18";
    private const string HwQuality = "70";
    private const string OutTimePrefix = "out_time_us=";

    private static readonly HashSet<string> HeavyCodecs = new(StringComparer.OrdinalIgnoreCase)
        { "prores", "prores_ks", "dnxhd", "dnxhr", "cfhd", "jpeg2000", "hap", "rawvideo", "v210", "ffv1" };

    // Heavy in its own right (codec or sheer scale).
    public static bool LooksHeavy(string codec, int width, int height, double fps, double bitrateKbps)
    {
        // fps below 1, including zero, counts as 1. Example: 1920x1080 at 30 fps gives 2,073,600
        // pixels and 62,208,000 samples per second, which is below the throughput limit.
        double
            pixels = (double)width * height,
            perFrame = pixels * Math.Max(1, fps); // samples/sec, codec-agnostic
        // A null codec becomes an empty string and never matches. A listed codec only counts at or
        // above the pixel floor, but bitrate or throughput alone marks any codec heavy.
        return (HeavyCodecs.Contains(codec ?? "") && pixels >= HeavyMinPixels)
            || bitrateKbps >= HeavyMinKbps
            || perFrame > HeavyMaxThroughput;
    }

    // Modest source, but came back at < 85% of fps → its decode path is the bottleneck, not the disk.
    // The warm-up never delivers near target, so floor it at 2.5s.
    public static bool ShouldOffer(double deliveredFps, double targetFps, long playingMs, long minPlayingMs = MinPlayingMs)
    {
        // A zero delivered rate means nothing was measured and never offers a copy. Example: a 30
        // fps target sets the bar at 25.5, so 24 fps after 3000 ms offers one.
        return targetFps > 0 && playingMs >= minPlayingMs && deliveredFps > 0 && deliveredFps < ThresholdFactor * targetFps;
    }

    private static bool Rgb(string pixFmt) => DecutFrameExtractor.IsRgbPixelFormat(pixFmt);

    public static IReadOnlyList<string> BuildArgs(string source, string dest, int width, int height, string pixFmt,
                                                  string encoder = "libx264")
    {
        var vf = new List<string>();
        // RGB sources carry no YUV tags; mark them as BT.709 before conversion.
        if (Rgb(pixFmt)) vf.Add(RgbTransfer);
        // Even dimensions for yuv420p; anything wider than MaxWidth is down-scaled.
        vf.Add(width > MaxWidth
            ? $"scale={MaxWidth}:-2:{ScaleFlags}"
            : "scale=trunc(iw/2)*2:trunc(ih/2)*2");
        // This runs after scaling, so yuv420p always receives the even dimensions it requires.
        vf.Add("format=yuv420p");

        var a = new List<string>
        {
            "-v", "error", "-nostdin", "-y",
        };
        a.AddRange(SelreRa.Core.Common.FfmpegInputPolicy.Args("file"));
        // The trailing "?" makes audio optional, so video-only sources still map cleanly.
        a.AddRange(new[] { "-i", source, "-map", "0:v:0", "-map", "0:a:0?", "-vf", string.Join(",", vf) });
        // A GOP of 1 with no B-frames makes every frame a keyframe, so each one decodes on its
        // own.
        a.AddRange(encoder == "libx264"
            // Software
            ? new[] { "-c:v", "libx264", "-preset", Codec, "-crf", Crf, "-g", "1", "-bf", "0" }
            // Hardware
            : new[] { "-c:v", encoder, "-q:v", HwQuality, "-g", "1", "-bf", "0", "-allow_sw", "1" });
        a.AddRange(new[] {
            "-fps_mode", "passthrough", "-colorspace", "bt709", "-color_primaries", "bt709",
            "-color_trc", "bt709",
            "-c:a", "aac", "-b:a", "160k", "-ac", "2", "-movflags", "+faststart",
            "-progress", "pipe:1", "-nostats", dest
        });
        return a;
    }

    /// <summary>
    /// Returns the first 24 lowercase hex characters of SHA-256 over path, size, mtime and recipe
    /// version. Any change to these yields a new key.
    /// </summary>
    public static string Key(DecutFileStamp stamp)
        => Convert.ToHexString(SHA256.HashData(
            global::System.Text.Encoding.UTF8.GetBytes($"{stamp.Path}|{stamp.Size}|{stamp.MtimeTicks}|v{RecipeVersion}")))[..24].ToLowerInvariant();

    /// <summary>Fraction in [0,1] from ffmpeg -progress pipe:1; null until duration is known.</summary>
    public static double? ParseProgress(string line, double durationSeconds)
    {
        // Lines other than out_time_us are ignored. Example: out_time_us=15000000 with a 60 s
        // duration gives 0.25, negative or unparsable times give null, and overshoot clamps to 1.
        if (durationSeconds <= 0 || !line.StartsWith(OutTimePrefix, StringComparison.Ordinal)) return null;
        return long.TryParse(line.AsSpan(OutTimePrefix.Length), System.Globalization.NumberStyles.Integer,
                             System.Globalization.CultureInfo.InvariantCulture, out long us) && us >= 0
            ? Math.Clamp(us / 1_000_000.0 / durationSeconds, 0.0, 1.0)
            : null;
    }
}

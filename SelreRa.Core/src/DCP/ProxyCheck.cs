using System.Globalization;
using System.Text.RegularExpressions;
using SelreRa.Core.Common;

namespace SelreRa.Core.DCP;

/// <summary>How a proxy source is recorded: the real shape of the reels' video track.</summary>
public sealed record ProxySizeInput(
    double DurationSeconds, double Fps, int SourceWidth, int SourceHeight,
    int LowresLevel, EncodeRecipe Recipe, ProxyAudioLayout Audio, int SourceAudioChannels);

/// <summary>What the space check found.</summary>
public sealed record ProxySpaceDecision(
    ProxySpaceVerdict Verdict, long NeededBytes, long FreeBytes, string Volume, string Message)
{
    /// <summary>
    /// Tight and Unknown still allow a start; only Refuse blocks it.
    /// </summary>
    public bool MayStart => Verdict != ProxySpaceVerdict.Refuse;

    public static ProxySpaceDecision From(SelreRa.Core.Common.SpaceDecision d) => new(
        d.Verdict switch
        {
            SelreRa.Core.Common.SpaceVerdict.Fits => ProxySpaceVerdict.Fits,
            SelreRa.Core.Common.SpaceVerdict.Tight => ProxySpaceVerdict.Tight,
            SelreRa.Core.Common.SpaceVerdict.Refuse => ProxySpaceVerdict.Refuse,
            _ => ProxySpaceVerdict.Unknown,
        },
        d.NeededBytes, d.FreeBytes, d.Volume, d.Message);
}

/// <summary>
/// Checks, before a proxy run starts, whether the storage can hold what it will write.
///
/// The size model is deliberately an OVERESTIMATE — a refusal that is a little too
/// careful costs nothing, but a start that runs out of space halfway costs a lot. The numbers:
///
///   - video: bits-per-pixel of the target encoder at the recipe's quality;
///   - audio: 64 kB/s of encoded audio for the 5.1 layout, 32 kB/s for LO/RO, plus an
///     uncompressed 24-bit 48 kHz pool per channel (5.1) or per stereo pair (LO/RO).
/// </summary>
public static class ProxySpaceCheck
{
    /// <summary>When the source's size is unknown it is taken as DCI 4K's — "the largest",
    /// so a much smaller unknown screener is still noticed rather than waved through.</summary>
    public const int UnknownWidth = 4096, UnknownHeight = 2160;
    /// <summary>
    /// The widest layout is assumed so an unreadable source overestimates the pool rather than
    /// under-counting it.
    /// </summary>
    public const int UnknownAudioChannels = 16;
    public const double UnknownFps = 60.0;

    /// <summary>
    /// Fixed margin added on top of every estimate.
    /// </summary>
    public const long HeadroomBytes = 256_000_000;

    public const double TightFactor = 1.5;

    public static long EstimateBytes(ProxySizeInput i)
    {
        var (video, audio) = EstimateParts(i);
        // -1 propagates the unknown length; the headroom is never added to it.
        return video < 0 ? -1 : video + audio + HeadroomBytes;
    }

    /// <summary>
    /// Every package of a batch is on disk at the same time, so their media ADD, while the
    /// uncompressed audio pool is counted once, at the size of the largest one.
    /// Packages whose length is unknown are counted in <paramref name="unknown"/>.
    /// </summary>
    public static long EstimateBatchBytes(IEnumerable<ProxySizeInput> items, out int unknown)
    {
        long media = 0, sidecars = 0;
        unknown = 0;
        var any = false;
        foreach (var i in items)
        {
            var (v, a) = EstimateParts(i);
            if (v < 0) { unknown++; continue; }
            any = true;
            media += v;
            // The pool is not summed: only the largest package's pool counts.
            sidecars = Math.Max(sidecars, a);
        }
        // An all-unknown or empty batch returns 0, not the headroom alone, so "nothing known" is
        // distinguishable from a small need.
        return any ? media + sidecars + HeadroomBytes : 0;
    }

    private static (long video, long audio) EstimateParts(ProxySizeInput i)
    {
        // Also rejects NaN, since every comparison with NaN is false; an unknown or unbounded
        // length yields -1 so callers can count it apart.
        if (!(i.DurationSeconds > 0) || double.IsInfinity(i.DurationSeconds)) return (-1, 0);
        var fps = i.Fps > 0 ? i.Fps : UnknownFps;
        int w = i.SourceWidth > 0 ? i.SourceWidth : UnknownWidth, h = i.SourceHeight > 0 ? i.SourceHeight : UnknownHeight;
        // Each lowres level halves both sides, rounding up: 4096×2160 at level 2 becomes 1024×540.
        int level = Math.Clamp(i.LowresLevel, 0, 3);
        var pw = Math.Ceiling(w / Math.Pow(2.0, level));
        var ph = Math.Ceiling(h / Math.Pow(2.0, level));
        var frames = i.DurationSeconds * fps;
        // Example: 1.0 bpp at 1920×1080, 24 fps for 60 s is 1440 frames, about 373 MB of video.
        var videoBytes = BitsPerPixel(i.Recipe) * pw * ph * frames / 8.0;

        // An unreadable source is taken as the widest channel count.
        int ch = i.SourceAudioChannels > 0 ? i.SourceAudioChannels : UnknownAudioChannels;
        double mono = 0, pool = 0;
        switch (i.Audio)
        {
            case ProxyAudioLayout.Multichannel51:
                mono = 64000 * i.DurationSeconds;
                // A 5.1 pool is sized from the source's channels, 3 bytes × 48000 per second each:
                // 16 unknown channels over 60 s is about 138 MB.
                pool = ch * 3 * 48000 * i.DurationSeconds;  // 24-bit, 48 kHz per channel
                break;
            case ProxyAudioLayout.LoRoStereo:
                mono = 32000 * i.DurationSeconds;
                // One stereo pair at 24-bit 48 kHz is 2 × 3 × 48000 = 192000 bytes per second,
                // whatever the source's channel count.
                pool = 192000 * i.DurationSeconds;
                break;
        }
        // Encoded audio is counted with the video because it adds per package; only the pool is
        // returned apart, for the batch to take once.
        return ((long)Math.Ceiling(videoBytes + mono), (long)Math.Ceiling(pool));
    }

    /// <summary>Bits per pixel per frame, by encoder, at the recipe's quality.</summary>
    public static double BitsPerPixel(EncodeRecipe r)
    {
        // Unknown recipes and encoders fall back to 2.0 bpp.
        if (r is null) return 2.0;
        int q = Math.Clamp(r.Quality, 0, 100);
        switch (r.Encoder)
        {
            case "h264_videotoolbox":
                // q55 ⇒ 0.6, doubling about every 12 quality points, clamped to 0.15–6.
                return Math.Clamp(0.6 * Math.Exp(0.058 * (q - 55)), 0.15, 6.0);
            case "libx264":
                return Math.Clamp(0.9 * Math.Exp(0.058 * (q - 55)), 0.2, 8.0);
            case "mjpeg":
                // Quadratic in quality: q0 gives 1.0, q50 gives 1.75, q100 gives 4.0.
                return 1.0 + 3.0 * (q / 100.0) * (q / 100.0);
            case "prores_videotoolbox":
                int p = r.ProResProfile;
                // An out-of-range profile is picked from quality in quarters: below 25 is 0, below
                // 50 is 1, below 75 is 2, otherwise 3.
                if (p < 0 || p > 5) p = q < 25 ? 0 : q < 50 ? 1 : q < 75 ? 2 : 3;
                return p switch
                {
                    0 => 0.8, 1 => 1.8, 2 => 2.6, 3 => 3.9, 4 => 5.8, _ => 8.8,
                };
            default:
                return 2.0;
        }
    }

    public static ProxySpaceDecision Decide(long neededBytes, long freeBytes, string volume, string what,
        string remedy = "Free some space or choose another proxy folder (Tools › Proxies).",
        string whose = "the proxy folder's")
        => ProxySpaceDecision.From(
            SelreRa.Core.Common.SpaceCheck.Decide(neededBytes, freeBytes, volume, what, remedy, whose,
                "its length is not known yet"));

    public static string Gb(long bytes) => SelreRa.Core.Common.SpaceCheck.Gb(bytes);

    public static string? PickMount(string fullPath, IEnumerable<string> mounts)
        => SelreRa.Core.Common.SpaceCheck.PickMount(fullPath, mounts);

    public static (long free, string volume) FreeSpaceFor(string folder)
        => SelreRa.Core.Common.SpaceCheck.FreeSpaceFor(folder);

    /// <summary>'1920x1080' out of 'Flat 1920x1080', '4K (4096×2160)', etc.; (0,0) when absent.</summary>
    public static (int w, int h) ParseFrameSize(string format)
    {
        if (string.IsNullOrWhiteSpace(format)) return (0, 0);
        // Three to five digits on each side, with either 'x' or '×', so a year or channel count is
        // not taken as a size.
        var m = Regex.Match(format, @"(\d{3,5})\s*[x×]\s*(\d{3,5})");
        return m.Success ? (int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                            int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture))
                         : (0, 0);
    }

    /// <summary>
    /// The channel count out of wording like '16ch' or '2 ch'. 0 when absent.
    /// </summary>
    public static int ParseChannelCount(string audio)
    {
        if (string.IsNullOrWhiteSpace(audio)) return 0;
        // Only the first number directly before "ch" is read; one or two digits.
        var m = Regex.Match(audio, @"(\d{1,2})\s*ch");
        return m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
    }
}

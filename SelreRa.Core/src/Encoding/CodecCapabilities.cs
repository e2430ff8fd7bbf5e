/*
 * Fixed lookup tables keyed by FFmpeg codec name. Three sets list the expected containers and
 * codecs, and three dictionaries give the bit depths per video codec, the pixel formats per codec
 * and depth, and the containers per codec. Every lookup is case-sensitive ordinal, and a null,
 * unknown or unlisted combination returns an empty list rather than throwing.
 */
namespace SelreRa.Core.Encoding;

/// <summary>
/// What the suite knows of FFmpeg's codecs: the containers, video and audio codecs it expects,
/// the bit depths and pixel formats each video codec takes, and the containers it usually goes in.
/// A codec missing from a table means no opinion, never a refusal.
/// </summary>
public static class CodecCapabilities
{
    public static IReadOnlySet<string> KnownContainers { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "mov", "mp4", "mkv", "mxf" };

    public static IReadOnlySet<string> KnownVideoCodecs { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "prores_ks", "ffv1", "libx264", "libx265", "dnxhd", "libopenjpeg" };

    public static IReadOnlySet<string> KnownAudioCodecs { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "pcm_s16le", "pcm_s24le", "pcm_s32le", "aac" };

    /// <summary>
    /// prores_ks has no 8-bit entry. libopenjpeg has depths here but no PixelFormats entries, so
    /// PixelFormatsFor gives it an empty list at every depth.
    /// </summary>
    private static readonly Dictionary<string, int[]> Depths = new(StringComparer.Ordinal)
    {
        ["prores_ks"] = [10, 12],
        ["ffv1"] = [8, 10, 12, 16],
        ["libx264"] = [8, 10, 12],
        ["libx265"] = [8, 10, 12],
        ["dnxhd"] = [8, 10],
        ["libopenjpeg"] = [8, 10, 12, 16],
    };

    /// <summary>
    /// Keyed by codec and depth together; a depth that Depths lists without an entry here, such as
    /// libx264 at 12, yields no formats.
    /// </summary>
    private static readonly Dictionary<(string, int), string[]> PixelFormats = new()
    {
        [("prores_ks", 10)] = ["yuv422p10le", "yuv444p10le", "yuva444p10le"],
        [("prores_ks", 12)] = ["yuv444p12le"],
        [("ffv1", 8)] = ["yuv420p", "yuv422p", "yuv444p", "rgb24"],
        [("ffv1", 10)] = ["yuv420p10le", "yuv422p10le", "yuv444p10le", "gbrp10le"],
        [("ffv1", 12)] = ["yuv420p12le", "yuv422p12le", "yuv444p12le", "gbrp12le"],
        [("ffv1", 16)] = ["yuv420p16le", "yuv422p16le", "yuv444p16le", "gbrp16le"],
        [("libx264", 8)] = ["yuv420p", "yuv422p", "yuv444p"],
        [("libx264", 10)] = ["yuv420p10le", "yuv422p10le", "yuv444p10le"],
        [("libx265", 8)] = ["yuv420p", "yuv422p", "yuv444p"],
        [("libx265", 10)] = ["yuv420p10le", "yuv422p10le", "yuv444p10le"],
        [("libx265", 12)] = ["yuv420p12le", "yuv422p12le", "yuv444p12le"],
        [("dnxhd", 8)] = ["yuv422p"],
        [("dnxhd", 10)] = ["yuv422p10le", "yuv444p10le"],
    };

    private static readonly Dictionary<string, string[]> Containers = new(StringComparer.Ordinal)
    {
        ["prores_ks"] = ["mov"],
        ["ffv1"] = ["mkv", "mov"],
        ["libx264"] = ["mp4", "mov", "mkv"],
        ["libx265"] = ["mp4", "mov", "mkv"],
        ["dnxhd"] = ["mxf", "mov"],
        ["libopenjpeg"] = ["mxf", "mov"],
    };

    /// <summary>
    /// Returns the shared table array typed as a read-only list. Matching is ordinal, so
    /// BitDepthsFor("PRORES_KS") is empty.
    /// </summary>
    public static IReadOnlyList<int> BitDepthsFor(string? codec)
        => codec is not null && Depths.TryGetValue(codec, out var d) ? d : [];

    /// <summary>
    /// For example, ("dnxhd", 10) gives the two 10-bit formats, and ("dnxhd", 12) gives none.
    /// </summary>
    public static IReadOnlyList<string> PixelFormatsFor(string? codec, int bitDepth)
        => codec is not null && PixelFormats.TryGetValue((codec, bitDepth), out var p) ? p : [];

    public static IReadOnlyList<string> ContainersFor(string? codec)
        => codec is not null && Containers.TryGetValue(codec, out var c) ? c : [];
}

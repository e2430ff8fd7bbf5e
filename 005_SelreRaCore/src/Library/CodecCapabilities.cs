namespace SelreRa.Core.Encoding;

/// <summary>
/// The suite's known containers and codecs (FFmpeg names), and per video codec the bit depths it
/// encodes, the usual pixel formats per depth and the usual containers. An unknown codec has empty
/// tables, which the validator reads as no opinion.
/// </summary>
public static class CodecCapabilities
{
    public static readonly IReadOnlySet<string> KnownContainers =
        new HashSet<string>(StringComparer.Ordinal) { "mov", "mp4", "m4v", "mkv", "mxf", "avi", "webm" };

    public static readonly IReadOnlySet<string> KnownVideoCodecs = new HashSet<string>(StringComparer.Ordinal)
    {
        "prores_ks", "prores", "prores_videotoolbox", "dnxhd", "ffv1", "libx264", "libx265",
        "h264_videotoolbox", "hevc_videotoolbox", "libsvtav1", "libvpx-vp9", "mpeg2video", "mjpeg", "v210",
    };

    public static readonly IReadOnlySet<string> KnownAudioCodecs = new HashSet<string>(StringComparer.Ordinal)
    {
        "pcm_s16le", "pcm_s24le", "pcm_s32le", "pcm_f32le", "aac", "ac3", "eac3", "flac", "alac", "libopus", "libmp3lame",
    };

    private static readonly Dictionary<string, int[]> Depths = new(StringComparer.Ordinal)
    {
        ["prores_ks"] = [10, 12],
        ["prores"] = [10],
        ["prores_videotoolbox"] = [10],
        ["dnxhd"] = [8, 10],
        ["ffv1"] = [8, 10, 12, 16],
        ["libx264"] = [8, 10],
        ["libx265"] = [8, 10, 12],
        ["h264_videotoolbox"] = [8],
        ["hevc_videotoolbox"] = [8, 10],
        ["libsvtav1"] = [8, 10],
        ["libvpx-vp9"] = [8, 10, 12],
        ["mpeg2video"] = [8],
        ["mjpeg"] = [8],
        ["v210"] = [10],
    };

    private static readonly Dictionary<(string, int), string[]> PixelFormats = new()
    {
        [("prores_ks", 10)] = ["yuv422p10le", "yuv444p10le", "yuva444p10le"],
        [("prores_ks", 12)] = ["yuv444p12le", "yuva444p12le"],
        [("prores", 10)] = ["yuv422p10le", "yuv444p10le"],
        [("prores_videotoolbox", 10)] = ["p210le", "yuv422p10le"],
        [("dnxhd", 8)] = ["yuv422p"],
        [("dnxhd", 10)] = ["yuv422p10le", "yuv444p10le"],
        [("ffv1", 8)] = ["yuv420p", "yuv422p", "yuv444p"],
        [("ffv1", 10)] = ["yuv420p10le", "yuv422p10le", "yuv444p10le"],
        [("ffv1", 12)] = ["yuv420p12le", "yuv422p12le", "yuv444p12le"],
        [("ffv1", 16)] = ["yuv444p16le", "rgb48le"],
        [("libx264", 8)] = ["yuv420p", "yuv422p", "yuv444p"],
        [("libx264", 10)] = ["yuv420p10le", "yuv422p10le", "yuv444p10le"],
        [("libx265", 8)] = ["yuv420p", "yuv422p", "yuv444p"],
        [("libx265", 10)] = ["yuv420p10le", "yuv422p10le", "yuv444p10le"],
        [("libx265", 12)] = ["yuv420p12le", "yuv422p12le", "yuv444p12le"],
        [("h264_videotoolbox", 8)] = ["yuv420p", "nv12"],
        [("hevc_videotoolbox", 8)] = ["yuv420p", "nv12"],
        [("hevc_videotoolbox", 10)] = ["p010le"],
        [("mpeg2video", 8)] = ["yuv420p", "yuv422p"],
        [("mjpeg", 8)] = ["yuvj420p", "yuvj422p", "yuvj444p"],
        [("v210", 10)] = ["yuv422p10le"],
    };

    private static readonly Dictionary<string, string[]> Containers = new(StringComparer.Ordinal)
    {
        ["prores_ks"] = ["mov", "mxf"],
        ["prores"] = ["mov", "mxf"],
        ["prores_videotoolbox"] = ["mov"],
        ["dnxhd"] = ["mxf", "mov"],
        ["ffv1"] = ["mkv", "avi"],
        ["libx264"] = ["mp4", "mov", "mkv", "m4v"],
        ["libx265"] = ["mp4", "mov", "mkv"],
        ["h264_videotoolbox"] = ["mp4", "mov", "m4v"],
        ["hevc_videotoolbox"] = ["mp4", "mov"],
        ["libsvtav1"] = ["mp4", "mkv", "webm"],
        ["libvpx-vp9"] = ["webm", "mkv", "mp4"],
        ["mpeg2video"] = ["mxf", "mov"],
        ["mjpeg"] = ["mov", "avi", "mkv"],
        ["v210"] = ["mov", "mxf"],
    };

    public static IReadOnlyList<int> BitDepthsFor(string codec) =>
        codec is not null && Depths.TryGetValue(codec, out var d) ? d : [];

    public static IReadOnlyList<string> PixelFormatsFor(string codec, int bitDepth) =>
        codec is not null && PixelFormats.TryGetValue((codec, bitDepth), out var f) ? f : [];

    public static IReadOnlyList<string> ContainersFor(string codec) =>
        codec is not null && Containers.TryGetValue(codec, out var c) ? c : [];
}

/*
 * Init-only records describing an encode: container, video settings, color tags and an optional
 * audio track, each property defaulting to a 10-bit 4:2:2 BT.709 limited-range setup.
 */
namespace SelreRa.Core.Encoding;

public sealed record EncodeSpec
{
    public string Container { get; init; } = "mov";
    public VideoSpec Video { get; init; } = new();
    public ColorTags Color { get; init; } = new();
    /// <summary>
    /// Null means no audio stream; the video-only presets rely on this.
    /// </summary>
    public AudioSpec? Audio { get; init; }
}

public sealed record VideoSpec
{
    public string Codec { get; init; } = "prores_ks";
    public int BitDepth { get; init; } = 10;
    public string PixelFormat { get; init; } = "yuv422p10le";
    public Dictionary<string, string> Options { get; init; } = new();
}

public sealed record ColorTags
{
    public string Range { get; init; } = "tv";
    public string Colorspace { get; init; } = "bt709";
    public string Primaries { get; init; } = "bt709";
    public string Transfer { get; init; } = "bt709";
}

public sealed record AudioSpec
{
    public string Codec { get; init; } = "pcm_s24le";
    public int SampleRate { get; init; } = 48000;
    public int Channels { get; init; } = 2;
    public Dictionary<string, string> Options { get; init; } = new();
}

namespace SelreRa.Core.Decode;

/// <summary>
/// A decoded video frame still carried in its native planar layout (for example I420
/// 8-bit or P010 10-bit), with full plane arrays and the geometry needed to read them.
/// </summary>
public sealed class YuvFrame
{
    /// <summary>Luma-grid pixel dimensions.</summary>
    public int Width { get; init; }

    public int Height { get; init; }

    /// <summary>Chroma plane dimensions.</summary>
    public int ChromaWidth { get; init; }

    public int ChromaHeight { get; init; }

    /// <summary>Horizontal/vertical chroma subsampling factors.</summary>
    public int ChromaSubsampleX { get; init; }

    public int ChromaSubsampleY { get; init; }

    /// <summary>Line strides of the luma and chroma planes.</summary>
    public int YStride { get; init; }

    public int CStride { get; init; }

    /// <summary>Bytes per stored sample.</summary>
    public int BytesPerSample { get; init; }

    /// <summary>Bit depth of the source samples.</summary>
    public int BitDepth { get; init; }

    /// <summary>True for limited-range codes; full range otherwise.</summary>
    public bool IsLimitedRange { get; init; }

    /// <summary>True when the samples are RGB-native rather than video-range YUV.</summary>
    public bool IsRgbNative { get; init; }

    /// <summary>Presentation time in milliseconds.</summary>
    public long PtsMs { get; init; }

    /// <summary>Decoded pixel format name ("yuv420p", "p010le", ...).</summary>
    public string PixFmtName { get; init; } = "";

    /// <summary>
    /// The plane length must cover Height × YStride bytes; the stride is in bytes and may exceed
    /// Width × BytesPerSample.
    /// </summary>
    public byte[] YPlane { get; init; } = Array.Empty<byte>();

    /// <summary>
    /// Chroma planes use CStride and ChromaHeight rows. For example, 1920×1080 I420 gives 960×540
    /// chroma with subsample factors of 2.
    /// </summary>
    public byte[] CbPlane { get; init; } = Array.Empty<byte>();

    public byte[] CrPlane { get; init; } = Array.Empty<byte>();
}

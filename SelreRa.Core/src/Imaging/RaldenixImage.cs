namespace SelreRa.Core.Imaging;

/// <summary>
/// One decoded picture in BGRA32, rows <see cref="Stride"/> bytes apart.
/// </summary>
public readonly struct RaldenixImage
{
    public RaldenixImage(int width, int height, int stride, byte[] pixels)
    {
        Width = width;
        Height = height;
        Stride = stride;
        Pixels = pixels ?? Array.Empty<byte>();
    }

    public RaldenixImage(int width, int height, byte[] pixels)
        : this(width, height, width * 4, pixels)
    {
    }

    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public byte[] Pixels { get; }

    /// <summary>The same picture encoded for a Rec.709 video monitor, when one was made.</summary>
    public byte[]? VideoMonitorPixels { get; private init; }

    /// <summary>Where the picture came from, for display.</summary>
    public string? Source { get; private init; }

    public bool IsEmpty => Pixels is null || Width <= 0 || Height <= 0 || Pixels.Length < (long)Stride * Height;

    public Span<byte> RowSpan(int y) => Pixels.AsSpan(y * Stride, Stride);

    public RaldenixImage WithVideoMonitor(byte[]? pixels)
        => new(Width, Height, Stride, Pixels) { VideoMonitorPixels = pixels, Source = Source };

    public RaldenixImage WithSource(string? source)
        => new(Width, Height, Stride, Pixels) { VideoMonitorPixels = VideoMonitorPixels, Source = source };
}

using SelreRa.Core.Imaging;
using SkiaSharp;

namespace SelreRa.Core.QC;

/// <summary>Copies a BGRA32 <see cref="RaldenixImage"/> into a SkiaSharp bitmap.</summary>
public static class SkiaImageBridge
{
    /// <summary>An opaque BGRA8888 bitmap with the frame's pixels, or null for an empty frame.</summary>
    public static SKBitmap? ToSKBitmap(in RaldenixImage image)
    {
        if (image.IsEmpty || image.Width <= 0 || image.Height <= 0) return null;
        var bmp = new SKBitmap(new SKImageInfo(image.Width, image.Height, SKColorType.Bgra8888, SKAlphaType.Opaque));
        int rowBytes = bmp.RowBytes;
        int copy = image.Width * 4;
        unsafe
        {
            byte* dst = (byte*)bmp.GetPixels();
            for (int y = 0; y < image.Height; y++)
                image.RowSpan(y).Slice(0, copy).CopyTo(new Span<byte>(dst + (long)y * rowBytes, copy));
        }
        return bmp;
    }
}

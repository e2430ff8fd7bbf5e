using System;

namespace SelreRa.Core.Imaging;

/// <summary>
/// CPU reference for copying a <see cref="RaldenixImage"/> into a platform-locked
/// framebuffer surface whose row stride may exceed <c>width * 4</c>.
///
/// <para>
/// Handing it a full destination buffer <i>and</i> its row pitch is what lets the
/// pitch contract be exercised by plain unit tests with no renderer attached.
/// Stride-strip, no tonemap, no colour convert.
/// </para>
/// </summary>
public static class FramebufferBlit
{
    /// <summary>
    /// Copies <paramref name="source"/> into the top-left of a surface whose
    /// allocation is <paramref name="destinationRowBytes"/> × <paramref name="destinationHeight"/>,
    /// discarding any right-edge padding (<c>destinationRowBytes - source.Width * 4</c> bytes per row).
    /// </summary>
    public static void Copy(
        in RaldenixImage source,
        Span<byte> destination,
        int destinationRowBytes,
        int destinationHeight)
    {
        // Geometry is checked before the length check so a pitch narrower than a row or a wrong
        // height is reported as such, not as a short buffer.
        ValidateGeometry(source, destinationRowBytes, destinationHeight);

        // Computed in long so a large pitch times height cannot wrap to a small or negative int
        // and pass the length check.
        long requiredBytes = (long)destinationRowBytes * destinationHeight;
        if (destination.Length < requiredBytes)
        {
            throw new ArgumentException(
                $"destination buffer too small: {destination.Length} bytes < " +
                $"rowBytes {destinationRowBytes} x height {destinationHeight} ({requiredBytes})",
                nameof(destination));
        }

        CopyRows(source, destination, destinationRowBytes);
    }

    /// <summary>
    /// Pointer overload for native callers that have only a raw address, not a
    /// managed span: validates the address itself (a null destination throws
    /// <see cref="ArgumentException"/>) and that the destination surface is addressable as a
    /// <see cref="Span{T}"/>, then copies the rows.
    /// </summary>
    public static unsafe void Copy(
        in RaldenixImage source,
        IntPtr destination,
        int destinationRowBytes,
        int destinationHeight)
    {
        // A zero address means the surface was never locked; writing through it would fault inside
        // CopyRows.
        if (destination == IntPtr.Zero)
        {
            throw new ArgumentException(
                "destination address is null; the framebuffer was not locked",
                nameof(destination));
        }

        ValidateGeometry(source, destinationRowBytes, destinationHeight);

        long requiredBytes = (long)destinationRowBytes * destinationHeight;
        // A Span length is an int, so a surface over int.MaxValue bytes, such as pitch 65536 ×
        // height 40000, cannot be wrapped and is refused rather than truncated.
        if (requiredBytes > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(
                nameof(destinationHeight),
                destinationHeight,
                $"destination surface is {requiredBytes} bytes, which exceeds int.MaxValue " +
                "and cannot be addressed as a single Span");
        }

        // The span covers pitch × height, the whole locked allocation, so every row slice below
        // stays in range.
        var destinationSpan = new Span<byte>((void*)destination, (int)requiredBytes);
        CopyRows(source, destinationSpan, destinationRowBytes);
    }

    private static void CopyRows(in RaldenixImage source, Span<byte> destination, int destinationRowBytes)
    {
        // Four bytes per pixel; only these bytes are written per row, leaving the padding past
        // them untouched, e.g. width 1000 in pitch 4096 writes 4000 and skips 96.
        var rowCopyBytes = source.Width * 4;
        int height = source.Height;

        for (var row = 0; row < height; row++)
        {
            // Rows start at multiples of the destination pitch, not of the source width, which is
            // what strips the padding.
            var dstOffset = row * destinationRowBytes;

            source.RowSpan(row).CopyTo(destination.Slice(dstOffset, rowCopyBytes));
        }
    }

    private static void ValidateGeometry(in RaldenixImage source, int destinationRowBytes, int destinationHeight)
    {
        if (source.IsEmpty)
        {
            throw new ArgumentException(
                "source image is empty (null pixel buffer or non-positive dimensions)",
                nameof(source));
        }

        long sourceRowCopyBytes = (long)source.Width * 4;
        if (destinationRowBytes < sourceRowCopyBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(destinationRowBytes),
                destinationRowBytes,
                $"destination row pitch {destinationRowBytes} is smaller than one source row " +
                $"({source.Width} x 4 = {sourceRowCopyBytes} bytes)");
        }

        // Height must match exactly, not just be large enough, so a surface left over from an
        // earlier frame size is caught.
        if (destinationHeight != source.Height)
        {
            throw new ArgumentException(
                $"destination height {destinationHeight} does not equal source height {source.Height}; " +
                "the destination surface was not reallocated for the current frame size",
                nameof(destinationHeight));
        }
    }
}

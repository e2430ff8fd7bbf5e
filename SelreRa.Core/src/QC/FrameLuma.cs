/*
 * Converts a frame of 32-bit pixels into one luma byte per pixel, row by row, using integer BT.601
 * weights. Fill reads each row as packed uints, takes red, green and blue from bits 16, 8 and 0,
 * and ignores the top byte. FillRow handles 16 pixels per step with 128-bit vectors, then finishes
 * the rest with the scalar formula. FillScalarReference reads bytes 2, 1 and 0 directly, which
 * matches the packed layout on a little-endian machine.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using SelreRa.Core.Imaging;

namespace SelreRa.Core.QC;

public static class FrameLuma
{
    // BT.601 luma weights in 10-bit fixed point — must match the scalar version bit-for-bit.
    private const uint WeightR = 306, WeightG = 601, WeightB = 117;

    public static void Fill(in RaldenixImage frame, byte[] dest)
    {
        int w = frame.Width;
        int h = frame.Height;
        for (int y = 0; y < h; y++)
        {
            // Only the first w*4 bytes of each row are read, so any row padding is skipped; dest
            // must hold at least Width*Height bytes.
            ReadOnlySpan<uint> row = MemoryMarshal.Cast<byte, uint>(frame.RowSpan(y)[..(w * 4)]);
            FillRow(row, dest.AsSpan(y * w, w));
        }
    }

    private static void FillRow(ReadOnlySpan<uint> px, Span<byte> dst)
    {
        int i = 0;
        if (Vector128.IsHardwareAccelerated && px.Length >= 16)
        {
            ref uint src = ref MemoryMarshal.GetReference(px);
            ref byte outPtr = ref MemoryMarshal.GetReference(dst);
            for (; i <= px.Length - 16; i += 16)
            {
                Vector128<uint> lo0 = Luma(Vector128.LoadUnsafe(ref src, (nuint)i));
                Vector128<uint> lo1 = Luma(Vector128.LoadUnsafe(ref src, (nuint)(i + 4)));
                Vector128<uint> hi0 = Luma(Vector128.LoadUnsafe(ref src, (nuint)(i + 8)));
                Vector128<uint> hi1 = Luma(Vector128.LoadUnsafe(ref src, (nuint)(i + 12)));
                // The weights sum to 1024, so each lane is at most 255 (white: 1024*255 >> 10 =
                // 255), and both narrowing steps keep the value; the lane order keeps pixels i to
                // i+15 in sequence.
                var narrowed = Vector128.Narrow(Vector128.Narrow(lo0, lo1), Vector128.Narrow(hi0, hi1));
                Vector128.StoreUnsafe(narrowed, ref outPtr, (nuint)i);
            }
        }
        // This scalar loop handles leftover pixels, and whole rows that are shorter than 16 pixels
        // or run without acceleration.
        for (; i < px.Length; i++) dst[i] = Scalar(px[i]);
    }

    private static Vector128<uint> Luma(Vector128<uint> v)
    {
        var mask = Vector128.Create(255u);
        return (((v >> 16 & mask) * Vector128.Create(WeightR))
              + ((v >> 8  & mask) * Vector128.Create(WeightG))
              + ((v & mask) * Vector128.Create(WeightB))) >> 10;
    }

    private static byte Scalar(uint v)
    {
        uint r = (v >> 16) & 255, g = (v >> 8) & 255, b = v & 255;
        uint l = (WeightR * r + WeightG * g + WeightB * b) >> 10;
        return (byte)(l > 255 ? 255 : l);
    }

    internal static void FillScalarReference(in RaldenixImage frame, byte[] dest)
    {
        int w = frame.Width;
        for (int y = 0; y < frame.Height; y++)
        {
            var row = frame.RowSpan(y);
            int off = y * w;
            for (int x = 0; x < w; x++)
            {
                int r = row[x * 4 + 2];
                int g = row[x * 4 + 1];
                int b = row[x * 4];
                int l = (306 * r + 601 * g + 117 * b) >> 10;
                dest[off + x] = (byte)(l > 255 ? 255 : l);
            }
        }
    }
}

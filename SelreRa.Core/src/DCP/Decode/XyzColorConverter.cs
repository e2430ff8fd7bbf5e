using System.Runtime.CompilerServices;

namespace SelreRa.Core.DCP.Decode;

/// <summary>
/// DCI X'Y'Z' 12-bit (0-4095 per component) to display RGB.
///
/// Forward matrix (linear XYZ to linear sRGB):
///    R =  3.2404542*X + -1.5371385*Y + -0.4985314*Z
///    G = -0.9692660*X +  1.8760108*Y +  0.0415560*Z
///    B =  0.0556434*X + -0.2040259*Y +  1.0572252*Z
///
/// DCI EOTF: linear = (code/4095)^2.6 * 1.0910416666666667.
/// sRGB encode (IEC 61966-2.1):
///    v <= 0.0031308 -> 12.92*v
///    else            -> 1.055*v^(1/2.4) - 0.055
/// BT1886 encode: 2.4 flat.
///
/// Both encodes use 8-bit tables: exact Encode(v)*255 for v below LutCut, else a 65536-entry
/// (65535*v) table with the *255 rounding folded in, so Convert is table lookups.
/// </summary>
public static class XyzColorConverter
{
    /// <summary>Output display encoding.</summary>
    public enum Encoding
    {
        /// <summary>IEC sRGB OETF (12.92 linear segment + 1.055/2.4 gamma).</summary>
        Srgb,
        /// <summary>Pure 2.4 power.</summary>
        Bt1886,
    }

    // XYZ to sRGB matrix.
    private const double RX = 3.2404542, RY = -1.5371385, RZ = -0.4985314;
    private const double GX = -0.9692660, GY = 1.8760108, GZ = 0.0415560;
    private const double BX = 0.0556434, BY = -0.2040259, BZ = 1.0572252;
    private const double DciGamma = 2.6;
    /// <summary>
    /// At codeword 4095 the EOTF gives 1.0910416666666667 rather than 1.0, so bright pixels can
    /// exceed 1 after the matrix and are clipped when encoded.
    /// </summary>
    private const double DciWhitePointScale = 1.0910416666666667;
    private const int LutSize = 65536;
    /// <summary>
    /// Below this cut, one step of the 65535 table is large next to the value itself, and in sRGB
    /// it falls inside the linear 12.92 segment, so these values are encoded exactly rather than
    /// looked up.
    /// </summary>
    private const double LutCut = 0.003906309605554284;

    // DCI EOTF LUT: linear[code] = (code/4095)^2.6 * 1.0910416666666667, 4096 entries.
    private static readonly double[] EotfLut = BuildEotfLut();
    private static readonly byte[] SrgbLut = BuildLut(Encoding.Srgb);
    private static readonly byte[] Bt1886Lut = BuildLut(Encoding.Bt1886);
    private static readonly byte[] Bt16ToSrgbLut = BuildBt16ToSrgb();

    private static double[] BuildEotfLut()
    {
        var lut = new double[4096];
        // Example: code 2048 gives (2048/4095)^2.6 * 1.09104 ≈ 0.1799.
        for (int i = 0; i < 4096; i++) lut[i] = Math.Pow(i / 4095d, DciGamma) * DciWhitePointScale;
        return lut;
    }

    /// <summary>Linear [0,1] -> encoded [0,1] under the given encoding.</summary>
    public static double Encode(double v, Encoding e) =>
        e != Encoding.Bt1886
            ? v <= 0.0031308 ? 12.92 * v : 1.055 * Math.Pow(v, 1.0 / 2.4) - 0.055
            : Math.Pow(v, 1.0 / 2.4);   // Encoding.Bt1886

    // 65536-entry byte LUT: lut[i] = floor(255*Encode(i/65535) + 0.5).
    private static byte[] BuildLut(Encoding e)
    {
        var lut = new byte[LutSize];
        for (int i = 0; i < LutSize; i++) lut[i] = ToByte(Encode(i / 65535d, e));
        return lut;
    }

    // floor(v*255+0.5), v∈[0,1] -> 0-255.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static byte ToByte(double encoded) => (byte)Math.Floor(encoded * 255d + 0.5);

    //   v <= 0 / v >= 1   -> 0 / 255
    //   v in (0, LutCut)  -> exact Encode(v)*255
    //   otherwise         -> table lookup at round(65535*v)
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static byte EncodeByte(double v, Encoding e, byte[] lut)
    {
        // The matrix has negative coefficients, so out-of-gamut colours give negative or above-1
        // channels; these clip to 0 or 255 before any table index is formed.
        if (v <= 0) return 0;
        if (v >= 1) return 255;
        if (v < LutCut) return ToByte(Encode(v, e));
        // v is below 1 here, so the index stays at most 65535 and within the table.
        return lut[(int)(v * 65535d + 0.5)];
    }

    // v∈[0,1] -> 12-bit index round(4095*v), clamped to 0-4095.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int Code(float v)
    {
        // Adding 0.5 and truncating rounds half up for non-negative input; negatives truncate
        // toward zero and are caught by the clamp.
        int index = (int)(v * 4095f + 0.5f);
        return index < 0 ? 0
            : index > 4095 ? 4095
            : index;
    }

    /// <summary>One pixel: 8-bit encoded RGB under encoding (table lookups, no pow).</summary>
    public static (byte r, byte g, byte b) ConvertPixel(int x12, int y12, int z12, Encoding e = Encoding.Srgb)
    {
        // Callers must pass codewords within 0-4095; values outside throw IndexOutOfRangeException
        // from the EOTF table.
        byte[] lut = e == Encoding.Bt1886 ? Bt1886Lut : SrgbLut;
        // 12-bit codewords index the EOTF LUT.
        double xl = EotfLut[x12], yl = EotfLut[y12], zl = EotfLut[z12];
        return (EncodeByte(RX * xl + RY * yl + RZ * zl, e, lut),
                EncodeByte(GX * xl + GY * yl + GZ * zl, e, lut),
                EncodeByte(BX * xl + BY * yl + BZ * zl, e, lut));
    }

    /// <summary>Reference (non-LUT) path: exact EOTF → matrix → clamp to [0,1] → encoding → ×255.</summary>
    public static (double r, double g, double b) ReferencePixel(int x12, int y12, int z12, Encoding e = Encoding.Srgb)
    {
        // Unlike ConvertPixel, this returns unrounded 0-255 doubles so table output can be
        // compared against it.
        double C(double v) => Encode(Math.Clamp(v, 0d, 1d), e) * 255d;
        double xl = Math.Pow(x12 / 4095d, DciGamma) * DciWhitePointScale;
        double yl = Math.Pow(y12 / 4095d, DciGamma) * DciWhitePointScale;
        double zl = Math.Pow(z12 / 4095d, DciGamma) * DciWhitePointScale;
        return (C(RX * xl + RY * yl + RZ * zl), C(GX * xl + GY * yl + GZ * zl), C(BX * xl + BY * yl + BZ * zl));
    }

    /// <summary>One pixel: 16-bit encoded RGB (round(Encode*65535)).</summary>
    public static (ushort r, ushort g, ushort b) ConvertPixel16(int x12, int y12, int z12, Encoding e)
    {
        // Sixteen-bit output calls pow per channel instead of using a table, so it is slower than
        // ConvertPixel.
        ushort C(double v, Encoding d) => (ushort)Math.Floor(Encode(Math.Clamp(v, 0d, 1d), d) * 65535d + 0.5);
        // 12-bit codewords index the EOTF LUT (see ConvertPixel).
        double xl = EotfLut[x12], yl = EotfLut[y12], zl = EotfLut[z12];
        return (C(RX * xl + RY * yl + RZ * zl, e), C(GX * xl + GY * yl + GZ * zl, e), C(BX * xl + BY * yl + BZ * zl, e));
    }

    /// <summary>Full frame: XYZ float → 16-bit RGB48 (R,G,B order, little-endian per channel).</summary>
    public static byte[] ConvertToRgb48(XyzFrame frame, Encoding encoding)
    {
        ArgumentNullException.ThrowIfNull(frame);

        int width = frame.Width;
        int height = frame.Height;
        var pixels = frame.Pixels;
        var rgb = new byte[width * height * 2 * 3];
        Parallel.For(0, height, y =>
        {
            for (int x = 0; x < width; x++)
            {
                int srcIndex = (y * width + x) * 3;
                // Each pixel takes 6 bytes in the output against 3 floats in the source, so the
                // two indices advance at different strides.
                int dstIndex = (y * width + x) * 2 * 3;
                var (r, g, b) = ConvertPixel16(Code(pixels[srcIndex]), Code(pixels[srcIndex + 1]), Code(pixels[srcIndex + 2]), encoding);
                rgb[dstIndex + 0] = (byte)r;
                rgb[dstIndex + 1] = (byte)(r >> 8);
                rgb[dstIndex + 2] = (byte)g;
                rgb[dstIndex + 3] = (byte)(g >> 8);
                rgb[dstIndex + 4] = (byte)b;
                rgb[dstIndex + 5] = (byte)(b >> 8);
            }
        });
        return rgb;
    }

    // 16-bit Bt1886-encoded value → 8-bit sRGB: Encode(pow(v,2.4), Encoding.Srgb).
    private static byte[] BuildBt16ToSrgb()
    {
        var lut = new byte[LutSize];
        // Undoes the 2.4 power back to linear, then re-encodes as sRGB, so BT.1886 16-bit data is
        // shown with the sRGB curve.
        for (int i = 0; i < LutSize; i++)
            lut[i] = ToByte(Encode(Math.Pow(i / 65535d, 2.4), Encoding.Srgb));
        return lut;
    }

    // 16-bit → 8-bit with rounding.
    internal static byte Scale16To8(int v) => (byte)((v * 255 + 32767) / 65535);

    /// <summary>16-bit Bt1886 rgb48 → BGRA: sRGB-converted into <paramref name="srgb"/>, and, when given,
    /// the Bt1886 values scaled to 8 bits into <paramref name="bt1886"/>.</summary>
    public static void Rgb48Bt1886ToBgra(byte[] rgb48, int width, int height, byte[] srgb, byte[]? bt1886)
    {
        // srgb and the optional bt1886 buffer must hold at least width*height*4 bytes and rgb48
        // width*height*6; lengths are not checked.
        Parallel.For(0, height, y =>
        {
            for (int x = 0; x < width; x++)
            {
                int s = (y * width + x) * 6;
                int d = (y * width + x) * 4;
                int r = rgb48[s] | (rgb48[s + 1] << 8), g = rgb48[s + 2] | (rgb48[s + 3] << 8), b = rgb48[s + 4] | (rgb48[s + 5] << 8);
                // Channels are written B,G,R,A so the buffer is laid out as BGRA with alpha always
                // opaque.
                srgb[d] = Bt16ToSrgbLut[b]; srgb[d + 1] = Bt16ToSrgbLut[g]; srgb[d + 2] = Bt16ToSrgbLut[r]; srgb[d + 3] = 255;
                if (bt1886 != null)
                {
                    bt1886[d] = Scale16To8(b); bt1886[d + 1] = Scale16To8(g); bt1886[d + 2] = Scale16To8(r); bt1886[d + 3] = 255;
                }
            }
        });
    }

    /// <summary>16-bit Bt1886 rgb48 → 24-bit sRGB RGB.</summary>
    public static byte[] Rgb48Bt1886ToRgb24(byte[] rgb48, int width, int height)
    {
        var rgb = new byte[width * height * 3];
        for (int i = 0; i < width * height; i++)
            for (int c = 0; c < 3; c++)
                rgb[i * 3 + c] = Bt16ToSrgbLut[rgb48[i * 6 + c * 2] | (rgb48[i * 6 + c * 2 + 1] << 8)];
        return rgb;
    }

    /// <summary>Full frame: XYZ float → 24-bit RGB bytes.</summary>
    public static byte[] ConvertToRgb(XyzFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);

        int width = frame.Width;
        int height = frame.Height;
        var pixels = frame.Pixels;
        var rgb = new byte[width * height * 3];
        Parallel.For(0, height, y =>
        {
            int rowBase = y * width * 3;
            for (int x = 0; x < width; x++)
            {
                // Source and destination both use 3 values per pixel, so one index addresses the
                // float triplet and the byte triplet.
                int srcIndex = rowBase + x * 3;
                var (r, g, b) = ConvertPixel(Code(pixels[srcIndex]), Code(pixels[srcIndex + 1]), Code(pixels[srcIndex + 2]), Encoding.Srgb);
                rgb[srcIndex] = r;
                rgb[srcIndex + 1] = g;
                rgb[srcIndex + 2] = b;
            }
        });
        return rgb;
    }

    /// <summary>Full frame: XYZ float → 32-bit BGRA bytes.</summary>
    public static byte[] ConvertToBgra32(XyzFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);

        var bgra = new byte[frame.Width * frame.Height * 4];
        ConvertToBgra32(frame, bgra);
        return bgra;
    }

    /// <summary>Full frame: XYZ float → 32-bit BGRA bytes written into a caller-provided buffer (no allocation).</summary>
    public static void ConvertToBgra32(XyzFrame frame, byte[] dst, Encoding encoding = Encoding.Srgb)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(dst);

        int width = frame.Width;
        int height = frame.Height;
        var pixels = frame.Pixels;
        // A larger buffer is accepted; bytes past width*height*4 are left unchanged.
        if (dst.Length < width * height * 4)
            throw new ArgumentException("destination buffer too small", nameof(dst));

        Parallel.For(0, height, y =>
        {
            int srcRow = y * width * 3;
            int dstRow = y * width * 4;
            for (int x = 0; x < width; x++)
            {
                int srcIndex = srcRow + x * 3;
                int dstIndex = dstRow + x * 4;
                var (r, g, b) = ConvertPixel(Code(pixels[srcIndex]), Code(pixels[srcIndex + 1]), Code(pixels[srcIndex + 2]), encoding);
                dst[dstIndex + 0] = b;
                dst[dstIndex + 1] = g;
                dst[dstIndex + 2] = r;
                dst[dstIndex + 3] = 255;
            }
        });
    }
}

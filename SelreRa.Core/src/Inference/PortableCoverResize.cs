/*
 * Scales a BGRA32 frame so its shorter side equals the target size, aspect kept, with a separable
 * Catmull-Rom filter. Weights precomputes, per output pixel on one axis, the clamped source
 * indices and normalised weights. CatmullRom applies them across each row into a float buffer,
 * then down the columns, and Clamp turns the sums into bytes.
 */
using SelreRa.Core.Imaging;

namespace SelreRa.Core.Inference;

/// <summary>
/// Cover-resize of a BGRA32 frame in plain managed code: the frame is scaled, aspect kept, so
/// its smaller side equals the target size. The filter is Catmull-Rom (cubic, a = -0.5), widened
/// by the scale factor when shrinking so every source pixel contributes.
/// </summary>
internal static class PortableCoverResize
{
    internal static RaldenixImage CatmullRom(in RaldenixImage source, int targetSize)
    {
        // Empty input or a non-positive target gives back the source unchanged.
        if (source.IsEmpty || source.Width <= 0 || source.Height <= 0 || targetSize <= 0)
            return source;
        int w = source.Width, h = source.Height;
        int outW, outH;
        // Example: 1920x1080 at 256 takes the else branch, so outH = 256 and outW = round(1920 *
        // 256 / 1080) = 455; Max keeps a side from rounding to zero.
        if (w <= h)
        {
            outW = targetSize;
            outH = Math.Max(1, (int)Math.Round((double)h * targetSize / w));
        }
        else
        {
            outH = targetSize;
            outW = Math.Max(1, (int)Math.Round((double)w * targetSize / h));
        }

        // Horizontal pass into a float buffer of outW x h, then vertical into outW x outH.
        var (xIdx, xWt, xTaps) = Weights(w, outW);
        var (yIdx, yWt, yTaps) = Weights(h, outH);
        // Floats keep negative lobes and values above 255 until the final rounding; this buffer is
        // outW wide by h rows.
        var tmp = new float[outW * h * 4];
        for (int y = 0; y < h; y++)
        {
            // RowSpan honours the source stride, while the output is packed at outW * 4 bytes per
            // row.
            var row = source.RowSpan(y);
            int o = y * outW * 4;
            for (int x = 0; x < outW; x++, o += 4)
            {
                float b = 0, g = 0, r = 0, a = 0;
                int k0 = x * xTaps;
                for (int k = 0; k < xTaps; k++)
                {
                    float wt = xWt[k0 + k];
                    if (wt == 0f) continue;
                    int p = xIdx[k0 + k] * 4;
                    b += row[p] * wt; g += row[p + 1] * wt; r += row[p + 2] * wt; a += row[p + 3] * wt;
                }
                tmp[o] = b; tmp[o + 1] = g; tmp[o + 2] = r; tmp[o + 3] = a;
            }
        }

        var dst = new byte[outW * outH * 4];
        for (int y = 0; y < outH; y++)
        {
            int k0 = y * yTaps;
            int o = y * outW * 4;
            for (int x = 0; x < outW; x++, o += 4)
            {
                float b = 0, g = 0, r = 0, a = 0;
                for (int k = 0; k < yTaps; k++)
                {
                    float wt = yWt[k0 + k];
                    if (wt == 0f) continue;
                    int p = (yIdx[k0 + k] * outW + x) * 4;
                    b += tmp[p] * wt; g += tmp[p + 1] * wt; r += tmp[p + 2] * wt; a += tmp[p + 3] * wt;
                }
                dst[o] = Clamp(b); dst[o + 1] = Clamp(g); dst[o + 2] = Clamp(r); dst[o + 3] = Clamp(a);
            }
        }
        return new RaldenixImage(outW, outH, dst);
    }

    /// <summary>
    /// Cubic overshoot below 0 or above 255 is clamped, and other values round half up.
    /// </summary>
    private static byte Clamp(float v) => v <= 0f ? (byte)0 : v >= 255f ? (byte)255 : (byte)(v + 0.5f);

    private static float Kernel(double x)
    {
        const double A = -0.5;
        x = Math.Abs(x);
        if (x < 1) return (float)(((A + 2) * x - (A + 3)) * x * x + 1);
        if (x < 2) return (float)(((A * x - 5 * A) * x + 8 * A) * x - 4 * A);
        return 0f;
    }

    /// <summary>Per output pixel, the source indices and normalised weights of its taps.</summary>
    private static (int[] Idx, float[] Wt, int Taps) Weights(int inSize, int outSize)
    {
        double scale = (double)inSize / outSize;
        // Shrinking stretches the kernel by the scale: 1920 to 455 gives scale 4.22, support 8.44
        // source pixels and taps = 9 * 2 + 1 = 19. Enlarging keeps support 2 and 5 taps.
        double support = 2.0 * Math.Max(1.0, scale);
        double filterScale = Math.Max(1.0, scale);
        int taps = (int)Math.Ceiling(support) * 2 + 1;
        var idx = new int[outSize * taps];
        var wt = new float[outSize * taps];
        for (int i = 0; i < outSize; i++)
        {
            // This is the centre of output pixel i in source coordinates, matched against source
            // pixel centres at s + 0.5.
            double center = (i + 0.5) * scale;
            int first = (int)Math.Floor(center - support);
            double sum = 0;
            for (int k = 0; k < taps; k++)
            {
                int s = first + k;
                float v = Kernel((s + 0.5 - center) / filterScale);
                // Taps beyond either border reuse the edge pixel, so it is counted again with that
                // tap's weight.
                idx[i * taps + k] = Math.Clamp(s, 0, inSize - 1);
                wt[i * taps + k] = v;
                sum += v;
            }
            // Weights are scaled to sum to 1 so flat areas keep their value; the check avoids
            // dividing by zero.
            if (sum != 0)
                for (int k = 0; k < taps; k++) wt[i * taps + k] = (float)(wt[i * taps + k] / sum);
        }
        return (idx, wt, taps);
    }
}

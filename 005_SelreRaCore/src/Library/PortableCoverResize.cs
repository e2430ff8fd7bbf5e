using SelreRa.Core.Imaging;

namespace SelreRa.Core.Inference;

/// <summary>
/// The classifier's cover resize without a graphics library: the picture is scaled with a
/// Catmull-Rom kernel (widened when shrinking, so it averages instead of skipping pixels) until its
/// shorter side is the target size, and the centred target-size square of it is kept.
/// </summary>
public static class PortableCoverResize
{
    public static RaldenixImage CatmullRom(in RaldenixImage source, int targetSize)
    {
        if (targetSize <= 0) throw new ArgumentOutOfRangeException(nameof(targetSize));
        if (source.IsEmpty || source.Width <= 0 || source.Height <= 0) throw new ArgumentException("The picture is empty.", nameof(source));
        int w = source.Width, h = source.Height;
        double scale = (double)targetSize / Math.Min(w, h);
        double offX = (Math.Round(w * scale) - targetSize) / 2.0;
        double offY = (Math.Round(h * scale) - targetSize) / 2.0;

        var xTaps = Taps(w, scale, offX, targetSize);
        var yTaps = Taps(h, scale, offY, targetSize);

        // Horizontal pass over every source row, then vertical into the output.
        var mid = new float[h * targetSize * 4];
        for (int y = 0; y < h; y++)
        {
            var row = source.RowSpan(y);
            for (int x = 0; x < targetSize; x++)
            {
                var (first, weights) = xTaps[x];
                float b = 0, g = 0, r = 0, a = 0;
                for (int k = 0; k < weights.Length; k++)
                {
                    int p = (first + k) * 4;
                    float wk = weights[k];
                    b += row[p] * wk; g += row[p + 1] * wk; r += row[p + 2] * wk; a += row[p + 3] * wk;
                }
                int o = (y * targetSize + x) * 4;
                mid[o] = b; mid[o + 1] = g; mid[o + 2] = r; mid[o + 3] = a;
            }
        }
        var output = new byte[targetSize * targetSize * 4];
        for (int y = 0; y < targetSize; y++)
        {
            var (first, weights) = yTaps[y];
            for (int x = 0; x < targetSize; x++)
                for (int c = 0; c < 4; c++)
                {
                    float v = 0;
                    for (int k = 0; k < weights.Length; k++)
                        v += mid[((first + k) * targetSize + x) * 4 + c] * weights[k];
                    output[(y * targetSize + x) * 4 + c] = (byte)Math.Clamp((int)Math.Round(v), 0, 255);
                }
        }
        return new RaldenixImage(targetSize, targetSize, output);
    }

    /// <summary>For each output position, the first source index it reads and the normalised
    /// weights of the source pixels from there on (indices clamped to the edge).</summary>
    private static (int First, float[] Weights)[] Taps(int sourceLength, double scale, double offset, int count)
    {
        double support = 2.0 * Math.Max(1.0, 1.0 / scale);
        double stretch = Math.Max(1.0, 1.0 / scale);
        var taps = new (int, float[])[count];
        for (int i = 0; i < count; i++)
        {
            double centre = (i + offset + 0.5) / scale - 0.5;
            int lo = (int)Math.Floor(centre - support) + 1;
            int hi = (int)Math.Floor(centre + support);
            int first = Math.Clamp(lo, 0, sourceLength - 1);
            int last = Math.Clamp(hi, 0, sourceLength - 1);
            var weights = new float[last - first + 1];
            double sum = 0;
            for (int j = lo; j <= hi; j++)
            {
                double wj = Kernel((j - centre) / stretch);
                weights[Math.Clamp(j, 0, sourceLength - 1) - first] += (float)wj;
                sum += wj;
            }
            if (sum != 0)
                for (int k = 0; k < weights.Length; k++) weights[k] = (float)(weights[k] / sum);
            taps[i] = (first, weights);
        }
        return taps;
    }

    /// <summary>The Catmull-Rom cubic (a = -0.5).</summary>
    private static double Kernel(double x)
    {
        x = Math.Abs(x);
        if (x < 1) return 1.5 * x * x * x - 2.5 * x * x + 1;
        if (x < 2) return -0.5 * x * x * x + 2.5 * x * x - 4 * x + 2;
        return 0;
    }
}

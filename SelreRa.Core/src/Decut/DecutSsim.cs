/*
 * Scores how alike two grayscale byte images of equal size are by averaging the SSIM of every
 * 11×11 window, moved one pixel at a time. An image narrower or shorter than a window is scored as
 * one window covering all of it. SingleWindow computes means, population variances and covariance
 * in two passes over a row-major buffer.
 */
namespace SelreRa.Core.Decut;

/// <summary>
/// Global single-scale grayscale SSIM. Mirrors computeSSIM in decut.ts.
/// 11×11 uniform windows, K1=0.01, K2=0.03, L=255.
/// </summary>
public static class DecutSsim
{
    private const int Window = 11;
    private const double L = 255.0;
    /// <summary>
    /// These work out to C1 = 6.5025 and C2 = 58.5225.
    /// </summary>
    private const double C1 = (0.01 * L) * (0.01 * L);
    private const double C2 = (0.03 * L) * (0.03 * L);

    public static double Compute(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b, int width, int height)
    {
        if (a.Length != b.Length)
            throw new ArgumentException($"computeSSIM: buffer length mismatch: a={a.Length}, b={b.Length}");
        // Both buffers must hold exactly width × height bytes, one per pixel, row by row.
        if (a.Length != width * height)
            throw new ArgumentException($"computeSSIM: buffer size does not match dimensions: expected {width * height}, got {a.Length}");

        if (width < Window || height < Window)
            return SingleWindow(a, b, 0, 0, width, height, width);

        double sum = 0;
        int count = 0;
        int yEnd = height - Window;
        int xEnd = width - Window;
        // The window count is (width − 10) × (height − 10), so a 20×15 image gives 10 × 5 = 50
        // windows.
        for (int y = 0; y <= yEnd; y++)
        {
            for (int x = 0; x <= xEnd; x++)
            {
                sum += SingleWindow(a, b, x, y, Window, Window, width);
                count++;
            }
        }
        return sum / Math.Max(1, count);
    }

    private static double SingleWindow(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b, int x0, int y0, int winW, int winH, int rowStride)
    {
        int n = winW * winH;
        double sumA = 0, sumB = 0;
        for (int dy = 0; dy < winH; dy++)
        {
            int baseIdx = (y0 + dy) * rowStride + x0;
            for (int dx = 0; dx < winW; dx++)
            {
                sumA += a[baseIdx + dx];
                sumB += b[baseIdx + dx];
            }
        }
        double muA = sumA / n;
        double muB = sumB / n;

        double varA = 0, varB = 0, cov = 0;
        for (int dy = 0; dy < winH; dy++)
        {
            int baseIdx = (y0 + dy) * rowStride + x0;
            for (int dx = 0; dx < winW; dx++)
            {
                double dA = a[baseIdx + dx] - muA;
                double dB = b[baseIdx + dx] - muB;
                varA += dA * dA;
                varB += dB * dB;
                cov += dA * dB;
            }
        }
        varA /= n;
        varB /= n;
        cov /= n;

        double numerator = (2 * muA * muB + C1) * (2 * cov + C2);
        double denominator = (muA * muA + muB * muB + C1) * (varA + varB + C2);
        // Identical windows give exactly 1, since the numerator and denominator then match.
        return numerator / denominator;
    }
}

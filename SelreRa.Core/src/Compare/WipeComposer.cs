using SelreRa.Core.Imaging;

namespace SelreRa.Core.Compare;

/// <summary>
/// Renders a wipe/mix/difference frame from two images. Normalized coordinates
/// are the protocol, so the same parameters give the same frame.
/// </summary>
public static class WipeComposer
{
    /// <summary>Whether output pixel (x, y) of a w x h frame takes the second image's pixel.</summary>
    public static bool ShowsSecond(WipeParams p, int x, int y, int w, int h)
    {
        // Pixel centers, not corners: for w = 4, x = 0 maps to 0.125 and x = 3 to 0.875, so X =
        // 0.5 splits two and two.
        double nx = (x + 0.5) / w, ny = (y + 0.5) / h;
        // Horizontal and Vertical include the rule itself (>=), so a pointer at 0 shows the second
        // image everywhere.
        return p.Mode switch
        {
            WipeMode.Horizontal => nx >= p.X,
            WipeMode.Vertical => ny >= p.Y,
            WipeMode.Diagonal => (x + 0.5 - p.X * w) + (y + 0.5 - p.Y * h) >= 0,
            WipeMode.Box => Math.Abs(nx - p.X) <= p.BoxSize / 2 && Math.Abs(ny - p.Y) <= p.BoxSize / 2,
            WipeMode.VenetianBlind => (ny * p.Bands) % 1 < p.Ratio,
            WipeMode.Checkerboard => ((int)(nx * p.Bands) + (int)(ny * p.Bands * h / w)) % 2 == 1,
            _ => false, // None never shows; Mix/Difference are per-pixel math, not a switch
        };
    }

    /// <summary>Preview-size frame for the current parameters, four bytes per pixel.</summary>
    public static byte[] Compose(RaldenixImage? a, RaldenixImage? b, int width, int height, WipeParams p)
    {
        // Four bytes per pixel, alpha always 255; width * height * 4 is int arithmetic, so very
        // large frames overflow.
        var px = new byte[width * height * 4];
        // Swap only exchanges the sources; every mode then treats first and second the same way.
        var first = p.Swap ? b : a;
        var second = p.Swap ? a : b;
        // Each image is center-fit into the output on its own, so a slightly different
        // size or framing does not shear the compare; averaging 1-3 source pixels per
        // output pixel keeps the downsize from aliasing.
        var fitA = new Fit(first, width, height);
        var fitB = new Fit(second, width, height);
        // A negative gain is held at zero, which turns Difference black rather than inverting it.
        double gain = Math.Max(0, p.Gain);
        // Mix takes its weight from X (the handle), the other modes from Ratio; clamped so the
        // blend never leaves 0-1.
        double w = Math.Clamp(p.Mode == WipeMode.Mix ? p.X : p.Ratio, 0, 1);
        // Rows write disjoint slices of px, so the parallel loop needs no locking.
        Parallel.For(0, height, y =>
        {
            for (int x = 0; x < width; x++)
            {
                int o = (y * width + x) * 4;
                (int r, int g, int bl) = p.Mode switch
                {
                    WipeMode.None => fitA.At(x, y),
                    WipeMode.Mix => Blend(fitA.At(x, y), fitB.At(x, y), w),
                    WipeMode.Difference => Diff(fitA.At(x, y), fitB.At(x, y), gain),
                    _ => ShowsSecond(p, x, y, width, height) ? fitB.At(x, y) : fitA.At(x, y),
                };
                // Channels are stored in source order, unconverted; Blend and Diff never leave
                // 0-255, so the casts do not wrap.
                px[o] = (byte)r;
                px[o + 1] = (byte)g;
                px[o + 2] = (byte)bl;
                px[o + 3] = 255;
            }
        });
        return px;
    }

    /// <summary>
    /// w = 0 gives a, w = 1 gives b; truncation rather than rounding, e.g. 0.5 of 100 and 201 gives
    /// 150.
    /// </summary>
    private static (int, int, int) Blend((int, int, int) a, (int, int, int) b, double w) =>
        ((int)(a.Item1 * (1 - w) + b.Item1 * w), (int)(a.Item2 * (1 - w) + b.Item2 * w), (int)(a.Item3 * (1 - w) + b.Item3 * w));

    // Per channel, boosted and capped at white.
    private static (int, int, int) Diff((int, int, int) a, (int, int, int) b, double gain) =>
        ((int)Math.Min(255, Math.Abs(a.Item1 - b.Item1) * gain),
         (int)Math.Min(255, Math.Abs(a.Item2 - b.Item2) * gain),
         (int)Math.Min(255, Math.Abs(a.Item3 - b.Item3) * gain));

    /// <summary>An image mapped into the output at its aspect ratio, averaged per pixel.</summary>
    private readonly struct Fit
    {
        public readonly int W, H;
        public readonly double Scale, Ox, Oy;
        public readonly byte[]? Px;
        public readonly int Stride;

        public Fit(RaldenixImage? img, int outW, int outH)
        {
            // A null or empty image gives a Fit that reads black everywhere, so a missing side
            // still composes.
            if (img is not { IsEmpty: false } im) { W = H = 0; Scale = 1; Ox = Oy = 0; Px = null; Stride = 0; return; }
            W = im.Width;
            H = im.Height;
            Px = im.Pixels;
            Stride = im.Stride;
            // Smaller of the two ratios keeps the aspect: 1920x800 into 960x540 gives 0.5, a
            // 960x400 image with Oy = 70.
            Scale = Math.Min((double)outW / W, (double)outH / H);
            Ox = (outW - W * Scale) / 2;
            Oy = (outH - H * Scale) / 2;
        }

        public (int, int, int) At(int x, int y)
        {
            if (Px is null) return (0, 0, 0);
            // [sx, ex) is the source span covered by output pixel x; its width is 1 / Scale.
            double sx = (x - Ox) / Scale, sy = (y - Oy) / Scale;
            double ex = (x + 1 - Ox) / Scale, ey = (y + 1 - Oy) / Scale;
            // Letterbox: past the image's own edges stays black, as in a player.
            if (ex <= 0 || ey <= 0 || sx >= W || sy >= H) return (0, 0, 0);
            // Samples per axis follow the span, rounded and held to 1-3: at Scale 0.5 two per
            // axis, four in all; upscaling takes one.
            int nx = Math.Clamp((int)Math.Round(ex - sx), 1, 3), ny = Math.Clamp((int)Math.Round(ey - sy), 1, 3);
            long sr = 0, sg = 0, sb = 0;
            int n = 0;
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                {
                    // Samples sit at the centers of equal sub-spans; clamping keeps edge pixels
                    // that straddle the border inside the image.
                    int sxi = Math.Clamp((int)(sx + (i + 0.5) * (ex - sx) / nx), 0, W - 1);
                    int syi = Math.Clamp((int)(sy + (j + 0.5) * (ey - sy) / ny), 0, H - 1);
                    int o = syi * Stride + sxi * 4;
                    sr += Px[o]; sg += Px[o + 1]; sb += Px[o + 2]; n++;
                }
            return ((int)(sr / n), (int)(sg / n), (int)(sb / n));
        }
    }
}

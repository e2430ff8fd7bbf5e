using SelreRa.Core.Imaging;

namespace SelreRa.Core.Scopes;

/// <summary>
/// Hue-centred qualification (Resolve Color Warper, monitor jockeys). A
/// cyclic range around a centre hue, softened at the edges; the waveform
/// dims outside it so only the selected colours read and the reference
/// keeps its bearings. Also builds the hue histogram the range
/// is picked from.
/// </summary>
public static class HueQualifier
{
    /// <summary>
    /// One bin per whole degree, so a hue of 359.9 still lands in the last bin.
    /// </summary>
    public const int Bins = 360;

    /// <summary>Hue (degrees) and saturation (0–1 chroma magnitude) per RGB
    /// pixel under a matrix.</summary>
    static (double Hue, double Sat) Of(int r, int g, int b, double kr, double kb, double cbS, double crS)
    {
        // The weights sum to 1, so green takes the remainder. For example, Rec.709's 0.2126 and
        // 0.0722 leave 0.7152.
        double kg = 1 - kr - kb;
        double y   = (kr * r + kg * g + kb * b) / 255;
        // Scaling by 1/(2(1−kb)) maps pure blue to Cb = +0.5, so both chroma axes span −0.5..+0.5.
        double cbv = (b / 255.0 - y) * cbS;
        double crv = (r / 255.0 - y) * crS;
        // Atan2 returns −180..180 with Cb as the x axis. Negative results are wrapped so that hue
        // always lies in 0..360.
        double hue = Math.Atan2(crv, cbv) * 180 / Math.PI;
        if (hue < 0) hue += 360;
        return (hue, Math.Sqrt(cbv * cbv + crv * crv));
    }

    /// <summary>How much a hue/saturation pair passes a range, 0–1.</summary>
    public static double Weight(double hue, double sat, HueRange r)
    {
        if (r.IsAll) return 1;
        if (sat < r.MinSat) return 0;
        // This is the shortest cyclic distance to the centre, 0..180. For example, a hue of 350
        // against a centre of 10 gives 20, not 340.
        double d = Math.Abs(HueRange.Norm(hue - r.Centre + 180) - 180);
        double half = r.Width / 2;
        if (d <= half) return 1;
        // Past the hard half-width the weight falls linearly to 0 across Soft degrees. With a
        // width of 40 and a Soft of 10, d = 25 gives 0.5.
        return r.Soft > 0 && d < half + r.Soft ? 1 - (d - half) / r.Soft : 0;
    }

    /// <summary>Hue histogram (pixels below minSat don't vote),
    /// 1 degree per bin.</summary>
    public static uint[] Histogram(RaldenixImage img, ScopeInterpretation interp,
                                   double minSat = 0.04, int rowStep = 1)
    {
        var hist = new uint[Bins];
        if (img.IsEmpty) return hist;
        var (kr, _, kb) = interp.Weights;
        // These scales must match the ones in Of, so that saturation thresholds mean the same
        // thing in every caller.
        double cbS = 1d / (2 * (1 - kb)), crS = 1d / (2 * (1 - kr));
        var px = img.Pixels; int st = img.Stride;
        for (int y = 0; y < img.Height; y += Math.Max(1, rowStep))
            for (int x = 0; x < img.Width; x++)
            {
                // Pixels are 4 bytes in B, G, R, A order, so R is at +2 and B at +0.
                int i = y * st + x * 4;
                var (hue, sat) = Of(px[i + 2], px[i + 1], px[i], kr, kb, cbS, crS);
                if (sat < minSat) continue;
                // The Min guards against a hue that rounds up to exactly 360.
                hist[Math.Min(359, (int)hue)]++;
            }
        return hist;
    }

    /// <summary>Fraction of the frame inside a range (soft-edged) —
    /// what the colorist reads before pulling the key.</summary>
    public static double Coverage(RaldenixImage img, ScopeInterpretation interp, HueRange range,
                                  int rowStep = 2)
    {
        if (img.IsEmpty) return 0;
        var (kr, _, kb) = interp.Weights;
        double cbS = 1d / (2 * (1 - kb)), crS = 1d / (2 * (1 - kr));
        double sum = 0; long n = 0;
        var px = img.Pixels; int st = img.Stride;
        // By default every second row is sampled. Coverage is an average, so skipping rows changes
        // only its precision.
        for (int y = 0; y < img.Height; y += Math.Max(1, rowStep))
            for (int x = 0; x < img.Width; x++)
            {
                int i = y * st + x * 4;
                var (hue, sat) = Of(px[i + 2], px[i + 1], px[i], kr, kb, cbS, crS);
                sum += Weight(hue, sat, range);
                n++;
            }
        // Pixels below the saturation floor count toward n with weight 0, so grey areas lower the
        // fraction.
        return n == 0 ? 0 : sum / n;
    }

    /// <summary>The frame as HxS reads it: in-range pixels keep their
    /// colour, the rest go to a dim luma matte — so the bearings
    /// survive and normal footage stays presentable.</summary>
    public static byte[] Mask(RaldenixImage img, int width, int height, ScopeInterpretation interp,
                              HueRange range, ScopeRgb background,
                              ScopeWindow? window = null, double dim = .22)
    {
        var win = window ?? ScopeWindow.Full;
        var px = new byte[width * height * 4];
        // Every pixel is filled with the background first, so any letterbox or pillarbox margin
        // left by the fit keeps that colour.
        for (int i = 0; i < px.Length; i += 4)
        {
            px[i] = background.B; px[i + 1] = background.G; px[i + 2] = background.R; px[i + 3] = 255;
        }
        if (img.IsEmpty) return px;
        // This is a uniform fit scale, so the image keeps its aspect ratio inside width by height.
        double s = Math.Min((double)width / img.Width, (double)height / img.Height);
        int dw = Math.Max(1, (int)(img.Width * s)), dh = Math.Max(1, (int)(img.Height * s));
        int ox = (width - dw) / 2, oy = (height - dh) / 2;
        var (kr, kg, kb) = interp.Weights;
        double cbS = 1d / (2 * (1 - kb)), crS = 1d / (2 * (1 - kr));
        var src = img.Pixels; int st = img.Stride;

        Parallel.For(0, dh, y =>
        {
            // Display row 0 is the top, so (dh−1−y) flips the row before it is mapped through the
            // window. Window Y runs upward from the bottom of the source.
            int sy = Math.Clamp((int)((1 - (win.Y0 + ((dh - 1 - y) + .5) / dh * win.DY)) * img.Height), 0, img.Height - 1);
            for (int x = 0; x < dw; x++)
            {
                int sx = Math.Clamp((int)((win.X0 + (x + .5) / dw * win.DX) * img.Width), 0, img.Width - 1);
                int i = sy * st + sx * 4;
                int b = src[i], g = src[i + 1], r = src[i + 2];
                var (hue, sat) = Of(r, g, b, kr, kb, cbS, crS);
                double w = Weight(hue, sat, range);
                // The luma here is in 0..255, not 0..1, and is scaled by dim. With the default
                // 0.22, white becomes about 56.
                double luma = (kr * r + kg * g + kb * b) * dim;
                int o = ((y + oy) * width + x + ox) * 4;
                // This linear blend means weight 1 keeps the source colour, weight 0 gives the dim
                // matte, and soft edges fall between.
                px[o]     = (byte)(b * w + luma * (1 - w));
                px[o + 1] = (byte)(g * w + luma * (1 - w));
                px[o + 2] = (byte)(r * w + luma * (1 - w));
            }
        });
        return px;
    }
}

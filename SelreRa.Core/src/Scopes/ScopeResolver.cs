using System;
using System.Collections.Generic;
using SelreRa.Core.Imaging;

namespace SelreRa.Core.Scopes;

/// <summary>
/// Turns the histograms held in a <see cref="ScopeFrame"/> into BGRA bitmaps.
/// </summary>
public static class ScopeResolver
{
    /// <summary>
    /// Maps a normalised count to a 0–1 brightness; zero or negative counts stay black so empty
    /// cells never glow.
    /// </summary>
    public static double Brightness(double t, ScopeRenderOptions o)
    {
        if (t <= 0) return 0;
        // Gain is floored at 0.01 so a zero or negative setting cannot flatten the log curve or
        // divide by zero in its denominator.
        var g = Math.Max(0.01, o.Gain);
        double b = o.Curve switch
        {
            ScopeCurve.Linear => t * g * 8,
            ScopeCurve.Sqrt => Math.Sqrt(t * g) * 1.5,
            _ => Math.Log(1 + 2000 * g * t) / Math.Log(1 + 2000 * g)
        };
        // Non-linear curves get a floor so a single sample is still visible; linear is left strict
        // so faint detail can vanish on purpose.
        if (o.Curve != ScopeCurve.Linear) b = Math.Max(b, o.MinVisible);
        return Math.Clamp(b, 0, 1);
    }

    /// <summary>Level under a pixel row. At 256 rows or more the two neighbouring bins are
    /// interpolated; on shorter screens the brightest bin within the row's span is taken.</summary>
    private static double LevelValue(uint[] wave, int colBase, int y, int height)
    {
        // A one-row surface has no level span, so it shows level 0 of the column.
        if (height <= 1) return wave[colBase];
        // Row 0 is the top, so it maps to level 255; for height 256, row 255 maps to level 0.
        double level = (height - 1 - y) * 255.0 / (height - 1);
        if (height >= 256)
        {
            int i0 = (int)level, i1 = Math.Min(255, i0 + 1);
            double frac = level - i0;
            return wave[colBase + i0] * (1 - frac) + wave[colBase + i1] * frac;
        }
        // Each row covers 255/(height-1) levels; for height 128 that is about 2 levels, so the
        // window is about ±1 level around the row's level.
        double half = 255.0 / (height - 1) / 2.0;
        int lo = Math.Max(0, (int)Math.Ceiling(level - half));
        int hi = Math.Min(255, (int)Math.Floor(level + half));
        // Rounding can leave an empty window; it falls back to the nearest single level.
        if (hi < lo) lo = hi = (int)Math.Round(level);
        uint max = 0;
        for (int v = lo; v <= hi; v++)
            if (wave[colBase + v] > max) max = wave[colBase + v];
        return max;
    }

    /// <summary>Cell range [i0, i1] covering the interval [a, b]; an interval of one cell or less
    /// collapses to the cell at its centre.</summary>
    private static void CellRange(double a, double b, int n, out int i0, out int i1)
    {
        if (b - a <= 1)
        {
            // Clamping keeps the index inside [0, n-1] even when a panned window reaches past the
            // data.
            i0 = i1 = Math.Clamp((int)Math.Floor((a + b) / 2), 0, n - 1);
            return;
        }
        i0 = Math.Clamp((int)Math.Floor(a), 0, n - 1);
        // b is exclusive, so [2.0, 5.0] gives cells 2..4; i1 is never below i0.
        i1 = Math.Clamp((int)Math.Ceiling(b) - 1, i0, n - 1);
    }

    /// <summary>Value over the [lb, lt) level interval. An interval of one bin or less is
    /// interpolated between the two bins around its centre; a wider one takes its brightest bin.</summary>
    private static double LevelSpan(uint[] wave, int colBase, double lb, double lt)
    {
        if (lt - lb <= 1)
        {
            // Bin v's centre sits at v + 0.5, so the 0.5 is removed before choosing the two bins
            // either side.
            double c = (lb + lt) / 2 - 0.5;
            int i0 = Math.Clamp((int)Math.Floor(c), 0, 255);
            int i1 = Math.Min(255, i0 + 1);
            double frac = Math.Clamp(c - i0, 0, 1);
            return wave[colBase + i0] * (1 - frac) + wave[colBase + i1] * frac;
        }
        int a = Math.Clamp((int)Math.Floor(lb), 0, 255);
        int b = Math.Clamp((int)Math.Ceiling(lt) - 1, a, 255);
        uint max = 0;
        for (int v = a; v <= b; v++)
            if (wave[colBase + v] > max) max = wave[colBase + v];
        return max;
    }

    private static byte[] Fill(int w, int h, ScopeRgb bg)
    {
        // Alpha is forced opaque so later additive writes only need to touch B, G and R.
        var px = new byte[w * h * 4];
        for (int i = 0; i < w * h; i++)
        {
            px[i * 4] = bg.B;
            px[i * 4 + 1] = bg.G;
            px[i * 4 + 2] = bg.R;
            px[i * 4 + 3] = 255;
        }
        return px;
    }

    private static void Add(byte[] px, int o, double bright, ScopeRgb tint)
    {
        // Addition saturates at 255 so overlapping traces turn white instead of wrapping around.
        px[o] = (byte)Math.Min(255, px[o] + tint.B * bright);
        px[o + 1] = (byte)Math.Min(255, px[o + 1] + tint.G * bright);
        px[o + 2] = (byte)Math.Min(255, px[o + 2] + tint.R * bright);
    }

    /// <summary>Waveform: each trace shows the levels present in each source column and is
    /// tinted so overlaps read as brighter rather than hidden.</summary>
    public static byte[] Waveform(ScopeFrame f, int width, int height,
        IReadOnlyList<(ScopeChannels Channel, ScopeRgb Tint)> traces, ScopeRgb background,
        ScopeRenderOptions o, ScopeWindow? window = null)
    {
        var win = window ?? ScopeWindow.Full;
        var px = Fill(width, height, background);
        // An empty frame still returns a filled background of the requested size.
        if (f.Columns == 0 || f.RowsPerColumn == 0) return px;
        // Average samples per source column, floored at 1, so brightness is normalised per column
        // rather than by total sample count.
        double perCol = Math.Max(1, (double)f.Stats.Samples / f.Columns);
        foreach (var (ch, tint) in traces)
        {
            if (!f.Wave.TryGetValue(ch, out var wave)) continue;
            for (int x = 0; x < width; x++)
            {
                double c0 = (win.X0 + (double)x / width * win.DX) * f.Columns;
                double c1 = (win.X0 + (double)(x + 1) / width * win.DX) * f.Columns;
                // A screen column covering less than one source column is an interpolation point,
                // not a cell — so the windowed range collapses and the two bins either side of the
                // column centre are interpolated for the level read below.
                bool magnified = c1 - c0 <= 1;
                // Only one pair of indices is used: lo/hi/frac when magnified, i0/i1 otherwise.
                int i0 = 0, i1 = 0, lo = 0, hi = 0;
                double frac = 0;
                if (magnified)
                {
                    double c = (c0 + c1) / 2 - 0.5;
                    lo = Math.Clamp((int)Math.Floor(c), 0, f.Columns - 1);
                    hi = Math.Min(f.Columns - 1, lo + 1);
                    frac = Math.Clamp(c - lo, 0, 1);
                }
                else CellRange(c0, c1, f.Columns, out i0, out i1);
                for (int y = 0; y < height; y++)
                {
                    // Level interval covered by this row on the 0–256 bin scale, so a screen taller
                    // than the histogram still finds a sample in every row.
                    double yl = (win.Y0 + (double)(height - 1 - y) / height * win.DY) * 256.0;
                    double yh = (win.Y0 + (double)(height - y) / height * win.DY) * 256.0;
                    double v = 0;
                    if (magnified)
                        v = LevelSpan(wave, lo * 256, yl, yh) * (1 - frac) + LevelSpan(wave, hi * 256, yl, yh) * frac;
                    else
                        for (int s = i0; s <= i1; s++)
                            v = Math.Max(v, LevelSpan(wave, s * 256, yl, yh));
                    // Rows with no samples are skipped so the background stays untouched.
                    if (v <= 0) continue;
                    Add(px, (y * width + x) * 4, Brightness(v / perCol, o), tint);
                }
                if (o.Envelope)
                {
                    // The envelope reads the same source columns the trace used for this screen
                    // column.
                    int s0 = magnified ? lo : i0, s1 = magnified ? hi : i1;
                    int envLo = -1, envHi = -1;
                    for (int s = s0; s <= s1; s++)
                        for (int v = 0; v < 256; v++)
                            if (wave[s * 256 + v] > 0) { if (envLo < 0 || v < envLo) envLo = v; if (v > envHi) envHi = v; }
                    foreach (int v in new[] { envLo, envHi })
                    {
                        if (v < 0) continue;
                        // The envelope is a level, so it is placed by value rather than snapped to
                        // a source cell — otherwise it stairsteps exactly like the trace.
                        double lvl = (v + 0.5) / 256.0;
                        // A level is placed by its value within the window, so envelope points
                        // outside a zoomed window are dropped by the next check.
                        int y = height - 1 - (int)Math.Floor((lvl - win.Y0) / win.DY * height);
                        if (y < 0 || y >= height) continue;
                        int off = (y * width + x) * 4;
                        // Fixed 0.6 weight so the envelope stays visible on top of a saturated
                        // trace.
                        px[off] = (byte)Math.Min(255, px[off] + tint.B * 0.6);
                        px[off + 1] = (byte)Math.Min(255, px[off + 1] + tint.G * 0.6);
                        px[off + 2] = (byte)Math.Min(255, px[off + 2] + tint.R * 0.6);
                    }
                }
            }
        }
        return px;
    }

    /// <summary>Sums two renders channel by channel, saturating at white, plus a ground colour.</summary>
    public static byte[] Combine(byte[] a, byte[] b, ScopeRgb ground)
    {
        var r = new byte[a.Length];
        // a and b must be the same size; the result follows a's length and always has opaque
        // alpha.
        for (int i = 0; i < a.Length; i += 4)
        {
            r[i] = (byte)Math.Min(255, a[i] + b[i] + ground.B);
            r[i + 1] = (byte)Math.Min(255, a[i + 1] + b[i + 1] + ground.G);
            r[i + 2] = (byte)Math.Min(255, a[i + 2] + b[i + 2] + ground.R);
            r[i + 3] = 255;
        }
        return r;
    }

    /// <summary>RGB parade: one panel per channel rather than a single luma trace.</summary>
    public static byte[] Parade(ScopeFrame f, int width, int height,
        IReadOnlyList<(ScopeChannels Channel, ScopeRgb Tint)> panels, ScopeRgb background,
        ScopeRenderOptions o, int gap = 2, ScopeWindow? window = null)
    {
        var px = Fill(width, height, background);
        // With no panels n is 1 so the width arithmetic stays valid, and a blank background is
        // returned.
        int n = Math.Max(1, panels.Count);
        // Integer division can leave a few unused columns at the right edge; for width 100, 3
        // panels and a gap of 2, each panel is 32 wide.
        int panelW = Math.Max(1, (width - gap * (n - 1)) / n);
        for (int i = 0; i < panels.Count; i++)
        {
            // Each panel is rendered at panel width with the same window, so the zoom and pan
            // match across panels.
            var panel = Waveform(f, panelW, height, new[] { panels[i] }, background, o, window);
            int x0 = i * (panelW + gap);
            for (int y = 0; y < height; y++)
                Buffer.BlockCopy(panel, y * panelW * 4, px, (y * width + x0) * 4, panelW * 4);
        }
        return px;
    }

    public static byte[] Vectorscope(ScopeFrame f, int size, ScopeRgb background,
        ScopeRenderOptions o, ScopeRgb? monoTint = null, ScopeWindow? window = null)
        => Vectorscope(f, size, size, background, o, monoTint, window);

    /// <summary>A non-square surface (width != height) scales the two axes independently.</summary>
    public static byte[] Vectorscope(ScopeFrame f, int width, int height, ScopeRgb background,
        ScopeRenderOptions o, ScopeRgb? monoTint = null, ScopeWindow? window = null)
    {
        var win = window ?? ScopeWindow.Full;
        // The vectorscope histogram is a CN×CN grid stored row by row.
        const int CN = 512;
        var px = Fill(width, height, background);
        if (f.Vector == null || f.Stats.Samples == 0) return px;
        var (wr, wg, wb) = f.Interpretation.Weights;
        double gain = Math.Max(0.01, o.Gain);
        // Sample counts are rescaled by the samples accumulated, so the brightness curve does not
        // shift with how many frames have been added to the histogram.
        double perPixel = 100000.0 / f.Stats.Samples;
        for (int py = 0; py < height; py++)
        {
            double ySt = win.Y0 + (double)(height - py) / height * win.DY;
            double ySb = win.Y0 + (double)(height - 1 - py) / height * win.DY;
            // Rows wholly outside the unit square are skipped instead of clamped, so panning past
            // the edge shows background.
            if (ySt <= 0 || ySb >= 1) continue;
            // The plot is inverted on the vertical axis (py = 0 is the top), hence the swap.
            CellRange((1 - ySt) * CN, (1 - ySb) * CN, CN, out int jb, out int jt);
            for (int px0 = 0; px0 < width; px0++)
            {
                double xl = win.X0 + (double)px0 / width * win.DX;
                double xr = win.X0 + (double)(px0 + 1) / width * win.DX;
                if (xr <= 0 || xl >= 1) continue;
                CellRange(xl * CN, xr * CN, CN, out int ib, out int it);
                uint cnt = 0;
                for (int j = jb; j <= jt; j++)
                    for (int i = ib; i <= it; i++)
                    {
                        uint v = f.Vector[j * CN + i];
                        if (v > cnt) cnt = v;
                    }
                if (cnt == 0) continue;
                // Log curve: a normalised count of 64 reaches full brightness, matching the /64
                // scale of the other curves.
                double t = Math.Clamp(
                    o.Curve == ScopeCurve.Linear ? cnt * perPixel * gain / 64.0 :
                    o.Curve == ScopeCurve.Sqrt ? Math.Sqrt(cnt * perPixel * gain / 64.0) :
                    Math.Log(1 + cnt * perPixel * gain) / Math.Log(1 + 64 * gain), 0, 1);
                // Cell centre as centred chroma, turned into a colour at a fixed luma.
                double xc = (xl + xr) / 2 - 0.5, yc = (ySt + ySb) / 2 - 0.5;
                const double luma = 0.6;
                // This is an inverse of the Cb/Cr colour difference under the interpretation's
                // weights, then G is solved from the luma equation.
                double rr = luma + yc * 2 * (1 - wr);
                double bb = luma + xc * 2 * (1 - wb);
                double gg = (luma - wr * rr - wb * bb) / wg;
                var r = (byte)Math.Clamp(rr * 255, 0, 255);
                var g = (byte)Math.Clamp(gg * 255, 0, 255);
                var bv = (byte)Math.Clamp(bb * 255, 0, 255);
                // Strong cells are pushed toward white (up to 50%), so dense areas read as hot
                // while sparse ones keep their hue.
                double tonal = 0.35 + 0.65 * t;
                if (monoTint != null)
                {
                    Add(px, (py * width + px0) * 4, t, monoTint.Value);
                }
                else
                {
                    var tint = new ScopeRgb(
                        (byte)(r * (1 - tonal * 0.5) + 255 * tonal * 0.5),
                        (byte)(g * (1 - tonal * 0.5) + 255 * tonal * 0.5),
                        (byte)(bv * (1 - tonal * 0.5) + 255 * tonal * 0.5));
                    Add(px, (py * width + px0) * 4, t, tint);
                }
            }
        }
        return px;
    }

    public static byte[] Histogram(ScopeFrame f, int width, int height,
        IReadOnlyList<(ScopeChannels Channel, ScopeRgb Tint)> traces, ScopeRgb background, bool logarithmic,
        ScopeWindow? window = null)
    {
        var win = window ?? ScopeWindow.Full;
        var px = Fill(width, height, background);
        foreach (var (ch, tint) in traces)
        {
            if (!f.Histogram.TryGetValue(ch, out var hist)) continue;
            uint max = 0;
            foreach (var v in hist) if (v > max) max = v;
            if (max == 0) continue;
            for (int x = 0; x < width; x++)
            {
                CellRange((win.X0 + (double)x / width * win.DX) * 256,
                          (win.X0 + (double)(x + 1) / width * win.DX) * 256, 256, out int b0, out int b1);
                uint v = 0;
                for (int i = b0; i <= b1; i++) if (hist[i] > v) v = hist[i];
                if (v == 0) continue;
                // The log scale stops one dominant bin from flattening all the others.
                double t = logarithmic ? Math.Log(1 + v) / Math.Log(1 + max) : (double)v / max;
                for (int y = 0; y < height; y++)
                {
                    double level = win.Y0 + (double)(height - 1 - y) / height * win.DY;
                    // Bars fill from the bottom up to t; with a vertical window the bar is
                    // measured against the visible level range.
                    if (t >= level) Add(px, (y * width + x) * 4, 0.55, tint);
                }
            }
        }
        return px;
    }

    /// <summary>CIE xy chromaticity plot, each cell coloured by the hue at its coordinate.</summary>
    public static byte[] Chromaticity(ScopeFrame f, int width, int height, ScopeRgb background, ScopeRenderOptions o,
        ScopeWindow? window = null)
    {
        var win = window ?? ScopeWindow.Full;
        const int N = 512;
        var px = Fill(width, height, background);
        if (f.Chromaticity == null || f.Stats.Samples == 0) return px;
        double gain = Math.Max(0.01, o.Gain);
        double perPixel = 100000.0 / f.Stats.Samples;
        for (int py = 0; py < height; py++)
        {
            double ySt = win.Y0 + (double)(height - py) / height * win.DY;
            double ySb = win.Y0 + (double)(height - 1 - py) / height * win.DY;
            if (ySt <= 0 || ySb >= 1) continue;
            CellRange((1 - ySt) * N, (1 - ySb) * N, N, out int j0, out int j1);
            for (int px0 = 0; px0 < width; px0++)
            {
                double xl = win.X0 + (double)px0 / width * win.DX;
                double xr = win.X0 + (double)(px0 + 1) / width * win.DX;
                if (xr <= 0 || xl >= 1) continue;
                CellRange(xl * N, xr * N, N, out int i0, out int i1);
                uint cnt = 0;
                for (int j = j0; j <= j1; j++)
                    for (int i = i0; i <= i1; i++)
                    {
                        uint v = f.Chromaticity[j * N + i];
                        if (v > cnt) cnt = v;
                    }
                if (cnt == 0) continue;
                double t = Math.Clamp(
                    o.Curve == ScopeCurve.Linear ? cnt * perPixel * gain / 64.0 :
                    o.Curve == ScopeCurve.Sqrt ? Math.Sqrt(cnt * perPixel * gain / 64.0) :
                    Math.Log(1 + cnt * perPixel * gain) / Math.Log(1 + 64 * gain), 0, 1);
                double xc = (xl + xr) / 2, yc = (ySt + ySb) / 2;
                // CIE is 0–0.8 × 0–~0.9; rescale so the locus nearly fills the axis.
                double cx = xc * 0.8, cy = yc * 0.9;
                Add(px, (py * width + px0) * 4, 0.25 + 0.75 * t, XyToRgb(cx, cy));
            }
        }
        return px;
    }

    /// <summary>CIE xy → sRGB-encoded colour at constant luminance, normalised so the brightest primary is 1.</summary>
    public static ScopeRgb XyToRgb(double x, double y)
    {
        static byte E(double v) => (byte)Math.Clamp(Math.Round((v <= 0.0031308 ? 12.92 * v : 1.055 * Math.Pow(v, 1 / 2.4) - 0.055) * 255), 0, 255);
        // Near y = 0, X and Z blow up; such points are drawn black.
        if (y < 0.0001) return new ScopeRgb(0, 0, 0);
        double X = x / y, Y = 1, Z = (1 - x - y) / y;
        // Standard XYZ→linear sRGB matrix; negative, out-of-gamut parts are clipped before
        // normalising.
        double r = 3.2406 * X - 1.5372 * Y - 0.4986 * Z;
        double g = -0.9689 * X + 1.8758 * Y + 0.0415 * Z;
        double b = 0.0557 * X - 0.2040 * Y + 1.0570 * Z;
        r = Math.Max(0, r); g = Math.Max(0, g); b = Math.Max(0, b);
        double m = Math.Max(r, Math.Max(g, b));
        if (m <= 0) return new ScopeRgb(0, 0, 0);
        return new ScopeRgb(E(r / m), E(g / m), E(b / m));
    }

    /// <summary>Source picture fitted to the surface, shown either as a clip map (clipped and
    /// crushed pixels flagged) or in false colour by luma band. Each screen pixel samples a strided
    /// grid of the source pixels it covers.</summary>
    public static byte[] Picture(RaldenixImage img, int width, int height, bool clipMap,
        IReadOnlyList<ScopeRgb> palette, ScopeInterpretation interp, ScopeRgb background, ScopeWindow? window = null)
    {
        var win = window ?? ScopeWindow.Full;
        var px = Fill(width, height, background);
        // The palette needs six entries; index 5 flags clipping and index 0 flags crushed blacks.
        if (img.IsEmpty || palette.Count < 6) return px;
        // Aspect is kept with letterboxing; for a 1920×1080 image on a 400×400 surface, scale ≈
        // 0.208 giving 400×225 at y offset 87.
        double scale = Math.Min((double)width / img.Width, (double)height / img.Height);
        int dw = Math.Max(1, (int)(img.Width * scale)), dh = Math.Max(1, (int)(img.Height * scale));
        int ox = (width - dw) / 2, oy = (height - dh) / 2;
        var (wr, wg, wb) = interp.Weights;
        var data = img.Pixels;
        int stride = img.Stride;
        for (int y = 0; y < dh; y++)
        {
            CellRange((1 - (win.Y0 + (double)(dh - y) / dh * win.DY)) * img.Height,
                      (1 - (win.Y0 + (double)(dh - 1 - y) / dh * win.DY)) * img.Height,
                      img.Height, out int ys, out int ye);
            for (int x = 0; x < dw; x++)
            {
                CellRange((win.X0 + (double)x / dw * win.DX) * img.Width,
                          (win.X0 + (double)(x + 1) / dw * win.DX) * img.Width,
                          img.Width, out int xs, out int xe);
                // Sample on a stride so the cost per screen pixel stays bounded at low magnification.
                int r = 0, gg = 0, b = 0;
                bool hiVisited = false, loVisited = false;
                // Steps of a third of the span give about 3×3 samples per screen pixel, however
                // many source pixels it covers.
                int vStep = Math.Max(1, (ye - ys + 1) / 3);
                int uStep = Math.Max(1, (xe - xs + 1) / 3);
                for (int sy = ys; sy <= ye; sy += vStep)
                    for (int sx = xs; sx <= xe; sx += uStep)
                    {
                        int i = sy * stride + sx * 4;
                        byte sb = data[i], sg = data[i + 1], sr = data[i + 2];
                        // A single full channel counts as clipped, but only all three at zero
                        // counts as crushed.
                        if (sr == 255 || sg == 255 || sb == 255) hiVisited = true;
                        if (sr == 0 && sg == 0 && sb == 0) loVisited = true;
                        r = sr; gg = sg; b = sb; // the last sampled pixel gives the colour
                    }
                double v = (wr * r + wg * gg + wb * b) / 255.0;
                byte vb = (byte)Math.Round(v * 255);
                ScopeRgb c;
                if (clipMap)
                {
                    // Clipping takes priority over crushed blacks; other pixels are shown as grey
                    // at a third of their luma.
                    c = hiVisited ? palette[5]
                        : loVisited ? palette[0]
                        : new ScopeRgb((byte)(vb / 3), (byte)(vb / 3), (byte)(vb / 3));
                }
                else
                {
                    int band = -1;
                    // The bands are scanned in order, so limits must rise; the first limit above v
                    // wins.
                    foreach (var (limit, bandIndex) in FalseColourBands)
                        if (v < limit) { band = bandIndex; break; }
                    c = band < 0 ? new ScopeRgb(vb, vb, vb) : palette[band];
                }
                int o = ((y + oy) * width + (x + ox)) * 4;
                px[o] = c.B; px[o + 1] = c.G; px[o + 2] = c.R;
            }
        }
        return px;
    }

    /// <summary>Upper luma limits (0–1) and the palette entry each maps to; -1 shows the pixel in grey.</summary>
    public static readonly (double Limit, int Band)[] FalseColourBands =
    {
        (0.02, 0), (0.10, 1), (0.38, -1),
        (0.46, 2), (0.52, -1),
        (0.62, 3), (0.90, -1),
        (0.98, 4), (1.01, 5)
    };
}

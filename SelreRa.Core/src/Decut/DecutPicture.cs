namespace SelreRa.Core.Decut;

/// <summary>
/// Image maths for de-cut: rendered footage reframed into a placed photograph, then scored against the source
/// frames. This works on plain float arrays of pixel values, so it never sees an image type itself.
/// </summary>
public static class DecutPicture
{
    /// <summary>De-cut's analysis frame: 16:9 cells at which a framing candidate is sampled and compared.</summary>
    public const int FitW = 96, FitH = 54;

    /// <summary>Area-average a source image down to a <paramref name="dw"/>×<paramref name="dh"/> grey thumb by its
    /// own <paramref name="box"/> — every source pixel, each weighted by its overlap with the cell it falls in.
    /// Pixels outside the source are skipped rather than clamped into the border row.</summary>
    public static float[] Thumb(ReadOnlySpan<byte> grey, int sw, int sh, PictureBox box, int dw = 68, int dh = 64)
    {
        var t = new float[dw * dh];
        // The box is in unit coordinates. On a 1920-wide source with a 0.25-wide box and dw 68,
        // each cell spans 480/68 ≈ 7.06 pixels.
        double bx = box.X * sw, by = box.Y * sh;
        double cw = box.W * sw / dw, ch = box.H * sh / dh;
        for (int y = 0; y < dh; y++)
        {
            double sy0 = by + y * ch, sy1 = sy0 + ch;
            for (int x = 0; x < dw; x++)
            {
                double sx0 = bx + x * cw, sx1 = sx0 + cw;
                double sum = 0, wsum = 0;
                // Start and end are clamped to the source, so a box that reaches past an edge
                // averages only the pixels that exist. A cell lying wholly outside gets 0.
                for (int sy = Math.Max(0, (int)sy0); sy < Math.Min(sh, (int)Math.Ceiling(sy1)); sy++)
                {
                    double wy = Math.Min(sy1, sy + 1) - Math.Max(sy0, sy);
                    if (wy <= 0) continue;
                    int row = sy * sw;
                    for (int sx = Math.Max(0, (int)sx0); sx < Math.Min(sw, (int)Math.Ceiling(sx1)); sx++)
                    {
                        double wgt = wy * (Math.Min(sx1, sx + 1) - Math.Max(sx0, sx));
                        if (wgt <= 0) continue;
                        sum += wgt * grey[row + sx]; wsum += wgt;
                    }
                }
                t[y * dw + x] = wsum > 0 ? (float)(sum / wsum) : 0;
            }
        }
        return t;
    }

    /// <summary>Area-average a grey image down to <paramref name="dw"/>×<paramref name="dh"/>, each source pixel
    /// weighted by its coverage of the cell.</summary>
    public static float[] Shrink(float[] a, int sw, int sh, int dw, int dh)
    {
        var o = new float[dw * dh];
        // Because the scale is fractional, source pixels on a cell boundary are split by weight.
        // Going 68→17 gives exactly 4 pixels per cell, while 64→16 also gives 4 rows.
        double sx = (double)sw / dw, sy = (double)sh / dh;
        for (int y = 0; y < dh; y++)
        {
            for (int x = 0; x < dw; x++)
            {
                double x0 = x * sx, x1 = x0 + sx, y0 = y * sy, y1 = y0 + sy;
                double v = 0, n = 0;
                for (int q = (int)y0; q < Math.Min(sh, (int)Math.Ceiling(y1)); q++)
                {
                    double wy = Math.Min(y1, q + 1) - Math.Max(y0, q);
                    for (int p = (int)x0; p < Math.Min(sw, (int)Math.Ceiling(x1)); p++)
                    {
                        double w = wy * (Math.Min(x1, p + 1) - Math.Max(x0, p));
                        if (w <= 0) continue;
                        v += w * a[q * sw + p]; n += w;
                    }
                }
                o[y * dw + x] = n > 0 ? (float)(v / n) : 0;
            }
        }
        return o;
    }

    /// <summary>Each pixel centred on its own local mean, scaled by its local spread — so a stretch of dark footage
    /// and the bright photograph over it read the same. The variance is floored so flat areas are not blown up.</summary>
    public static float[] LocalNorm(float[] a, int w, int h, int r)
    {
        var mean = BoxMean(a, w, h, r);
        var sq = new float[a.Length];
        for (int i = 0; i < a.Length; i++) sq[i] = a[i] * a[i];
        var meanSq = BoxMean(sq, w, h, r);

        var o = new float[a.Length];
        // The variance floor of 4 (a spread of 2 grey levels) keeps near-flat regions from
        // dividing by almost zero.
        for (int i = 0; i < a.Length; i++) o[i] = (float)((a[i] - mean[i]) / Math.Sqrt(Math.Max((double)(meanSq[i] - mean[i] * mean[i]), 4.0)));
        return o;
    }

    /// <summary>Mean in a (2r+1)² window at every pixel, edges clamped. A summed-area table, so one pass costs
    /// the same at any radius.</summary>
    private static float[] BoxMean(float[] a, int w, int h, int r)
    {
        // The image is padded by r on each side with edge pixels repeated, so every output pixel
        // gets a full (2r+1)² window and a fixed divisor.
        int pw = w + 2 * r, ph = h + 2 * r;
        var s = new double[(pw + 1) * (ph + 1)];
        for (int y = 0; y < ph; y++)
        {
            int sy = Math.Clamp(y - r, 0, h - 1);
            double run = 0;
            for (int x = 0; x < pw; x++)
            {
                run += a[sy * w + Math.Clamp(x - r, 0, w - 1)];
                // Each table entry is the one above it plus this row's running sum. The window sum
                // below then takes four lookups, whatever r is.
                s[(y + 1) * (pw + 1) + x + 1] = s[y * (pw + 1) + x + 1] + run;
            }
        }
        int n = 2 * r + 1;
        double count = n * n;
        var o = new float[a.Length];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                o[y * w + x] = (float)((s[(y + n) * (pw + 1) + x + n] - s[y * (pw + 1) + x + n] - s[(y + n) * (pw + 1) + x] + s[y * (pw + 1) + x]) / count);
        return o;
    }

    /// <summary>Pack a 16×16 grid of "right is brighter" comparisons into 256 bits.</summary>
    public static void DHash256(ReadOnlySpan<float> g, Span<ulong> words)
    {
        words.Clear();
        int bit = 0;
        // The input must be 17 wide: 16 neighbour comparisons per row need one extra column. 16
        // rows × 16 comparisons fill 256 bits in four words.
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++, bit++)
                if (g[y * 17 + x + 1] > g[y * 17 + x]) words[bit >> 6] |= 1UL << (bit & 63);
    }

    /// <summary>
    /// This is the Hamming distance between two 256-bit hashes, from 0 to 256.
    /// </summary>
    public static int Bits(ReadOnlySpan<ulong> a, ReadOnlySpan<ulong> b) =>
        System.Numerics.BitOperations.PopCount(a[0] ^ b[0]) + System.Numerics.BitOperations.PopCount(a[1] ^ b[1])
        + System.Numerics.BitOperations.PopCount(a[2] ^ b[2]) + System.Numerics.BitOperations.PopCount(a[3] ^ b[3]);

    /// <summary>
    /// Both spans must be the same length. The 1e-9 term turns a flat input into a score of 0
    /// rather than NaN.
    /// </summary>
    public static double Ncc(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        double ma = 0, mb = 0;
        for (int i = 0; i < a.Length; i++) { ma += a[i]; mb += b[i]; }
        ma /= a.Length; mb /= b.Length;
        double dot = 0, va = 0, vb = 0;
        for (int i = 0; i < a.Length; i++)
        {
            double x = a[i] - ma, y = b[i] - mb;
            dot += x * y; va += x * x; vb += y * y;
        }
        return dot / (Math.Sqrt(va * vb) + 1e-9);
    }

    public static float Dot(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        int i = 0, n = a.Length;
        var acc = System.Numerics.Vector<float>.Zero;
        // A whole SIMD vector is taken at a time while one fits. The scalar tail loop below
        // handles the remaining n mod Count elements.
        for (int w = System.Numerics.Vector<float>.Count; i <= n - w; i += w)
            acc += new System.Numerics.Vector<float>(a.Slice(i, w)) * new System.Numerics.Vector<float>(b.Slice(i, w));
        float sum = System.Numerics.Vector.Dot(acc, System.Numerics.Vector<float>.One);
        for (; i < n; i++) sum += a[i] * b[i];
        return sum;
    }

    /// <summary>Placements whose photograph crosses the frame edge are not offered, and the zoom is capped at
    /// <paramref name="maxScale"/>. A coarse search over scale and position is followed by a finer one around
    /// the best coarse placement.</summary>
    public static (PictureBox Box, double Score) FitFraming(ReadOnlySpan<byte> srcGrey, int sw, int sh,
        float[] renFit, int renW, int renH, double maxScale = 1.8)
    {
        var frame = PictureBox.Fill(sw, sh, renW, renH);
        // The work image is just wide enough that a crop at maxScale still samples about two
        // source pixels per analysis cell. With the default 1.8 that is 96·1.8·2 ≈ 345 pixels,
        // capped at the source width.
        int ww = Math.Min(sw, (int)(FitW * maxScale * 2));
        int wh = Math.Max(1, (int)Math.Round((double)ww * sh / sw));
        var work = Thumb(srcGrey, sw, sh, PictureBox.Whole, ww, wh);
        // The whole source is the baseline, so any candidate must beat it strictly to be chosen.
        var best = (Box: PictureBox.Whole, Score: Ncc(renFit, Crop(work, ww, wh, PictureBox.Whole)));

        void Try(PictureBox q)
        {
            // The small tolerance lets boxes that touch an edge exactly pass despite
            // floating-point rounding.
            if (q.X < -1e-9 || q.Y < -1e-9 || q.X + q.W > 1 + 1e-9 || q.Y + q.H > 1 + 1e-9) return;
            double s = Ncc(renFit, Crop(work, ww, wh, q));
            if (s > best.Score) best = (q, s);
        }

        // Coarse on scale, a fixed grid in position.
        for (double scale = 1; scale <= maxScale + 1e-9; scale += 0.02)
        {
            double w = frame.W / scale, h = frame.H / scale;
            for (int ix = 0; ix <= 20; ix++)
                for (int iy = 0; iy <= 10; iy++)
                    Try(new PictureBox((1 - w) * ix / 20, (1 - h) * iy / 10, w, h));
        }
        var coarse = best.Box;
        // When nothing beats the whole source there is no coarse centre, so refinement is skipped.
        if (coarse != PictureBox.Whole)
        {
            double s0 = frame.W / coarse.W;
            // Refinement searches ±0.02 around the coarse scale in steps of 0.004, never below 1.
            // Position steps are a quarter of the coarse grid step: 1/80 against 1/20.
            for (double scale = s0 - 0.02; scale <= s0 + 0.02 + 1e-9; scale += 0.004)
            {
                if (scale < 1 - 1e-9) continue;
                double w = frame.W / scale, h = frame.H / scale;
                double cx = coarse.X + coarse.W / 2, cy = coarse.Y + coarse.H / 2;
                for (int ix = -4; ix <= 4; ix++)
                    for (int iy = -4; iy <= 4; iy++)
                        Try(new PictureBox(cx - w / 2 + ix * (1 - w) / 80, cy - h / 2 + iy * (1 - h) / 40, w, h));
            }
        }
        return best;
    }

    /// <summary>Sample <paramref name="a"/> (a working image of <paramref name="w"/>×<paramref name="h"/>) bilinearly
    /// over the region <paramref name="b"/>, at <see cref="FitW"/>×<see cref="FitH"/> cell centres.</summary>
    private static float[] Crop(float[] a, int w, int h, PictureBox b)
    {
        var c = new float[FitW * FitH];
        for (int ay = 0; ay < FitH; ay++)
        {
            // The -0.5 converts a cell centre into pixel-centre coordinates for bilinear weights.
            // Indices are clamped so samples at the border repeat the edge pixel.
            double sy = (b.Y + (ay + 0.5) * b.H / FitH) * h - 0.5;
            int y0 = Math.Clamp((int)Math.Floor(sy), 0, h - 1), y1 = Math.Min(h - 1, y0 + 1);
            double fy = Math.Clamp(sy - y0, 0, 1);
            for (int ax = 0; ax < FitW; ax++)
            {
                double sx = (b.X + (ax + 0.5) * b.W / FitW) * w - 0.5;
                int x0 = Math.Clamp((int)Math.Floor(sx), 0, w - 1), x1 = Math.Min(w - 1, x0 + 1);
                double fx = Math.Clamp(sx - x0, 0, 1);
                c[ay * FitW + ax] = (float)((a[y0 * w + x0] * (1 - fx) + a[y0 * w + x1] * fx) * (1 - fy)
                                          + (a[y1 * w + x0] * (1 - fx) + a[y1 * w + x1] * fx) * fy);
            }
        }
        return c;
    }

    /// <summary>How much the footage moves, frame to frame, over a span — in grey levels per cell per frame, 0–255.</summary>
    public static double MotionEnergy(PictureFeatures f, int start, int count)
    {
        double sum = 0; long n = 0;
        // Differences are taken only between frames inside the span and inside the features. A
        // span of one frame, or one that starts past the end, returns 0.
        for (int i = start + 1; i < start + count && i < f.Count; i++)
        {
            var a = f.Grey(i); var b = f.Grey(i - 1);
            for (int c = 0; c < PictureFeatures.Cells; c++) sum += Math.Abs(a[c] - b[c]);
            n += PictureFeatures.Cells;
        }
        return n > 0 ? sum / n : 0;
    }

    /// <summary>
    /// Correlation between the rendered footage's own frame-to-frame motion and a clip's, at start
    /// <paramref name="t"/> in <paramref name="clip"/>. The render is de-meaned once and its energy is fixed, so a
    /// start costs one pass over the shared span. Brightness cancels in both (de-meaned).
    /// </summary>
    private static double MotionCorrelation(float[] rd, double rss, int m, PictureFeatures clip, int t, int[] idx)
    {
        int c = PictureFeatures.Cells;
        double cross = 0, v = 0, mean = 0;
        for (int i = 0; i < m; i++)
        {
            var cb = clip.Grey(t + idx[i + 1]); var ca = clip.Grey(t + idx[i]);
            for (int q = 0; q < c; q++) mean += cb[q] - ca[q];
        }
        // rd.Length is m·Cells, the same count summed in the loop above, so this is the mean
        // per-cell difference of the clip.
        mean /= rd.Length;
        for (int i = 0; i < m; i++)
        {
            var cb = clip.Grey(t + idx[i + 1]); var ca = clip.Grey(t + idx[i]);
            for (int q = 0; q < c; q++)
            {
                double dc = cb[q] - ca[q] - mean;
                cross += rd[i * c + q] * dc; v += dc * dc;
            }
        }
        return cross / (Math.Sqrt(rss * v) + 1e-9);
    }

    /// <summary>
    /// The motion correlation of a render clip — starting at <paramref name="renStart"/> and spanning
    /// <paramref name="count"/> frames — against every start in <paramref name="clip"/> up to
    /// <paramref name="lastStart"/>; NaN where the span doesn't fit.
    /// </summary>
    public static double[] MotionAt(PictureFeatures render, int renStart, int count, PictureFeatures clip, double speed, int lastStart)
    {
        var scores = new double[lastStart + 1];
        Array.Fill(scores, double.NaN);
        // The span counts source frames covered: 10 render frames at speed 1.5 reach
        // floor(9·1.5)+1 = 14 source frames.
        int span = (int)Math.Floor((count - 1) * speed + 1e-9) + 1;
        int m = count - 1, c = PictureFeatures.Cells;
        // This check comes after the array fill, so even the early return gives a NaN score for
        // every start.
        if (count < 2) return scores;

        var rd = new float[m * c]; double mean = 0;
        for (int i = 0; i < m; i++)
        {
            var cb = render.Grey(renStart + i + 1); var ca = render.Grey(renStart + i);
            for (int q = 0; q < c; q++) { rd[i * c + q] = cb[q] - ca[q]; mean += rd[i * c + q]; }
        }
        mean /= rd.Length;
        double rss = 0;
        for (int k = 0; k < rd.Length; k++) { rd[k] -= (float)mean; rss += rd[k] * rd[k]; }

        var idx = new int[count];
        // The 1e-9 guards against i·speed landing just below an integer and floor dropping a
        // frame.
        for (int i = 0; i < count; i++) idx[i] = (int)Math.Floor(i * speed + 1e-9);

        for (int t = 0; t <= lastStart; t++)
            if (t + span <= clip.Count) scores[t] = MotionCorrelation(rd, rss, m, clip, t, idx);
        return scores;
    }

    /// <summary>
    /// Where in the source clip a rendered clip was cut from — found by correlating its frame-to-frame motion
    /// against the source's at every candidate start, with the render's frames mapped onto the source at
    /// <paramref name="speed"/>. When the best motion score is too weak or not clear enough of the best start
    /// more than <paramref name="apartFrames"/> away, the start with the fewest differing normalised-hash bits
    /// is chosen instead.
    /// </summary>
    public static Moment? FindMoment(PictureFeatures render, int renStart, int count,
        PictureFeatures clip, double speed, int apartFrames, double minMotion = 0.35, double margin = 0.15,
        IReadOnlyList<int>? only = null)
    {
        int span = (int)Math.Floor((count - 1) * speed + 1e-9) + 1;
        // last is the final start whose whole span fits in the clip. A negative value means the
        // clip is shorter than the span.
        int last = clip.Count - span;
        if (count < 2 || last < 0) return null;

        // The render's own frame-to-frame motion, de-meaned once and given a fixed energy, so each candidate
        // start then costs one pass over the span.
        int m = count - 1, c = PictureFeatures.Cells;
        var rd = new float[m * c]; double mean = 0;
        for (int i = 0; i < m; i++)
        {
            var cb = render.Grey(renStart + i + 1); var ca = render.Grey(renStart + i);
            for (int q = 0; q < c; q++) { rd[i * c + q] = cb[q] - ca[q]; mean += rd[i * c + q]; }
        }
        mean /= rd.Length;
        double rss = 0;
        for (int i = 0; i < rd.Length; i++) { rd[i] -= (float)mean; rss += rd[i] * rd[i]; }
        var idx = new int[count];
        for (int i = 0; i < count; i++) idx[i] = (int)Math.Floor(i * speed + 1e-9);

        // `only` restricts the search to the given candidate starts, clamped to the same range as `last`;
        // duplicates are dropped so no start is scored twice.
        var stS = only is null ? Enumerable.Range(0, last + 1).ToArray() : only.Where(t => t >= 0 && t <= last).Distinct().ToArray();
        var mvS = new double[stS.Length];
        var nvS = new double[stS.Length];
        Parallel.For(0, stS.Length, si =>
        {
            int t = stS[si];
            mvS[si] = MotionCorrelation(rd, rss, m, clip, t, idx);
            double nb = 0;
            for (int i = 0; i < count; i++) nb += DecutPicture.Bits(render.Norm(renStart + i), clip.Norm(t + idx[i]));
            nvS[si] = nb / count;
        });
        var motion = new Dictionary<int, double>(); var norm = new Dictionary<int, double>();
        for (int si = 0; si < stS.Length; si++) { motion[stS[si]] = mvS[si]; norm[stS[si]] = nvS[si]; }
        // After filtering, `only` may leave no candidate, and then no moment is returned.
        if (motion.Count == 0) return null;

        int best = motion.MaxBy(kv => kv.Value).Key;
        // The runner-up counts only starts more than apartFrames away, so neighbours of the peak,
        // which score nearly as high, do not spoil the margin test.
        double elsewhere = motion.Where(kv => Math.Abs(kv.Key - best) > apartFrames).Select(kv => kv.Value).DefaultIfEmpty(double.NaN).Max();
        bool moving = motion[best] >= minMotion && (double.IsNaN(elsewhere) || motion[best] - elsewhere >= margin);

        // With the hash fallback, the stored motion fields still describe the chosen start, so
        // callers can see how weak the motion was.
        int pick = moving ? best : norm.MinBy(kv => kv.Value).Key;
        double normElsewhere = motion.Where(kv => Math.Abs(kv.Key - pick) > apartFrames).Select(kv => kv.Value).DefaultIfEmpty(double.NaN).Max();
        double normAlt = norm.Where(kv => Math.Abs(kv.Key - pick) > apartFrames).Select(kv => kv.Value).DefaultIfEmpty(double.NaN).Min();
        return new Moment(pick, motion[pick], normElsewhere, norm[pick], normAlt, moving);
    }

    public sealed record Moment(int Start, double Motion, double MotionElsewhere, double NormBits, double NormElsewhere, bool Moving);

    /// <summary>
    /// Cut positions in a camera recording — spikes in whole-frame hash change against its own neighbourhood.
    /// </summary>
    public static IReadOnlyList<int> Cuts(ulong[] renderFine, int start, int end, int minBits = 70, double ratio = 2.0, int window = 4)
    {
        // The distance is 0 at frame 0 and past the end of the hashes, which reads as "no change".
        int Dist(int i) => i > 0 && (i + 1) * 4 <= renderFine.Length
            ? FrameHasher.HammingDistance256(renderFine.AsSpan(i * 4, 4), renderFine.AsSpan((i - 1) * 4, 4)) : 0;
        var cuts = new List<int>();
        for (int i = start + 1; i <= end; i++)
        {
            int d = Dist(i);
            if (d < minBits) continue;
            int baseline = 0;
            for (int j = i - window; j <= i + window; j++)
                if (j != i && j > start && j <= end) baseline = Math.Max(baseline, Dist(j));
            // A change counts as a cut only if it is at least ratio times the largest change
            // nearby. When everything nearby is 0, any change of minBits or more counts.
            if (d >= ratio * baseline || baseline == 0) cuts.Add(i);
        }
        return cuts;
    }
}

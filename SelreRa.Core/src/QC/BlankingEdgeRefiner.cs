using System;
using SelreRa.Core.Decode;
using SelreRa.Core.Imaging;

namespace SelreRa.Core.QC
{
    /// <summary>
    /// Refinement passes run on a detected blanking-bar rectangle: chroma smear
    /// stepping, 50% half-amplitude crossing, and colour-saturated speck skipping.
    /// These read and prune a <see cref="FrameCounts"/>, never the bars.
    /// Pure functions of the already-materialised frame data.
    /// </summary>
    public static class BlankingEdgeRefiner
    {
        // A smear reach no larger than this (no vertical or horizontal subsampling
        // on that axis) leaves the edge where it is.
        public const int SmearReach = 2;

        // The 50% bar-amplitude crossing (4.5.3.3.3): the bar's inner edge is where the
        // frame rises halfway from the bar's level to the content level on the far
        // side of the edge. Found by averaging rather than a fixed luma cut, so the
        // PC black floor and the studio one are the same rule.
        public const int HalfMaxShift = 4;     // lines the level search slides the edge
        /// <summary>
        /// This is in 8-bit full-range luma units, the scale MeanLuma returns.
        /// </summary>
        public const double HalfMinContrast = 4.0; // content no brighter than the bar by this: no half level to find

        // A colour speck: a line whose longest colour run is no more than this many
        // pixels is a render artefact (4.5.3.6). Anything longer is genuine content.
        public const int SpeckMaxRun = 4;

        // === Chroma smear stripping (4.5.3.3.2) ===

        // Under subsampled chroma the line just inside a bar can carry smeared
        // residue. Each edge steps in, up to twice the subsampling factor, to the first
        // line with enough luma content; the counts of the lines passed are zeroed.
        public static (int? Top, int? Bottom, int? Left, int? Right) ExcludeChromaSmear(
            YuvFrame yuv, FrameCounts counts,
            int? top, int? bottom, int? left, int? right,
            int blackLuma = 16, int contentMinPixels = 8)
        {
            int cx = Math.Max(1, yuv.ChromaSubsampleX);
            int cy = Math.Max(1, yuv.ChromaSubsampleY);
            // With no chroma subsampling on either axis there is no smear, so all four edges are
            // returned unchanged.
            if ((cx == 1 && cy == 1) || yuv.Width <= 0 || yuv.Height <= 0)
                return (top, bottom, left, right);

            // vertical bars run across the width, so the smear lines are rows
            int? t = StepIn(yuv, counts.RowCounts, top, +1, true, cy * 2, blackLuma, contentMinPixels);
            int? b = StepIn(yuv, counts.RowCounts, bottom, -1, true, cy * 2, blackLuma, contentMinPixels);
            int? l = StepIn(yuv, counts.ColCounts, left, +1, false, cx * 2, blackLuma, contentMinPixels);
            int? r = StepIn(yuv, counts.ColCounts, right, -1, false, cx * 2, blackLuma, contentMinPixels);
            return (t, b, l, r);
        }

        private static int? StepIn(YuvFrame yuv, int[] counts, int? edge, int dir,
                                   bool rows, int reach, int blackLuma, int min)
        {
            // A factor of 1 gives a reach of exactly 2, so only a subsampled axis steps. With
            // 4:2:0, for example, the reach is 4 and lines e through e+4 are tried.
            if (!edge.HasValue || reach <= SmearReach) return edge;
            int e = edge.Value;
            for (int s = 0; s <= reach; s++)
            {
                int i = e + dir * s;
                // Running off the count array leaves the edge where it was and zeroes nothing.
                if (i < 0 || i >= counts.Length) return edge;
                if (LumaCount(yuv, i, rows, blackLuma) >= min)
                {
                    // The edge line itself has content, so there is nothing to strip.
                    if (s == 0) return edge;
                    // Counts are zeroed only once a content line is found within reach. Each edge
                    // is handled on its own, since StepIn reads the frame and not the counts.
                    for (int k = 0; k < s; k++)
                        counts[e + dir * k] = 0;
                    return i;
                }
            }
            // No content line within reach: the edge and the counts stay untouched.
            return edge;
        }

        // === The 50% bar-amplitude crossing (4.5.3.3.3) ===

        // The halfway level is taken between the mean of the bar lines beyond the edge
        // and the mean of the content lines well inside it, and the edge then slides
        // to the first line that reaches it. A frame whose content is not brighter
        // than the bar moves nothing.
        public static (int? Top, int? Bottom, int? Left, int? Right) ToHalfCrossing(
            YuvFrame yuv, FrameCounts counts, int? top, int? bottom, int? left, int? right)
        {
            if (yuv.Width <= 0 || yuv.Height <= 0)
                return (top, bottom, left, right);
            return (Half(top, +1, counts.RowCounts, i => MeanLuma(yuv, i, true)),
                    Half(bottom, -1, counts.RowCounts, i => MeanLuma(yuv, i, true)),
                    Half(left, +1, counts.ColCounts, i => MeanLuma(yuv, i, false)),
                    Half(right, -1, counts.ColCounts, i => MeanLuma(yuv, i, false)));
        }

        public static (int? Top, int? Bottom, int? Left, int? Right) ToHalfCrossing(
            RaldenixImage frame, FrameCounts counts, int? top, int? bottom, int? left, int? right)
        {
            if (frame.IsEmpty)
                return (top, bottom, left, right);
            return (Half(top, +1, counts.RowCounts, i => MeanLuma(frame, i, true)),
                    Half(bottom, -1, counts.RowCounts, i => MeanLuma(frame, i, true)),
                    Half(left, +1, counts.ColCounts, i => MeanLuma(frame, i, false)),
                    Half(right, -1, counts.ColCounts, i => MeanLuma(frame, i, false)));
        }

        // Lines stepped past on the way to the crossing have their counts zeroed.
        internal static int? Half(int? edge, int dir, int[] counts, Func<int, double> mean)
        {
            if (!edge.HasValue) return edge;
            int e = edge.Value, n = counts.Length;
            double Avg(int from, int to)
            {
                double acc = 0; int got = 0;
                for (int j = from; j <= to; j++)
                {
                    int i = e + dir * j;
                    if (i >= 0 && i < n) { acc += mean(i); got++; }
                }
                return got == 0 ? double.NaN : acc / got;
            }
            double floor = Avg(-9, -6);
            if (double.IsNaN(floor)) floor = Avg(-5, -1);
            if (double.IsNaN(floor)) return edge;   // no bar lines: nothing to be half of
            // Content is sampled 8 to 15 lines inside the edge, clear of any soft transition.
            double content = Avg(+8, +15);
            if (double.IsNaN(content) || content - floor < HalfMinContrast)
                return edge;                        // content is no brighter than the bar
            // A floor of 10 and content of 90 give a half level of 50.
            double half = floor + 0.5 * (content - floor);
            // The edge only ever moves inward, by at most HalfMaxShift lines. If no line reaches
            // the half level, the edge stays put.
            for (int s = 0; s <= HalfMaxShift; s++)
            {
                int i = e + dir * s;
                if (i < 0 || i >= n) return edge;
                // At s == 0 the edge already meets the half level, so it is returned with no
                // counts zeroed.
                if (mean(i) >= half)
                {
                    for (int k = 0; k < s; k++)
                        counts[e + dir * k] = 0;
                    return i;
                }
            }
            return edge;
        }

        // Mean 8 bit luma of one line.
        internal static double MeanLuma(YuvFrame yuv, int index, bool row)
        {
            // Deeper samples are shifted down to 8 bits, so a 10-bit code of 940 becomes 235.
            int bps = Math.Max(1, yuv.BytesPerSample), shift = yuv.BitDepth > 8 ? yuv.BitDepth - 8 : 0;
            int length = row ? yuv.Width : yuv.Height;
            long acc = 0; int n = 0;
            for (int k = 0; k < length; k++)
            {
                int x = row ? k : index, y = row ? index : k;
                int o = y * yuv.YStride + x * bps;
                // Samples past the end of the plane are skipped and not counted. A line with none
                // readable gives 0.
                if (o + bps > yuv.YPlane.Length) continue;
                // Two-byte samples are read low byte first.
                int luma = bps == 1 ? yuv.YPlane[o] : yuv.YPlane[o] | (yuv.YPlane[o + 1] << 8);
                if (shift > 0) luma >>= shift;
                // This stretches codes 16 to 235 onto 0 to 255. The clamp catches codes outside
                // that span.
                if (yuv.IsLimitedRange)
                    luma = Math.Clamp((luma - 16) * 255 / 219, 0, 255);
                acc += luma; n++;
            }
            return n == 0 ? 0.0 : (double)acc / n;
        }

        /// <summary>
        /// Pixels are 4 bytes in B, G, R order. The weights sum to 1024, so &gt;&gt; 10 keeps white
        /// at 255.
        /// </summary>
        internal static double MeanLuma(RaldenixImage f, int index, bool row)
        {
            long acc = 0; int n = 0;
            if (row)
            {
                var line = f.RowSpan(index);
                for (int x = 0; x < f.Width; x++, n++)
                    acc += (306 * line[x * 4 + 2] + 601 * line[x * 4 + 1] + 117 * line[x * 4]) >> 10;
            }
            else
            {
                for (int y = 0; y < f.Height; y++, n++)
                {
                    var line = f.RowSpan(y);
                    int x = index;
                    acc += (306 * line[x * 4 + 2] + 601 * line[x * 4 + 1] + 117 * line[x * 4]) >> 10;
                }
            }
            return n == 0 ? 0.0 : (double)acc / n;
        }

        // === Colour specks near the edge (4.5.3.6) ===

        // A coloured render speck sitting between the edge and the bar line can be
        // taken for the edge. Walking from the edge, lines short of the bar that hold
        // only short colour runs and too little luma are skipped as specks, and their
        // counts are zeroed once a genuine line is found.
        public static (int? Top, int? Bottom, int? Left, int? Right) SkipColourSpecks(
            YuvFrame yuv, FrameCounts counts,
            int? top, int? bottom, int? left, int? right,
            (int? Top, int? Bottom, int? Left, int? Right) bars,
            int blackLuma = 16, int chromaFloor = 16, int contentMinPixels = 8)
        {
            if (yuv.Width <= 0 || yuv.Height <= 0)
                return (top, bottom, left, right);
            return (Specks(top, +1, counts.RowCounts, yuv.Width, true,
                           (x, y) => YuvPixel(yuv, x, y, blackLuma, chromaFloor), contentMinPixels, bars.Top),
                    Specks(bottom, -1, counts.RowCounts, yuv.Width, true,
                           (x, y) => YuvPixel(yuv, x, y, blackLuma, chromaFloor), contentMinPixels, bars.Bottom),
                    Specks(left, +1, counts.ColCounts, yuv.Height, false,
                           (x, y) => YuvPixel(yuv, x, y, blackLuma, chromaFloor), contentMinPixels, bars.Left),
                    Specks(right, -1, counts.ColCounts, yuv.Height, false,
                           (x, y) => YuvPixel(yuv, x, y, blackLuma, chromaFloor), contentMinPixels, bars.Right));
        }

        public static (int? Top, int? Bottom, int? Left, int? Right) SkipColourSpecks(
            RaldenixImage frame, FrameCounts counts,
            int? top, int? bottom, int? left, int? right,
            (int? Top, int? Bottom, int? Left, int? Right) bars,
            int blackLuma = 16, int chromaFloor = 16, int contentMinPixels = 8)
        {
            if (frame.IsEmpty)
                return (top, bottom, left, right);
            (bool, bool) P(int x, int y)
            {
                var line = frame.RowSpan(y);
                int b = line[x * 4], gg = line[x * 4 + 1], r = line[x * 4 + 2];
                // Compares against blackLuma scaled by 1024 rather than dividing the weighted sum.
                bool luma = (306 * r + 601 * gg + 117 * b) > blackLuma * 1024;
                // A pixel above the blanking level is never a colour pixel. It therefore breaks
                // any colour run.
                if (luma) return (true, false);
                int max = Math.Max(r, Math.Max(gg, b)), min = Math.Min(r, Math.Min(gg, b));
                return (false, (max - min) > chromaFloor);
            }
            return (Specks(top, +1, counts.RowCounts, frame.Width, true, P, contentMinPixels, bars.Top),
                    Specks(bottom, -1, counts.RowCounts, frame.Width, true, P, contentMinPixels, bars.Bottom),
                    Specks(left, +1, counts.ColCounts, frame.Height, false, P, contentMinPixels, bars.Left),
                    Specks(right, -1, counts.ColCounts, frame.Height, false, P, contentMinPixels, bars.Right));
        }

        internal static int? Specks(int? edge, int dir, int[] counts, int across, bool rows,
                                    Func<int, int, (bool Lum, bool Colour)> px, int min, int? barLine)
        {
            // Without a bar line there is nothing to bound the speck search, so the edge is kept.
            if (!edge.HasValue || !barLine.HasValue) return edge;
            int e = edge.Value, b = barLine.Value;
            var held = new System.Collections.Generic.List<int>();
            for (int i = e; i >= 0 && i < counts.Length; i += dir)
            {
                // Lines below the count minimum are passed over and neither held nor zeroed. This
                // includes lines an earlier pass has zeroed.
                if (counts[i] < min) continue;
                // Only lines that lie before the bar line in the walk direction can be held as
                // specks. Any counted line at or past it ends the walk.
                bool beyondBar = dir > 0 ? i < b : i > b;
                if (beyondBar && IsSpeckLine(i, across, rows, px, min)) { held.Add(i); continue; }
                // Held specks are zeroed only when a genuine line ends the walk. If the walk runs
                // off the frame, the edge comes back unchanged and no counts are cleared.
                foreach (int h in held)
                    counts[h] = 0;
                return i;
            }
            return edge;
        }

        internal static bool IsSpeckLine(int index, int across, bool rows,
                                         Func<int, int, (bool Lum, bool Colour)> px, int min)
        {
            int lum = 0, colourRun = 0, longest = 0;
            for (int k = 0; k < across; k++)
            {
                int x = rows ? k : index, y = rows ? index : k;
                var (isLum, isColour) = px(x, y);
                // Reaching min luma pixels makes the line content, however short its colour runs.
                if (isLum && ++lum >= min) return false;
                // Five colour pixels in a row, one more than SpeckMaxRun, make the line genuine.
                // Any non-colour pixel resets the run.
                if (isColour) { colourRun++; if (colourRun > longest) longest = colourRun; if (longest > SpeckMaxRun) return false; }
                else colourRun = 0;
            }
            // A line with no pixels counts as a speck line.
            return true;
        }

        // A pixel carries colour when its channels spread wider than the chroma floor
        // while its luma sits at or below the blanking level (4.5.3.6).
        internal static (bool Lum, bool Colour) YuvPixel(YuvFrame yuv, int x, int y, int blackLuma, int chromaFloor)
        {
            var (luma, colour) = YuvLumaColour(yuv, x, y, blackLuma, chromaFloor);
            return (luma > blackLuma, colour);
        }

        // Luma and the colour-spread verdict from one read.
        public static (int Luma, bool Colour) YuvLumaColour(YuvFrame yuv, int x, int y,
                                                            int blackLuma, int chromaFloor)
        {
            int bps = Math.Max(1, yuv.BytesPerSample);
            int shift = yuv.BitDepth > 8 ? yuv.BitDepth - 8 : 0;
            int cx = Math.Max(1, yuv.ChromaSubsampleX), cy = Math.Max(1, yuv.ChromaSubsampleY);
            int yOff = y * yuv.YStride + x * bps;
            // Chroma is located by dividing the coordinates by the subsampling factors. Under
            // 4:2:0, pixel (5,7) reads chroma sample (2,3). Chroma samples use the same byte width
            // as luma.
            int cOff = (y / cy) * yuv.CStride + (x / cx) * bps;
            // A read past any plane reports luma 0 and no colour.
            if (yOff + bps > yuv.YPlane.Length || cOff + bps > yuv.CbPlane.Length || cOff + bps > yuv.CrPlane.Length)
                return (0, false);

            int lum = bps == 1 ? yuv.YPlane[yOff] : yuv.YPlane[yOff] | (yuv.YPlane[yOff + 1] << 8);
            int cb = bps == 1 ? yuv.CbPlane[cOff] : yuv.CbPlane[cOff] | (yuv.CbPlane[cOff + 1] << 8);
            int cr = bps == 1 ? yuv.CrPlane[cOff] : yuv.CrPlane[cOff] | (yuv.CrPlane[cOff + 1] << 8);
            if (shift > 0) { lum >>= shift; cb >>= shift; cr >>= shift; }
            int luma = lum;
            if (yuv.IsLimitedRange)
                luma = Math.Clamp((lum - 16) * 255 / 219, 0, 255);
            // Only a pixel at or below the blanking level can be a speck pixel.
            if (luma > blackLuma)
                return (luma, false);

            // Chroma is centred on 128. Convert the Cb/Cr offsets to RGB components
            // directly and measure the channel spread.
            int u = cb - 128, v = cr - 128;
            // These are fixed-point coefficients over 1024. Integer division truncates toward zero
            // before the clamp.
            int r = Math.Clamp(luma + (1612 * v) / 1024, 0, 255);
            int g = Math.Clamp(luma + (-192 * u - 479 * v) / 1024, 0, 255);
            int b = Math.Clamp(luma + (1900 * u) / 1024, 0, 255);
            int max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
            return (luma, (max - min) > chromaFloor);
        }

        // Count of pixels on the line (row `index` or column `index`) whose luma clears
        // the blanking threshold. Bounded by the materialised data; never reads out.
        internal static int LumaCount(YuvFrame yuv, int index, bool row, int blackLuma)
        {
            int w = yuv.Width, h = yuv.Height, count = 0;
            int length = row ? w : h;
            for (int k = 0; k < length; k++)
            {
                int x = row ? k : index;
                int y = row ? index : k;
                if (PassesLuma(yuv, x, y, blackLuma)) count++;
            }
            return count;
        }

        // The luma test of one pixel: is its level genuine content against the blanking
        // reference. Bounded by the materialised data.
        private static bool PassesLuma(YuvFrame yuv, int x, int y, int blackLuma)
        {
            int bps = Math.Max(1, yuv.BytesPerSample);
            int shift = yuv.BitDepth > 8 ? yuv.BitDepth - 8 : 0;
            int yOff = y * yuv.YStride + x * bps;
            // Pixels past the end of the luma plane never count as content.
            if (yOff + bps > yuv.YPlane.Length) return false;
            int lum = bps == 1 ? yuv.YPlane[yOff] : (yuv.YPlane[yOff] | (yuv.YPlane[yOff + 1] << 8));
            if (shift > 0) lum >>= shift;
            int luma = lum;
            if (yuv.IsLimitedRange)
            {
                // limited range: black sits at code 16
                int blackCode = 16;
                luma = Math.Clamp((lum - blackCode) * 255 / 219, 0, 255);
            }
            // The test is strictly above blackLuma, so a pixel exactly at the blanking level is
            // not content.
            return luma > blackLuma;
        }
    }
}

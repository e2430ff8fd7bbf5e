using System;
using SelreRa.Core.Decode;
using SelreRa.Core.Imaging;

namespace SelreRa.Core.QC;

/// <summary>
/// Post-download picture-edge finder. Scans every row/column of a decoded
/// frame in a single pass. For each row and column it counts the pixels whose
/// weighted luma is above the black level or whose chroma spread (max-min of
/// B,G,R) is above the chroma floor. Pure logic - no I/O.
/// </summary>
public static class BlankingSnap
{
    /// <summary>Defaults aligned with broadcast QC blanking thresholds.</summary>
    public const int DefaultBlackLuma = 16;

    /// <summary>A pixel with chroma (max-min of B,G,R) above this is colour, not blanking.</summary>
    public const int DefaultChromaFloor = 16;

    /// <summary>10% of width/height - rows/columns with at least this many counted pixels count as content.</summary>
    public const double DefaultContentMinFrac = 0.1;

    /// <summary>Search window half-width (px) around a candidate edge.</summary>
    public const int DefaultRadiusPx = 40;

    private const int LumaR = 306;  // BT.601 luma weight 0.299 in x1024 fixed point
    private const int LumaG = 601;  // 0.587
    private const int LumaB = 117;  // 0.114

    /// <summary>
    /// Scan a decoded RGB (BGRA32, alpha ignored) frame and count pixels per
    /// row and per column. See class doc for the pixel test.
    /// </summary>
    public static FrameCounts BuildCounts(in RaldenixImage frame,
        int blackLuma = DefaultBlackLuma,
        int chromaFloor = DefaultChromaFloor)
    {
        // An empty frame yields null rather than zero-length counts, so callers must null-check
        // before using the counts.
        if (frame.IsEmpty)
            return null!;

        int width = frame.Width;
        int height = frame.Height;
        var rowCounts = new int[height];
        var colCounts = new int[width];

        ScanRowsCols(in frame, blackLuma, chromaFloor, rowCounts, colCounts);

        return new FrameCounts(width, height, rowCounts, colCounts);
    }

    /// <summary>Which baked matrix <see cref="BuildCountsFromYuv"/> applies.</summary>
    public enum BlankingColorMatrix
    {
        Bt709 = 0,
        Bt601 = 1,
    }

    /// <summary>
    /// Scan a decoded planar-YUV frame and count pixels per row and per column.
    ///
    /// Each sample is reduced to 8 bits, limited-range luma is expanded to full
    /// range, and the pixel is converted to RGB with the chosen matrix. A pixel
    /// is counted when its weighted luma is above the black level or its chroma
    /// spread is above the floor.
    /// </summary>
    /// <returns>
    /// Null for null input or a degenerate frame; also null for RGB-native
    /// frames whose planar prefix is G/B/R, so callers route those to
    /// <see cref="BuildCounts"/> instead.
    /// </returns>
    public static FrameCounts BuildCountsFromYuv(YuvFrame yuv,
        int blackLuma = DefaultBlackLuma,
        int chromaFloor = DefaultChromaFloor,
        BlankingColorMatrix matrix = BlankingColorMatrix.Bt709)
    {
        if (yuv == null)
            return null!;

        // RGB-native frames carry G/B/R in the planar prefix slots - not YCbCr.
        // Indexing them as YCbCr yields a scrambled count vector the edge-find
        // would report as a confident garbage width, so decline instead.
        if (yuv.IsRgbNative)
            return null!;

        int width = yuv.Width;
        int height = yuv.Height;
        // A degenerate size or an empty plane returns null instead of counts that are all zero,
        // which DetectEdges would report as having no content.
        if (width <= 0 || height <= 0)
            return null!;
        if (yuv.YPlane.Length == 0 || yuv.CbPlane.Length == 0 || yuv.CrPlane.Length == 0)
            return null!;

        var rowCounts = new int[height];
        var colCounts = new int[width];

        int yStride = yuv.YStride;
        int cStride = yuv.CStride;
        // Subsampling factors and sample size are floored at 1 so that a zero value cannot cause a
        // divide by zero in x/cssX or y/cssY.
        int cssX = Math.Max(1, yuv.ChromaSubsampleX);
        int cssY = Math.Max(1, yuv.ChromaSubsampleY);
        int bps = Math.Max(1, yuv.BytesPerSample);
        bool limited = yuv.IsLimitedRange;
        int extraShift = yuv.BitDepth > 8 ? yuv.BitDepth - 8 : 0;

        // YCbCr→RGB coefficients in x1024 fixed point
        // (BT.709 →1612/-192/-479/+1900, BT.601 →1436/-352/-731/+1814).
        int crR, cbG, crG, cbB;
        if (matrix == BlankingColorMatrix.Bt709)
        {
            crR = 1612;
            cbG = -192;
            crG = -479;
            cbB = 1900;
        }
        else
        {
            crR = 1436;
            cbG = -352;
            crG = -731;
            cbB = 1814;
        }

        // Black-level threshold on the x1024 fixed-point luma scale.
        int blackThr = blackLuma * 1024;

        // Fast path: 8-bit planes.
        // Bypasses per-pixel bounds-check and indexer overhead.
        bool is8bit = bps == 1 && extraShift == 0;
        // Two-byte samples with a bit depth above 8 go to the high-depth fast path; two-byte
        // samples with BitDepth 8 or less fall through to the per-pixel scan.
        bool is10bit = bps == 2 && extraShift > 0;  // 16-bit little-endian samples of a higher bit depth

        // The fast paths run only when PlanesCoverFrame proves every read stays inside the planes;
        // otherwise control drops to the bounds-checked scan below, which gives the same counts.
        if (is8bit)
        {
            // Single bounds check on the plane framing.
            if (PlanesCoverFrame(yuv, width, height, yStride, cStride, cssX, cssY, bps))
            {
                ScanYuv8bit_Fast(
                    yuv.YPlane, yuv.CbPlane, yuv.CrPlane,
                    width, height,
                    yStride, cStride, cssX, cssY,
                    limited, blackLuma, chromaFloor, blackThr,
                    crR, cbG, crG, cbB,
                    rowCounts, colCounts);
                return new FrameCounts(width, height, rowCounts, colCounts);
            }
        }
        else if (is10bit)
        {
            // Single bounds check on the plane framing (same as fast path above).
            if (PlanesCoverFrame(yuv, width, height, yStride, cStride, cssX, cssY, bps))
            {
                // Samples are shifted down to 8-bit codes before the thresholds apply.
                ScanYuvHighDepth_Fast(
                    yuv.YPlane, yuv.CbPlane, yuv.CrPlane,
                    width, height,
                    yStride, cStride, cssX, cssY,
                    extraShift,
                    limited, blackLuma, chromaFloor, blackThr,
                    crR, cbG, crG, cbB,
                    rowCounts, colCounts);
                return new FrameCounts(width, height, rowCounts, colCounts);
            }
        }

        // Fallback: per-pixel scan with bounds checks (non-fast-path framing).
        for (int y = 0; y < height; y++)
        {
            int rowBlank = 0;
            int yRow = y * yStride;
            // The chroma row is shared by cssY luma rows, e.g. with 4:2:0 luma rows 6 and 7 both
            // read chroma row 3.
            int chromaRowFull = (y / cssY) * cStride;
            for (int x = 0; x < width; x++)
            {
                int yIdx = yRow + x * bps;
                int cIdx = chromaRowFull + (x / cssX) * bps;
                if (yIdx + bps > yuv.YPlane.Length ||
                    cIdx + bps > yuv.CbPlane.Length ||
                    cIdx + bps > yuv.CrPlane.Length)
                {
                    // A pixel whose sample lies past the end of a short plane is skipped, so it
                    // adds to neither its row nor its column count.
                    continue;
                }

                int yCode = bps == 1
                    ? yuv.YPlane[yIdx]
                    : yuv.YPlane[yIdx] | (yuv.YPlane[yIdx + 1] << 8);
                int cbCode = bps == 1
                    ? yuv.CbPlane[cIdx]
                    : yuv.CbPlane[cIdx] | (yuv.CbPlane[cIdx + 1] << 8);
                int crCode = bps == 1
                    ? yuv.CrPlane[cIdx]
                    : yuv.CrPlane[cIdx] | (yuv.CrPlane[cIdx + 1] << 8);
                // Samples above 8 bits are truncated to 8-bit codes so the 8-bit thresholds and
                // the 128 chroma centre apply unchanged, e.g. a 10-bit 512 >> 2 = 128.
                if (extraShift > 0)
                {
                    yCode >>= extraShift;
                    cbCode >>= extraShift;
                    crCode >>= extraShift;
                }

                int yv;
                if (limited)
                {
                    // Limited-range expansion: code 16 maps to 0 and 235 to 255, e.g.
                    // (126-16)*255/219 = 128. Codes below 16 or above 235 are clamped.
                    yv = (yCode - 16) * 255 / 219;
                    if (yv < 0) yv = 0;
                    else if (yv > 255) yv = 255;
                }
                else
                {
                    yv = yCode;
                }

                int cbCentered = cbCode - 128;
                int crCentered = crCode - 128;
                // Cb and Cr are centred at 128 and scaled by the fixed-point matrix, e.g. BT.709
                // with Cr 178: r = yv + 1612*50/1024 = yv + 78.
                int r = yv + (crR * crCentered) / 1024;
                int g = yv + (cbG * cbCentered + crG * crCentered) / 1024;
                int b = yv + (cbB * cbCentered) / 1024;
                if (r < 0) r = 0; else if (r > 255) r = 255;
                if (g < 0) g = 0; else if (g > 255) g = 255;
                if (b < 0) b = 0; else if (b > 255) b = 255;

                // Weighted luma in x1024 fixed point.
                int yWide = LumaR * r + LumaG * g + LumaB * b;
                int maxC = r > g ? r : g;
                if (b > maxC) maxC = b;
                int minC = r < g ? r : g;
                if (b < minC) minC = b;
                int chroma = maxC - minC;

                // A pixel counts as content when it is brighter than the black level or carries
                // colour; only dark neutral pixels stay uncounted.
                bool blank = yWide > blackThr || chroma > chromaFloor;
                if (!blank) continue;

                rowBlank++;
                colCounts[x]++;
            }
            rowCounts[y] = rowBlank;
        }

        return new FrameCounts(width, height, rowCounts, colCounts);
    }

    // True when every sample the fast paths read lies inside the planes:
    // strides cover a full row of samples and the planes hold every row,
    // with the subsampled chroma dimensions rounded up.
    private static bool PlanesCoverFrame(YuvFrame yuv, int width, int height,
        int yStride, int cStride, int cssX, int cssY, int bps)
    {
        // Products are computed in long so large strides or heights cannot overflow int and
        // falsely pass the check.
        if (yStride < (long)width * bps)
            return false;
        // Rounded-up chroma width: width 1919 with cssX 2 needs (1918/2)+1 = 960 chroma samples,
        // matching the largest x/cssX index the loops read.
        long chromaCols = (width - 1) / cssX + 1;
        if (cStride < chromaCols * bps)
            return false;
        long chromaRows = (height - 1) / cssY + 1;
        return yuv.YPlane.Length >= (long)yStride * height &&
               yuv.CbPlane.Length >= (long)cStride * chromaRows &&
               yuv.CrPlane.Length >= (long)cStride * chromaRows;
    }

    // Fast-path 8-bit: hot loop operates directly on byte[] without per-pixel bounds-check.
    // Same pixel test as the fallback scan.
    private static unsafe void ScanYuv8bit_Fast(
        byte[] yp, byte[] cbp, byte[] crp,
        int w, int h,
        int yStride, int cStride, int cssX, int cssY,
        bool limited, int blackLuma, int chromaFloor, int threshold1024,
        int crR, int cbG, int crG, int cbB,
        int[] rowCounts, int[] colCounts)
    {
        // With the default black level, a full-range luma of 19 or more is
        // counted directly without the chroma conversion; other black levels
        // always take the full test.
        int anyChanMin = blackLuma == DefaultBlackLuma ? 19 : int.MaxValue;

        fixed (byte* yp0 = yp, cbp0 = cbp, crp0 = crp)
        fixed (int* rc = rowCounts, cc = colCounts)
        {
            for (int y = 0; y < h; y++)
            {
                int rowBlank = 0;
                byte* yRow   = yp0 + y * yStride;
                byte* cbRow  = cbp0 + (y / cssY) * cStride;
                byte* crRow  = crp0 + (y / cssY) * cStride;

                for (int x = 0; x < w; x++)
                {
                    int yCode = yRow[x];

                    // Convert to full-range 8-bit luma.
                    int yv;
                    if (limited)
                    {
                        yv = (yCode - 16) * 255 / 219;
                        if (yv < 0) yv = 0;
                        else if (yv > 255) yv = 255;
                    }
                    else
                    {
                        yv = yCode;
                    }

                    // The shortcut is exact only for the default black level: full-range luma 19
                    // with neutral chroma gives r=g=b=19, weighted luma 19*1024 = 19456 > 16*1024,
                    // and any chroma offset that drops weighted luma below the threshold also
                    // raises the chroma spread above the floor. Other black levels disable the
                    // shortcut via int.MaxValue.
                    if (yv >= anyChanMin)
                    {
                        // Clearly above black level: counted without the chroma test.
                        rowBlank++;
                        cc[x]++;
                        continue;
                    }

                    int cbCode = cbRow[x / cssX];
                    int crCode = crRow[x / cssX];

                    int cbCentered = cbCode - 128;
                    int crCentered = crCode - 128;
                    int r = yv + (crR * crCentered) / 1024;
                    int g = yv + (cbG * cbCentered + crG * crCentered) / 1024;
                    int b = yv + (cbB * cbCentered) / 1024;
                    if (r < 0) r = 0; else if (r > 255) r = 255;
                    if (g < 0) g = 0; else if (g > 255) g = 255;
                    if (b < 0) b = 0; else if (b > 255) b = 255;

                    // Weighted luma in x1024 fixed point.
                    int yWide = LumaR * r + LumaG * g + LumaB * b;
                    int maxC = r > g ? r : g;
                    if (b > maxC) maxC = b;
                    int minC = r < g ? r : g;
                    if (b < minC) minC = b;
                    int chroma = maxC - minC;

                    bool blank = yWide > threshold1024 || chroma > chromaFloor;
                    if (!blank) continue;

                    rowBlank++;
                    cc[x]++;
                }
                rc[y] = rowBlank;
            }
        }
    }

    // High-depth fast path: 16-bit little-endian samples, shifted right by
    // depthShift to 8-bit codes. Same pixel test as the 8-bit path.
    private static unsafe void ScanYuvHighDepth_Fast(
        byte[] yp, byte[] cbp, byte[] crp,
        int w, int h,
        int yStride, int cStride, int cssX, int cssY,
        int depthShift,
        bool limited, int blackLuma, int chromaFloor, int threshold1024,
        int crR, int cbG, int crG, int cbB,
        int[] rowCounts, int[] colCounts)
    {
        int anyChanMin = blackLuma == DefaultBlackLuma ? 19 : int.MaxValue;

        fixed (byte* yp0 = yp, cbp0 = cbp, crp0 = crp)
        fixed (int* rc = rowCounts, cc = colCounts)
        {
            for (int y = 0; y < h; y++)
            {
                int rowBlank = 0;
                byte* yRow   = yp0 + y * yStride;
                byte* cbRow  = cbp0 + (y / cssY) * cStride;
                byte* crRow  = crp0 + (y / cssY) * cStride;

                for (int x = 0; x < w; x++)
                {
                    // Little-endian sample: (low | high<<8) >> depthShift
                    int yIdx = x * 2;
                    // Each sample is two bytes read low byte first; PlanesCoverFrame has already
                    // confirmed that the stride covers width*2 bytes.
                    int yCode = yRow[yIdx] | (yRow[yIdx + 1] << 8);
                    yCode >>= depthShift;

                    int yv;
                    if (limited)
                    {
                        yv = (yCode - 16) * 255 / 219;
                        if (yv < 0) yv = 0;
                        else if (yv > 255) yv = 255;
                    }
                    else
                    {
                        yv = yCode;
                    }

                    if (yv >= anyChanMin)
                    {
                        rowBlank++;
                        cc[x]++;
                        continue;
                    }

                    int cIdx = (x / cssX) * 2;
                    int cbCode = cbRow[cIdx] | (cbRow[cIdx + 1] << 8);
                    int crCode = crRow[cIdx] | (crRow[cIdx + 1] << 8);
                    cbCode >>= depthShift;
                    crCode >>= depthShift;

                    int cbCentered = cbCode - 128;
                    int crCentered = crCode - 128;
                    int r = yv + (crR * crCentered) / 1024;
                    int g = yv + (cbG * cbCentered + crG * crCentered) / 1024;
                    int b = yv + (cbB * cbCentered) / 1024;
                    if (r < 0) r = 0; else if (r > 255) r = 255;
                    if (g < 0) g = 0; else if (g > 255) g = 255;
                    if (b < 0) b = 0; else if (b > 255) b = 255;

                    int yWide = LumaR * r + LumaG * g + LumaB * b;
                    int maxC = r > g ? r : g;
                    if (b > maxC) maxC = b;
                    int minC = r < g ? r : g;
                    if (b < minC) minC = b;
                    int chroma = maxC - minC;

                    bool blank = yWide > threshold1024 || chroma > chromaFloor;
                    if (!blank) continue;

                    rowBlank++;
                    cc[x]++;
                }
                rc[y] = rowBlank;
            }
        }
    }

    /// <summary>
    /// Snap a candidate edge to content: within <paramref name="radius"/> of
    /// <paramref name="nearPx"/> (clamped to the axis), find the first line
    /// from the outside inward with at least
    /// <c>ceil(contentMinFrac * perpendicular axis)</c> counted pixels.
    /// For Top/Left that index is returned; for Bottom/Right the index after
    /// it is returned. Falls back to the clamped coordinate if nothing
    /// qualifies inside the window.
    /// </summary>
    public static int SnapToNearestEdge(FrameCounts counts,
        BlankingAxis axis, int nearPx, int radius = DefaultRadiusPx,
        double contentMinFrac = DefaultContentMinFrac)
    {
        var arr = axis == BlankingAxis.Top || axis == BlankingAxis.Bottom ? counts.RowCounts : counts.ColCounts;
        int perp = axis == BlankingAxis.Top || axis == BlankingAxis.Bottom ? counts.Width : counts.Height;

        int maxIdx = arr.Length - 1;
        // nearPx is clamped to the count array, so an out-of-range guess still gives a valid
        // search window; with no qualifying line the clamped value is returned.
        int anchor = Math.Max(0, Math.Min(nearPx, maxIdx));
        int lo = Math.Max(0, anchor - radius);
        int hi = Math.Min(maxIdx, anchor + radius);

        // The content threshold scales with the perpendicular axis: a 1920-wide frame at 0.1 needs
        // 192 counted pixels in a row.
        int minCount = (int)Math.Ceiling(perp * contentMinFrac);

        if (axis == BlankingAxis.Top || axis == BlankingAxis.Left)
        {
            for (int i = lo; i <= hi; i++)
            {
                if (arr[i] >= minCount) return i;
            }
        }
        else // Bottom, Right
        {
            for (int i = hi; i >= lo; i--)
            {
                // Bottom/Right return the exclusive end, one past the last content line, so a
                // full-height frame with content in the last row yields Height.
                if (arr[i] >= minCount) return i + 1;
            }
        }
        return anchor;
    }

    /// <summary>
    /// Find the first/last row and column (index) carrying at least
    /// <paramref name="contentMinPixels"/> counted pixels.
    ///
    /// Returns all nulls when no row reaches the threshold.
    /// </summary>
    public static (int? topRow, int? bottomRow, int? leftCol, int? rightCol) DetectEdges(
        FrameCounts counts, int contentMinPixels = 8)
    {
        static int? FirstIndex(int[] arr, int minCount)
        {
            for (int i = 0; i < arr.Length; i++)
                if (arr[i] >= minCount) return i;
            return null;
        }

        static int? LastIndex(int[] arr, int minCount)
        {
            for (int i = arr.Length - 1; i >= 0; i--)
                if (arr[i] >= minCount) return i;
            return null;
        }

        int rowMin = contentMinPixels;
        int colMin = contentMinPixels;

        int? topRow = FirstIndex(counts.RowCounts, rowMin);
        // With no content row, every result is null even when some column reaches the threshold,
        // so callers never get a half-filled edge set.
        if (topRow == null)
            return (null, null, null, null);
        int? bottomRow = LastIndex(counts.RowCounts, rowMin);
        int? leftCol = FirstIndex(counts.ColCounts, colMin);
        int? rightCol = LastIndex(counts.ColCounts, colMin);

        return (topRow, bottomRow, leftCol, rightCol);
    }

    /// <summary>Geometry of a blanking (or UI-chrome) bar between picture and content.</summary>
    public readonly record struct BlankingBarShape(
        int BandWidth,
        int BandMaxCount,
        double BandMeanCount,
        int EdgeStep);

    /// <summary>
    /// Shape of the band outside <paramref name="detectedIndex"/>: lines
    /// <c>[0, detectedIndex)</c> when <paramref name="fromStart"/> is true,
    /// otherwise <c>(detectedIndex, end)</c>.
    /// BandWidth = span length, BandMaxCount = peak line count,
    /// BandMeanCount = mean line count, EdgeStep = the count at
    /// <paramref name="detectedIndex"/> minus the count of the adjacent line
    /// inside the band (<c>counts[detectedIndex∓1]</c> for fromStart true/false).
    /// </summary>
    public static BlankingBarShape AnalyzeBar(int[] counts, int detectedIndex, bool fromStart)
    {
        // An out-of-range or empty input gives an all-zero shape, which InwardLooksLikeBar accepts
        // only when minEdgeStep is 0 or less.
        if (counts == null || counts.Length == 0 || detectedIndex < 0 || detectedIndex >= counts.Length)
            return new BlankingBarShape(0, 0, 0, 0);

        int start, end;
        if (fromStart)
        {
            start = 0;
            end = detectedIndex;
        }
        else
        {
            start = detectedIndex + 1;
            end = counts.Length;
        }

        int bandWidth = end - start;
        // A band of zero width has no line to compare against, so EdgeStep is the detected line's
        // own count. This also keeps detectedIndex-1 and detectedIndex+1 from going out of range
        // below.
        if (bandWidth <= 0)
            return new BlankingBarShape(0, 0, 0, counts[detectedIndex]);

        int bandMaxCount = 0;
        long sum = 0;
        for (int i = start; i < end; i++)
        {
            int v = counts[i];
            if (v > bandMaxCount) bandMaxCount = v;
            sum += v;
        }
        double bandMeanCount = (double)sum / bandWidth;

        // Edge step: detected (post-band) line minus the first line inside the band.
        int firstInside = fromStart ? counts[detectedIndex - 1] : counts[detectedIndex + 1];
        int edgeStep = counts[detectedIndex] - firstInside;

        return new BlankingBarShape(bandWidth, bandMaxCount, bandMeanCount, edgeStep);
    }

    /// <summary>
    /// True when <paramref name="shape"/> reads as blanking/UI-chrome rather
    /// than content: band bleed is bounded (BandMaxCount ≤ bandMaxCount) and a
    /// real detected edge step is present (EdgeStep ≥ minEdgeStep).
    /// </summary>
    public static bool InwardLooksLikeBar(BlankingBarShape shape, int bandMaxCount, int minEdgeStep)
        => shape.BandMaxCount <= bandMaxCount && shape.EdgeStep >= minEdgeStep;

    /// <summary>
    /// Interleaved BGRA32 scan used by <see cref="BuildCounts"/>: fills the
    /// per-row and per-column counts.
    /// </summary>
    internal static void ScanRowsCols(in RaldenixImage frame,
        int blackLuma, int chromaFloor,
        int[] rowCounts, int[] colCounts)
    {
        // Black-level threshold on the x1024 fixed-point luma scale.
        int yThreshold = blackLuma * 1024;

        int width = frame.Width;
        int height = frame.Height;
        for (int y = 0; y < height; y++)
        {
            ReadOnlySpan<byte> row = frame.RowSpan(y);
            int rowBlank = 0;
            for (int x = 0; x < width; x++)
            {
                // BGRA byte order: blue first, then green, then red, with alpha at x*4+3 ignored.
                // The row span must hold at least width*4 bytes.
                byte b = row[x * 4];
                byte g = row[x * 4 + 1];
                byte r = row[x * 4 + 2];

                int yWide = LumaR * r + LumaG * g + LumaB * b;
                int maxC = r > g ? r : g;
                if (b > maxC) maxC = b;
                int minC = r < g ? r : g;
                if (b < minC) minC = b;
                int chroma = maxC - minC;

                bool blank = yWide > yThreshold || chroma > chromaFloor;
                if (!blank) continue;

                rowBlank++;
                colCounts[x]++;
            }
            rowCounts[y] = rowBlank;
        }
    }
}

using System.Numerics;
using System.Runtime.CompilerServices;

namespace SelreRa.Core.Decut;

/// <summary>
/// Frame perceptual hashing kernels: dHash (difference hash) and pHash (DCT hash).
/// These produce 64-bit hashes for perceptual comparison of video frames.
/// </summary>
public static class FrameHasher
{
    /// <summary>
    /// Pixels per frame required for 64-bit difference hash (8 rows x 9 columns).
    /// </summary>
    public const int DHashPixelCount = 72;

    /// <summary>
    /// Side length of the pHash grayscale frame (32x32 downsampled).
    /// </summary>
    public const int PHashSize = 32;

    /// <summary>
    /// Total pixels for pHash grayscale frame (32x32).
    /// </summary>
    public const int PHashPixelCount = PHashSize * PHashSize;

    /// <summary>
    /// Pixels per frame for 256-bit difference hash (16 rows x 17 columns).
    /// </summary>
    public const int DHash256PixelCount = 272;

    /// <summary>
    /// Compute 64-bit difference hash (dHash) for a frame.
    /// Each row compares 9 pixels (sampled columns), producing 8 bits per row.
    /// Total: 8 rows x 8 bits = 64 bits.
    /// </summary>
    /// <param name="pixels">Grayscale pixel buffer sampled at 9x8 grid = 72 pixels.</param>
    /// <returns>64-bit hash value.</returns>
    public static ulong DHash(ReadOnlySpan<byte> pixels)
    {
        // Only the first 72 bytes are read; a longer buffer is accepted and the rest ignored.
        if (pixels.Length < DHashPixelCount)
            throw new ArgumentException($"dHash requires 72 pixels (9x8), got {pixels.Length}", nameof(pixels));

        ulong result = 0;
        // Bits are filled from 63 downward, so the first pair of the first row lands in the most
        // significant bit and hex output reads in row order.
        int bit = 63;
        for (var row = 0; row < 8; row++)
        {
            // Each row has 9 pixels but yields 8 bits, so the row stride is 9, not 8.
            var rowBase = row * 9;
            for (var col = 0; col < 8; col++)
            {
                var a = pixels[rowBase + col];
                var b = pixels[rowBase + col + 1];
                // Equal neighbours give 0, so a flat frame hashes to all zeros.
                if (a > b)
                {
                    result |= (1UL << bit);
                }

                bit--;
            }
        }

        return result;
    }

    /// <summary>
    /// Compute arbitrary-width dHash. Each row compares (width-1) adjacent pixel
    /// pairs, producing (width-1) bits per row in MSB-first order matching <see cref="DHash"/>.
    /// Total bits = (width-1) * height.
    /// Returns BigInteger because wide hashes overflow ulong.
    /// </summary>
    /// <param name="pixels">Row-major grayscale buffer of length width*height.</param>
    /// <param name="width">Pixels per row.</param>
    /// <param name="height">Rows sampled.</param>
    /// <returns>(width-1)*height-bit hash.</returns>
    public static BigInteger DHashN(ReadOnlySpan<byte> pixels, int width, int height)
    {
        // Width and height are not checked; width 1 or height 0 gives zero bits and a zero hash.
        var need = width * height;
        if (pixels.Length < need)
            throw new ArgumentException($"dHashN requires {need} pixels ({width}x{height}), got {pixels.Length}", nameof(pixels));

        var bits = (width - 1) * height;
        var result = BigInteger.Zero;
        var bit = bits - 1;

        for (var row = 0; row < height; row++)
        {
            var rowBase = row * width;
            for (var col = 0; col < width - 1; col++)
            {
                if (pixels[rowBase + col] > pixels[rowBase + col + 1])
                {
                    // BigInteger shifts keep full width, so hashes wider than 64 bits lose no
                    // bits.
                    result |= (BigInteger.One << bit);
                }

                bit--;
            }
        }

        return result;
    }

    /// <summary>
    /// Vertical difference hash: compares each pixel (col c, row r) against
    /// pixel (col c, row r+1), for all columns and all row-pairs.
    /// Produces width * (height - 1) bits, column by column.
    ///
    /// Complementary signal to dHashN. dHash captures horizontal gradients (columns change
    /// left-to-right); vHash captures vertical gradients (rows change top-to-bottom).
    /// </summary>
    public static BigInteger VHashN(ReadOnlySpan<byte> pixels, int width, int height)
    {
        var need = width * height;
        if (pixels.Length < need)
            throw new ArgumentException($"vHashN requires {need} pixels ({width}x{height}), got {pixels.Length}", nameof(pixels));

        // Example: a 9x8 grid yields 9*7 = 63 vertical bits, versus 8*8 = 64 horizontal ones from
        // DHashN.
        var bits = width * (height - 1);
        var result = BigInteger.Zero;
        var bit = bits - 1;

        // Column-major order: all row pairs of column 0 take the top bits, then column 1, and so
        // on.
        for (var col = 0; col < width; col++)
        {
            for (var row = 0; row < height - 1; row++)
            {
                if (pixels[row * width + col] > pixels[(row + 1) * width + col])
                {
                    result |= (BigInteger.One << bit);
                }

                bit--;
            }
        }

        return result;
    }

    /// <summary>
    /// Compute 64-bit perceptual hash (pHash) for a frame.
    /// 1. Take the 32x32 grayscale frame
    /// 2. Apply 2D DCT
    /// 3. Compute median of the 63 AC coefficients of the top-left 8x8 block
    /// 4. Encode: coefficient > median = 1, else 0
    /// Total: 63 coefficient bits + a constant zero top bit = 64 bits.
    /// </summary>
    /// <param name="pixels">Grayscale pixel buffer of size 32x32 (1024 bytes).</param>
    /// <returns>64-bit hash value.</returns>
    public static ulong PHash(ReadOnlySpan<byte> pixels)
    {
        if (pixels.Length < PHashPixelCount)
            throw new ArgumentException($"pHash requires 1024 pixels (32x32), got {pixels.Length}", nameof(pixels));

        // Convert to 2D array for DCT
        var matrix = new double[PHashSize][];
        for (var r = 0; r < PHashSize; r++)
        {
            matrix[r] = new double[PHashSize];
            for (var c = 0; c < PHashSize; c++)
            {
                matrix[r][c] = pixels[(r * PHashSize) + c];
            }
        }

        // Apply 2D DCT (DCT-II)
        var dct = Dct2D(matrix, PHashSize);

        // Collect 63 low-frequency AC coefficients (exclude DC at [0][0])
        var ac = new List<double>(63);
        // Only the top-left 8x8 block is used: the lowest frequencies, which survive scaling and
        // compression.
        for (var row = 0; row < 8; row++)
        {
            for (var col = 0; col < 8; col++)
            {
                // DC is the frame's mean brightness; leaving it out makes the hash insensitive to
                // uniform brightness shifts.
                if (row == 0 && col == 0)
                {
                    continue;
                }

                ac.Add(dct[row][col]);
            }
        }

        // Compute median
        var sorted = ac.ToArray();
        Array.Sort(sorted);
        // With 63 coefficients the length is odd, so the median is sorted[31]; the even branch
        // only matters if the block size changes.
        var mid = sorted.Length / 2;
        var median = sorted.Length % 2 == 0
            ? (sorted[mid - 1] + sorted[mid]) / 2.0
            : sorted[mid];

        // Encode: bit = 1 if coefficient > median
        ulong result = 0;
        // Starting at 62 leaves bit 63 always zero, giving 63 coefficient bits in a 64-bit value.
        var bit = 62;
        for (var row = 0; row < 8; row++)
        {
            for (var col = 0; col < 8; col++)
            {
                if (row == 0 && col == 0)
                {
                    continue; // skip DC
                }

                // Strictly greater: the median coefficient itself encodes as 0, so roughly 31 ones
                // and 32 zeros.
                if (dct[row][col] > median)
                {
                    result |= (1UL << bit);
                }

                bit--;
            }
        }

        return result;
    }

    /// <summary>
    /// 2D DCT-II of an NxN matrix using separable row-column approach.
    /// </summary>
    private static double[][] Dct2D(double[][] matrix, int n)
    {
        // Row DCT
        var rowDct = new double[n][];
        for (var i = 0; i < n; i++)
        {
            rowDct[i] = Dct1D(matrix[i], n);
        }

        // Column DCT
        var result = new double[n][];
        for (var i = 0; i < n; i++)
        {
            result[i] = new double[n];
        }

        // One column buffer is reused for every j, which is fine because Dct1D writes into a fresh
        // array.
        var col = new double[n];
        for (var j = 0; j < n; j++)
        {
            for (var i = 0; i < n; i++)
            {
                col[i] = rowDct[i][j];
            }

            var transformed = Dct1D(col, n);
            for (var i = 0; i < n; i++)
            {
                result[i][j] = transformed[i];
            }
        }

        return result;
    }

    /// <summary>
    /// 1D DCT-II: X[k] = sum(x[n] * cos(pi * k * (2n+1) / (2N))).
    /// </summary>
    private static double[] Dct1D(double[] input, int n)
    {
        var output = new double[n];
        for (var k = 0; k < n; k++)
        {
            var sum = 0.0;
            for (var i = 0; i < n; i++)
            {
                sum += input[i] * PHashCosineTable.Get(k, i);
            }

            // Orthonormal scaling: k = 0 uses sqrt(1/n), others sqrt(2/n), so for n = 32 these are
            // about 0.177 and 0.25.
            output[k] = sum * (k == 0 ? Math.Sqrt(1.0 / n) : Math.Sqrt(2.0 / n));
        }

        return output;
    }

    /// <summary>
    /// Compute Hamming distance between two 64-bit hashes.
    /// O(1) with PopCount hardware instruction.
    /// </summary>
    public static int HammingDistance(ulong a, ulong b) => BitOperations.PopCount(a ^ b);

    /// <summary>
    /// Check if a frame is near-black or near-white (low information content).
    /// When both hashes are all-zero or all-one, they're incomparable.
    /// </summary>
    /// <param name="dhash">The frame's dHash.</param>
    /// <returns>True if the hash indicates a near-uniform frame.</returns>
    public static bool IsLowInformation(ulong dhash)
    {
        var onesCount = BitOperations.PopCount(dhash);
        // Six or fewer ones, or 58 or more, out of 64 means almost no gradients, as with black,
        // white or flat frames.
        return onesCount <= 6 || onesCount >= 58;
    }

    /// <summary>
    /// Compute dHash256 (256-bit difference hash). Each row compares 17 pixels (sampled columns),
    /// producing 16 bits per row. Total: 16 rows × 16 bits = 256 bits.
    /// </summary>
    /// <param name="pixels">Grayscale pixel buffer sampled at 17×16 grid = 272 bytes.</param>
    /// <param name="words">Receives the hash as four 64-bit words; words[0] holds the highest bits.</param>
    public static void DHash256(ReadOnlySpan<byte> pixels, Span<ulong> words)
    {
        if (pixels.Length < DHash256PixelCount)
            throw new ArgumentException($"dHash256 requires {DHash256PixelCount} pixels (17x16), got {pixels.Length}", nameof(pixels));
        if (words.Length < 4)
            throw new ArgumentException($"dHash256 writes four words", nameof(words));

        // Words are zeroed first because set bits are OR-ed in and the caller's buffer may hold
        // old data.
        words.Slice(0, 4).Clear();

        // Process 256 bits: bit 255 down to bit 0 (MSB first)
        var bit = 255;
        for (var row = 0; row < 16; row++)
        {
            var rowBase = row * 17;
            for (var col = 0; col < 16; col++)
            {
                var a = pixels[rowBase + col];
                var b = pixels[rowBase + col + 1];
                if (a > b)
                {
                    // words[0] holds bits 255-192, words[1] bits 191-128, words[2] bits 127-64, words[3] bits 63-0.
                    var wordIndex = 3 - (bit / 64);
                    var bitInWord = bit % 64;
                    words[wordIndex] |= (1UL << bitInWord);
                }
                bit--;
            }
        }
    }

    /// <summary>
    /// Compute Hamming distance between two u64x4 hash structures.
    /// 4-limb XOR + 4×PopCount (fully unrolled for ILP).
    /// </summary>
    /// <param name="a">First hash (words[0..3]).</param>
    /// <param name="b">Second hash (words[0..3]).</param>
    /// <returns>Hamming distance (0-256).</returns>
    public static int HammingDistance256(ReadOnlySpan<ulong> a, ReadOnlySpan<ulong> b)
    {
        // Only the first four words of each span are read; shorter spans throw an index exception.
        return BitOperations.PopCount(a[0] ^ b[0]) +
               BitOperations.PopCount(a[1] ^ b[1]) +
               BitOperations.PopCount(a[2] ^ b[2]) +
               BitOperations.PopCount(a[3] ^ b[3]);
    }

    /// <summary>
    /// Hamming distance between two arbitrary-width BigInteger hashes.
    /// Used for dHashN variants where ulong is insufficient.
    /// </summary>
    public static int HammingDistance(BigInteger a, BigInteger b)
    {
        var xor = a ^ b;
        var count = 0;
        // ToByteArray is two's-complement; with nonnegative hashes the XOR is nonnegative, so any
        // extra sign byte is zero and adds nothing.
        foreach (var v in xor.ToByteArray())
        {
            count += BitOperations.PopCount(v);
        }
        return count;
    }

    /// <summary>
    /// Classify a Hamming distance according to the accuracy preset.
    /// </summary>
    /// <param name="distance">Hamming distance between two frames.</param>
    /// <param name="matchThreshold">Upper bound for Match classification.</param>
    /// <param name="grayZoneMax">Upper bound for Gray classification.</param>
    /// <returns>Classification result.</returns>
    public static MatchResult Classify(int distance, int matchThreshold, int grayZoneMax)
    {
        // Thresholds are inclusive; if grayZoneMax is not above matchThreshold the Gray band is
        // empty.
        if (distance <= matchThreshold)
        {
            return MatchResult.Match;
        }

        if (distance <= grayZoneMax)
        {
            return MatchResult.Gray;
        }

        return MatchResult.Reject;
    }

    /// <summary>
    /// Classify using an accuracy preset.
    /// </summary>
    public static MatchResult Classify(int distance, AccuracyPreset preset)
    {
        return Classify(distance, preset.MatchThreshold, preset.GrayZoneMax);
    }

    /// <summary>
    /// Determine if dHash distance is definitely a match (skip pHash check).
    /// </summary>
    public static bool IsMatch(int dHashDistance, int? pHashDistance, AccuracyPreset preset)
    {
        var dRes = Classify(dHashDistance, preset);
        // A dHash reject is final even when the pHash distance is small.
        if (dRes == MatchResult.Reject)
        {
            return false;
        }

        if (dRes == MatchResult.Match)
        {
            return true;
        }

        // A gray-zone dHash needs a pHash distance to confirm; without one the pair counts as no
        // match.
        return pHashDistance is not null && pHashDistance <= preset.PHashThreshold;
    }

    /// <summary>
    /// Convert classification confidence to 0-1 scale.
    /// Lower distance = higher confidence.
    /// </summary>
    public static double DistanceToConfidence(double distance)
    {
        // The scale assumes 64-bit hashes: distance 16 gives 0.75, and anything 64 or more gives
        // 0.
        return Math.Max(0.0, 1.0 - (distance / 64.0));
    }

    /// <summary>
    /// Format an arbitrary-width hash as lowercase hex string, padded to the bit width.
    /// </summary>
    public static string ToHex(System.Numerics.BigInteger hash, int bits)
    {
        // TrimStart drops the extra leading zero BigInteger may print for the sign, then pads to
        // ceil(bits/4) digits; 63 bits gives 16 digits, and zero becomes all zeros.
        return hash.ToString("x").TrimStart('0').PadLeft((bits + 3) / 4, '0');
    }

    /// <summary>
    /// Format a 64-bit hash as lowercase hex string (16 chars).
    /// </summary>
    public static string ToHex(ulong hash) => hash.ToString("x16");
}

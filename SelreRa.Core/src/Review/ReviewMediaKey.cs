using System.IO;
using System.Security.Cryptography;
using SelreRa.Core.Reports;

namespace SelreRa.Core.Review;

/// <summary>
/// Content keys for review stores, kept free of any user interface so that tools can compute a key without one.
/// </summary>
public static class ReviewMediaKey
{
    /// <summary>Bytes hashed from the start and from the end of a file.</summary>
    const int Chunk = 262144;

    /// <summary>
    /// A short content key for one file: its size, its first and last <see cref="Chunk"/> bytes, and, above a
    /// mebibyte, eight samples spread through the middle. Small files are hashed whole. Null when the file
    /// cannot be read.
    /// </summary>
    public static string? Of(string path)
    {
        try
        {
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var size = f.Length;
            using var h = SHA256.Create();
            var b = new byte[Chunk];
            // The size goes in first, so two files sharing their sampled bytes but differing in
            // length still get different keys.
            var pre = System.Text.Encoding.UTF8.GetBytes($"media:{size}|");
            h.TransformBlock(pre, 0, pre.Length, null, 0);
            var n = ReadFull(f, b);
            h.TransformBlock(b, 0, n, null, 0);
            // The middle is only sampled above four chunks, one mebibyte; eight reads of 65536
            // bytes at ninths of the size, so a 9 MB file is read at 1 MB, 2 MB and on to 8 MB.
            if (size > Chunk * 4)
                for (var i = 1; i <= 8; i++)
                {
                    f.Seek(size * i / 9, SeekOrigin.Begin);
                    n = ReadFull(f, b, 65536);
                    h.TransformBlock(b, 0, n, null, 0);
                }
            if (size > Chunk)
            {
                // The end read never starts before the first chunk ends, so a file between one and
                // two chunks has its tail hashed without repeating bytes from the start.
                f.Seek(Math.Max(Chunk, size - Chunk), SeekOrigin.Begin);
                n = ReadFull(f, b);
                h.TransformBlock(b, 0, n, null, 0);
            }
            h.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            // Only the first 16 of the 32 hash bytes are kept, giving a 32-character lowercase hex
            // key.
            return Convert.ToHexString(h.Hash![..16]).ToLowerInvariant();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException) { return null; }
    }

    static int ReadFull(Stream s, byte[] b, int max = int.MaxValue)
    {
        // Never more than the buffer holds: a caller asking for less gets a smaller read, not an exception.
        var want = Math.Min(b.Length, max);
        var n = 0;
        // A stream may return fewer bytes than asked; reading stops only at the end of the file.
        while (n < want)
        {
            var r = s.Read(b, n, want - n);
            if (r <= 0) break;
            n += r;
        }
        return n;
    }
}

/// <summary>
/// How a finding is identified for review purposes, shared via <see cref="FindingFingerprint"/>, so every tool
/// leaves the same marks on the same finding.
/// </summary>
public static class QcFindingFingerprint
{
    public static string Of(QcEvent e) => FindingFingerprint.Of(e);
}

/// <summary>Media lookup over the shared store, by content key.</summary>
public static class ReviewStoreMediaExtensions
{
    /// <summary>
    /// The review for the file at <paramref name="path"/>, stored under its content key. Null when the content
    /// cannot be read.
    /// </summary>
    public static PackageReview? LookupMedia(this ReviewStore store, string path)
    {
        var key = ReviewMediaKey.Of(path);
        if (key is null) return null;
        // The key, not the path, is what the store is asked for, so a moved or renamed copy of the
        // same content finds the same review.
        var review = store.Load(key);
        // A media review's title defaults to its file name.
        if (review.Title.Length == 0) review.Title = Path.GetFileName(path);
        return review;
    }
}

/*
 * Derives a content key without reading a whole large file. Layout places head, middle and tail
 * blocks, Compute reads them (or the whole file when small), and FromBlocks hashes each block and
 * also hashes the size together with all three blocks. SameContentKey compares only that combined
 * sampled hash.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace SelreRa.Core.Library;

/// <summary>Three-offset block sample: truncated per-block hashes and a sampled hash over size and blocks.</summary>
public sealed record BlockHashes(byte[] Head, byte[] Mid, byte[] Tail, byte[] Sampled)
{
    /// <summary>
    /// A null other never matches, and the per-block hashes play no part in the comparison.
    /// </summary>
    public bool SameContentKey(BlockHashes? o) => o is not null && Sampled.AsSpan().SequenceEqual(o.Sampled);
}

public static class BlockHasher
{
    public const int Block = 262_144;
    public const int WholeFileLimit = 786_432; // 3 x block
    public const int SchemeVersion = 1;

    /// <summary>
    /// Offsets clamp at zero and lengths at the bytes left, so a 100,000-byte file gets three
    /// identical 100,000-byte blocks at offset 0.
    /// </summary>
    public static ((long Off, int Len) Head, (long Off, int Len) Mid, (long Off, int Len) Tail)
        Layout(long size)
    {
        int Len(long off) => (int)Math.Min((long)Block, Math.Max(0, size - off));
        var headOff = 0L;
        var tailOff = Math.Max(0, size - Block);
        var midOff = Math.Max(0, size / 2 - Block / 2);
        // Rounds the middle offset down to a multiple of 4096: for 1,000,000 bytes, 500,000 -
        // 131,072 = 368,928 becomes 368,640.
        midOff -= midOff % 4096;
        return ((headOff, Len(headOff)), (midOff, Len(midOff)), (tailOff, Len(tailOff)));
    }

    /// <summary>Reads the whole stream when it is at most WholeFileLimit bytes long, otherwise only the three blocks.</summary>
    public static BlockHashes Compute(Stream s)
    {
        var size = s.Length;
        var (head, mid, tail) = Layout(size);

        byte[] h, m, t;
        // At or below three blocks the int casts on offsets cannot overflow, and one read replaces
        // three overlapping ones.
        if (size <= WholeFileLimit)
        {
            var everything = new byte[size];
            s.Position = 0;
            ReadFully(s, everything);
            h = everything.AsSpan((int)head.Off, head.Len).ToArray();
            m = everything.AsSpan((int)mid.Off, mid.Len).ToArray();
            t = everything.AsSpan((int)tail.Off, tail.Len).ToArray();
        }
        else
        {
            h = ReadAt(s, head.Off, head.Len);
            m = ReadAt(s, mid.Off, mid.Len);
            t = ReadAt(s, tail.Off, tail.Len);
        }
        return FromBlocks(size, h, m, t);
    }

    public static BlockHashes FromBlocks(long size, byte[] head, byte[] mid, byte[] tail)
    {
        static byte[] Trunc(byte[] d) => SHA256.HashData(d).AsSpan(0, 16).ToArray();
        using var sampled = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Hashing the size first separates files whose sampled blocks match but whose lengths
        // differ.
        var sizeLe = new byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(sizeLe, size);
        sampled.AppendData(sizeLe);
        sampled.AppendData(head);
        sampled.AppendData(mid);
        sampled.AppendData(tail);
        return new BlockHashes(Trunc(head), Trunc(mid), Trunc(tail), sampled.GetHashAndReset());
    }

    private static byte[] ReadAt(Stream s, long off, int len)
    {
        var b = new byte[len];
        s.Position = off;
        ReadFully(s, b);
        return b;
    }

    private static void ReadFully(Stream s, byte[] b)
    {
        var read = 0;
        while (read < b.Length)
        {
            var n = s.Read(b, read, b.Length - read);
            // Throws instead of hashing a partly filled, zero-padded block.
            if (n <= 0) throw new EndOfStreamException("the file got shorter while it was read");
            read += n;
        }
    }
}

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SelreRa.Core.Mxf;

/// <summary>
/// Reads the RDD/SMPTE-377M header metadata of an MXF container: the KLV local-sets with
/// their UUIDs and instance references. Used to identify a material package (RDD 6.7.3)
/// independently of its file name.
/// </summary>
public sealed class MxfHeaderMetadata
{
    public sealed class LocalSet
    {
        public byte[] Key { get; init; } = Array.Empty<byte>();
        public Guid InstanceUid { get; set; }
        public Dictionary<ushort, byte[]> Items { get; } = new();
        public byte[]? Get(ushort tag) => Items.TryGetValue(tag, out var v) ? v : null;
    }

    /// <summary>Upper bound on the bytes walked while looking for header metadata.</summary>
    public const long MaxHeaderBytes = 64L * 1024 * 1024;

    // MXF Structural Metadata local tags (SMPTE RP 210 register).
    public const ushort InstanceUidTag = 0x3C0A;

    public List<LocalSet> Sets { get; } = new();
    public Dictionary<Guid, LocalSet> ByUid { get; } = new();

    /// <summary>Open and parse; null when absent/unreadable or not MXF.</summary>
    public static MxfHeaderMetadata? Read(string path)
    {
        try { using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); return Read(fs); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    // SMPTE 377-1: KLV triplets with BER lengths, length octets uncounted. The outer
    // sequence is walked by exact byte accounting, without realignment.
    private static readonly byte[] PartitionPrefix = { 0x06, 0x0E, 0x2B, 0x34, 0x02, 0x05, 0x01, 0x01, 0x0D, 0x01, 0x02, 0x01, 0x01 };
    private static readonly byte[] PrimerKey = { 0x06, 0x0E, 0x2B, 0x34, 0x02, 0x05, 0x01, 0x01, 0x0D, 0x01, 0x02, 0x01, 0x01, 0x05, 0x01, 0x00 };

    /// <summary>
    /// Walks a partition's metadata KLV sequence from the start, gathering local sets.
    /// </summary>
    public static MxfHeaderMetadata? Read(Stream s)
    {
        // The result gathers every local set in file order; ByUid keeps the last set seen for a
        // repeated instance UID.
        var meta = new MxfHeaderMetadata();
        var key = new byte[16];

        // 1. The partition pack: the 13-byte pack prefix, then the pack kind at byte 13
        //    (0x02 = header partition). BER lengths throughout; length octets do not count
        //    into the declared length (SMPTE 377-1).
        if (!ReadExact(s, key) || !key.AsSpan(0, 13).SequenceEqual(PartitionPrefix) || key[13] != 0x02) return null;
        // A pack shorter than 40 bytes cannot hold the 8-byte HeaderByteCount at offset 32, and
        // the 64 KiB ceiling stops a corrupt length from forcing a huge allocation.
        if (!TryBer(s, out long packLen) || packLen < 40 || packLen > 64 * 1024) return null;
        var pack = new byte[packLen];
        if (!ReadExact(s, pack)) return null;
        long declHeader = (long)BeU64(pack, 32); // HeaderByteCount, right after the 32-byte local header
        // The walk limit is the declared header size plus 64 KiB of slack, capped at
        // MaxHeaderBytes; for example, a HeaderByteCount of 0x20000 gives 0x30000. A zero count
        // means unknown, so the cap alone applies.
        long headerEnd = Math.Min(MaxHeaderBytes, declHeader > 0 ? declHeader + 0x10000 : MaxHeaderBytes);

        // Off counts bytes after the partition pack, so the limit is compared against the metadata
        // sequence only and not against the absolute file position.
        long off = 0;
        bool inHeader = false;
        while (off < headerEnd)
        {
            if (!ReadExact(s, key)) break;
            // Lengths above MaxHeaderBytes end the walk instead of allocating; the body of one
            // triplet can still make off overshoot headerEnd, and the loop test catches that on
            // the next pass.
            if (!TryBer(s, out long len, out int keyLenBytes) || len < 0 || len > MaxHeaderBytes) break;
            // The key and length octets are counted separately from the value because the BER
            // length excludes them.
            off += 16 + keyLenBytes;

            // Byte 7 (version) and bytes 6, 12 to 15 are not compared, so fill keys of any version
            // match.
            bool isFill = key[0] == 0x06 && key[1] == 0x0E && key[2] == 0x2B && key[3] == 0x34
                          && key[4] == 0x01 && key[5] == 0x01 && key[8] == 0x03 && key[9] == 0x01
                          && key[10] == 0x02 && key[11] == 0x10; // KLV fill item
            bool isPrimer = key.AsSpan().SequenceEqual(PrimerKey);
            // Byte 5 being 0x53 marks a local set with two-byte tags and two-byte lengths, which
            // matches how the body is decoded below.
            bool isLocalSet = key[0] == 0x06 && key[1] == 0x0E && key[2] == 0x2B && key[3] == 0x34
                              && key[4] == 0x02 && key[5] == 0x53;

            if (!isFill && !isPrimer && !isLocalSet)
            {
                // Header metadata is contiguous KLV: once it has started, the first
                // unrecognised triplet ends it.
                if (inHeader) break;
                // Triplets before the header starts are skipped without being read, for example
                // the rest of the partition area.
                Skip(s, len); off += len; continue;
            }
            var body = new byte[len];
            if (!ReadExact(s, body)) break;
            off += len;
            if (isFill) continue;
            // Fill does not start the header; only a primer or a local set does, so leading fill
            // cannot make a later unknown key end the walk.
            inHeader = true;
            if (isPrimer) { meta.ReadPrimer(body); continue; }

            var set = new LocalSet { Key = (byte[])key.Clone() };
            int p = 0;
            // Items run as a two-byte tag, a two-byte length, then the value. A truncated final
            // item is dropped, and a repeated tag keeps its last value.
            while (p + 4 <= body.Length)
            {
                ushort tag = (ushort)((body[p] << 8) | body[p + 1]);
                int dl = (body[p + 2] << 8) | body[p + 3];
                p += 4;
                if (p + dl > body.Length) break;
                set.Items[tag] = body.AsSpan(p, dl).ToArray();
                p += dl;
            }
            var iid = set.Get(InstanceUidTag);
            // Sets without a 16-byte instance UID stay in Sets but are not indexed.
            if (iid is { Length: 16 }) { set.InstanceUid = new Guid(iid); meta.ByUid[set.InstanceUid] = set; }
            meta.Sets.Add(set);
        }
        // A file whose header holds no local sets is treated as not MXF.
        return meta.Sets.Count > 0 ? meta : null;
    }

    public Dictionary<ushort, byte[]> Primer { get; } = new();

    private void ReadPrimer(byte[] v)
    {
        if (v.Length < 8) return;
        // The primer is a batch: an entry count, then an entry size, then the entries. Each entry
        // is a two-byte local tag followed by a 16-byte UL, so entries smaller than 18 bytes are
        // rejected. The loop also stops at the end of the buffer, whatever the count claims.
        int n = (int)BeU32(v, 0), entry = (int)BeU32(v, 4);
        if (entry < 18) return;
        for (int i = 0; i < n && 8 + (i + 1) * entry <= v.Length; i++)
        {
            int o = 8 + i * entry;
            Primer[(ushort)((v[o] << 8) | v[o + 1])] = v.AsSpan(o + 2, 16).ToArray();
        }
    }

    public ushort? TagFor(ReadOnlySpan<byte> label)
    {
        // This is a linear scan with version-insensitive matching; the first matching entry wins.
        foreach (var kv in Primer) if (SameLabel(kv.Value, label)) return kv.Key;
        return null;
    }
    public byte[]? Get(LocalSet set, ReadOnlySpan<byte> label) => TagFor(label) is { } t ? set.Get(t) : null;

    /// <summary>Two 16-byte labels match when bytes 0..6 and 8..15 agree; byte 7 (the
    /// version byte) is ignored.</summary>
    public static bool SameLabel(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
        => a.Length == 16 && b.Length == 16
            && a.Slice(0, 7).SequenceEqual(b.Slice(0, 7))
            && a.Slice(8).SequenceEqual(b.Slice(8));

    /// <summary>Matches a set's key against a label over bytes 8..15 only.</summary>
    public static bool IsSet(LocalSet s, ReadOnlySpan<byte> label)
        => s.Key.Length == 16 && label.Length == 16 && ((ReadOnlySpan<byte>)s.Key.AsSpan(8)).SequenceEqual(label.Slice(8));

    /// <summary>StrongRef vector (count/size/16-byte refs) -> instance UIDs.</summary>
    public static List<Guid> Refs(byte[]? v)
    {
        var r = new List<Guid>();
        if (v is null || v.Length < 8) return r;
        int n = (int)BeU32(v, 0);
        if (BeU32(v, 4) != 16) return r;
        // The count is bounded by the bytes actually present; for example, 40 bytes of data hold
        // two refs even if n says 5.
        for (int i = 0; i < n && 8 + (i + 1) * 16 <= v.Length; i++) r.Add(new Guid(v.AsSpan(8 + i * 16, 16)));
        return r;
    }
    public static Guid? Ref(byte[]? v) => v is { Length: 16 } ? new Guid(v) : null;
    /// <summary>
    /// The value is cast from unsigned, so values at or above 2^63 become negative.
    /// </summary>
    public static long? I64(byte[]? v) => v is { Length: 8 } ? (long)BeU64(v, 0) : null;
    /// <summary>Fixed-width big-endian unsigned integer of 1, 2, 4 or 8 bytes.</summary>
    public static long? UInt(byte[]? v) => v switch
    {
        { Length: 1 } => v[0],
        { Length: 2 } => (v[0] << 8) | v[1],
        { Length: 4 } => BeU32(v, 0),
        { Length: 8 } => (long)BeU64(v, 0),
        _ => null,
    };
    /// <summary>
    /// Both halves are read unsigned and then cast to int, so values of 2^31 and above become
    /// negative.
    /// </summary>
    public static (int Num, int Den)? Rational(byte[]? v) => v is { Length: 8 } ? ((int)BeU32(v, 0), (int)BeU32(v, 4)) : null;
    /// <summary>Big-endian UTF-16 string with trailing NULs trimmed.</summary>
    public static string? Utf16(byte[]? v) => v is null ? null : global::System.Text.Encoding.BigEndianUnicode.GetString(v).TrimEnd('\0');

    private static uint BeU32(byte[] b, int o) => (uint)((b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3]);
    private static ulong BeU64(byte[] b, int o) => ((ulong)BeU32(b, o) << 32) | BeU32(b, o + 4);

    private static bool ReadExact(Stream s, byte[] buf)
    {
        int got = 0;
        while (got < buf.Length) { int r = s.Read(buf, got, buf.Length - got); if (r <= 0) return false; got += r; }
        return true;
    }
    private static void Skip(Stream s, long n)
    {
        // Seeking may move past the end of the stream; the next ReadExact then fails and ends the
        // walk.
        if (s.CanSeek) { s.Seek(n, SeekOrigin.Current); return; }
        var tmp = new byte[Math.Min(n, 65536)];
        while (n > 0) { int r = s.Read(tmp, 0, (int)Math.Min(n, tmp.Length)); if (r <= 0) break; n -= r; }
    }

    /// <summary>BER length octets (SMPTE 377-1 8): short form below 128, else 0x80|n then n
    /// big-endian octets. Length octets do NOT count into the declared length.</summary>
    private static bool TryBer(Stream s, out long len) => TryBer(s, out len, out _);
    private static bool TryBer(Stream s, out long len, out int bytes)
    {
        len = 0; bytes = 0;
        int first = s.ReadByte(); if (first < 0) return false;
        bytes = 1;
        if (first < 0x80) { len = first; return true; }
        int n = first & 0x7F;
        // The indefinite form (0x80) and lengths wider than 8 octets are rejected. With 8 octets,
        // the top bit can make len negative, which the caller rejects.
        if (n == 0 || n > 8) return false;
        // For example, 0x83 0x01 0x00 0x00 gives a length of 65536 and uses 4 bytes.
        for (int i = 0; i < n; i++) { int b = s.ReadByte(); if (b < 0) return false; len = (len << 8) | (uint)b; }
        bytes = 1 + n;
        return true;
    }
}

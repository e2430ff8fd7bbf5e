using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SelreRa.Core.Decut;

/// <summary>Caches verifyDecut's per-clip work (decode+hash, audio decode+hash, peaks) on disk, so dragging a folder of
/// media re-uses prior probes instead of redecoding. Files: <c>{sha256(path).hex32}.{level|audio|peaks}.fpdh</c>,
/// binary — magic "FPDH" + length-prefixed JSON header (discriminated by header.kind) + payload + SHA-256 trailer.
/// Validation is (schema, kind, path, size, mtime): real filesystem stamps change on ANY rewrite, so a hit never serves
/// stale hashes; there is deliberately no time-to-live. Writes temp-then-swap; unreadable or mismatched files are plain
/// misses, never errors.</summary>
public sealed class FileDecutHashStore : IDecutHashStore
{
    private static readonly byte[] Magic = "FPDH"u8.ToArray();
    private const int WideBytes = 32; // 256-bit wide hashes; also the SHA-256 trailer length
    private readonly string _root;
    public FileDecutHashStore(string root) { _root = root; Directory.CreateDirectory(root); }

    private string PathFor(string mediaPath, string suffix)
    {
        // The path is hashed so any path maps to a fixed-length, filesystem-legal name; 32 hex
        // characters keep 128 bits of the digest.
        var sha = Convert.ToHexString(SHA256.HashData(global::System.Text.Encoding.UTF8.GetBytes(mediaPath))).Substring(0, 32).ToLowerInvariant();
        return System.IO.Path.Combine(_root, sha + suffix + ".fpdh");
    }
    private string VideoPath(string p, AccuracyLevel l) => PathFor(p, "." + l.ToString().ToLowerInvariant());
    private string AudioPath(string p) => PathFor(p, ".audio");
    private string PeaksPath(string p) => PathFor(p, ".peaks");

    /// <summary>Writes magic, header and payload into memory, appends a SHA-256 over that content (so truncated,
    /// overwritten and byte-rotted files are all plain misses), then swaps it in atomically: two processes hashing the same clip (cold drags, two
    /// windows, a stale orphan) would otherwise collide on one fixed ".tmp" and one's Move hits FileNotFoundException.
    /// Per-writer-unique temp + an atomic replace makes that race harmless — last complete file wins.</summary>
    private static void Write(string file, Header h, Action<BinaryWriter> payload)
    {
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, global::System.Text.Encoding.UTF8, true))
        {
            w.Write(Magic);
            var hj = JsonSerializer.SerializeToUtf8Bytes(h);
            w.Write(hj.Length);
            w.Write(hj);
            payload(w);
        }
        var content = ms.ToArray();
        var digest = SHA256.HashData(content);
        // A GUID per writer keeps concurrent writers off each other's temp file.
        var tmp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            fs.Write(content);
            fs.Write(digest);
            // Flushing to disk before the move keeps a crash from leaving a renamed file whose
            // bytes never landed.
            fs.Flush(true);
        }
        // Overwrite is on, so an existing entry is replaced in one move and readers see either the
        // old or the new file.
        File.Move(tmp, file, true);
    }

    private sealed record Header(int Schema, int Kind, string Path, long Size, long Mtime,
        string? Level, ClipInfo? Clip, string? PixFmt, int N64, int NWide, int NP, int NV, int NAudio, bool Available);

    /// <summary>Reads and validates the envelope: magic, header, and the trailing SHA-256 over everything before it.
    /// Any mismatch (truncation, overwrite, bit rot) is a miss. The buffer is returned so payload reads stay in bounds.</summary>
        private static (Header H, BinaryReader R)? Open(string file, out byte[]? buffer)
    {
        buffer = null;
        try
        {
            if (!File.Exists(file)) return null;
            var all = File.ReadAllBytes(file);
            // The shortest acceptable file holds the magic, the header length and the 32-byte
            // digest; anything smaller cannot be checked.
            if (all.Length < Magic.Length + 4 + WideBytes) return null;
            var body = all.AsSpan(0, all.Length - WideBytes);
            // Only after the trailer matches is any byte of the body trusted, so a torn or altered
            // file never reaches the parser.
            if (!SHA256.HashData(body).AsSpan().SequenceEqual(all.AsSpan(all.Length - WideBytes))) return null;
            // The reader stops before the digest, so payload reads cannot run into the trailer and
            // the remaining-length checks count payload only.
            var br = new BinaryReader(new MemoryStream(all, 0, all.Length - WideBytes));
            if (!br.ReadBytes(4).AsSpan().SequenceEqual(Magic)) return null;
            // A header length outside 2 bytes to 1 MiB is taken as damage and never allocated.
            int hlen = br.ReadInt32(); if (hlen < 2 || hlen > 1_048_576) return null;
            var h = JsonSerializer.Deserialize<Header>(br.ReadBytes(hlen));
            // Files from any schema other than 1 are treated as misses rather than read with a
            // different layout.
            if (h is null || h.Schema != 1) return null;
            buffer = all;
            return (h, br);
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or ArgumentException) { return null; }
    }
    private static bool Same(Header h, DecutFileStamp s) => h.Path == s.Path && h.Size == s.Size && h.Mtime == s.MtimeTicks;

    public void PutVideo(DecutFileStamp s, DecutVideoHashes v)
    {
        // Kind 1 marks a video entry; the matching Get rejects any file whose header kind differs,
        // so the three kinds never read each other's payloads.
        var h = new Header(1, 1, s.Path, s.Size, s.MtimeTicks, v.Level.ToString(), v.Clip, v.PixFmt,
            v.DHash64.Length, v.DHashWide.Length, v.PHash.Length, v.VHash.Length, 0, false);
        Write(VideoPath(s.Path, v.Level), h, w =>
        {
            foreach (var x in v.DHash64) w.Write(x);
            foreach (var x in v.DHashWide) WriteWide(w, x);
            foreach (var x in v.PHash) w.Write(x);
            foreach (var x in v.VHash) WriteWide(w, x);
        });
    }

    private static void WriteWide(BinaryWriter w, System.Numerics.BigInteger x)
    {
        // Clearing first leaves the high bytes zero when the value needs fewer than 32, so every
        // wide hash takes exactly 32 bytes and the payload stays fixed-width.
        Span<byte> b = stackalloc byte[WideBytes]; b.Clear();
        // A value over 256 bits throws here rather than being cut off into a different hash.
        if (!x.TryWriteBytes(b, out _, isUnsigned: true)) throw new InvalidOperationException("wide hash exceeds 256 bits");
        w.Write(b);
    }
    private static System.Numerics.BigInteger ReadWide(BinaryReader r) => new(r.ReadBytes(WideBytes), isUnsigned: true);

    public DecutVideoHashes? GetVideo(DecutFileStamp s, AccuracyLevel level)
    {
        var got = Open(VideoPath(s.Path, level), out _);
        if (got is null) return null;
        var (h, r) = got.Value;
        // The level is compared too, so an entry stored under one accuracy level is never served
        // for another even if the file name matched.
        if (h.Kind != 1 || !Same(h, s) || h.Level != level.ToString() || h.Clip is null) return null;
        try
        {
            // Payload size follows from the header counts, e.g. 10 dHash64 values, 10 wide, 10
            // pHash and 10 vHash give 10*8 + 10*32 + 10*8 + 10*32 = 800 bytes; widening to long
            // keeps a huge count from overflowing int.
            long expected = (long)h.N64 * 8L + h.NWide * (long)WideBytes + (long)h.NP * 8L + h.NV * (long)WideBytes;
            // Negative counts or any leftover or missing bytes make this a miss instead of a
            // partial or misaligned read.
            if (h.N64 < 0 || h.NWide < 0 || h.NP < 0 || h.NV < 0 || r.BaseStream.Length - r.BaseStream.Position != expected)
                return null;
            var d64 = new ulong[h.N64]; for (int i = 0; i < d64.Length; i++) d64[i] = r.ReadUInt64();
            var dw = new System.Numerics.BigInteger[h.NWide]; for (int i = 0; i < dw.Length; i++) dw[i] = ReadWide(r);
            var ph = new ulong[h.NP]; for (int i = 0; i < ph.Length; i++) ph[i] = r.ReadUInt64();
            var vh = new System.Numerics.BigInteger[h.NV]; for (int i = 0; i < vh.Length; i++) vh[i] = ReadWide(r);
            return new DecutVideoHashes(h.Clip, h.PixFmt ?? "", level, d64, dw, ph, vh);
        }
        catch (EndOfStreamException) { return null; }
    }

    public void PutAudio(DecutFileStamp s, DecutAudioHashes a)
    {
        var h = new Header(1, 2, s.Path, s.Size, s.MtimeTicks, null, null, null, 0, 0, 0, 0, a.Hashes.Length, a.Available);
        Write(AudioPath(s.Path), h, w => { foreach (var x in a.Hashes) w.Write(x); });
    }

    public DecutAudioHashes? GetAudio(DecutFileStamp s)
    {
        var got = Open(AudioPath(s.Path), out _);
        if (got is null) return null;
        var (h, r) = got.Value;
        // Each audio hash is a 4-byte uint, so the remaining bytes must equal four times the
        // count.
        if (h.Kind != 2 || !Same(h, s) || h.NAudio < 0 || r.BaseStream.Length - r.BaseStream.Position != (long)h.NAudio * 4L) return null;
        var arr = new uint[h.NAudio];
        for (int i = 0; i < arr.Length; i++) arr[i] = r.ReadUInt32();
        return new DecutAudioHashes(h.Available, arr);
    }

    public void PutPeaks(DecutFileStamp s, Audio.ClipPeaks p)
    {
        var h = new Header(1, 3, s.Path, s.Size, s.MtimeTicks, null, null, null, 0, 0, 0, 0, 0, p.HasSound);
        Write(PeaksPath(s.Path), h, p.Write);
    }

    public Audio.ClipPeaks? GetPeaks(DecutFileStamp s)
    {
        var got = Open(PeaksPath(s.Path), out _);
        if (got is null) return null;
        var (h, r) = got.Value;
        // Peaks carry no count in the header; ClipPeaks.Read parses its own layout from the
        // reader.
        return h.Kind != 3 || !Same(h, s) ? null : Audio.ClipPeaks.Read(r);
    }

    public void Remove(string path)
    {
        // The library keeps OS-normalized paths; canonicalize here too, or a re-cut clip's cache file is orphaned forever.
        string p = System.IO.Path.GetFullPath(path);
        // Every accuracy level has its own video file, so each is deleted in turn.
        foreach (var level in Enum.GetValues<AccuracyLevel>()) TryDelete(VideoPath(p, level));
        TryDelete(AudioPath(p));
        TryDelete(PeaksPath(p));
    }
    public void Clear() { foreach (var f in Directory.EnumerateFiles(_root, "*.fpdh")) TryDelete(f); }
    public DecutStoreStats Stats()
    {
        var files = Directory.EnumerateFiles(_root, "*.fpdh").Select(f => new FileInfo(f)).ToList();
        return new DecutStoreStats(files.Count, files.Sum(f => f.Length));
    }
    /// <summary>
    /// Delete failures are swallowed so removal and clearing proceed through the rest of the files.
    /// </summary>
    private static void TryDelete(string f) { try { File.Delete(f); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
}

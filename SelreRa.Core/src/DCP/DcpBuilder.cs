namespace SelreRa.Core.DCP;

public static class MxfFileDiagnosis
{
    /// Describe a MXF file the packing list names, in one plain sentence: whether the file is there, whether its
    /// length is the one the packing list declares, and whether its start is a partition pack.
    public static string Describe(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return "The file is not there.";
            var reasons = new List<string> { info.Length.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " bytes on disk" };
            try
            {
                var head = new byte[PartitionKey.Length];
                int got; using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) got = fs.Read(head, 0, head.Length);
                // A file shorter than the key also counts as not starting correctly.
                var partition = got == head.Length && head.AsSpan().SequenceEqual(PartitionKey);
                reasons.Add(partition ? "it begins as an MXF file should" : "it does not begin as an MXF file does (damaged, or not an MXF file)");
            }
            catch { }
            try
            {
                var declared = DeclaredSize(path);
                if (declared is { } d)
                {
                    // A null declared size, an unreadable packing list, or no matching asset adds
                    // no sentence about size.
                    if (d == info.Length) reasons.Add("its size is the one the packing list declares");
                    else if (info.Length < d) reasons.Add("the packing list declares " + d.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " bytes, so the file is incomplete (a copy that stopped early)");
                    else reasons.Add("the packing list declares " + d.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " bytes, so the file is larger than declared");
                }
            }
            catch { }
            var s = string.Join("; ", reasons);
            // The list always holds the byte count, so the string is never empty and s[0] exists.
            s = char.ToUpperInvariant(s[0]) + s[1..] + ".";
            var note = HeaderNote(path);
            return note.Length > 0 ? s + " " + note : s;
        }
        catch { return ""; }
    }

    // An MXF file opens with its partition pack: the key 06.0E.2B.34.02.05.01.01.0D.01.02.01.01, then a
    // BER length, then the pack itself.
    private static readonly byte[] PartitionKey = { 0x06, 0x0E, 0x2B, 0x34, 0x02, 0x05, 0x01, 0x01, 0x0D, 0x01, 0x02, 0x01, 0x01 };

    // A header metadata set is keyed under the SMPTE designator; partition packs, the random index pack and the
    // primer-family keys of group 0D.01.02.01.01 are not header metadata sets.
    private static bool IsHeaderMetadataKey(ReadOnlySpan<byte> k)
    {
        if (k.Length < 16 || k[0] != 0x06 || k[1] != 0x0E || k[2] != 0x2B || k[3] != 0x34) return false;
        // Keys of group 0D.01.03.01 are essence elements, where header metadata has ended.
        if (k[8] == 0x0D && k[9] == 0x01 && k[10] == 0x03 && k[11] == 0x01) return false;
        // Group 0D.01.02.01.01 holds the partition-family keys; its items 02, 03, 04, 10 and 11
        // end the metadata walk, and any other item of it counts as a set.
        var interleaved = k[8] == 0x0D && k[9] == 0x01 && k[10] == 0x02 && k[11] == 0x01 && k[12] == 0x01;
        if (interleaved && (k[13] == 0x02 || k[13] == 0x03 || k[13] == 0x04 || k[13] == 0x10 || k[13] == 0x11)) return false;
        return true;
    }

    /// <summary>
    /// Only bytes 4 to 6 and 8 to 12 are compared, so fill keys that differ in byte 7 or in the
    /// last three bytes all match.
    /// </summary>
    private static bool IsFill(ReadOnlySpan<byte> k) =>
        k.Length >= 13 && k[4] == 0x01 && k[5] == 0x01 && k[6] == 0x01 && k[8] == 0x03 && k[9] == 0x01 && k[10] == 0x02 && k[11] == 0x10 && k[12] == 0x01;

    // A BER length: a count byte below 128 is the length itself, and any other count byte is how many length bytes
    // follow, each the next eight bits of the one that came before.
    private static bool TryBer(Window w, long pos, out long len, out int bytes)
    {
        len = 0;
        bytes = 0;
        var b = new byte[1];
        if (!w.ReadExact(pos, b, 1)) return false;
        var first = (int)b[0];
        if (first < 0x80) { len = first; bytes = 1; return true; }
        var n = first & 0x7F;
        // A count of zero, or more than eight length bytes, cannot give a length that fits a long,
        // so both are refused.
        if (n == 0 || n > 8) return false;
        var v = new byte[n];
        if (!w.ReadExact(pos + 1, v, n)) return false;
        for (var i = 0; i < n; i++) len = (len << 8) | v[i];
        bytes = 1 + n;
        // With eight length bytes a top bit set makes the shifted value negative, and that length
        // is refused.
        return len >= 0;
    }

    // What an MXF file's own header says about itself, read out of the file and nothing else: the partition pack's
    // declared HeaderByteCount, and how much metadata the header actually holds. The walk goes set after set until
    // a key that is not a metadata set key, an unreadable length, or the end of the file.
    public readonly record struct HeaderReport(long DeclaredBytes, long RealBytes, long TotalBytes, bool RunsPastFile, long FileBytesAfterPack);

    private sealed class Window
    {
        private readonly Stream _s; private readonly byte[] _buf = new byte[65536]; private long _start = -1; private int _len;
        public Window(Stream s) { _s = s; }
        public bool ReadExact(long pos, byte[] dst, int count)
        {
            var done = 0;
            while (done < count)
            {
                var p = pos + done;
                // The buffer is refilled only when the wanted byte lies outside it, so the walk
                // over small neighbouring sets reads the stream in 64 KB blocks.
                if (_start < 0 || p < _start || p >= _start + _len)
                {
                    _s.Position = p; _len = _s.Read(_buf, 0, _buf.Length); _start = p;
                    // A read of nothing means the position is at or past the end; the buffer is
                    // marked empty so the next call seeks again.
                    if (_len <= 0) { _start = -1; return false; }
                }
                // Take is at most what is left in the buffer, so one request that spans the
                // buffer's end is served in several refills.
                var take = (int)Math.Min(count - done, _start + _len - p);
                Array.Copy(_buf, (int)(p - _start), dst, done, take);
                done += take;
            }
            return true;
        }
    }

    /// <remarks>
    /// The largest header metadata the reader accepts: 64 MB.
    /// </remarks>
    public const long ReaderHeaderCapBytes = 64L * 1024L * 1024L;

    public static HeaderReport? AnalyzeHeader(Stream s)
    {
        try
        {
            var total = s.Length;
            var w = new Window(s);
            var key = new byte[16];
            if (!w.ReadExact(0, key, 16) || !key.AsSpan(0, 13).SequenceEqual(PartitionKey)) return null;
            // The pack is at least 40 bytes because HeaderByteCount sits at bytes 32 to 39 of it;
            // the 4096 ceiling turns a nonsense length into no report rather than a wild offset.
            if (!TryBer(w, 16, out var plLen, out var plBytes) || plLen < 40 || plLen > 4096) return null;
            var packStart = 16 + plBytes;
            var pack = new byte[40];
            if (!w.ReadExact(packStart, pack, 40)) return null;
            long declared = 0;
            for (var i = 32; i < 40; i++) declared = (declared << 8) | pack[i];
            // HeaderByteCount is an unsigned 64-bit value; a top bit set reads as negative here,
            // so it is pinned to the largest long rather than passing as a small size.
            if (declared < 0) declared = long.MaxValue;
            var after = packStart + plLen;
            var pos = after;
            long real = 0;
            var crossed = false;
            // The guard caps the walk at two million sets, so a file packed with tiny sets still
            // ends; the walk also stops once fewer than 16 bytes remain for a key.
            for (var guard = 0; guard < 2_000_000 && pos + 16 <= total; guard++)
            {
                if (!w.ReadExact(pos, key, 16) || !IsHeaderMetadataKey(key) || !TryBer(w, pos + 16, out var len, out var lb)) break;
                // A length larger than the whole file is refused before adding, so the sum on the
                // next line cannot overflow a long.
                if (len > total) { crossed = true; pos = total; break; }
                var next = pos + 16 + lb + len;
                if (next > total) { crossed = true; pos = total; break; }
                pos = next;
                // Fill sets are walked past but do not move the real size, so trailing fill never
                // counts as metadata; the real size ends at the last set that is not fill.
                if (!IsFill(key)) real = pos - after;
            }
            return new HeaderReport(declared, real, pos - after, crossed, total - after);
        }
        catch { return null; }
    }

    public static string HeaderNote(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return HeaderNote(AnalyzeHeader(fs));
        }
        catch { return ""; }
    }

    /// A sentence on the header metadata: whether the file is cut short inside its header, whether the metadata runs
    /// past the declared size, and whether it is larger than the reader accepts.
    public static string HeaderNote(HeaderReport? r)
    {
        if (r is not { } h) return "";
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var decl = h.DeclaredBytes.ToString("N0", inv);
        var real = h.RealBytes.ToString("N0", inv);
        var cap = ReaderHeaderCapBytes.ToString("N0", inv);
        var reasons = new List<string>();
        // A declared size past the file's end, or a set that runs past the end, both mean the file
        // is cut short inside its header.
        if (h.DeclaredBytes > h.FileBytesAfterPack || h.RunsPastFile)
            reasons.Add("its header declares " + decl + " bytes of header metadata but the file holds only "
                        + h.FileBytesAfterPack.ToString("N0", inv) + " after the partition pack (the file is cut short inside its header, or the declared size is wrong)");
        // For example, 1,000 declared and 1,250 of real metadata gives a size 250 bytes too small.
        if (h.RealBytes > h.DeclaredBytes)
            reasons.Add("its header says the header metadata is " + decl + " bytes but the metadata runs " + real + " bytes, so the declared size is "
                        + (h.RealBytes - h.DeclaredBytes).ToString("N0", inv) + " bytes too small"
                        + (h.DeclaredBytes == 0 ? " (a declared size of 0 is what a file that was never finished writing carries)" : ""));
        if (h.RealBytes > ReaderHeaderCapBytes)
            reasons.Add("its header metadata is " + real + " bytes, more than the " + cap + " the reader accepts");
        // A null report makes no sentence here, so Describe then ends after its own sentence.
        if (reasons.Count == 0) return "Its header metadata is " + real + " bytes of the " + decl + " the header declares, within what the reader accepts, so the header size is not the cause.";
        var s = string.Join("; ", reasons);
        return char.ToUpperInvariant(s[0]) + s[1..] + ".";
    }

    /// The one case where the file is complete and within the reader's limit but its declared header size is too
    /// small. Returns that sentence and the number of bytes by which the declared size is short.
    public static (string Text, long ShortBy)? ToleratedHeader(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var h = AnalyzeHeader(fs);
            // Only a complete file whose real metadata is above the declared size and at most 64
            // MB passes; every other case is null.
            if (h is not { } r || r.RunsPastFile || r.DeclaredBytes > r.FileBytesAfterPack || r.RealBytes <= r.DeclaredBytes || r.RealBytes > ReaderHeaderCapBytes)
                return null;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var short_ = r.RealBytes - r.DeclaredBytes;
            return ("Its header says the header metadata is " + r.DeclaredBytes.ToString("N0", inv) + " bytes but the metadata runs "
                    + r.RealBytes.ToString("N0", inv) + " bytes (the declared size is " + short_.ToString("N0", inv) + " bytes too small).", short_);
        }
        catch { return null; }
    }

    /// How many bytes by which such a file's declared header size is short, or null when it is not that case.
    public static long? ToleratedHeaderShortBy(string path) => ToleratedHeader(path) is { } t ? t.ShortBy : null;

    /// The sentence alone, when there is one.
    public static string? ToleratedHeaderNote(string path) => ToleratedHeader(path) is { } t ? t.Text : null;

    private static long? DeclaredSize(string path)
    {
        var folder = Path.GetDirectoryName(path);
        // A bare file name has no folder, so no packing list can be searched and no size is
        // declared.
        if (string.IsNullOrEmpty(folder)) return null;
        var full = Path.GetFullPath(path);
        foreach (var a in DcpXmlParser.ReadPackingListAssets(folder))
            if (a.FullPath is { } p && string.Equals(Path.GetFullPath(p), full, StringComparison.OrdinalIgnoreCase)) return a.Size;
        return null;
    }
}

public record MxfProbeResult(
    string EssenceType,
    int StoredWidth,
    int StoredHeight,
    string AspectRatio,
    int AudioSamplingRate,
    int ChannelCount,
    int QuantizationBits,
    int ContainerDuration,
    double MaxBitRateMbs,
    bool EncryptedEssence
);

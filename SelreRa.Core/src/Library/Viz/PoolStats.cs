// The pool's standing: each file is classified into a state and a format, and files, bytes and
// duration are tallied per folder. A tally can be stored as a compact byte row and read back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.Library.Viz;

/// <summary>Classifies one file from its kind string and its read statuses.</summary>
public static class PoolClassifier
{
    public static PoolState State(bool volumeOnline, string kind, string sigStatus, string probeStatus, bool hasSampledHash)
    {
        if (!volumeOnline)
        {
            return PoolState.Offline;
        }
        // Only video and sequence frames are read for signatures. Other kinds skip the status
        // checks and fall to the hash test.
        bool visual = kind is "video" or "sequence_frame";
        if (!visual)
        {
            return hasSampledHash ? PoolState.IdentityOnly : PoolState.FoundNotRead;
        }
        // Quarantine or a failed probe outranks every other status, so a file that is both failed
        // and "done" counts as unreadable.
        if (sigStatus == "quarantined" || probeStatus == "failed")
        {
            return PoolState.Unreadable;
        }
        if (sigStatus == "unsupported" || probeStatus == "unsupported")
        {
            return PoolState.Unsupported;
        }
        if (sigStatus == "no_visual")
        {
            return PoolState.NoVisual;
        }
        if (sigStatus == "done")
        {
            return PoolState.Fingerprinted;
        }
        // This also covers visual files whose signature has not finished, such as an unknown or
        // pending status.
        return hasSampledHash ? PoolState.IdentityOnly : PoolState.FoundNotRead;
    }

    public static PoolFormat Format(string kind, string videoCodec)
    {
        if (kind == "audio")
        {
            return PoolFormat.Audio;
        }
        bool visual = kind is "video" or "sequence_frame";
        if (visual)
        {
            // A null codec becomes an empty string and lands in OtherVideo rather than throwing;
            // codec matching ignores case.
            return (videoCodec ?? "").ToLowerInvariant() switch
            {
                "prores" => PoolFormat.ProRes,
                "h264" => PoolFormat.H264,
                "hevc" => PoolFormat.Hevc,
                _ => PoolFormat.OtherVideo,
            };
        }
        return PoolFormat.Other;
    }

    public static readonly string[] DefaultKinds = { "video", "audio", "sequence_frame" };
}

/// <summary>Files, bytes and duration, split by state, format, relationship and reference.</summary>
public sealed class PoolTally
{
    /// <summary>
    /// These counts must be at least as large as the enum values used as indices in Add, otherwise
    /// Add throws IndexOutOfRangeException.
    /// </summary>
    public const int States = 7;
    public const int Formats = 6;
    public const int Rels = 3;
    public const int Refs = 2;

    public readonly long[] StateFiles = new long[States];
    public readonly long[] StateBytes = new long[States];
    public readonly long[] StateDurUs = new long[States];
    public readonly long[] FormatFiles = new long[Formats];
    public readonly long[] FormatBytes = new long[Formats];
    public readonly long[] FormatDurUs = new long[Formats];
    public readonly long[] RelFiles = new long[Rels];
    public readonly long[] RelBytes = new long[Rels];
    public readonly long[] RelDurUs = new long[Rels];
    public readonly long[] RefFiles = new long[Refs];
    public readonly long[] RefBytes = new long[Refs];
    public readonly long[] RefDurUs = new long[Refs];
    public long NoDurationFiles;

    /// <summary>
    /// Totals are summed from the state arrays only. Every Add updates all four splits together, so
    /// each split sums to the same total.
    /// </summary>
    public long Files => Sum(StateFiles);
    public long Bytes => Sum(StateBytes);
    public long DurationUs => Sum(StateDurUs);

    static long Sum(long[] values)
    {
        long total = 0;
        foreach (var v in values)
        {
            total += v;
        }
        return total;
    }

    public void Add(PoolState st, PoolFormat fmt, long files, long bytes, long durUs, long noDuration)
    {
        // The shorter overload counts files as not yet related and not referenced, so the
        // relationship and reference splits still add up to the total.
        Add(st, fmt, RelationshipClass.NoneYet, PoolRef.NotReferenced, files, bytes, durUs, noDuration);
    }

    public void Add(PoolState st, PoolFormat fmt, RelationshipClass rel, PoolRef refd, long files, long bytes, long durUs, long noDuration)
    {
        StateFiles[(int)st] += files;
        StateBytes[(int)st] += bytes;
        StateDurUs[(int)st] += durUs;
        FormatFiles[(int)fmt] += files;
        FormatBytes[(int)fmt] += bytes;
        FormatDurUs[(int)fmt] += durUs;
        // NoDurationFiles is a separate count that is not included in any split.
        NoDurationFiles += noDuration;
        RelFiles[(int)rel] += files;
        RelBytes[(int)rel] += bytes;
        RelDurUs[(int)rel] += durUs;
        RefFiles[(int)refd] += files;
        RefBytes[(int)refd] += bytes;
        RefDurUs[(int)refd] += durUs;
    }

    /// <summary>
    /// A merge sums every slot and does not deduplicate, so adding the same tally twice counts it
    /// twice.
    /// </summary>
    public void Add(PoolTally o)
    {
        for (int i = 0; i < States; i++)
        {
            StateFiles[i] += o.StateFiles[i];
            StateBytes[i] += o.StateBytes[i];
            StateDurUs[i] += o.StateDurUs[i];
        }
        for (int i = 0; i < Formats; i++)
        {
            FormatFiles[i] += o.FormatFiles[i];
            FormatBytes[i] += o.FormatBytes[i];
            FormatDurUs[i] += o.FormatDurUs[i];
        }
        for (int i = 0; i < Rels; i++)
        {
            RelFiles[i] += o.RelFiles[i];
            RelBytes[i] += o.RelBytes[i];
            RelDurUs[i] += o.RelDurUs[i];
        }
        for (int i = 0; i < Refs; i++)
        {
            RefFiles[i] += o.RefFiles[i];
            RefBytes[i] += o.RefBytes[i];
            RefDurUs[i] += o.RefDurUs[i];
        }
        NoDurationFiles += o.NoDurationFiles;
    }

    /// <summary>The figure for one basis: bytes, files, or duration in hours.</summary>
    public static double Value(PoolBasis b, long files, long bytes, long durUs) => b switch
    {
        PoolBasis.Size => bytes,
        PoolBasis.Files => files,
        _ => durUs / 3.6e9,
    };

    public double Total(PoolBasis b) => Value(b, Files, Bytes, DurationUs);

    public double OfState(PoolBasis b, PoolState s) => Value(b, StateFiles[(int)s], StateBytes[(int)s], StateDurUs[(int)s]);

    public double OfFormat(PoolBasis b, PoolFormat f) => Value(b, FormatFiles[(int)f], FormatBytes[(int)f], FormatDurUs[(int)f]);

    public double OfRel(PoolBasis b, RelationshipClass r) => Value(b, RelFiles[(int)r], RelBytes[(int)r], RelDurUs[(int)r]);

    public double OfRef(PoolBasis b, PoolRef r) => Value(b, RefFiles[(int)r], RefBytes[(int)r], RefDurUs[(int)r]);
}

/// <summary>One volume: its id, its label at the last look, and whether it is connected right now.</summary>
public sealed record PoolVolume(long Id, string Label, bool Online, string LastSeenUtc);

/// <summary>One folder's tally on one volume.</summary>
public sealed record PoolFolderStat(long VolumeId, string Folder, PoolTally Tally);

/// <summary>
/// The whole pool's standing at one moment: its volumes, its folders' tallies, the files and bytes
/// left hidden, and whether everything was included.
/// </summary>
public sealed record PoolSnapshot(long Generation, string AsOfUtc,
    IReadOnlyList<PoolVolume> Volumes,
    IReadOnlyList<PoolFolderStat> Folders,
    long HiddenFiles, long HiddenBytes,
    bool IncludesEverything);

/// <summary>
/// What a stats row carries, byte for byte: a 4-byte version, then every basis the row holds
/// (seven states × files/bytes/durationUs, six formats × the same, three relationships × the same,
/// two reference states × the same), then the un-dated count. A row written under another version
/// or layout is not read.
/// </summary>
public static class PoolTallyCodec
{
    public const int Version = 1;
    /// <summary>
    /// The length is derived from the tally's own arrays, so resizing an array changes the row
    /// size. Rows written before such a change then fail the length check in Decode. With 7, 6, 3
    /// and 2 slots there are 18 × 3 = 54 longs, giving 4 + 432 + 8 = 444 bytes.
    /// </summary>
    public static int Length => 4 + Arrays(new PoolTally()).Sum(a => a.Length) * 8 + 8;

    /// <summary>
    /// Encode and Decode both walk this single list, so the byte order of a row is exactly this
    /// order. Reordering it would misread stored rows without any error.
    /// </summary>
    static long[][] Arrays(PoolTally t) => new[]
    {
        t.StateFiles, t.StateBytes, t.StateDurUs,
        t.FormatFiles, t.FormatBytes, t.FormatDurUs,
        t.RelFiles, t.RelBytes, t.RelDurUs,
        t.RefFiles, t.RefBytes, t.RefDurUs,
    };

    public static byte[] Encode(PoolTally t)
    {
        // The buffer is sized exactly to Length, so every write must match the layout; an extra
        // write throws because the MemoryStream cannot grow.
        var b = new byte[Length];
        using var stream = new System.IO.MemoryStream(b);
        using var w = new System.IO.BinaryWriter(stream);
        // BinaryWriter writes little-endian regardless of the host, so rows read back the same on
        // any machine.
        w.Write(Version);
        foreach (var arr in Arrays(t))
        {
            foreach (var v in arr)
            {
                w.Write(v);
            }
        }
        w.Write(t.NoDurationFiles);
        return b;
    }

    /// <summary>NULL names a row this code did not write (another version, or any other length) — never a guess.</summary>
    public static PoolTally? Decode(byte[] b)
    {
        // The length is checked before the version, so a short or long row never reaches the reads
        // and they cannot run past the end.
        if (b == null || b.Length != Length)
        {
            return null;
        }
        using var stream = new System.IO.MemoryStream(b);
        using var r = new System.IO.BinaryReader(stream);
        // A row of the right length but with another version is rejected rather than
        // reinterpreted.
        if (r.ReadInt32() != Version)
        {
            return null;
        }
        var t = new PoolTally();
        foreach (var arr in Arrays(t))
        {
            for (int i = 0; i < arr.Length; i++)
            {
                arr[i] = r.ReadInt64();
            }
        }
        t.NoDurationFiles = r.ReadInt64();
        return t;
    }
}

/// <summary>The drill-down tree: a volume and its folders.</summary>
public sealed class PoolNode
{
    public string Key { get; init; } = "";
    public string Name { get; set; } = ""; // the folder's own last segment (a root is its drive)
    public bool IsVolume { get; init; }
    public bool Online { get; init; } = true;
    public long VolumeId { get; init; }
    public string Path { get; set; } = ""; // "" for a volume node
    public PoolTally Own { get; } = new();
    public PoolTally Total { get; } = new();
    public List<PoolNode> Children { get; } = new();
    public PoolNode Parent { get; set; }

    public int FolderCount
    {
        get
        {
            // The count includes this node itself, so a leaf returns 1 and a volume node is
            // counted along with its folders.
            int n = 1;
            foreach (var c in Children)
            {
                n += c.FolderCount;
            }
            return n;
        }
    }
}

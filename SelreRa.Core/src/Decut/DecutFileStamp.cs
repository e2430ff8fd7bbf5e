namespace SelreRa.Core.Decut;

/// <summary>The cache key for one media file's fingerprints. Every read checks the <i>current</i>
/// stamp against the <i>stored</i> one — a file changed or removed is never served
/// another file's hashes.</summary>
public readonly record struct DecutFileStamp(string Path, long Size, long MtimeTicks)
{
    public static DecutFileStamp Of(string path)
    {
        var fi = new FileInfo(path);
        // Missing files throw here, before any gate or store access.
        if (!fi.Exists) throw new FileNotFoundException("media file not found", path);
        return new DecutFileStamp(
            System.IO.Path.GetFullPath(path), fi.Length, fi.LastWriteTimeUtc.Ticks);
    }
}

/// <summary>A store's footprint: entry count and estimated bytes.</summary>
public readonly record struct DecutStoreStats(int Entries, long Bytes);

/// <summary>A process-memory store keyed by path, each entry validated against its stamp.</summary>
public sealed class MemoryDecutHashStore : IDecutHashStore
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (DecutFileStamp Stamp, object V)> _items = new();

    private static string VKey(string path, AccuracyLevel l) => path + "|v|" + l;
    private static string AKey(string path) => path + "|a";

    public DecutVideoHashes? GetVideo(DecutFileStamp s, AccuracyLevel level)
        => _items.TryGetValue(VKey(s.Path, level), out var v) && v.Stamp == s ? (DecutVideoHashes)v.V : null;
    /// <summary>
    /// Stored under the level inside the hashes, not one passed in, so Get finds it only if they
    /// agree.
    /// </summary>
    public void PutVideo(DecutFileStamp s, DecutVideoHashes h) => _items[VKey(s.Path, h.Level)] = (s, h);

    public DecutAudioHashes? GetAudio(DecutFileStamp s)
        => _items.TryGetValue(AKey(s.Path), out var v) && v.Stamp == s ? (DecutAudioHashes)v.V : null;
    public void PutAudio(DecutFileStamp s, DecutAudioHashes h) => _items[AKey(s.Path)] = (s, h);

    public Audio.ClipPeaks? GetPeaks(DecutFileStamp s)
        => _items.TryGetValue(s.Path + "|peaks", out var v) && v.Stamp == s ? (Audio.ClipPeaks)v.V : null;
    public void PutPeaks(DecutFileStamp s, Audio.ClipPeaks p) => _items[s.Path + "|peaks"] = (s, p);

    public void Remove(string path)
    {
        // The trailing bar stops a path from removing entries of another path that merely starts
        // with it.
        foreach (var k in _items.Keys.Where(k => k.StartsWith(path + "|", StringComparison.Ordinal)).ToArray())
            _items.TryRemove(k, out _);
    }
    public void Clear() => _items.Clear();

    /// <summary>
    /// Estimate only: 8 bytes per video frame, 4 per audio hash, and 8 per peak times channels,
    /// with the first channel's length standing in for all.
    /// </summary>
    public DecutStoreStats Stats() => new(_items.Count,
        _items.Values.Sum(v => v.V switch
        {
            DecutVideoHashes vid => (long)vid.Frames * 8,
            DecutAudioHashes aud => (long)aud.Hashes.Length * 4,
            Audio.ClipPeaks p => p.Channels * (p.Channels == 0 ? 0L : p.PeakDb[0].Length) * 8L,
            _ => 0L,
        }));
}

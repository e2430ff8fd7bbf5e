using System.Numerics;

namespace SelreRa.Core.Decut;

/// <summary>
/// Inverted hash index for million-file libraries. A multi-index / chunk index over 64-bit
/// dHashes: every hash is split into 8 bytes; a byte value under the byte's bit offset is the
/// bucket key. By pigeonhole, two hashes within Hamming distance <c>d</c> agree on at least
/// <c>8 - d</c> of their byte offsets, so any file within <c>d</c> of the query collects at least
/// <c>8 - d</c> votes. Candidates are then verified exactly against the Hamming distance limit, and
/// votes are grouped per diagonal (a constant offset between query frames and library frames).
/// </summary>
/// <remarks>
/// Two guards keep real libraries tractable: hashes are indexed every <c>IndexStride</c> frames
/// (a shared shot overlaps near-completely, so stride sampling still finds it and cuts RAM and
/// query cost proportionally), and posting lists are capped per (byte, offset, file) so a flat
/// frame that a whole library shares does not pile thousands of neighbours into one candidate.
/// </remarks>
public sealed class DecutLibraryIndex
{
    public sealed record Options(
        int IndexStride = 4,
        int MaxDistance = 5,
        int MinVotes = 4,
        int MaxBucket = 50_000,
        int MaxDiagonalsPerFile = 3,
        int MaxPostingsPerFilePerBucket = 64);

    private readonly Options _o;
    private readonly List<string> _ids = [];
    private readonly List<ulong[]> _hashes = [];
    /// <summary>
    /// Each posting packs the file number into the high 32 bits and the sampled frame index into
    /// the low 32 bits.
    /// </summary>
    private readonly List<long>[] _buckets = new List<long>[8 * 256];       // key -> (file << 32 | frameIndex)

    // Per (byte, offset) per-file counter with a lazy stamp — avoids a per-posting dictionary hit.
    private readonly int[] _lastFile = Enumerable.Repeat(-1, 8 * 256).ToArray();
    private readonly int[] _lastFileCount = new int[8 * 256];
    private long _postings;

    public DecutLibraryIndex(Options? options = null)
    {
        _o = options ?? new Options();
        // MaxDistance is capped at 7 so that the pigeonhole bound of 8 - d is at least 1, which
        // guarantees every qualifying file shares at least one bucket with the query.
        if (_o.IndexStride < 1 || _o.MaxDistance is < 0 or > 7) throw new ArgumentOutOfRangeException(nameof(options));
    }

    public int Files => _ids.Count;
    public long Postings => _postings;
    public int SkippedBuckets { get; private set; }

    public void Add(string id, ulong[] hashes)
    {
        ArgumentNullException.ThrowIfNull(id); ArgumentNullException.ThrowIfNull(hashes);
        // A duplicate id would give one id two file numbers, so its hits would be split across two
        // candidates.
        if (_ids.Contains(id)) throw new ArgumentException("already indexed: " + id);
        int f = _ids.Count;
        _ids.Add(id); _hashes.Add(hashes);
        // Only every IndexStride-th frame gets postings, but _hashes keeps the full array because
        // Query verifies against frame i of it.
        for (int i = 0; i < hashes.Length; i += _o.IndexStride)
        {
            ulong h = hashes[i];
            for (int b = 0; b < 8; b++)
            {
                int key = b * 256 + (int)((h >> (8 * b)) & 0xFF);
                // The stamp resets the count whenever a new file touches this key. This is valid
                // because one Add call posts all frames of a file before the next file's number
                // appears.
                if (_lastFile[key] != f) { _lastFile[key] = f; _lastFileCount[key] = 0; }
                // Over-cap postings are dropped but still counted, so a flat frame contributes at
                // most MaxPostingsPerFilePerBucket entries per file to a key.
                if (++_lastFileCount[key] > _o.MaxPostingsPerFilePerBucket) continue;
                (_buckets[key] ??= []).Add(((long)f << 32) | (uint)i);
                _postings++;
            }
        }
    }

    /// <summary>
    /// Ranked library hits for a query: every file with at least <c>MinVotes</c> votes on a
    /// diagonal, its strongest diagonals, top results.
    /// </summary>
    public IReadOnlyList<DecutCandidate> Query(ulong[] query, int top = 20, string? excludeId = null)
    {
        // SkippedBuckets describes only the most recent query.
        SkippedBuckets = 0;
        var hits = new Dictionary<long, (int Count, int First, int Last)>();   // (file<<32|diag+2^30) -> votes
        var seen = new HashSet<long>();
        for (int qi = 0; qi < query.Length; qi++)
        {
            ulong h = query[qi];
            seen.Clear();
            for (int b = 0; b < 8; b++)
            {
                var bucket = _buckets[b * 256 + (int)((h >> (8 * b)) & 0xFF)];
                if (bucket is null) continue;
                // Oversized buckets are skipped outright rather than scanned. A file sharing only
                // those bytes may then fall below MinVotes and disappear.
                if (bucket.Count > _o.MaxBucket) { SkippedBuckets++; continue; }
                foreach (long p in bucket)
                {
                    int f = (int)(p >> 32), i = (int)(p & 0xFFFFFFFF);
                    // This check keeps only candidates within the exact Hamming limit, because a
                    // byte match alone is just a hint.
                    if (BitOperations.PopCount(h ^ _hashes[f][i]) > _o.MaxDistance) continue;
                    // The diagonal is the library frame minus the query frame, biased by 2^30 so
                    // it fits in the unsigned low half. For example, i=10 and qi=3 give diagonal
                    // 7.
                    long key = ((long)f << 32) | (uint)(i - qi + (1 << 30));
                    // The same library frame can appear in several of the 8 byte buckets. Without
                    // this set, it would vote up to 8 times.
                    if (!seen.Add(key)) continue;   // one vote per query hash per diagonal
                    hits[key] = hits.TryGetValue(key, out var v)
                        ? (v.Count + 1, Math.Min(v.First, qi), Math.Max(v.Last, qi))
                        : (1, qi, qi);
                }
            }
        }

        var byFile = new Dictionary<int, List<DecutDiagonal>>();
        foreach (var (key, v) in hits)
        {
            if (v.Count < _o.MinVotes) continue;
            var f = (int)(key >> 32); var diag = (int)(key & 0xFFFFFFFF) - (1 << 30);
            if (excludeId is not null && _ids[f] == excludeId) continue;
            (byFile.TryGetValue(f, out var l) ? l : byFile[f] = []).Add(new DecutDiagonal(diag, v.Count, v.First, v.Last));
        }

        return byFile
            .Select(kv =>
            {
                // Only the strongest diagonals count, so scattered coincidental matches on many
                // offsets do not inflate a file's score.
                var diags = kv.Value.OrderByDescending(d => d.Votes).Take(_o.MaxDiagonalsPerFile).ToList();
                int votes = diags.Sum(d => d.Votes);
                // Votes come from sampled frames only, so scaling by the stride estimates shared
                // frames. For example, 12 votes at stride 4 give about 48.
                return new DecutCandidate(_ids[kv.Key], votes, (long)votes * _o.IndexStride, diags);
            })
            .OrderByDescending(c => c.Votes).ThenBy(c => c.Id, StringComparer.Ordinal)
            .Take(top)
            .ToList();
    }
}

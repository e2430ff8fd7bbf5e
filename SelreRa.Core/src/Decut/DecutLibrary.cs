using SelreRa.Core.Decut.Nle;
using System.Collections.Concurrent;

namespace SelreRa.Core.Decut;

/// <summary>
/// Stolen library search: hash every file once (the expensive part, parallel + cached),
/// then answer "what else here re-presents this footage" with a candidate shortlist
/// followed by the full diagonal verification.
/// </summary>
public sealed class DecutLibrary
{
    readonly DecutLibraryIndex _index;
    readonly string? _ffmpeg, _ffprobe;

    public DecutLibrary(DecutHashService hashes, DecutLibraryIndex.Options? indexOptions = null,
        string? ffmpegPath = null, string? ffprobePath = null)
    {
        _hashes = hashes;
        _index = new DecutLibraryIndex(indexOptions);
        _ffmpeg = ffmpegPath; _ffprobe = ffprobePath;
    }
    readonly DecutHashService _hashes;

    /// <summary>Number of hashed files in the library.</summary>
    public int Files => _index.Files;

    /// <summary>
    /// Add files to the library: hash each once (a cache hit returns near-instantly),
    /// bounded parallelism. Per-file failures are collected and returned, not thrown, so
    /// one unreadable file doesn't abort the rest.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> AddAsync(IEnumerable<string> paths,
        int concurrency = 2, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        var failures = new ConcurrentDictionary<string, string>();
        var results = new ConcurrentDictionary<string, ulong[]>();
        int done = 0;
        // The sequence is enumerated here, in the parallel loop, and again below, so a lazy or
        // one-shot sequence must yield the same paths each time.
        int total = paths.Count();
        await Parallel.ForEachAsync(paths,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, concurrency), CancellationToken = ct },
            async (p, token) =>
        {
            try
            {
                var h = await _hashes.GetAsync(p, AccuracyLevel.Low,
                    false, null, token).ConfigureAwait(false);
                results[p] = h.DHash64;
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException)
            {
                failures[p] = ex.Message;
            }
            // Progress is reported whether the file succeeded or failed, so it reaches 100 once
            // every path has been attempted. Max(1, total) avoids dividing by zero on an empty
            // sequence.
            progress?.Report(Interlocked.Increment(ref done) * 100 / Math.Max(1, total));
        }).ConfigureAwait(false);

        // Results are added by walking the input order rather than the concurrent dictionary, so
        // index insertion order stays deterministic whatever order the parallel hashes finish in.
        // Paths that failed have no entry and are skipped.
        foreach (var path in paths)
            if (results.TryGetValue(path, out var hashes))
                _index.Add(path, hashes);
        return failures;
    }

    // Per-file content identity, memoized for the library's lifetime.
    readonly Dictionary<string, DecutFileIdentity> _identity = new(StringComparer.Ordinal);

    IReadOnlyList<DecutFileUsage> _usage = [];
    readonly DecutEquivalenceGroups _groups = new();

    /// <summary>
    /// The NLE's current references (e.g. <see cref="DecutResolveTimeline.ToFileUsage"/>).
    /// Without this, MatchAsync still reports every match, but no match's
    /// <see cref="DecutLibraryMatch.Impact"/> knowledge is ever consulted.
    /// </summary>
    public void SetUsage(IReadOnlyList<DecutFileUsage> usage) => _usage = usage;

    /// <summary>
    /// Source synonyms consulted when a match's impact is assessed. In memory only;
    /// a fresh process starts empty.
    /// </summary>
    public DecutEquivalenceGroups Equivalents => _groups;

    public async Task<IReadOnlyList<DecutLibraryMatch>> MatchAsync(string queryPath,
        int shortlist = 10, AccuracyLevel accuracy = AccuracyLevel.Low, bool includeAudio = true,
        int verify = 2, CancellationToken ct = default)
    {
        var q = await _hashes.GetAsync(queryPath, AccuracyLevel.Low,
            includeAudio, null, ct).ConfigureAwait(false);
        var candidates = _index.Query(q.DHash64, shortlist, queryPath);

        // Metadata verify relations: the query file's real identity (one probe, up
        // front).
        Task<DecutFileIdentity> queryId = IdentityOf(queryPath, ct);

        // Each task writes only its own slot, so the array needs no locking, and the final order
        // comes from the sort below rather than from completion order.
        var matches = new DecutLibraryMatch[candidates.Count];
        var opts = DecutOptions.ForAccuracy(accuracy);
        await Parallel.ForEachAsync(Enumerable.Range(0, candidates.Count),
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, verify), CancellationToken = ct },
            async (i, token) =>
        {
            var c = candidates[i];
            // The candidate's id was produced by the index, so it is expected to resolve to a
            // path; the result is not checked for null.
            var path = c.Id;
            var ch = await _hashes.GetAsync(path, AccuracyLevel.Low,
                includeAudio, null, token).ConfigureAwait(false);

            var used = await IdentityOf(path, token).ConfigureAwait(false);
            var outcome = DecutFileIdentity.Compare(await queryId.ConfigureAwait(false), used);

            var r = await DecutPairAnalyzer.AnalyzeAsync(q, ch, opts, outcome,
                BoundarySource(queryPath, q, path, ch), ct: token).ConfigureAwait(false);

            matches[i] = new DecutLibraryMatch(path, c, r, null, null);
        });

        // Overlay the NLE's knowledge, then sort. The overlay is computed here
        // rather than inside DecutPairAnalyzer because usage is an NLE concern,
        // not a file-vs-file one - the same two files can be one library's
        // Shadow addition and another library's in-use source.
        if (_usage.Count > 0)
        {
            for (int i = 0; i < matches.Length; i++)
            {
                // The equivalence groups are exposed through Equivalents and may be edited
                // elsewhere, so each assessment reads them under the same lock.
                lock (_groups)
                {
                    matches[i] = matches[i] with
                    {
                        Impact = DecutDropAssessment.Assess(matches[i].Path, _usage, _groups, alsoDropping: null),
                    };
                }
            }
        }
        // Ordering is strongest relation first, then more shortlist votes, then ordinal path, so
        // ties are broken the same way on every run.
        return matches.OrderBy(enm).ThenByDescending(m => m.Candidate.Votes)
            .ThenBy(m => m.Path, StringComparer.Ordinal).ToList();
    }

    // Frame grabber for the pair analyzer: query frames are read as-is, candidate
    // frames are mapped onto the candidate's own frame rate when the two differ.
    DecutPairAnalyzer.BoundaryFrameSource BoundarySource(string pathA, DecutClipHashes a, string pathB, DecutClipHashes b)
        => (isB, frame, token) =>
        {
            if (!isB)
                return DecutBoundaryFrames.GrabAsync(pathA, frame, a.Clip.Fps, a.PixFmt, _ffmpeg, token);
            // When the rates differ by more than half a frame per second, the query frame's centre
            // time is converted to the candidate's frame index. For example, frame 10 at 25 fps
            // into 50 fps gives floor(10.5 / 25 * 50) = 21. Closer rates use the frame number
            // unchanged.
            long mapped = Math.Abs(a.Clip.Fps - b.Clip.Fps) > 0.5
                ? (long)Math.Floor((frame + 0.5) / a.Clip.Fps * b.Clip.Fps)
                : frame;
            return DecutBoundaryFrames.GrabAsync(pathB, mapped, b.Clip.Fps, b.PixFmt, _ffmpeg, token);
        };

    // Content identity, read once per path and then served from the memo.
    async Task<DecutFileIdentity> IdentityOf(string path, CancellationToken ct)
    {
        // The lock is released around the probe, so two concurrent callers can both miss and both
        // read the same path. The later write simply replaces the earlier one.
        lock (_identity)
        {
            if (_identity.TryGetValue(path, out var memo)) return memo;
        }

        DecutFileIdentity id = await DecutFileIdentity.ReadAsync(path, _ffprobe, ct).ConfigureAwait(false);
        lock (_identity) _identity[path] = id;
        return id;
    }

    /// <summary>
    /// Relations outside the four listed values rank after Different.
    /// </summary>
    internal static int enm(DecutLibraryMatch m) => m.Relation switch
    {
        DecutRelation.Same => 0,
        DecutRelation.Related => 1,
        DecutRelation.CannotTell => 2,
        DecutRelation.Different => 3,
        _ => 4,
    };
}

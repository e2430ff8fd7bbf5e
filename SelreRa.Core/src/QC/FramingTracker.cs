namespace SelreRa.Core.QC;

/// <summary>Collapses a stream of sampled card extents into runs <c>of identical framing</c>, and separates a
/// changed geometry that stays put from a brief in-and-out excursion. <para/>
/// The tracker does no reporting; it is plain logic over the card's side margins (top/bottom in rows, left/right
/// in pixels), so it is testable without a video. Each sample carries its frame index and timestamp.</summary>
public sealed class FramingTracker
{
    // ---- feeding ----
    public FramingTracker(int videoWidth, int videoHeight, int tolerancePx, int minSegmentFrames)
    {
        _w = videoWidth; _h = videoHeight;
        _tol = Math.Max(0, tolerancePx);
        // The floor of 2 means a single isolated sample can never form a stable span.
        _minFrames = Math.Max(2, minSegmentFrames);
    }
    private readonly int _w, _h, _tol, _minFrames;
    private readonly List<Obs> _obs = [];
    /// <summary>One sample at its frame index and timestamp, as the four side margins of the card; the drawn
    /// EXTENT is derived per run as <c>width − left − right</c> / <c>height − top − bottom</c>.</summary>
    private readonly record struct Obs(
        int Frame, long Ms,
        int T, int B, int L, int R);
    /// <summary>Records one sample from the card's first/last row and column, stored as side margins.</summary>
    public void Add(int frameIndex, long posMs,
                    int firstRow, int lastRow, int firstCol, int lastCol)
        => _obs.Add(new Obs(frameIndex, posMs, firstRow, Math.Max(0, _h - 1 - lastRow), firstCol, Math.Max(0, _w - 1 - lastCol)));
    public int Count => _obs.Count;

    // ---- reduction ----
    private bool Same(int t, int b, int l, int r, int t2, int b2, int l2, int r2)
        => Math.Abs(t - t2) <= _tol && Math.Abs(b - b2) <= _tol && Math.Abs(l - l2) <= _tol && Math.Abs(r - r2) <= _tol;

    private sealed class Run
    {
        public int First, Last, N;
        public long Ms0, Ms1;
        public long ST, SB, SL, SR;   // running sums, reduced to means on read
        /// <summary>
        /// N is at least 1 for every Run built here, so the division is defined. Math.Round rounds
        /// halves to even by default.
        /// </summary>
        public int T => (int)Math.Round((double)ST / N);
        public int B => (int)Math.Round((double)SB / N);
        public int L => (int)Math.Round((double)SL / N);
        public int R => (int)Math.Round((double)SR / N);
    }

    /// <summary>Runs of identical geometry: walk in order, extend while the new sample is within tolerance of the
    /// run's running mean, otherwise close the run and start a new one. Deliberately dumb.</summary>
    private List<Run> Runs()
    {
        var runs = new List<Run>();
        Run cur = null;
        foreach (var o in _obs)
        {
            // The sample is compared with the run's current mean, which moves as samples join.
            if (cur != null && Same(o.T, o.B, o.L, o.R, cur.T, cur.B, cur.L, cur.R))
            {
                cur.Last = o.Frame; cur.Ms1 = o.Ms; cur.N++;
                cur.ST += o.T; cur.SB += o.B; cur.SL += o.L; cur.SR += o.R;
            }
            else
            {
                runs.Add(cur = new Run { First = o.Frame, Last = o.Frame, Ms0 = o.Ms, Ms1 = o.Ms,
                                          N = 1, ST = o.T, SB = o.B, SL = o.L, SR = o.R });
            }
        }
        return runs;
    }

    private FramingSegment ToSeg(Run r, bool stable)
        => new(r.First, r.Last, r.Ms0, r.Ms1, r.T, r.B, r.L, r.R, r.N,
               Math.Max(0, _w - r.L - r.R), Math.Max(0, _h - r.T - r.B), stable);

    /// <summary>The stable spans and the short runs shown for navigation. Runs of at least the minimum frame count
    /// are kept; consecutive kept runs of the same geometry merge into one span, and the short runs bridged between
    /// them are listed as excursions, as are the short runs before the first and after the last kept run. Short runs
    /// between kept runs of different geometry are not listed.</summary>
    public (IReadOnlyList<FramingSegment> Stable, IReadOnlyList<FramingSegment> Excursions) Result()
    {
        var runs = Runs();
        var kept = new List<Run>();                              // runs carried into the findings
        var detail = new List<Run>();                            // runs shown to the reader in the navigation list
        // These are indices into runs, in ascending order, so keepIdx[0] and keepIdx[^1] bound the
        // leading and trailing short runs.
        var keepIdx = runs.Select((r, i) => (r, i)).Where(t => t.r.N >= _minFrames).Select(t => t.i).ToList();
        if (keepIdx.Count == 0)
            return (Array.Empty<FramingSegment>(), Array.Empty<FramingSegment>());

        // Fold kept runs of one geometry into one span; the short runs bridged between them are shown too.
        Run cur = null; int prevKeep = -1;
        foreach (var i in keepIdx)
        {
            var r = runs[i];
            if (cur != null && Same(r.T, r.B, r.L, r.R, cur.T, cur.B, cur.L, cur.R))
            {
                // The bridged runs extend the span's frame and time range through cur.Last and
                // Ms1. Their samples are not added to N or the sums, so the span's means and frame
                // count come only from the kept runs.
                for (int j = prevKeep + 1; j < i; j++) detail.Add(runs[j]);   // the bridged run joins the span AND is shown
                cur.Last = r.Last; cur.Ms1 = r.Ms1;
                cur.N += r.N; cur.ST += r.ST; cur.SB += r.SB; cur.SL += r.SL; cur.SR += r.SR;
            }
            else
            {
                kept.Add(cur = new Run { First = r.First, Last = r.Last, Ms0 = r.Ms0, Ms1 = r.Ms1,
                                          N = r.N, ST = r.ST, SB = r.SB, SL = r.SL, SR = r.SR });
            }
            prevKeep = i;
        }
        for (int i = 0; i < keepIdx[0]; i++) detail.Add(runs[i]);                 // the short leading runs
        for (int i = keepIdx[^1] + 1; i < runs.Count; i++) detail.Add(runs[i]);   // and the short trailing ones

        // Short runs between two neighbouring kept runs of different geometry are not shown.
        var between = new List<Run>();
        // This compares neighbouring kept runs as they were in Runs(), not the merged span's mean.
        for (int k = 0; k + 1 < keepIdx.Count; k++)
        {
            var a = runs[keepIdx[k]];
            var b = runs[keepIdx[k + 1]];
            if (!Same(a.T, a.B, a.L, a.R, b.T, b.B, b.L, b.R))
                for (int j = keepIdx[k] + 1; j < keepIdx[k + 1]; j++) between.Add(runs[j]);
        }
        // Contains compares Run instances by reference, so only the very runs collected in between
        // are removed, not other runs with equal values.
        detail = detail.Where(d => !between.Contains(d)).ToList();

        var stable = kept.Select(r => ToSeg(r, true)).ToList();
        var excur = detail.OrderBy(r => r.First).Select(r => ToSeg(r, false)).ToList();
        return (stable, excur);
    }

    /// <summary>The card the file is <c>in</c>, for summary purposes — among the centred segments (or all of them
    /// if none is centred within tolerance), the one whose geometry is shared, within tolerance, by the most frames.</summary>
    public static FramingSegment Dominant(IReadOnlyList<FramingSegment> segments, int tolPx)
    {
        FramingSegment best = null; int max = -1;
        // When no segment is centred, every segment is a candidate. The weight below still counts
        // all segments, centred or not.
        var cand = segments.Any(s => s.Centred(tolPx)) ? segments.Where(s => s.Centred(tolPx)).ToList() : segments.ToList();
        foreach (var s in cand)
        {
            var weight = segments.Where(o => Math.Abs(o.Top - s.Top) <= tolPx && Math.Abs(o.Bottom - s.Bottom) <= tolPx
                                               && Math.Abs(o.Left - s.Left) <= tolPx && Math.Abs(o.Right - s.Right) <= tolPx)
                                  .Sum(o => o.Frames);
            // A strict comparison keeps the earliest candidate on a tie. With no segments the
            // result is null.
            if (weight > max) { max = weight; best = s; }
        }
        return best;
    }

    /// <summary>The stable segments and excursions whose geometry differs from the <see cref="Dominant"/> card,
    /// ordered by start frame.</summary>
    public IReadOnlyList<FramingSegment> Departures(IReadOnlyList<FramingSegment> segments,
                                                     IReadOnlyList<FramingSegment> excursions, FramingSegment dominant)
        => segments.Concat(excursions)
                    .Where(s => !Same(s.Top, s.Bottom, s.Left, s.Right, dominant.Top, dominant.Bottom, dominant.Left, dominant.Right))
                    .OrderBy(s => s.StartFrame).ToList();
}

/// <summary>One analyzer group's progress: its key and its current phase.</summary>
public sealed record GroupProgress(string Key, GroupPhase Phase);

/// <summary>Progress of the analyzer groups during a scan. It holds one phase per group, mutated only under a
/// lock. A group that is not enabled (or the <c>ml</c> group when no model is available) starts as
/// <see cref="GroupPhase.Skipped"/>; every other group starts as <see cref="GroupPhase.Pending"/>.</summary>
public sealed class GroupProgressTracker
{
    private readonly object _gate = new();
    private readonly Dictionary<string, GroupPhase> _phase = new(StringComparer.Ordinal);

    public GroupProgressTracker(AnalysisOptions options, bool modelAvailable)
    {
        foreach (var g in AnalyzerGroups.All)
        {
            // The ml group is Skipped without a model even when options enable it.
            var enabled = GroupRunStates.IsEnabledIn(g.Key, options) && (g.Key != "ml" || modelAvailable);
            _phase[g.Key] = enabled ? GroupPhase.Pending : GroupPhase.Skipped;
        }
    }

    /// <summary>Mark these keys running. Only groups that are still Pending move to running.</summary>
    public void Begin(params string[] keys)
    {
        lock (_gate)
            foreach (var k in keys)
                if (_phase.TryGetValue(k, out var p) && p == GroupPhase.Pending)
                    _phase[k] = GroupPhase.Running;
    }

    /// <summary>Mark pending or running groups done.</summary>
    public void Done(params string[] keys)
    {
        lock (_gate)
            foreach (var k in keys)
                if (_phase.TryGetValue(k, out var p) && p is GroupPhase.Pending or GroupPhase.Running)
                    _phase[k] = GroupPhase.Done;
    }

    public void Fail(string key)
    {
        lock (_gate)
            if (_phase.TryGetValue(key, out var p) && p != GroupPhase.Skipped)
                _phase[key] = GroupPhase.Failed;
    }

    /// <summary>The group keys whose work runs inside the frame loop.</summary>
    public static readonly string[] FrameLoopKeys =
        ["signal", "frames", "artifact", "picture", "pse", "ml", "codes", "other"];

    public IReadOnlyList<GroupProgress> Snapshot()
    {
        // The indexer cannot miss, because the constructor filled a phase for every key in
        // AnalyzerGroups.All.
        lock (_gate) return AnalyzerGroups.All.Select(g => new GroupProgress(g.Key, _phase[g.Key])).ToList();
    }
}

/// <summary>Collapses per-chunk <see cref="GroupProgress"/> snapshots into a single snapshot. Frame-loop keys
/// take the worst phase found across the chunks; every other key comes from the single owner chunk.</summary>
public static class GroupProgressMerge
{
    /// <param name="perChunk">One <see cref="GroupProgress"/> list per chunk in sequence order. Null entries are
    /// ignored; the first non-null entry gives the keys and their order.</param>
    /// <param name="stageOwner">Index of the chunk whose snapshot is authoritative for the keys the frame loop
    /// does not run. Normally <c>0</c>.</param>
    /// <returns>A single merged <see cref="GroupProgress"/> list, OR <c>null</c> when <paramref name="perChunk"/>
    /// is empty or holds no snapshot.</returns>
    public static IReadOnlyList<GroupProgress> Merge(IReadOnlyList<IReadOnlyList<GroupProgress>> perChunk, int stageOwner = 0)
    {
        if (perChunk.Count == 0) return null;
        // The first non-null chunk fixes the key set and order. Keys that appear only in later
        // chunks are dropped.
        var reference = perChunk.FirstOrDefault(c => c != null);
        if (reference == null) return null;
        var frameLoop = new HashSet<string>(GroupProgressTracker.FrameLoopKeys, StringComparer.Ordinal);
        var merged = new List<GroupProgress>(reference.Count);
        foreach (var refEntry in reference)
        {
            if (!frameLoop.Contains(refEntry.Key))
            {
                // Take the owner chunk's phase, not the worst across chunks: a non-owner chunk sits at pending,
                // which would otherwise beat the owner's done.
                var src = stageOwner >= 0 && stageOwner < perChunk.Count
                    ? perChunk[stageOwner]?.FirstOrDefault(x => x.Key == refEntry.Key) : null;
                merged.Add(new GroupProgress(refEntry.Key, src?.Phase ?? GroupPhase.Pending));
                continue;
            }
            var phases = perChunk
                .Select(c => c?.FirstOrDefault(x => x.Key == refEntry.Key)?.Phase ?? default)
                .ToList();
            // The checks run in this order: any Failed wins; all Skipped stays Skipped; a mix of
            // Done and Skipped counts as Done; any Running or Done with something still open
            // counts as Running; otherwise Pending. For example, [Done, Pending] merges to Running
            // and [Done, Skipped] to Done.
            var worst = phases.Any(p => p == GroupPhase.Failed) ? GroupPhase.Failed
                       : phases.All(p => p == GroupPhase.Skipped) ? GroupPhase.Skipped
                       : phases.All(p => p is GroupPhase.Done or GroupPhase.Skipped) ? GroupPhase.Done
                       : phases.Any(p => p is GroupPhase.Running or GroupPhase.Done) ? GroupPhase.Running
                       : GroupPhase.Pending;
            merged.Add(new GroupProgress(refEntry.Key, worst));
        }
        return merged;
    }
}

/// <summary>The run state of one analyzer group on a file, with its label and the sentence said about it.</summary>
public sealed record GroupRunInfo(GroupRunState State, string Label, string Sentence)
{
    public bool IsNotable => State is GroupRunState.Off or GroupRunState.Inert or GroupRunState.Failed;
}

namespace SelreRa.Core.Decut;

using System.Numerics;

/// <summary>
/// The library as an editorial tool: given a computed render (one pHash per frame) and an
/// index over the user's sources, decide which source clip each render shot belongs to, where
/// in the source it starts, and what, if anything, in the <em>project</em> already provides
/// that shot. Everything here is pure over pHashes, so it is exercisable without media.
/// </summary>
/// <remarks>
/// The index reports <i>per-frame</i> diagonals – "render frames [a,b] match source frames
/// [a+d, b+d]". Overlapping diagonals are chained into shot-length clusters, and each
/// cluster lists the sources that explain it, ranked by coverage.
/// </remarks>
public static class DecutConform
{
    /// <summary>Index parameters matched to the defaults below, so the build needs no second flag.</summary>
    public static DecutLibraryIndex.Options IndexOptions(int stride = 4) =>
        new(IndexStride: stride, MinVotes: 5, MaxDiagonalsPerFile: 50000,
            MaxPostingsPerFilePerBucket: 400);

    public static ConformPlan Plan(
        ulong[] render,
        double renderFps,
        DecutLibraryIndex index,
        IReadOnlyDictionary<string, ConformSource> sources,
        Func<string, ulong[]> hashesOf,
        Options? options = null)
    {
        ArgumentNullException.ThrowIfNull(render);
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(hashesOf);
        var o = options ?? new Options(MinShotFrames: 12, MaxDistance: 5, MinDensity: 0.6, OverlapTolerance: 6, SameShotOverlap: 0.7, MinGapFrames: 6, IndexStride: 4, SameAlignmentFrames: 12);

        var skipped = new List<string>();
        var pieces = new List<Segment>();

        // One query over the whole render gives, per source, every diagonal the scanner looked at.
        foreach (var cand in index.Query(render))
        {
            // Ids missing from sources are ignored and are not reported as skipped.
            if (!sources.TryGetValue(cand.Id, out var src)) continue;
            // A source at a different frame rate is not a shot of this edit even when its
            // pictures match: frame k of it is not frame k of the render.
            if (Math.Abs(src.Fps - renderFps) > 0.5) { skipped.Add(cand.Id); continue; }

            var srcHashes = hashesOf(cand.Id);
            foreach (var d in cand.Diagonals)
            {
                // Density is votes times stride over span. With stride 4, 10 votes over an
                // 80-frame span gives 0.5, which falls below the 0.6 default, so that diagonal is
                // dropped.
                var span = d.LastQueryFrame - d.FirstQueryFrame + 1;
                // Density, not votes: a long source with a handful of votes is noise dressed as a match.
                if ((double)d.Votes * o.IndexStride / Math.Max(1, span) < o.MinDensity) continue;

                var seg = Refine(render, srcHashes, cand.Id, d, o);
                if (seg is null || seg.Length < o.MinShotFrames) continue;
                pieces.Add(seg);
            }
        }

        // Pieces of the same source that share an offset (within tolerance) are one object.
        // Overlapping pieces are then chained into shot-length clusters.
        var clusters = new List<(int Start, int End, List<Segment> Members)>();
        // Longest pieces go first so that they seed the clusters and shorter pieces join them. The
        // extra tie-breaks keep the result the same from run to run.
        foreach (var p in pieces.OrderByDescending(x => x.Length).ThenByDescending(x => x.Votes).ThenBy(x => x.Id, StringComparer.Ordinal).ThenBy(x => x.Offset))
        {
            var best = -1; var bestOverlap = 0;
            for (var i = 0; i < clusters.Count; i++)
            {
                var overlap = Overlap(p.Start, p.End, clusters[i].Start, clusters[i].End);
                if (overlap > bestOverlap) { bestOverlap = overlap; best = i; }
            }

            // Overlap is measured against the shorter of the piece and the cluster. A 20-frame
            // piece joins a 100-frame cluster once 14 frames overlap. A cluster keeps the bounds
            // of the piece that seeded it. A piece that overlaps by more than OverlapTolerance but
            // less than this threshold is dropped.
            if (best >= 0 && bestOverlap >= o.SameShotOverlap * Math.Min(p.Length, clusters[best].End - clusters[best].Start + 1))
            {
                // The same source at an offset within SameAlignmentFrames is already represented,
                // so it adds nothing new.
                var same = clusters[best].Members.Any(m => m.Id == p.Id && Math.Abs(m.Offset - p.Offset) <= o.SameAlignmentFrames);
                if (!same) clusters[best].Members.Add(p);
            }
            else if (bestOverlap <= o.OverlapTolerance)
            {
                clusters.Add((p.Start, p.End, [p]));
            }
        }

        // Each cluster is one shot; options are the sources that explain it.
        var shots = new List<ConformShot>();
        foreach (var cluster in clusters.OrderBy(x => x.Start))
        {
            var len = cluster.End - cluster.Start + 1;
            var opts = new List<ConformOption>();
            foreach (var m in cluster.Members)
            {
                var src = sources[m.Id];
                // Source frames come from the cluster span plus the member's offset, not from the
                // member's own span. Cluster 100..149 at offset 30 maps to source 130..179. An
                // option that would run off either end of the source is dropped.
                var sourceStart = cluster.Start + m.Offset;
                var sourceEnd = cluster.End + m.Offset;
                if (sourceStart < 0 || sourceEnd >= src.Frames) continue;
                // How much of the render shot this candidate actually covers.
                var coverage = Math.Min(1.0, (double)Overlap(m.Start, m.End, cluster.Start, cluster.End) / len);
                opts.Add(new ConformOption(m.Id, sourceStart, len, m.Votes, coverage, src.InProject, src.RootRank, false));
            }
            // A cluster with no usable option yields no shot, so its frames can come out as a gap.
            if (opts.Count == 0) continue;
            // If one source explains the shot at two starts more than SameAlignmentFrames apart,
            // every option from that source is marked ambiguous.
            opts = opts.Select(x => !opts.Any(y => y.SourceId == x.SourceId && Math.Abs(y.SourceStartFrame - x.SourceStartFrame) > o.SameAlignmentFrames)
                    ? x
                    : x with { Ambiguous = true })
                .ToList();
            // Rounding to two decimals lets near-equal coverages fall through to the project,
            // root-rank and vote tie-breaks.
            opts = opts.OrderByDescending(x => Math.Round(x.Coverage, 2)).ThenByDescending(x => x.InProject).ThenBy(x => x.RootRank).ThenByDescending(x => x.Votes).ThenBy(x => x.SourceId, StringComparer.Ordinal).ToList();
            shots.Add(new ConformShot(cluster.Start, cluster.End, opts));
        }

        var gaps = GapsFor(render.Length, shots, o.MinGapFrames);
        // Skipped ids are de-duplicated and sorted so the plan is stable.
        return new ConformPlan(render.Length, renderFps, shots, gaps, skipped.Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToList());
    }

    /// <summary>
    /// Uncovered render spans of at least <paramref name="minGapFrames"/> frames: the parts
    /// of the render that no source in the library explains.
    /// </summary>
    public static IReadOnlyList<ConformGap> GapsFor(int renderFrames, IEnumerable<ConformShot> shots, int minGapFrames = 6)
    {
        var gaps = new List<ConformGap>();
        var cursor = 0;
        foreach (var s in shots)
        {
            // Shots must arrive ordered by RenderStart. A gap is reported only when at least
            // minGapFrames are uncovered.
            if (s.RenderStart - cursor >= minGapFrames) gaps.Add(new ConformGap(cursor, s.RenderStart - 1));
            // Max keeps the cursor from moving back when shots overlap or nest. Shots 0..49 and
            // 10..30 leave the cursor at 50.
            cursor = Math.Max(cursor, s.RenderEnd + 1);
        }

        // With no shots the whole render, 0..renderFrames-1, is a gap if it is long enough.
        if (renderFrames - cursor >= minGapFrames) gaps.Add(new ConformGap(cursor, renderFrames - 1));
        return gaps;
    }

    /// <summary>
    /// Inclusive ranges: [0,9] and [5,14] overlap by 5 frames, and disjoint ranges give 0.
    /// </summary>
    private static int Overlap(int a0, int a1, int b0, int b1) => Math.Max(0, Math.Min(a1, b1) - Math.Max(a0, b0) + 1);

    /// <summary>
    /// Trim a diagonal's vote run to frames that genuinely match, then grow it into the
    /// contiguous run of matching frames around it.
    /// </summary>
    private static Segment? Refine(ulong[] render, ulong[] src, string id, DecutDiagonal d, Options o)
    {
        var off = d.Offset;
        // Frames outside either array never match, so growth stops at both ends of the render and
        // of the source.
        bool Match(int q) => q >= 0 && q < render.Length && q + off >= 0 && q + off < src.Length
            && BitOperations.PopCount(render[q] ^ src[q + off]) <= o.MaxDistance;

        // Trimming stops when start meets end. If even that frame fails to match the diagonal
        // yields nothing, and growth may reach past the diagonal's own span.
        var start = d.FirstQueryFrame;
        var end = d.LastQueryFrame;

        // Move both ends inwards to the first matching frame.
        while (start < end && !Match(start)) start++;
        while (end > start && !Match(end)) end--;

        // Then grow outwards over every contiguous matching frame.
        if (!Match(start)) return null;
        while (Match(start - 1)) start--;
        while (Match(end + 1)) end++;
        return new Segment(id, off, start, end, d.Votes);
    }

    public sealed record Options(int MinShotFrames = 12, int MaxDistance = 5, double MinDensity = 0.6, int OverlapTolerance = 6, double SameShotOverlap = 0.7, int MinGapFrames = 6, int IndexStride = 4, int SameAlignmentFrames = 12);

    private sealed record Segment(string Id, int Offset, int Start, int End, int Votes)
    {
        public int Length => End - Start + 1;
    }
}

public sealed record ConformAdjustment(int Origin, int RenderStart, int RenderEnd, string SourceId, int SourceStartFrame, double Speed = 1.0, double SourceFps = 0, ConformFraming Framing = ConformFraming.Full, PictureBox? Box = null);

/*
 * Turns a DecutReport's regions into an ordered list of stretches over the frames of clip A and
 * clip B, where no two stretches share a frame on either side, plus per-clip accounting. Build
 * makes one draft per region, then lets drafts claim frames in priority order through two
 * claimed-frame arrays, one per clip. A draft that loses frames is either shrunk or split into
 * Deleted and Inserted pieces. Frames left unclaimed become Deleted or Inserted stretches, and the
 * result is sorted, given ids, tagged and summed by Account and LargestRemainderPercent.
 */
using SelreRa.Core.Decut;

namespace SelreRa.Core.Decut;

public static class DecutStretchBuilder
{
    /// <summary>
    /// Stretches shorter than this many seconds get the Short tag.
    /// </summary>
    private const double ShortSeconds = 1.0;
    /// <summary>
    /// Inserted or Deleted stretches at most this many seconds long that touch a Match or Moved
    /// stretch get the Trim tag.
    /// </summary>
    private const double TrimMaxSeconds = 2.0;

    /// <summary>
    /// Mutable working copy of a stretch; A is a frame range in clip A and B one in clip B, and
    /// either may be null.
    /// </summary>
    private sealed class Draft
    {
        public DecutStretchKind Kind;
        public FrameRange? A;
        public FrameRange? B;
        public double Distance;
        public StretchTags Tags;
        public List<string> Sources = new();
    }

    public static DecutStretchSet Build(DecutReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        // Negative frame counts clamp to zero so the claimed arrays below can always be allocated.
        long lenA = Math.Max(0, report.ClipA.FrameCount);
        long lenB = Math.Max(0, report.ClipB.FrameCount);

        // A clip exactly one frame longer than the furthest region out point carries a single
        // padding frame; drop it. Anything longer stays.
        long stillOutA = report.Regions.Select(r => r.AFrameOut ?? 0L).DefaultIfEmpty(0L).Max();
        long stillOutB = report.Regions.Select(r => r.BFrameOut ?? 0L).DefaultIfEmpty(0L).Max();
        // For example, lenA 101 with a furthest AFrameOut of 100 becomes 100, while lenA 102 stays
        // 102; regions without an out point count as 0 here.
        if (lenA - stillOutA == 1) lenA = stillOutA;
        if (lenB - stillOutB == 1) lenB = stillOutB;

        // A missing or non-positive rate falls back to 24 so the seconds conversions below never
        // divide by zero.
        double fpsA = report.ClipA.Fps > 0 ? report.ClipA.Fps : 24.0;
        double fpsB = report.ClipB.Fps > 0 ? report.ClipB.Fps : 24.0;

        // A Move also appears as a Delete at its source; the Move owns it and prints once.
        var movedIds = new HashSet<string>(
            report.Regions.Where(r => r.MoveSourceId != null).Select(r => r.MoveSourceId!));
        // ToDictionary throws if two regions share an id.
        var regionsById = report.Regions.ToDictionary(r => r.Id);

        var drafts = new List<Draft>();
        foreach (var r in report.Regions)
        {
            // A region with only one end of a range on a side gets no range on that side.
            FrameRange? a = r.AFrameIn.HasValue && r.AFrameOut.HasValue ? new FrameRange(r.AFrameIn.Value, r.AFrameOut.Value) : null;
            FrameRange? b = r.BFrameIn.HasValue && r.BFrameOut.HasValue ? new FrameRange(r.BFrameIn.Value, r.BFrameOut.Value) : null;
            switch (r.Operation)
            {
                case DecutOperation.Match:
                    drafts.Add(New(DecutStretchKind.Match, a, b, 0.0, r.Id));
                    break;
                case DecutOperation.Replace:
                    drafts.Add(New(DecutStretchKind.Replaced, a, b, r.HashSimilarity, r.Id));
                    break;
                case DecutOperation.Move:
                {
                    var d = New(DecutStretchKind.Moved, a, b, r.HashSimilarity, r.Id);
                    // The source id is recorded only when it names a region in this report.
                    if (r.MoveSourceId != null && regionsById.ContainsKey(r.MoveSourceId)) d.Sources.Add(r.MoveSourceId);
                    drafts.Add(d);
                    break;
                }
                case DecutOperation.Delete:
                    if (!movedIds.Contains(r.Id)) drafts.Add(New(DecutStretchKind.Deleted, a, null, 0.0, r.Id));
                    break;
                case DecutOperation.Insert:
                    drafts.Add(New(DecutStretchKind.Inserted, null, b, 0.0, r.Id));
                    break;
            }
        }

        // Claim frames in priority order; earlier kinds win disputed frames.
        var claimedA = new bool[lenA];
        var claimedB = new bool[lenB];
        var kept = new List<Draft>();

        // OrderBy is stable, so drafts of equal priority keep report order and the earlier region
        // wins a disputed frame.
        foreach (var d in drafts.OrderBy(x => Priority(x.Kind)))
        {
            var freeA = d.A.HasValue ? FreeRuns(claimedA, d.A.Value) : new List<FrameRange>();
            var freeB = d.B.HasValue ? FreeRuns(claimedB, d.B.Value) : new List<FrameRange>();
            // A side counts as kept in full only when its free frames form one run equal to the
            // nominal range; a range reaching past the clip end is clipped by FreeRuns and so
            // never counts.
            bool nominalKeptA = !d.A.HasValue || (freeA.Count == 1 && freeA[0].Equals(d.A.Value));
            bool nominalKeptB = !d.B.HasValue || (freeB.Count == 1 && freeB[0].Equals(d.B.Value));

            if (nominalKeptA && nominalKeptB) { Claim(claimedA, d.A); Claim(claimedB, d.B); kept.Add(d); continue; }

            // Half-kept, same length on both sides: a pairing that partially lost. Keep what
            // is free under the same kind -- the two still pair.
            if ((d.Kind == DecutStretchKind.Match || d.Kind == DecutStretchKind.Moved) && freeA.Count == 1 && freeB.Count == 1 && freeA[0].Length == freeB[0].Length)
            {
                d.A = freeA[0]; d.B = freeB[0];
                Claim(claimedA, d.A); Claim(claimedB, d.B);
                kept.Add(d); continue;
            }

            // Otherwise each free run becomes its own Deleted piece on A or Inserted piece on B,
            // keeping the draft's distance and sources; frames already claimed by others are
            // dropped.
            foreach (var f in freeA)
            {
                var p = New(DecutStretchKind.Deleted, f, null, d.Distance, d.Sources.ToArray());
                Claim(claimedA, f);
                kept.Add(p);
            }
            foreach (var f in freeB)
            {
                var p = New(DecutStretchKind.Inserted, null, f, d.Distance, d.Sources.ToArray());
                // Repeat marks B pieces whose draft had an A range entirely claimed by earlier
                // drafts.
                if (d.A.HasValue && freeA.Count == 0) p.Tags |= StretchTags.Repeat;
                Claim(claimedB, f);
                kept.Add(p);
            }
        }

        // Frames no region claimed are reported as deleted or inserted.
        foreach (var f in FreeRuns(claimedA, new FrameRange(0, lenA)))
            kept.Add(New(DecutStretchKind.Deleted, f, null, 0.0));
        foreach (var f in FreeRuns(claimedB, new FrameRange(0, lenB)))
            kept.Add(New(DecutStretchKind.Inserted, null, f, 0.0));

        // Sort by B start, then A start, then kind; a stretch without a side sorts last on that
        // key. Ids follow this order.
        var ordered = kept.OrderBy(d => d.B?.In ?? long.MaxValue).ThenBy(d => d.A?.In ?? long.MaxValue).ThenBy(d => (int)d.Kind).ToList();
        var ids = ordered.Select((_, i) => $"stretch_{i}").ToList();

        var stretches = new List<DecutStretch>();
        // Maps each ordered index to its rank among stretches sorted by A start; the B map below
        // does the same for B starts.
        var aIndexesByStart = Enumerable.Range(0, ordered.Count).Where(i => ordered[i].A.HasValue)
            .OrderBy(i => ordered[i].A!.Value.In).Select((value, index) => new { value, index })
            .ToDictionary(x => x.value, x => x.index);
        var bIndexesByStart = Enumerable.Range(0, ordered.Count).Where(i => ordered[i].B.HasValue)
            .OrderBy(i => ordered[i].B!.Value.In).Select((value, index) => new { value, index })
            .ToDictionary(x => x.value, x => x.index);
        for (int i = 0; i < ordered.Count; i++)
        {
            var d = ordered[i];
            // Drift is B start minus A start in seconds, e.g. A.In 48 and B.In 120 at 24 fps give
            // 5.0 − 2.0 = 3.0.
            double? drift = d.Kind is DecutStretchKind.Match or DecutStretchKind.Moved
                ? d.B!.Value.In / fpsB - d.A!.Value.In / fpsA : null;

            var inconsistent = new List<string>();
            // A Moved stretch lists every other Match or Moved stretch that comes before it on one
            // clip but after it on the other.
            if (d.Kind == DecutStretchKind.Moved)
                for (int j = 0; j < ordered.Count; j++)
                    if (j != i && ordered[j].Kind is DecutStretchKind.Match or DecutStretchKind.Moved)
                    {
                        bool aBefore = aIndexesByStart[j] < aIndexesByStart[i];
                        bool bBefore = bIndexesByStart[j] < bIndexesByStart[i];
                        if (aBefore != bBefore) inconsistent.Add(ids[j]);
                    }

            var tags = d.Tags;
            // Length in seconds uses the A side when present, else the B side.
            double len = d.A.HasValue ? d.A.Value.Length / fpsA : d.B!.Value.Length / fpsB;
            if (len < ShortSeconds) tags |= StretchTags.Short;
            if ((d.Kind == DecutStretchKind.Inserted || d.Kind == DecutStretchKind.Deleted) && len <= TrimMaxSeconds && AbutsKept(ordered, d))
                tags |= StretchTags.Trim;

            // A Moved stretch is Sure only at distance zero or below; Replaced is always Likely.
            var sure = d.Kind switch
            {
                DecutStretchKind.Match => Sureness.Sure,
                DecutStretchKind.Moved => d.Distance <= 0 ? Sureness.Sure : Sureness.Likely,
                DecutStretchKind.Replaced => Sureness.Likely,
                _ => Sureness.Sure
            };

            stretches.Add(new DecutStretch(ids[i], d.Kind, d.A, d.B, drift, d.Distance, sure, tags, d.Sources, inconsistent));
        }

        // Accounting is built from the final stretches and the padding-adjusted clip lengths.
        return new DecutStretchSet(stretches, Account(stretches, lenA, lenB, fpsA, fpsB));
    }

    private static Draft New(DecutStretchKind k, FrameRange? a, FrameRange? b, double dist, params string[] sources)
    {
        var d = new Draft { Kind = k, A = a, B = b, Distance = dist };
        d.Sources.AddRange(sources);
        return d;
    }

    /// <summary>
    /// Lower value claims frames first.
    /// </summary>
    private static int Priority(DecutStretchKind k) => k switch
    {
        DecutStretchKind.Match => 0,
        DecutStretchKind.Moved => 1,
        DecutStretchKind.Replaced => 2,
        _ => 3
    };

    /// <summary>
    /// Marks the range clamped to [0, array length); a null range claims nothing.
    /// </summary>
    private static void Claim(bool[] claimed, FrameRange? r)
    {
        if (r is null) return;
        for (long i = Math.Max(0, r.Value.In); i < Math.Min(claimed.Length, r.Value.Out); i++) claimed[i] = true;
    }

    private static void Claim(bool[] claimed, FrameRange r) => Claim(claimed, (FrameRange?)r);

    /// <summary>
    /// Returns maximal unclaimed runs inside the clamped range. The loop also visits i == end,
    /// which counts as not free and closes any open run; e.g. claimed [F,F,T,F] over [0,4) gives
    /// [0,2) and [3,4).
    /// </summary>
    private static List<FrameRange> FreeRuns(bool[] claimed, FrameRange r)
    {
        var runs = new List<FrameRange>();
        long start = -1;
        for (long i = Math.Max(0, r.In), end = Math.Min(claimed.Length, r.Out); i <= end; i++)
        {
            bool free = i < end && !claimed[i];
            if (free && start < 0) start = i;
            else if (!free && start >= 0) { runs.Add(new FrameRange(start, i)); start = -1; }
        }
        return runs;
    }

    /// <summary>
    /// True when another Match or Moved stretch on the same side as d starts where d ends or ends
    /// where d starts.
    /// </summary>
    private static bool AbutsKept(List<Draft> all, Draft d)
    {
        var r = d.A ?? d.B!.Value;
        foreach (var o in all)
        {
            if (ReferenceEquals(o, d) || o.Kind is not (DecutStretchKind.Match or DecutStretchKind.Moved)) continue;
            var q = d.A.HasValue ? o.A : o.B;
            if (q.HasValue && (q.Value.In == r.Out || q.Value.Out == r.In)) return true;
        }
        return false;
    }

    /// <summary>
    /// The last value is clip B's duration minus clip A's duration in seconds.
    /// </summary>
    private static DecutAccounting Account(List<DecutStretch> s, long lenA, long lenB, double fpsA, double fpsB)
    {
        var aParts = s.Where(x => x.A.HasValue).Select(x => (x.Kind, x.A!.Value.Length));
        var bParts = s.Where(x => x.B.HasValue).Select(x => (x.Kind, x.B!.Value.Length));
        return new DecutAccounting(
            Clip(aParts, lenA, fpsA),
            Clip(bParts, lenB, fpsB),
            lenB / fpsB - lenA / fpsA);
    }

    private static DecutClipAccounting Clip(IEnumerable<(DecutStretchKind Kind, long Frames)> parts, long frames, double fps)
    {
        // Every kind starts at zero so kinds with no stretches still appear.
        var counts = Enum.GetValues<DecutStretchKind>().ToDictionary(k => k, _ => 0L);
        foreach (var (kind, n) in parts) counts[kind] += n;
        return new DecutClipAccounting(frames, frames / fps, counts, LargestRemainderPercent(counts, frames));
    }

    /// Percent per kind to one decimal, rounded by largest remainder so the values total 100.0.
    public static IReadOnlyDictionary<DecutStretchKind, double> LargestRemainderPercent(
        IReadOnlyDictionary<DecutStretchKind, long> counts, long total)
    {
        var kinds = Enum.GetValues<DecutStretchKind>();
        var result = kinds.ToDictionary(k => k, _ => 0.0);
        if (total <= 0) return result;
        long sum = counts.Values.Sum();
        if (sum <= 0) return result;

        // Works in tenths of a percent, 1000 units over the summed counts; total only guards the
        // zero case. Example: three kinds at 1 frame each give 333.33 units, floored to 333 with a
        // shortfall of 1, which goes to the largest remainder, ties broken by kind order, yielding
        // 33.4, 33.3, 33.3.
        var exact = kinds.Select(k => (k, x: counts[k] * 1000.0 / sum)).ToList();
        var floored = exact.ToDictionary(e => e.k, e => (long)Math.Floor(e.x));
        long shortfall = 1000 - floored.Values.Sum();
        foreach (var e in exact.OrderByDescending(e => e.x - Math.Floor(e.x)).ThenBy(e => (int)e.k).Take((int)shortfall))
            floored[e.k]++;
        foreach (var k in kinds) result[k] = floored[k] / 10.0;
        return result;
    }
}

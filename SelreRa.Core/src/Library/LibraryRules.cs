using SelreRa.Core.Decut;

namespace SelreRa.Core.Library;

/// <summary>
/// The rule layer. The input is a pair; the output is at most one
/// verdict; the rules are applied in order and the first that fires decides.
/// </summary>
public static class LibraryRules
{
    /// <summary>
    /// Two arrays are equal only when both are present; a null on either side never counts as a
    /// match.
    /// </summary>
    private static bool Eq(byte[]? a, byte[]? b) => a is not null && b is not null && a.AsSpan().SequenceEqual(b);

    /// <summary>A slot with low contrast or only a few distinct levels is weak evidence.</summary>
    private static bool Weak(SigSample s, RuleParams p) => s.LumaStdX10 <= p.WeakStdX10Max || s.DistinctLevels <= p.WeakLevelsMax;

    /// <summary>Run the whole rule set over a library. Returns the verdicts in a stable order and the retrieval counters.</summary>
    public static (IReadOnlyList<PairVerdict> Verdicts, RetrievalStats Stats) Run(IReadOnlyList<SigFile> files, RuleParams p, CancellationToken ct = default)
    {
        var n = files.Count;
        var slots = files.SelectMany(f => f.Slots.Keys).Distinct().OrderBy(x => x).ToArray();

        // Retrieval, slot by slot: every pair whose distance at a shared slot is <= R gets a vote for that slot.
        // Files that are near too many others at a slot are hubs there and cast no votes at it.
        var hub = new Dictionary<int, HashSet<int>>();
        // Bits above 30 all collapse onto bit 30, so pairs found only at later slots share one bit
        // and the popcount can undercount them.
        var votes = new Dictionary<long, int>(); // key = smaller-id<<32 | larger-id  (one bit per usable slot at which the pair turned up)
        var hubs = 0;

        for (var si = 0; si < slots.Length; si++)
        {
            var slot = slots[si];
            // Degenerate frames are left out before the pairwise pass, so a blank or flat frame
            // can never cast a vote.
            var holders = Enumerable.Range(0, n).Where(i => files[i].Slots.TryGetValue(slot, out var s) && s.Degenerate == 0).ToList();
            var ha = holders.Select(i => files[i].Slots[slot].Hash).ToArray();
            var m = ha.Length;
            // The pairwise popcount over a slot is the hot spot on a large library; parallelise
            // over the outer index and keep each worker's edges local.
            var near = new List<(int i, int j)>[Environment.ProcessorCount];
            for (var t = 0; t < near.Length; t++) near[t] = [];
            // Each worker builds its own list and merges it once under the lock, so the inner loop
            // takes no lock at all.
            Parallel.For(0, m, new ParallelOptions { CancellationToken = ct }, () => new List<(int, int)>(), (a, _, local) =>
            {
                var ha1 = ha[a];
                for (var b = a + 1; b < m; b++)
                {
                    if (System.Numerics.BitOperations.PopCount(ha1 ^ ha[b]) <= p.RetrievalRadius) local.Add((a, b));
                }
                return local;
            }, local => { lock (near) near[0].AddRange(local); });

            var deg = new int[m];
            // Degree counts every near neighbour at this slot; a file above HubCap is dropped from
            // voting at this slot only.
            foreach (var (a, b) in near[0]) { deg[a]++; deg[b]++; }
            var h = new HashSet<int>();
            for (var i = 0; i < m; i++) if (deg[i] > p.HubCap) { h.Add(holders[i]); hubs++; }
            hub[slot] = h;
            foreach (var (a, b) in near[0])
            {
                if (h.Contains(holders[a]) || h.Contains(holders[b])) continue;
                var k = Key(holders[a], holders[b]);
                // OR rather than add, so a pair is counted at most once per slot however often the
                // pair turns up.
                votes[k] = (votes.TryGetValue(k, out var v) ? v : 0) | (1 << Math.Min(si, 30));
            }
        }

        var cand = new HashSet<long>();
        var byVote = 0;
        foreach (var (k, bits) in votes)
            if (System.Numerics.BitOperations.PopCount((uint)bits) >= p.RetrievalMinSlots) { cand.Add(k); byVote++; }
        var byFile = 0;
        var byName = 0;

        // Files that share a sampled hash or head and middle hashes are candidates regardless of slot votes,
        // so that byte copies are not lost to retrieval. Unbounded bucket fan-out is a hot spot on large
        // libraries, so buckets larger than the cap are skipped.
        void AddByKey<T>(Func<SigFile, T?> key, Func<T?, bool> ok, bool needVote, ref int counter)
        {
            var bucket = new Dictionary<T, List<int>>();
            for (var i = 0; i < n; i++)
            {
                var v = key(files[i]);
                if (v is null || !ok(v)) continue;
                if (!bucket.TryGetValue(v, out var l)) bucket[v] = l = [];
                l.Add(i);
            }
            foreach (var l in bucket.Values)
            {
                // A bucket of 60 files already yields 1770 pairs, and the pair count grows with
                // the square of the bucket size.
                if (l.Count > 60) continue;
                for (var a = 0; a < l.Count; a++)
                    for (var b = a + 1; b < l.Count; b++)
                    {
                        var k = Key(l[a], l[b]);
                        // With needVote set, a shared name adds a pair only if the pair won at
                        // least one slot vote.
                        if (needVote && !votes.ContainsKey(k)) continue;
                        if (cand.Add(k)) counter++;
                    }
            }
        }
        // Size is part of the key, so equal sampled hashes at different sizes are never grouped.
        AddByKey(f => f.Sampled is null ? null : Convert.ToHexString(f.Sampled) + ":" + f.SizeBytes, _ => true, false, ref byFile);
        AddByKey(f => f.Head is not null && f.Mid is not null ? Convert.ToHexString(f.Head) + Convert.ToHexString(f.Mid) : null, _ => true, false, ref byFile);
        AddByKey(f => f.NameKey, _ => true, true, ref byName);

        var verdicts = new List<PairVerdict>();
        var vlock = new object();
        Parallel.ForEach(cand, new ParallelOptions { CancellationToken = ct }, k =>
        {
            var a = (int)(k >> 32);
            // Key puts the smaller index in the high half, so a is always the lower index here.
            var b = (int)(k & 0xFFFFFFFF);
            // Hub status is looked up per original index, so Evaluate can drop a slot where either
            // file is a hub.
            var v = Evaluate(files[a], files[b], p, slot => hub.TryGetValue(slot, out var h) ? (h.Contains(a), h.Contains(b)) : (false, false));
            if (v is null) return;
            lock (vlock) verdicts.Add(v);
        });
        // Parallel.ForEach adds verdicts in no fixed order; sorting by (FileA, FileB) keeps the
        // output repeatable from run to run.
        verdicts.Sort((x, y) => x.FileA == y.FileA ? x.FileB.CompareTo(y.FileB) : x.FileA.CompareTo(y.FileA));

        return (verdicts, new RetrievalStats(n, slots.Length, hubs, cand.Count, byVote, byFile, byName, verdicts.Count));
    }

    /// <summary>
    /// Pair keys are order-independent, and the lower id goes in the high half so that key order
    /// matches pair order.
    /// </summary>
    private static long Key(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

    /// <summary>The rule binding: the guards are applied in the order the specification gives. One call per pair.</summary>
    public static PairVerdict? Evaluate(SigFile a, SigFile b, RuleParams p, Func<int, (bool a, bool b)> isHub)
    {
        // The pair is normalised so that a has the lower FileId; the hub callback is wrapped so
        // its tuple still lines up with a and b.
        if (a.FileId > b.FileId)
        {
            (a, b) = (b, a);
            var inner = isHub;
            isHub = s => { var (x, y) = inner(s); return (y, x); };
        }

        var sameName = a.NameKey == b.NameKey;
        // null means a hash is absent, false means the hashes differ; R1 needs te to be definitely
        // false.
        bool? he = a.Head is null || b.Head is null ? null : Eq(a.Head, b.Head);
        bool? me = a.Mid is null || b.Mid is null ? null : Eq(a.Mid, b.Mid);
        bool? te = a.Tail is null || b.Tail is null ? null : Eq(a.Tail, b.Tail);

        var dDelta = Math.Abs(a.DurationUs - b.DurationUs);
        var sDelta = Math.Abs(a.SizeBytes - b.SizeBytes);
        var dist = new SortedDictionary<int, int>();
        var usable = 0; var usableStrong = 0; var frac = false; var abs = false;
        foreach (var (slot, x) in a.Slots)
        {
            if (!b.Slots.TryGetValue(slot, out var y)) continue;
            if (x.Degenerate != 0 || y.Degenerate != 0) continue;
            var (h1, h2) = isHub(slot);
            if (h1 || h2) continue;
            dist[slot] = System.Numerics.BitOperations.PopCount(x.Hash ^ y.Hash);
            if (!Weak(x, p) && !Weak(y, p))
            {
                usableStrong++;
                // usable counts only strong slots that also agree tightly; usableStrong counts
                // strong slots at any distance.
                if (dist[slot] <= p.TauTight) usable++;
            }
            if (x.Kind == SlotKind.Frac) frac = true; else abs = true;
        }
        // nShared includes degenerate and hub slots, whereas nUsable counts only the slots that
        // were compared.
        var nShared = a.Slots.Keys.Count(s => b.Slots.ContainsKey(s));
        var nUsable = dist.Count;
        var sorted = dist.Values.OrderBy(x => x).ToArray();
        // With an even count, dMed takes the upper middle value: for 2, 5, 7, 9 it is 7.
        int dMin = sorted.Length == 0 ? 0 : sorted[0], dMax = sorted.Length == 0 ? 0 : sorted[^1], dSum = sorted.Sum(), dMed = sorted.Length == 0 ? 0 : sorted[sorted.Length / 2];
        var nTight = sorted.Count(x => x <= p.TauTight);

        static PairVerdict Make(string kind, string status, string level, string rule, SigFile a, SigFile b, int nShared, int nUsable, int nTight, int dMin, int dMed, int dMax, int dSum, long dDelta, long sDelta, bool? he, bool? me, bool? te, bool sameName, SortedDictionary<int, int> dist)
            => new(a.FileId, b.FileId, kind, status, level, rule, nShared, nUsable, nTight, dMin, dMed, dMax, dSum, dDelta, sDelta, he, me, te, sameName, dist);

        // R0  byte copy — the sampled hashes agree at the same file size.
        if (a.Sampled is not null && b.Sampled is not null && a.SizeBytes == b.SizeBytes && Eq(a.Sampled, b.Sampled))
            return Make("byte_copy", "candidate", "sampled_hash", "R0", a, b, nShared, nUsable, nTight, dMin, dMed, dMax, dSum, dDelta, sDelta, he, me, te, sameName, dist);

        // R1  same picture — head and middle hashes agree, the tail hashes differ and the sizes agree to within 0.1 %.
        if (he == true && me == true && te == false && sDelta * 1000 <= Math.Max(a.SizeBytes, b.SizeBytes) && (nUsable < 3 || dMax <= p.TauTight))
            return Make("same_picture", "candidate", "sampled_hash", "R1", a, b, nShared, nUsable, nTight, dMin, dMed, dMax, dSum, dDelta, sDelta, he, me, te, sameName, dist);

        // Too few usable slots to say anything else.
        if (nUsable < 3) return null;

        // A missing frame rate counts as 25, and the lower rate is used, so the duration tolerance
        // is the wider of the two.
        var fps = Math.Max(1.0, Math.Min(a.Fps > 0 ? a.Fps : 25.0, b.Fps > 0 ? b.Fps : 25.0));
        // Example: at 25 fps one frame is 40000 us, so a tolerance of 2 frames allows an 80 ms
        // difference.
        var durOk = dDelta <= p.DurationToleranceFrames * (1_000_000.0 / fps);
        // On two long files, fractional slots alone are not enough; an absolute slot must also
        // have been compared.
        var fracOk = frac && (!a.Long(p) || !b.Long(p) || abs);
        var veto = dMax >= p.TauVeto;

        // Re-encode is allowed to raise dMax up to tau_reencode; R2 is tried first.
        var same = usableStrong >= p.NUsableMin && fracOk && durOk && !veto;
        // A bitrate differing by more than ReencodeBitrateRatio counts as a re-encode; Max(1, ...)
        // avoids a zero divisor when one side reports no bitrate.
        var reencode = a.Codec != b.Codec || a.Width != b.Width || a.Height != b.Height
                       || (Math.Max(a.BitrateBps, b.BitrateBps) > 0 && Math.Max(a.BitrateBps, b.BitrateBps) > p.ReencodeBitrateRatio * Math.Max(1, Math.Min(a.BitrateBps, b.BitrateBps)));
        // R2 is checked before R3, so a pair within TauTight is always reported as same picture,
        // never as a re-encode.
        if (same && dMax <= p.TauTight)
            return Make("same_picture", "candidate", "signatures", "R2", a, b, nShared, nUsable, nTight, dMin, dMed, dMax, dSum, dDelta, sDelta, he, me, te, sameName, dist);
        if (same && !veto && dMax <= p.TauReencode && reencode)
            return Make("re_encode", "candidate", "signatures", "R3", a, b, nShared, nUsable, nTight, dMin, dMed, dMax, dSum, dDelta, sDelta, he, me, te, sameName, dist);

        // R4  trim / re-cut — enough strong slots agree tightly.
        if (usable >= p.MMin)
            return Make("trim_recut", "candidate", "signatures", "R4", a, b, nShared, nUsable, nTight, dMin, dMed, dMax, dSum, dDelta, sDelta, he, me, te, sameName, dist);

        // R5  namesake, different content — recorded, never deleted.
        if (sameName && dMed >= p.TauVeto)
            return Make("namesake_different", "candidate", "signatures", "R5", a, b, nShared, nUsable, nTight, dMin, dMed, dMax, dSum, dDelta, sDelta, he, me, te, sameName, dist);
        // No rule fired, so the pair yields no verdict.
        return null;
    }
}

namespace SelreRa.Core.Decut;

public static class DecutSynthetic
{
    /// <summary>
    /// A synthetic comparison of two random fingerprint sequences, B derived from A by the
    /// chosen mode ("identical", "different", "reverse" or the default "shuffle"). The
    /// sequences go through alignment, move detection, region building and coverage; the
    /// verdict's relation follows from the mode and the coverage found.
    /// </summary>
    public static DecutAnalysis Make(int segments, string mode = "shuffle", int seed = 1, int minFrames = 12, int maxFrames = 60)
    {
        // At least one segment, so seqA[0] further on always exists.
        segments = Math.Clamp(segments, 1, 5000);
        // A fixed seed gives the same sequences, so a comparison is reproducible.
        var rng = new Random(seed);

        // One A-side sequence made of blocks of random values, so the aligner has
        // something to find.
        var seqA = Enumerable.Range(0, segments)
            .Select(_ => Enumerable.Range(0, rng.Next(minFrames, maxFrames + 1)).Select(__ => (ulong)((ulong)rng.NextInt64() << 1 ^ (ulong)rng.NextInt64())).ToList())
            .ToList();
        var flat = seqA.SelectMany(s => s).ToList();

        var seqB = new List<ulong>();
        switch (mode)
        {
            case "identical":
                seqB.AddRange(flat);
                break;
            case "different":
                // Unrelated values of the same count.
                seqB.AddRange(Enumerable.Range(0, flat.Count).Select(_ => (ulong)((ulong)rng.NextInt64() << 1 ^ (ulong)rng.NextInt64())));
                break;
            case "reverse":
                for (int i = seqA.Count - 1; i >= 0; i--) seqB.AddRange(seqA[i]);
                break;
            default: // shuffle: some blocks moved, some dropped or replaced, and occasional inserted runs
            {
                var order = Enumerable.Range(0, segments).ToList();
                // About one block in eight is moved, at least one, and a block may land back where
                // it was.
                for (int sw = 0; sw < Math.Max(1, segments / 8); sw++)
                {
                    int from = rng.Next(order.Count), to = rng.Next(order.Count);
                    int block = order[from];
                    order.RemoveAt(from);
                    order.Insert(to, block);
                }
                foreach (int bi in order)
                {
                    // A block is dropped, replaced by random values of the same length, or
                    // kept; after a kept or replaced block a short random run may follow.
                    int roll = rng.Next(14);
                    if (roll == 0) continue; // dropped entirely
                    if (roll == 1) seqB.AddRange(Enumerable.Range(0, seqA[bi].Count).Select(__ => (ulong)((ulong)rng.NextInt64() << 1 ^ (ulong)rng.NextInt64())));
                    else seqB.AddRange(seqA[bi]);
                    if (rng.Next(12) == 0) seqB.AddRange(Enumerable.Range(0, rng.Next(5, 25)).Select(__ => (ulong)((ulong)rng.NextInt64() << 1 ^ (ulong)rng.NextInt64())));
                }
                // Should every block be dropped, B gets A's first block so it is never empty.
                if (seqB.Count == 0) seqB.AddRange(seqA[0]);
                break;
            }
        }

        // Both clips are set to 24 fps, so durations are frame counts divided by 24.
        var clipA = new ClipInfo("synthetic-a.mp4", "synthetic-a.mp4", flat.Count / 24.0, 24, 1920, 1080, "synthetic", 0, flat.Count);
        var clipB = new ClipInfo("synthetic-b.mp4", "synthetic-b.mp4", seqB.Count / 24.0, 24, 1920, 1080, "synthetic", 0, seqB.Count);
        ulong[] a0 = flat.ToArray(), b0 = seqB.ToArray();
        var steps0 = DecutAligner.AlignSequences(a0, b0);
        var moves0 = DecutMoveDetector.DetectMoves(steps0, a0, b0);
        var regions0 = DecutRegionBuilder.BuildRegions(steps0, moves0, clipA, clipB);
        string hash0 = "dHash(synthetic)";
        var report = new DecutReport(
            clipA, clipB, regions0, DecutRegionBuilder.BuildSummary(regions0), 0, hash0, "2026-11-08T00:00:00Z");
        var coverage = DecutEvidenceRules.Coverage(regions0, clipA, clipB, flat.Count, seqB.Count);
        // "identical" is the same footage and "different" unrelated; "reverse" counts as the
        // same footage when nearly all of it is covered by match, insert and delete regions.
        var relation0 = (mode == "identical" ? DecutRelation.Same
            : mode == "different" ? DecutRelation.Different
            : (coverage.OfShorter >= 0.9
               && regions0.All(r => r.Operation is DecutOperation.Match or DecutOperation.Insert or DecutOperation.Delete)
               && mode == "reverse")
            ? DecutRelation.Same : DecutRelation.Related);
        return new DecutAnalysis(report, coverage, DecutEvidenceRules.Guard(flat, seqB),
            new DecutAudioEvidence(AudioState.Unavailable, 0, 0, 0, 0), DecutIdentityEvidence.Unknown,
            new DecutEnforcement(0, 0, 0), new DecutVerdict(relation0, new[] { $"synthetic comparison ({mode}, {segments} segments, seed {seed})" }));
    }
}

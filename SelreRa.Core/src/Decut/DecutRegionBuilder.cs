/*
 * Turns an edit script over two frame sequences, plus the detected moves, into regions sorted by
 * time, and totals regions by operation. BuildRegions first makes Match, Replace, Delete and
 * Insert regions from steps that no move claims. It then adds a Delete and Move pair for each
 * move, and sorts the result. Each clip's frame indexes become milliseconds at that clip's own
 * frame rate. BuildSummary sums region lengths per operation.
 */
using System.Text.Json.Serialization;
using SelreRa.Core.Common;

namespace SelreRa.Core.Decut;

/// <summary>Build region array from (EditSteps + MoveMatches). Mirrors buildRegions in decut.ts.</summary>
public static class DecutRegionBuilder
{
    /// <summary>
    /// Frame index to milliseconds, e.g. frame 48 at 24 fps gives 2000 ms.
    /// </summary>
    private static double FrameToMs(long frameIdx, double fps)
    {
        return (frameIdx / fps) * 1000.0;
    }

    /// <summary>
    /// The step indexes in moves must be valid positions in steps, or the indexer throws.
    /// </summary>
    public static List<DecutRegion> BuildRegions(IReadOnlyList<EditStep> steps, IReadOnlyList<MoveMatch> moves, ClipInfo clipA, ClipInfo clipB)
    {
        ArgumentNullException.ThrowIfNull(steps);
        ArgumentNullException.ThrowIfNull(moves);
        ArgumentNullException.ThrowIfNull(clipA);
        ArgumentNullException.ThrowIfNull(clipB);

        double fA = clipA.Fps;
        double fB = clipB.Fps;

        var raw = new List<DecutRegion>();
        int counter = 0;
        // Both loops share this counter, so ids (rgn_0, rgn_1, ...) follow creation order, not the
        // sorted order, and are unique only within one call.
        string MakeId() => $"rgn_{counter++}";

        // A step claimed by a move makes no region in the first loop; only the move loop covers
        // it.
        var moveDeleteIdxs = new HashSet<int>(moves.Select(m => m.DeleteStepIdx));
        var moveInsertIdxs = new HashSet<int>(moves.Select(m => m.InsertStepIdx));

        for (int i = 0; i < steps.Count; i++)
        {
            var step = steps[i];
            if (step.Op == EditOp.Equal)
            {
                raw.Add(new DecutRegion(
                    MakeId(), DecutOperation.Match,
                    AIn: FrameToMs(step.AIdx, fA),
                    AOut: FrameToMs(step.AIdx + step.Length, fA),
                    BIn: FrameToMs(step.BIdx, fB),
                    BOut: FrameToMs(step.BIdx + step.Length, fB),
                    AFrameIn: step.AIdx,
                    AFrameOut: step.AIdx + step.Length,
                    BFrameIn: step.BIdx,
                    BFrameOut: step.BIdx + step.Length,
                    Confidence: 1,
                    HashSimilarity: 0));
                continue;
            }

            // An unclaimed Delete merges with an unclaimed Insert right after it into one Replace,
            // or else stands alone.
            if (step.Op == EditOp.Delete && !moveDeleteIdxs.Contains(i))
            {
                var next = (i + 1 < steps.Count) ? steps[i + 1] : null;
                if (next != null && next.Op == EditOp.Insert)
                {
                    var insertStep = next;
                    // If the next Insert belongs to a move, this becomes a plain Delete, and that
                    // Insert is passed over on the next iteration.
                    if (!moveInsertIdxs.Contains(i + 1))
                    {
                        raw.Add(new DecutRegion(
                            MakeId(), DecutOperation.Replace,
                            AIn: FrameToMs(step.AIdx, fA),
                            AOut: FrameToMs(step.AIdx + step.Length, fA),
                            BIn: FrameToMs(insertStep.BIdx, fB),
                            BOut: FrameToMs(insertStep.BIdx + insertStep.Length, fB),
                            AFrameIn: step.AIdx,
                            AFrameOut: step.AIdx + step.Length,
                            BFrameIn: insertStep.BIdx,
                            BFrameOut: insertStep.BIdx + insertStep.Length,
                            Confidence: 0,
                            HashSimilarity: 64));
                        // This plus the loop increment skips the Insert this Replace already used,
                        // so it makes no separate Insert region.
                        i++;
                        continue;
                    }
                }
                raw.Add(new DecutRegion(
                    MakeId(), DecutOperation.Delete,
                    AIn: FrameToMs(step.AIdx, fA),
                    AOut: FrameToMs(step.AIdx + step.Length, fA),
                    BIn: null,
                    BOut: null,
                    AFrameIn: step.AIdx,
                    AFrameOut: step.AIdx + step.Length,
                    BFrameIn: null,
                    BFrameOut: null,
                    Confidence: 0,
                    HashSimilarity: 64));
                continue;
            }

            if (step.Op == EditOp.Insert && !moveInsertIdxs.Contains(i))
            {
                raw.Add(new DecutRegion(
                    MakeId(), DecutOperation.Insert,
                    AIn: null,
                    AOut: null,
                    BIn: FrameToMs(step.BIdx, fB),
                    BOut: FrameToMs(step.BIdx + step.Length, fB),
                    AFrameIn: null,
                    AFrameOut: null,
                    BFrameIn: step.BIdx,
                    BFrameOut: step.BIdx + step.Length,
                    Confidence: 0,
                    HashSimilarity: 64));
                continue;
            }
        }

        // Insert Move-pair regions
        foreach (var mm in moves)
        {
            var delStep = steps[mm.DeleteStepIdx];
            var insStep = steps[mm.InsertStepIdx];
            // The Delete region takes id1 and the Move takes id2. The Move's MoveSourceId points back
            // to its Delete.
            string id1 = MakeId();
            string id2 = MakeId();
            // The pair shares one confidence derived from the mean hash distance, which is also
            // stored as HashSimilarity.
            double sureness = FrameHasher.DistanceToConfidence(mm.MeanDistance);

            // Offsets place the moved span inside the Delete step in A and the Insert step in B.
            // Both spans have the move's Length: a Delete step at AIdx 100 with DeleteOffset 5 and
            // Length 20 gives A frames 105 to 125.
            long delFrame = delStep.AIdx + mm.DeleteOffset;
            long delEnd = delFrame + mm.Length;
            long insFrame = insStep.BIdx + mm.InsertOffset;
            long insEnd = insFrame + mm.Length;

            raw.Add(new DecutRegion(
                id1, DecutOperation.Delete,
                AIn: FrameToMs(delFrame, fA),
                AOut: FrameToMs(delEnd, fA),
                BIn: null,
                BOut: null,
                AFrameIn: delFrame,
                AFrameOut: delEnd,
                BFrameIn: null,
                BFrameOut: null,
                Confidence: sureness,
                HashSimilarity: mm.MeanDistance));
            raw.Add(new DecutRegion(
                id2, DecutOperation.Move,
                AIn: FrameToMs(delFrame, fA),
                AOut: FrameToMs(delEnd, fA),
                BIn: FrameToMs(insFrame, fB),
                BOut: FrameToMs(insEnd, fB),
                AFrameIn: delFrame,
                AFrameOut: delEnd,
                BFrameIn: insFrame,
                BFrameOut: insEnd,
                Confidence: sureness,
                HashSimilarity: mm.MeanDistance,
                MoveSourceId: id1));
        }

        // The sort key is the B start where set, else the A start, so Delete regions sit by A time
        // among regions placed by B time. OrderBy is stable, so ties keep creation order.
        return [.. raw.OrderBy(r => r.BIn ?? r.AIn ?? 0)];
    }

    public static DecutSummary BuildSummary(IReadOnlyList<DecutRegion> regions)
    {
        ArgumentNullException.ThrowIfNull(regions);

        long matchMs = 0, moveMs = 0, insertMs = 0, deleteMs = 0, replaceMs = 0;
        long longestMatchMs = 0;
        string? longestMatchId = null;
        int moveCount = 0;

        foreach (var r in regions)
        {
            // Lengths are frame counts taken from the A range when both A ends are set, else from
            // the B range, else 0. A Move counts its A length, an Insert its B length.
            long durMs = r.AFrameIn is { } aIn && r.AFrameOut is { } aOut ? aOut - aIn :
                         r.BFrameIn is { } bIn && r.BFrameOut is { } bOut ? bOut - bIn : 0;

            switch (r.Operation)
            {
                case DecutOperation.Match:
                    matchMs += durMs;
                    // The strict comparison keeps the first of equally long matches, and the id
                    // stays null if no Match has a positive length.
                    if (durMs > longestMatchMs)
                    {
                        longestMatchMs = durMs;
                        longestMatchId = r.Id;
                    }
                    break;
                case DecutOperation.Move:
                    moveMs += durMs;
                    moveCount++;
                    break;
                case DecutOperation.Insert:
                    insertMs += durMs;
                    break;
                case DecutOperation.Delete:
                    deleteMs += durMs;
                    break;
                case DecutOperation.Replace:
                    replaceMs += durMs;
                    break;
            }
        }

        long totalMs = matchMs + moveMs + insertMs + deleteMs + replaceMs;
        // Rounds to two decimals: 1 of 3 frames gives 3333.33, rounded to 3333, then 33.33. A zero
        // total gives 0.
        double Pct(long v) => totalMs <= 0 ? 0 : JsMath.Round(v / (double)totalMs * 10000) / 100;

        return new DecutSummary(
            TotalRegions: regions.Count,
            MatchFrames: matchMs,
            MatchPct: Pct(matchMs),
            MoveFrames: moveMs,
            MovePct: Pct(moveMs),
            InsertFrames: insertMs,
            InsertPct: Pct(insertMs),
            DeleteFrames: deleteMs,
            DeletePct: Pct(deleteMs),
            ReplaceFrames: replaceMs,
            ReplacePct: Pct(replaceMs),
            LongestMatchId: longestMatchId,
            TotalMoves: moveCount);
    }
}

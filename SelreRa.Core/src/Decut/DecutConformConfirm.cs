/*
 * Refines a coarse conform plan using fine 256-bit frame hashes, stored as four ulongs per frame.
 * Confirm re-scores each shot's candidates at their planned source offset and nudges moving shots
 * to a clearly closer nearby offset. It then rejects candidates past the reject threshold,
 * re-ranks the survivors and recomputes the gaps. Rescue then searches the uncovered stretches:
 * coarse 64-bit hashes vote on source offsets, and the longest run that lines up is confirmed by
 * its fine median. Rescued shots are added, and the leftover gaps are searched again for a few
 * rounds.
 */
using System.Collections.Concurrent;
using System.Numerics;

namespace SelreRa.Core.Decut;

/// <summary>
/// Second reading of a conform plan (<see cref="DecutConform"/>). Every candidate
/// the coarse stage kept is read again at fine resolution (256 bits per frame).
/// A moving shot may be moved to a nearby source offset where it reads clearly
/// closer. A candidate that still sits too far from the render is rejected.
/// <see cref="Rescue"/> then searches the stretches nothing covers yet.
/// </summary>
public static class DecutConformConfirm
{
    /// <summary>
    /// Median fine distance between the render and a source over a run of
    /// frames. Null when the run does not fit inside either of them.
    /// </summary>
    public static int? MedianBits(ulong[] renderFine, int renderStart, ulong[] sourceFine, int sourceStart, int frames)
    {
        // A non-positive frame count or a negative start yields null rather than an empty median.
        if (renderStart < 0 || sourceStart < 0 || frames <= 0) return null;
        // Each frame occupies four ulongs, so a run of frames starting at frame s needs (s +
        // frames) * 4 entries.
        if ((renderStart + frames) * 4 > renderFine.Length || (sourceStart + frames) * 4 > sourceFine.Length) return null;
        var d = new int[frames];
        for (int i = 0; i < frames; i++)
            d[i] = FrameHasher.HammingDistance256(
                renderFine.AsSpan((renderStart + i) * 4, 4),
                sourceFine.AsSpan((sourceStart + i) * 4, 4));
        Array.Sort(d);
        // An even count averages the two middle values with integer division: distances 10, 12,
        // 20, 30 give (12 + 20) / 2 = 16.
        return frames % 2 == 1 ? d[frames / 2] : (d[frames / 2 - 1] + d[frames / 2]) / 2;
    }

    /// <summary>
    /// Whether the render holds still over the span. This is true when the median
    /// coarse change from frame to frame is zero and the median fine change is
    /// within <paramref name="stillBits"/>.
    /// </summary>
    public static bool IsStill(ulong[] render, ulong[] renderFine, int start, int end, int stillBits)
    {
        // A span needs at least three frames, so that there are at least two frame-to-frame
        // changes to take a median of.
        if (end - start < 2 || (end + 1) * 4 > renderFine.Length || end >= render.Length) return false;
        var coarse = new List<int>();
        var fine = new List<int>();
        for (int i = start + 1; i <= end; i++)
        {
            coarse.Add(FrameHasher.HammingDistance(render[i], render[i - 1]));
            fine.Add(FrameHasher.HammingDistance256(renderFine.AsSpan(i * 4, 4), renderFine.AsSpan((i - 1) * 4, 4)));
        }
        coarse.Sort();
        fine.Sort();
        // With an even count this takes the upper middle value: coarse changes 0, 0, 3, 5 sort to
        // a median of 3, which is not still.
        return coarse[coarse.Count / 2] == 0 && fine[fine.Count / 2] <= stillBits;
    }

    /// <summary>
    /// Re-reads every candidate of every shot. A shot whose candidates are all rejected is dropped,
    /// so its frames fall into the recomputed gaps.
    /// </summary>
    public static ConformPlan Confirm(ConformPlan plan, ulong[] render, ulong[]? renderFine,
        Func<string, ulong[]?> fineOf, Options? options = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(render);
        ArgumentNullException.ThrowIfNull(fineOf);
        // The explicit values match the record's defaults.
        var o = options ?? new Options(40, 52, 0.5, 6, 30, 2, 6);
        var shots = new List<ConformShot>();
        // Rejections from the coarse stage are carried forward, and this pass adds to them.
        var rejected = new List<ConformRejection>(plan.Rejected);
        foreach (var shot in plan.Shots)
        {
            int plain = 0;
            for (int f = shot.RenderStart; f <= shot.RenderEnd && f < render.Length; f++)
                if (FrameHasher.IsLowInformation(render[f])) plain++;
            // For example, a 10-frame shot with 5 low-information frames is plain at the default
            // share of 0.5.
            bool plainShot = plain >= o.PlainShare * shot.Frames;
            // Without render fine hashes, no shot counts as still and no candidate is re-aligned
            // or scored.
            bool still = renderFine != null && IsStill(render, renderFine, shot.RenderStart, shot.RenderEnd, o.StillBits);
            var kept = new List<(ConformOption O, int Rank)>();
            for (int rank = 0; rank < shot.Options.Count; rank++)
            {
                var option = shot.Options[rank];
                var fine = renderFine == null ? null : fineOf(option.SourceId);
                // Null when the source has no fine hashes or the run falls outside either array.
                int? a = fine == null ? null : MedianBits(renderFine!, shot.RenderStart, fine, option.SourceStartFrame, shot.Frames);
                if (fine != null && !still)
                {
                    // A held picture reads alike at every offset, so only moving
                    // shots are re-aligned.
                    int bestOffset = 0;
                    int? best = a;
                    // Offsets that run off either array give null and are skipped.
                    for (int d = -o.Reach; d <= o.Reach; d++)
                    {
                        if (d == 0) continue;
                        var r = MedianBits(renderFine!, shot.RenderStart,
                            fine, option.SourceStartFrame + d, shot.Frames);
                        if (r == null) continue;
                        if (best == null || r.Value < best.Value) { best = r; bestOffset = d; }
                    }
                    // Move only where the shifted start reads clearly closer than the planned one.
                    if (bestOffset != 0 && best != null && (a == null || best.Value <= a.Value - o.MoveBits))
                    {
                        option = option with { SourceStartFrame = option.SourceStartFrame + bestOffset };
                        a = best;
                    }
                }
                // A null median compares false here, so candidates without fine data are kept with
                // FineBits null.
                if (a > o.RejectBits)
                    rejected.Add(new ConformRejection(shot.RenderStart, shot.RenderEnd, option.SourceId,
                        option.SourceStartFrame, a.Value, plainShot));
                else kept.Add((option with { FineBits = a }, rank));
            }
            if (kept.Count == 0) continue;
            // Coverage rounded to two decimals ranks first. Among equal coverage, candidates above
            // ConfirmBits sort after the others, and a null FineBits is not penalised. The
            // original rank breaks any remaining ties.
            var ranked = kept.OrderByDescending(t => Math.Round(t.O.Coverage, 2))
                .ThenBy(t => t.O.FineBits is { } fb && fb > o.ConfirmBits ? 1 : 0)
                .ThenBy(t => t.Rank)
                .Select(t => t.O)
                .ToList();
            shots.Add(shot with { Options = ranked, PlainPicture = plainShot, StillPicture = still });
        }
        // Gaps are rebuilt from the surviving shots, using MinGapFrames as the minimum length.
        return plan with { Shots = shots, Gaps = DecutConform.GapsFor(plan.RenderFrames, shots, o.MinGapFrames), Rejected = rejected };
    }

    public sealed record Options(
        int ConfirmBits = 40,
        int RejectBits = 52,
        double PlainShare = 0.5,
        int MinGapFrames = 6,
        int Reach = 30,
        int MoveBits = 2,
        int StillBits = 6);

    public static ConformPlan Rescue(ConformPlan plan, ulong[] render, ulong[]? renderFine,
        IReadOnlyDictionary<string, ulong[]>? coarseOf, Func<string, ulong[]?> fineOf,
        Func<string, ConformSource?> sourceOf, Options? options = null, int minShotFrames = 12,
        int maxDistance = 5, int maxSamples = 24, int rounds = 3)
    {
        // Without fine render hashes no run can be confirmed, so the plan is returned unchanged.
        if (renderFine == null) return plan;
        var o = options ?? new Options(40, 52, 0.5, 6, 30, 2, 6);
        var shots = plan.Shots.ToList();
        // Each round searches only the gaps left by the shots found so far, so stretches beside a
        // rescued shot get their own search in the next round. The loop stops early when a round
        // finds nothing.
        for (int round = 0; round < rounds; round++)
        {
            var gaps = DecutConform.GapsFor(plan.RenderFrames,
                shots.OrderBy(x => x.RenderStart), minShotFrames)
                .Where(g => g.Frames >= minShotFrames).ToList();
            var found = new ConcurrentBag<ConformShot>();
            // Each candidate shot lies inside its own gap, so gaps are searched in parallel and
            // results from different gaps cannot overlap.
            Parallel.ForEach(gaps, g =>
            {
                // Sample through the gap but cap the work.
                int stride = Math.Max(1, g.Frames / maxSamples);
                var samples = new List<int>();
                for (int f = g.RenderStart; f <= g.RenderEnd; f += stride) samples.Add(f);
                // For a 100-frame gap with maxSamples 24, the stride is 4 and the samples are 25
                // frames. An offset then needs max(3, ceil(15)) = 15 votes.
                int need = Math.Max(3, (int)Math.Ceiling(0.6 * samples.Count));
                var best = new List<(string S, int RS, int RE, int Off, int FineBits)>();
                // Only sources that have both coarse and fine hashes are searched. A null
                // dictionary yields no candidates.
                foreach (var (id, sVF) in coarseOf ?? new Dictionary<string, ulong[]>())
                {
                    var source = fineOf(id);
                    if (source == null) continue;
                    // Each sample frame votes at most once per offset, since each source frame j
                    // gives a distinct j - f.
                    var votes = new Dictionary<int, int>();
                    foreach (int f in samples)
                    {
                        ulong rh = render[f];
                        for (int j = 0; j < sVF.Length; j++)
                            if (BitOperations.PopCount(rh ^ sVF[j]) <= maxDistance)
                            {
                                int off = j - f;
                                votes[off] = votes.TryGetValue(off, out int c) ? c + 1 : 1;
                            }
                    }
                    foreach (var (off, count) in votes)
                    {
                        if (count < need) continue;
                        // Longest run where the frames really line up.
                        int bs = -1, be = -2, run = -1;
                        // The scan runs one frame past the gap end so that a run reaching the end
                        // is still closed and measured. The sentinels make the first run of any
                        // length the best so far, and a tie keeps the earlier run.
                        for (int f = g.RenderStart; f <= g.RenderEnd + 1; f++)
                        {
                            bool ok = f <= g.RenderEnd && f + off >= 0 && f + off < sVF.Length
                                && BitOperations.PopCount(render[f] ^ sVF[f + off]) <= maxDistance;
                            if (ok && run < 0) run = f;
                            if (!ok && run >= 0) { if (f - 1 - run > be - bs) { bs = run; be = f - 1; } run = -1; }
                        }
                        // A run must also pass the fine median against ConfirmBits before it
                        // becomes a candidate.
                        if (be - bs + 1 < minShotFrames) continue;
                        var fb = MedianBits(renderFine, bs, source, bs + off, be - bs + 1);
                        if (fb is { } v && v <= o.ConfirmBits) best.Add((id, bs, be, off, v));
                    }
                }
                if (best.Count == 0) return;
                // The longest run wins, and a lower fine median breaks ties.
                var top = best.OrderByDescending(c => c.RE - c.RS).ThenBy(c => c.FineBits).First();
                // Other runs within two frames of the winner's bounds and within two fine bits of
                // its median join it. Each source keeps only its closest run.
                var ranked = best.Where(c => c.RS <= top.RS + 2 && c.RE >= top.RE - 2 && c.FineBits <= top.FineBits + 2)
                    .GroupBy(c => c.S).Select(gr => gr.OrderBy(c => c.FineBits).First()).OrderBy(c => c.FineBits).Select(c =>
                {
                    var src = sourceOf(c.S);
                    // Every option takes the winning span, shifted by its own offset, with full
                    // coverage. An unknown source reads as not in the project with root rank 0.
                    return new ConformOption(c.S, top.RS + c.Off, top.RE - top.RS + 1, 0, 1.0,
                        src?.InProject ?? false, src?.RootRank ?? 0, false, null, ConformLineage.Unknown, c.FineBits);
                }).ToList();
                found.Add(new ConformShot(top.RS, top.RE, ranked)
                {
                    StillPicture = IsStill(render, renderFine, top.RS, top.RE, o.StillBits),
                });
            });
            if (found.IsEmpty) break;
            shots.AddRange(found);
        }
        shots = shots.OrderBy(x => x.RenderStart).ToList();
        // The shots are sorted by start before the gaps are rebuilt with MinGapFrames.
        return plan with { Shots = shots, Gaps = DecutConform.GapsFor(plan.RenderFrames, shots, o.MinGapFrames) };
    }
}

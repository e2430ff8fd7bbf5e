using System.Numerics;

namespace SelreRa.Core.Decut;

/// <summary>
/// A block of unchanged frames that changed position between parent and child — a shot, scene, or
/// clip relocated inside the timeline. <c>DeleteStepIdx</c>/<c>InsertStepIdx</c> index into the
/// edit script; the match offsets are frame offsets within the delete and insert steps.
/// </summary>
public sealed record MoveMatch(
    int DeleteStepIdx,
    int InsertStepIdx,
    int DeleteOffset,
    int InsertOffset,
    int Length,
    double MeanDistance);

/// <summary>
/// Content-move detection. A frame-exact diff against a re-cut calls a relocated shot
/// "deleted + inserted"; this pairs Delete runs of the edit script with Insert runs that carry
/// the same content and emits the relocation as its own match.
/// </summary>
public static class DecutMoveDetector
{
    public static IReadOnlyList<MoveMatch> DetectMoves(
        IReadOnlyList<EditStep> steps,
        IReadOnlyList<ulong> hashesA,
        IReadOnlyList<ulong> hashesB,
        DecutOptions? opts = null,
        Action<int>? onProgress = null)
    {
        ArgumentNullException.ThrowIfNull(hashesA); ArgumentNullException.ThrowIfNull(hashesB);
        // For 64-bit hashes, the Hamming distance is the popcount of the XOR.
        return Detect(steps, hashesA.Count, hashesB.Count,
            (i, j) => BitOperations.PopCount(hashesA[i] ^ hashesB[j]), opts ?? DecutOptions.Default, onProgress);
    }

    public static IReadOnlyList<MoveMatch> DetectMoves(
        IReadOnlyList<EditStep> steps,
        IReadOnlyList<BigInteger> hashesA,
        IReadOnlyList<BigInteger> hashesB,
        DecutOptions? opts = null,
        Action<int>? onProgress = null)
    {
        ArgumentNullException.ThrowIfNull(hashesA); ArgumentNullException.ThrowIfNull(hashesB);
        return Detect(steps, hashesA.Count, hashesB.Count,
            (i, j) => FrameHasher.HammingDistance(hashesA[i], hashesB[j]), opts ?? DecutOptions.Default, onProgress);
    }

    internal static List<MoveMatch> Detect(
        IReadOnlyList<EditStep> steps, int lenA, int lenB,
        Func<int, int, int> dist, DecutOptions opts, Action<int>? onProgress)
    {
        ArgumentNullException.ThrowIfNull(steps);
        var deletes = new List<(EditStep S, int Index)>();
        var inserts = new List<(EditStep S, int Index)>();
        for (int i = 0; i < steps.Count; i++)
        {
            if (steps[i].Op == EditOp.Delete) deletes.Add((steps[i], i));
            if (steps[i].Op == EditOp.Insert) inserts.Add((steps[i], i));
        }
        var matches = new List<MoveMatch>();
        // The key is the insert step, its offset and the run length. A stretch of an insert that
        // matches several deletes is reported only for the first delete that finds it.
        var used = new HashSet<(int ins, int insOffset, int len)>();
        for (int d = 0; d < deletes.Count; d++)
        {
            var del = deletes[d];
            // This line only runs when deletes is non-empty, so the division cannot be by zero.
            onProgress?.Invoke((int)JsMath.Round((double)d / deletes.Count * 100));
            foreach (var ins in inserts)
            {
                for (int i = 0; i < del.S.Length; i++)
                {
                    for (int j = 0; j < ins.S.Length; j++)
                    {
                        int run = 0; long sum = 0;
                        // A run cannot extend past the end of either step.
                        int max = Math.Min(del.S.Length - i, ins.S.Length - j);
                        for (int k = 0; k < max; k++)
                        {
                            int pa = del.S.AIdx + i + k, pb = ins.S.BIdx + j + k;
                            // This guards against steps whose ranges extend beyond the hash
                            // arrays.
                            if (pa >= lenA || pb >= lenB) break;
                            int dv = dist(pa, pb);
                            // A run ends at the first frame pair over MatchThreshold, so a single
                            // bad frame splits a move.
                            if (dv > opts.MatchThreshold) break;
                            run++; sum += dv;
                        }
                        if (run >= opts.MinMoveFrames)
                        {
                            // MeanDistance is the average per-frame distance. For example, a
                            // distance sum of 6 over a 3-frame run gives 2.0.
                            if (used.Add((ins.Index, j, run))) matches.Add(new MoveMatch(del.Index, ins.Index, i, j, run, (double)sum / run));
                            // Together with the break and the loop increment, this resumes i just
                            // after the run. For example, i=2 with run=5 continues at i=7. Only
                            // the first qualifying j for each i is taken.
                            i += run - 1;   // resume after this run — no double-counted overlaps
                            break;
                        }
                    }
                }
            }
        }
        // This guarantees a final 100 even when there are no deletes.
        onProgress?.Invoke(100);
        return matches;
    }
}

using System;
using System.Collections.Generic;
using System.Numerics;

namespace SelreRa.Core.Decut;

/// <summary>
/// Decut's pure sequence aligner: a greedy walk from the start that extends runs of matching
/// frames and, after a mismatch, looks ahead at most <see cref="MaxLookAhead"/> frames for the
/// next match. Anything not found within the look-ahead is emitted as delete plus insert.
/// </summary>
public static class DecutAligner
{
    /// <summary>
    /// Look-ahead limit for discovering matches after a mismatch.
    /// </summary>
    public const int MaxLookAhead = 500;

    /// <summary>Align 64-bit hash sequences (A's then B's), tolerating up to <see cref="DecutOptions.MatchThreshold"/> differing bits; <paramref name="onProgress"/> gets 5, then up to 95 over the scan, then 100.</summary>
    public static EditStep[] AlignSequences(IReadOnlyList<ulong> hashesA, IReadOnlyList<ulong> hashesB, DecutOptions? opts = null, Action<int>? onProgress = null)
    {
        ArgumentNullException.ThrowIfNull(hashesA);
        ArgumentNullException.ThrowIfNull(hashesB);
        return Align(hashesA.Count, hashesB.Count, (i, j) => BitOperations.PopCount(hashesA[i] ^ hashesB[j]), opts ?? DecutOptions.Default, onProgress);
    }

    /// <summary>Align arbitrary-width hash sequences held as big integers.</summary>
    public static EditStep[] AlignSequences(IReadOnlyList<BigInteger> hashesA, IReadOnlyList<BigInteger> hashesB, DecutOptions? opts = null, Action<int>? onProgress = null)
    {
        ArgumentNullException.ThrowIfNull(hashesA);
        ArgumentNullException.ThrowIfNull(hashesB);
        return Align(hashesA.Count, hashesB.Count, (i, j) => FrameHasher.HammingDistance(hashesA[i], hashesB[j]), opts ?? DecutOptions.Default, onProgress);
    }

    /// <summary>The scan itself, parameterised over the distance only (injected delegate).</summary>
    internal static EditStep[] Align(int n, int m, Func<int, int, int> dist, DecutOptions opts, Action<int>? onProgress)
    {
        // Empty inputs return before the first progress report, so onProgress is never called for
        // them.
        if (n == 0 && m == 0) return Array.Empty<EditStep>();
        if (n == 0) return new[] { new EditStep(EditOp.Insert, 0, 0, m) };
        if (m == 0) return new[] { new EditStep(EditOp.Delete, 0, 0, n) };

        int threshold = opts.MatchThreshold;
        onProgress?.Invoke(5);

        var steps = new List<EditStep>();
        int i = 0, j = 0;

        while (i < n && j < m)
        {
            // Matching is a distance of at most the threshold, so a threshold of zero demands
            // exact hashes.
            if (dist(i, j) <= threshold)
            {
                // Extend the run of matching frames as far as it goes.
                int startI = i, startJ = j;
                while (i < n && j < m && dist(i, j) <= threshold) { i++; j++; }
                steps.Add(new EditStep(EditOp.Equal, startI, startJ, i - startI));
                continue;
            }
            // No match at the current position: look ahead along the three moves.
            int foundI = Math.Min(MaxLookAhead, Math.Max(n - i, m - j));
            int foundJ = foundI;
            bool found = false;
            // k runs from 1 below the bound, so with one frame left on both sides the search is
            // skipped and one delete plus one insert is emitted.
            for (int k = 1; k < foundI && !found; k++)
            {
                // Check A first (Delete A frames). If tied with B, A wins (A first = Delete first).
                if (i + k < n && dist(i + k, j) <= threshold) { foundI = k; foundJ = 0; found = true; break; }
                // Reached only when the A-side probe at the same k failed, so a tie prefers
                // deleting from A.
                if (j + k < m && dist(i, j + k) <= threshold) { foundI = 0; foundJ = k; found = true; break; }
                // Diagonal move: both A and B frames.
                if (i + k < n && j + k < m && dist(i + k, j + k) <= threshold) { foundI = k; foundJ = k; found = true; break; }
            }
            if (!found) { foundI = Math.Min(foundI, n - i); foundJ = Math.Min(foundJ, m - j); }
            // The insert is recorded at i plus the deleted count, where A will stand after the
            // delete.
            if (foundI > 0 && foundJ > 0) { steps.Add(new EditStep(EditOp.Delete, i, j, foundI)); steps.Add(new EditStep(EditOp.Insert, i + foundI, j, foundJ)); }
            else if (foundI > 0) steps.Add(new EditStep(EditOp.Delete, i, j, foundI));
            else if (foundJ > 0) steps.Add(new EditStep(EditOp.Insert, i, j, foundJ));
            else { steps.Add(new EditStep(EditOp.Delete, i, j, 1)); steps.Add(new EditStep(EditOp.Insert, i + 1, j, 1)); foundI = 1; foundJ = 1; }
            i += foundI; j += foundJ;
            // Progress is capped at 95 so only the final call reports 100.
            if (onProgress != null) { int pct = 5 + (int)JsMath.Round((i + j) / (double)(n + m) * 90d); onProgress(Math.Min(pct, 95)); }
        }

        // Leftover frames after one side runs out become a single trailing delete or insert.
        if (i < n) steps.Add(new EditStep(EditOp.Delete, i, j, n - i));
        if (j < m) steps.Add(new EditStep(EditOp.Insert, n, j, m - j));
        onProgress?.Invoke(100);
        return steps.ToArray();
    }
}

/// <summary>`Math.round` in JavaScript: half-up rounding (unlike C#'s default banker's rounding).</summary>
internal static class JsMath
{
    /// <summary>
    /// Halves round up, also for negatives: -2.5 gives -2, where Math.Round gives -2 too but 2.5
    /// gives 2 instead of 3.
    /// </summary>
    public static double Round(double x) { double f = Math.Floor(x); return x - f >= 0.5 ? f + 1 : f; }
}

using System;
using System.Collections.Generic;
using System.Numerics;

namespace SelreRa.Core.Decut;

/// <summary>
/// The outcome of enforcing accuracy: the regions, how many keep-runs were demoted to Replace, and how many runs had audio skipped.
/// </summary>
public sealed record EnforceResult(IReadOnlyList<DecutRegion> Regions, int Demoted, int AudioSkipped);

/// <summary>
/// Checks each keep-run against its frame and audio hashes and demotes it to Replace when the content evidence disagrees.
/// </summary>
public static class DecutAccuracyEnforcer
{
    /// <summary>Above this share of disagreeing frames the audio track is skipped for that run, so a picture match is not demoted by audio alone.</summary>
    public const double AudioSkipRatio = 0.9;

    /// <summary>
    /// An index outside the list makes the frame count as no evidence rather than a mismatch, so
    /// runs reaching past either hash list are judged on the frames both sides cover.
    /// </summary>
    private static bool At<T>(IReadOnlyList<T> list, long index, out T value)
    {
        if (index >= 0 && index < list.Count) { value = list[(int)index]; return true; }
        value = default!;
        return false;
    }

    public static EnforceResult Enforce(
        IReadOnlyList<DecutRegion> regions,
        IReadOnlyList<ulong> pHashesA, IReadOnlyList<ulong> pHashesB,
        IReadOnlyList<BigInteger> vHashesA, IReadOnlyList<BigInteger> vHashesB,
        IReadOnlyList<uint> audioA, IReadOnlyList<uint> audioB,
        AccuracyPreset preset, DecutOptions opts)
    {
        bool usePHash = preset.UsePHash && pHashesA.Count > 0 && pHashesB.Count > 0;
        bool useVHash = preset.UseVHash && vHashesA.Count > 0 && vHashesB.Count > 0;
        bool useAudio = opts.UseAudioMatch && audioA.Count > 0 && audioB.Count > 0;
        // With no hash evidence available and no minimum run length, nothing can be demoted, so
        // the regions come back unchanged.
        if (!usePHash && !useVHash && !useAudio && preset.MinMatchRun <= 1)
            return new(regions, Demoted: 0, AudioSkipped: 0);

        int demoted = 0, audioSkipped = 0;
        var output = new List<DecutRegion>(regions.Count);

        foreach (DecutRegion region in regions)
        {
            if (region.Operation != DecutOperation.Match)
            {
                output.Add(region);
                continue;
            }

            // A missing frame bound reads as 0; with both bounds missing the length is 0 and only
            // the minimum-run check applies.
            long aFrom = region.AFrameIn.GetValueOrDefault();
            long aTo = region.AFrameOut.GetValueOrDefault();
            long bFrom = region.BFrameIn.GetValueOrDefault();
            long length = aTo - aFrom;

            // A run shorter than the preset minimum is demoted without looking at content, and its
            // confidence drops to 70%.
            if (length < preset.MinMatchRun)
            {
                demoted++;
                output.Add(region with { Operation = DecutOperation.Replace, Confidence = region.Confidence * 0.7 });
                continue;
            }

            bool audioArmed = useAudio;
            if (useAudio)
            {
                int disagree = 0;
                for (long k = 0; k < length; k++)
                    if (At(audioA, aFrom + k, out uint audioAValue) && At(audioB, bFrom + k, out uint audioBValue)
                        && DecutAudioHasher.HammingDistance(audioAValue, audioBValue) > opts.AudioThreshold)
                        disagree++;
                // With 100 frames and 95 audio disagreements, 0.95 is over 0.9, so audio is left
                // out of this run's mismatch count.
                if ((double)disagree / Math.Max(1, length) > AudioSkipRatio)
                {
                    // Audio disagrees almost everywhere on this run. Skip audio for this run rather than let it veto the picture evidence.
                    audioArmed = false;
                    audioSkipped++;
                }
            }

            if (!usePHash && !useVHash && !audioArmed)
            {
                output.Add(region);
                continue;
            }

            int mismatchCount = 0;
            for (long k = 0; k < length; k++)
            {
                bool mismatch = false;
                if (usePHash && At(pHashesA, aFrom + k, out ulong pAValue) && At(pHashesB, bFrom + k, out ulong pBValue)
                    && FrameHasher.HammingDistance(pAValue, pBValue) > preset.PHashThreshold)
                    mismatch = true;
                // Each frame counts at most once: the later checks run only when an earlier hash
                // has not already flagged it.
                if (!mismatch && useVHash && At(vHashesA, aFrom + k, out BigInteger vAValue) && At(vHashesB, bFrom + k, out BigInteger vBValue)
                    && FrameHasher.HammingDistance(vAValue, vBValue) > preset.VHashThreshold)
                    mismatch = true;
                if (!mismatch && audioArmed && At(audioA, aFrom + k, out uint audioAValue2) && At(audioB, bFrom + k, out uint audioBValue2)
                    && DecutAudioHasher.HammingDistance(audioAValue2, audioBValue2) > opts.AudioThreshold)
                    mismatch = true;
                if (mismatch) mismatchCount++;
            }

            // Presets needing runs of 4 or more reject on any single mismatched frame; looser
            // presets allow up to 10% mismatched, so 10 of 100 keeps the run and 11 demotes it.
            bool reject = preset.MinMatchRun >= 4
                ? mismatchCount > 0
                : (double)mismatchCount / Math.Max(1, length) > 0.1;

            if (reject)
            {
                demoted++;
                // Demote to Replace, scaling confidence by the share of frames that agreed.
                double retained = Math.Max(0.1, 1.0 - (double)mismatchCount / length);
                output.Add(region with { Operation = DecutOperation.Replace, Confidence = region.Confidence * retained });
            }
            else
            {
                output.Add(region);
            }
        }

        return new(output, demoted, audioSkipped);
    }
}

using System;

namespace SelreRa.Core.QC;

/// <summary>How many workers a pass is decoded with, and why it was held to one when it was.</summary>
public sealed record ParallelDecision(int Workers, string Reason)
{
    /// <summary>The pass runs chunked. One worker is the pass as it always has been.</summary>
    public bool Chunked => Workers > 1;
}

/// <summary>When a pass may be decoded in chunks at all. A chunk each, so parallelism needs a file long
/// enough for every worker to be left with at least twenty seconds of it.</summary>
public static class ParallelEligibility
{
    /// <summary>How long each chunk's share must be, whatever the cores.</summary>
    public const double MinChunkSeconds = 20;

    /// <summary>How far the average frame rate may differ from the nominal one, as a proportion, before a
    /// file is handled as irregularly timed.</summary>
    public const double TimingTolerance = .002;

    public static ParallelDecision Decide(int requested, double nominalFps, double avgFps, long durationMs,
        bool hasFrameTimeline = false)
    {
        // Zero, one or a negative request all mean one worker, with no reason given because
        // nothing was held back.
        if (requested < 2) return new(1, "");

        // Without a frame timeline, chunks only know the container's nominal rate, so a file whose
        // average rate strays from it cannot be split and still match a single pass.
        if (!hasFrameTimeline && nominalFps > 0 && avgFps > 0 &&
            Math.Abs(avgFps / nominalFps - 1) > TimingTolerance)
        {
            return new(1, $"the file's frame timing is irregular (average {avgFps:0.###} fps against " +
                $"{nominalFps:0.###}), and chunks cannot reproduce a single pass exactly on such files");
        }

        // Whole twenty-second shares that fit, rounded down: 95,000 ms gives 4.75, so 4, and
        // 39,999 ms gives 1. A zero or negative duration gives 0 or less and is held to one worker
        // below.
        int fitted = (int)Math.Floor(durationMs / 1000.0 / MinChunkSeconds);
        if (fitted < 2)
        {
            return new(1, $"the file is shorter than {MinChunkSeconds * 2:0} seconds, too short to " +
                "split into chunks that keep their overlap small");
        }
        // Never more workers than were requested, and never more than the shares the file holds,
        // so every worker keeps at least twenty seconds.
        return new(Math.Min(requested, fitted), "");
    }

    /// <summary>How many threads go to commands and to per-frame work, and how many decoder threads each
    /// worker may use: the cores left after the per-frame share, divided among the workers.</summary>
    public static (int commands, int frames, int each) DecodeThreads(int cores, int workers)
    {
        // A count of zero or less is treated as one core.
        cores = Math.Max(1, cores);
        int commands = Math.Clamp(cores / 2, 1, 8);
        int frames = Math.Clamp(cores / 3, 1, 8);
        // Decoder threads are what remains after the per-frame share, with one each at minimum.
        // With 16 cores and 3 workers, frames is 5 and each gets 3.
        int each = workers <= 0 ? 1 : Math.Max(1, (cores - frames) / workers);
        return (commands, frames, each);
    }
}

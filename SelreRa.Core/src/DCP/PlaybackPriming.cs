namespace SelreRa.Core.DCP;

using System;
using System.Collections.Generic;

/// <summary>
/// First-play and resume priming, as pure rules: how many frames to wait for before
/// playback starts, whether an open counts as a resume, where workers start, and how
/// many frames are already ready.
/// </summary>
public static class PlaybackPriming
{
    /// <summary>The most frames a resume waits for before it plays.</summary>
    public const int ResumeFrames = 6;

    /// <summary>Reopens sooner than this count as resumes, not fresh first plays.</summary>
    public const long ResumeWindowMs = 3000;

    /// <summary>
    /// How many frames priming waits for: half the depth but at least six, never more
    /// than the depth. A resume waits for at most <see cref="ResumeFrames"/>, unless it
    /// plays 4K at full resolution.
    /// </summary>
    public static int Target(int depth, bool isResume, bool fullRes4K)
    {
        // Zero or negative depth is treated as 1, so the target is always at least 1.
        depth = Math.Max(1, depth);
        // Example: a depth of 40 waits for 20 frames, a depth of 8 waits for 6, and a depth of 4
        // waits for 4, since the target never goes past the depth.
        int target = Math.Min(depth, Math.Max(6, depth / 2));
        // Full-resolution 4K resumes wait for the full target, the same as a first play.
        return isResume && !fullRes4K ? Math.Max(1, Math.Min(target, ResumeFrames)) : target;
    }

    /// <summary>
    /// Resume or first play, measured from when the last run ended. <paramref name="lastRunEndMs"/>
    /// is negative when no run has ended yet.
    /// </summary>
    public static bool IsResume(long lastRunEndMs, long nowMs)
        => lastRunEndMs >= 0 && nowMs - lastRunEndMs >= 0 && nowMs - lastRunEndMs < ResumeWindowMs;

    /// <summary>
    /// A sole worker claims the first frame; beside a reader lane workers claim from the
    /// second, because the first is already taken.
    /// </summary>
    public static long FirstWorkerFrame(long start, bool sole)
        => sole ? start : start + 1;

    /// <summary>The playback position just before the first frame a worker claims.</summary>
    public static long PositionBeforeFirstPresent(long start, bool sole)
        => FirstWorkerFrame(start, sole) - 1;

    /// <summary>Frames ready from <paramref name="firstFrame"/> before the first gap, at most the depth.</summary>
    public static int ReadyCount(IEnumerable<long> cachedFrames, long firstFrame, int depth)
    {
        // A set passed in is used as it is; any other sequence is copied once, so each lookup
        // stays cheap.
        var have = cachedFrames as ISet<long> ?? new HashSet<long>(cachedFrames);
        int ready = 0;
        int window = Math.Max(1, depth);
        while (ready < window && have.Contains(firstFrame + ready)) ready++;
        return ready;
    }
}

namespace SelreRa.Core.DCP;

using System;
using System.Globalization;

/// <summary>
/// How many workers, and how many frames ahead, real-time playback holds. Decoding
/// at a higher resolution takes longer per frame than the frame lasts, so a worker
/// must decode ahead while a later one plays: the buffer absorbs that. It is sized
/// from memory instead of a fixed number, because a frame grows with the square of
/// the resolution.
/// <para>
/// The rule is the buffer runs a fixed interval ahead of the playhead (2 seconds, in
/// frames times the fps), clamped between 6 frames (playback cannot start without some
/// depth) and 240 (a 10-second lookahead is already longer than scrubbing needs, and a
/// larger buffer only holds memory it never uses), and by a memory budget of a sixteenth
/// of RAM (256 MB to 768 MB). A smaller machine holds fewer frames: the budget wins until
/// the six-frame floor, where it is the small, slow machine the floor is meant to keep at
/// real time. Workers are the cores left free: cores - 2, within 2 to 16.
/// </para>
/// </summary>
public readonly record struct PlaybackBufferPlan(
    int Workers, int Threads, int Frames, double Seconds, long Bytes, bool IsAuto)
{
    public const double AutoSeconds = 2.0;
    public const int MinFrames = 6;
    public const int MaxFrames = 240;
    public const long HardCeilingBytes = 2L << 30;

    // a sixteenth of RAM, between 256 MB and 768 MB.
    public static long MemoryBudget(long totalMemoryBytes)
        => Math.Clamp(totalMemoryBytes / 16, 256L << 20, 768L << 20);

    /// <summary>
    /// Zero or negative fps and frame sizes fall back to 24 fps and a 2048x1080 frame at 4 bytes a
    /// pixel.
    /// </summary>
    public static PlaybackBufferPlan For(int processorCount, long frameBytes, double fps, long totalMemoryBytes, int? customFrames = null)
    {
        int workers = Math.Clamp(processorCount - 2, 2, 16);
        if (fps <= 0) fps = 24;
        if (frameBytes <= 0) frameBytes = 2048 * 1080 * 4;
        int frames;
        // Null, zero and negative custom values all mean Auto.
        bool auto = customFrames is not > 0;
        if (auto)
        {
            // a fixed interval ahead of the playhead, capped by the memory budget
            int asked = (int)Math.Round(AutoSeconds * fps);
            // Integer division rounds down, and the floor of 1 keeps a frame larger than the
            // budget from giving zero. Example: 16 GB RAM gives a budget of 768 MB, and
            // 8,847,360-byte frames give 91 frames.
            int byMemory = (int)Math.Max(1, MemoryBudget(totalMemoryBytes) / frameBytes);
            // At 24 fps this asks for 48 frames, so the memory cap only bites when it is under 48.
            // The 6-frame floor wins over the budget, so Bytes can go past it.
            frames = Math.Clamp(Math.Min(asked, byMemory), MinFrames, MaxFrames);
        }
        else
        {
            // A custom setting is capped by the 2 GB ceiling rather than by the RAM budget, so it
            // can hold more than Auto would.
            int fit = (int)Math.Max(1, HardCeilingBytes / frameBytes);
            frames = Math.Clamp(Math.Min(customFrames!.Value, fit), MinFrames, MaxFrames);
        }
        // Seconds uses the fps after the fallback, so it is never a division by zero.
        return new PlaybackBufferPlan(workers, 1, frames, frames / fps, frames * frameBytes, auto);
    }

    public string Describe()
        => string.Format(CultureInfo.InvariantCulture, "{0} frames · {1:0.0} s · {2} MB",
            Frames, Seconds, Bytes >> 20);
}

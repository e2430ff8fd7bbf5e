namespace SelreRa.Core.Audio;

/// <summary>How the scrubbing sound is cut into short grains and queued.
/// A grain that does not end at rest would click into whatever follows it,
/// so every grain is faded in and out.</summary>
public static class ScrubGrain
{
    /// <summary>The shortest grain cut.</summary>
    public const double MinMs = 80;

    /// <summary>The longest grain cut, for a frame rate slow enough that two
    /// of its frames pass it.</summary>
    public const double MaxMs = 250;

    /// <summary>The fade at each end of a grain.</summary>
    public const double FadeMs = 5;

    /// <summary>How much audio may already wait in the device's buffer before
    /// another grain is held back.</summary>
    public const double MaxQueuedMs = 20;

    /// <summary>How long an idle reading is held before the page is told the
    /// scrubber has taken over.</summary>
    public const double PhaseHoldMs = 400;

    /// <summary>How old the newest request may be before a reading has to say
    /// so rather than sit still looking like a frame the device is behind on.</summary>
    public const double StaleMs = 500;

    /// <summary>The caption shown over the meters while scrubbing.</summary>
    public const string MetersNote = "Scrubbing: levels and phase only. Loudness is not measured while you scrub.";

    /// <summary>One grain's length in milliseconds: two video frames at the
    /// file's own rate, never under MinMs and never over MaxMs.</summary>
    public static double LengthMs(double fps)
    {
        // NaN, zero, negative and infinite rates all fall to MinMs. The negated comparison is what
        // catches NaN.
        if (!(fps > 0) || double.IsInfinity(fps)) return MinMs;
        // At 24 fps, 2000/24 ≈ 83.3 ms. At 60 fps, 33.3 ms is raised to 80 ms. At 5 fps, 400 ms is
        // cut to 250 ms.
        return Math.Min(MaxMs, Math.Max(MinMs, 2000.0 / fps));
    }

    public static int LengthFrames(double fps, int sampleRate)
        => sampleRate > 0 ? (int)Math.Round(LengthMs(fps) * sampleRate / 1000.0) : 0;

    /// <summary>The fade at each end, never more than half the grain.</summary>
    public static int FadeFrames(int grainFrames, int sampleRate)
    {
        if (grainFrames <= 0 || sampleRate <= 0) return 0;
        // 5 ms at 48000 Hz is 240 frames. The half-grain cap keeps the two fades of a very short
        // grain from overlapping.
        return Math.Min((int)Math.Round(FadeMs * sampleRate / 1000.0), grainFrames / 2);
    }

    /// <summary>The gain of frame <paramref name="index"/> of a grain:
    /// 0 at both ends, 1 through the middle, a linear ramp either side.</summary>
    public static float FadeGain(int index, int grainFrames, int fadeFrames)
    {
        if (index < 0 || index >= grainFrames) return 0f;
        if (fadeFrames <= 0) return 1f;
        var fromEnd = grainFrames - 1 - index;
        // This is the distance to the nearer end, so the first and last frames get gain 0.
        var distance = index < fromEnd ? index : fromEnd;
        return distance < fadeFrames
            ? distance / (float)fadeFrames
            : 1f;
    }

    /// <summary>Apply the same fade curve as FadeGain across a buffer of
    /// interleaved frames, at both ends.</summary>
    public static void ApplyFade(float[] interleaved, int frames, int channels, int fadeFrames)
    {
        if (interleaved == null || channels <= 0 || fadeFrames <= 0) return;
        // Clamping frames to what the buffer holds keeps the index inside the array.
        if (frames * channels > interleaved.Length) frames = interleaved.Length / channels;
        // Capping the fade at half the buffer means the ramps never meet. With an odd count, the
        // middle frame is untouched.
        if (fadeFrames > frames / 2) fadeFrames = frames / 2;
        for (var i = 0; i < fadeFrames; i++)
        {
            var gain = i / (float)fadeFrames;
            // Because the fade is at most half the buffer, the two frames here are never the same
            // one, so no frame is scaled twice.
            foreach (var frame in new[] { i, frames - 1 - i })
            {
                var at = frame * channels;
                for (var c = 0; c < channels; c++) interleaved[at + c] *= gain;
            }
        }
    }

    /// <summary>Whether another grain may be pushed, counting every frame
    /// still waiting in the device's buffer so the limit is the same
    /// wall-clock time at any video rate. Without a sample rate nothing is
    /// pushed.</summary>
    public static bool MayPush(long pushedFrames, long playedFrames, int sampleRate)
    {
        if (sampleRate <= 0) return false;
        var queued = pushedFrames - playedFrames;
        // Queued is zero or below when the device reports as much played as pushed, or more.
        if (queued <= 0) return true;
        // At 48000 Hz, 20 ms is 960 frames. The push is allowed only below that.
        return queued * 1000.0 / sampleRate < MaxQueuedMs;
    }

    public static bool IsStale(double msSinceRequest) => msSinceRequest > StaleMs;

    /// <summary>Whether the page should ask for a grain: scrubbing is on, the
    /// file has audio channels, and the frame was not the last one asked for.</summary>
    public static bool ShouldRequest(bool enabled, int audioChannels, long frame, long lastRequestedFrame)
        => enabled && audioChannels > 0 && frame != lastRequestedFrame;

    /// <summary>
    /// Frame number converted back to seconds. Returns 0 for out-of-range
    /// inputs (negative frame, zero or negative video rate) rather than
    /// producing an infinity or NaN downstream.
    /// </summary>
    public static double StartSeconds(long frame, double fps)
        => (frame > 0 && fps > 0) ? frame / fps : 0;
}

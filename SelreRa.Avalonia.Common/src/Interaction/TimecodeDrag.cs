using System;

namespace SelreRa.Avalonia.Common.Interaction;

/// <summary>A sideways drag on a timecode as frames: one frame per few pixels, a second per step when coarse, a
/// quarter of the speed when geared down.</summary>
public static class TimecodeDrag
{
    /// <summary>Pixels the pointer moves for one step.</summary>
    public const double PixelsPerStep = 4;

    /// <summary>The frame a drag of <paramref name="dx"/> pixels from <paramref name="start"/> lands on, held in
    /// <paramref name="low"/>..<paramref name="high"/> (a negative high is unbounded).</summary>
    public static long FrameFor(long start, double dx, int fps, long low, long high, bool coarse, bool gearDown)
    {
        double steps = dx / (gearDown ? PixelsPerStep * 4 : PixelsPerStep);
        long perStep = coarse ? Math.Max(1, fps) : 1;
        long f = start + (long)Math.Round(steps) * perStep;
        if (f < low) f = low;
        if (high >= 0 && f > high) f = high;
        return f;
    }
}

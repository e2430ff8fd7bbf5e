/*
 * Describes a frame run's margins and active picture size, with aspect-ratio and centring checks.
 */
using System;

namespace SelreRa.Core.QC;

public sealed record FramingSegment(
    int StartFrame, int EndFrame, long StartMs, long EndMs,
    int Top, int Bottom, int Left, int Right, int Frames,
    int ActiveWidth, int ActiveHeight, bool Stable)
{
    /// <summary>
    /// Returns zero when the active height is not positive.
    /// </summary>
    public double AspectRatio => ActiveHeight <= 0 ? 0 : (double)ActiveWidth / ActiveHeight;
    public bool Centred(int tolPx) => Math.Abs(Top - Bottom) <= tolPx && Math.Abs(Left - Right) <= tolPx;
}

/*
 * Holds slate and black pre-roll durations; frame counts come from SlateCard.FramesFor, and
 * SecondsAt sums them back to seconds, giving zero when fps is non-positive.
 */
namespace SelreRa.Core.DCP;

public sealed record PreRollSpec(double SlateSeconds, double BlackSeconds, Func<int, int, int, byte[]> RenderSlate)
{
    public int SlateFramesAt(double fps) => SlateCard.FramesFor(SlateSeconds, fps);

    public int BlackFramesAt(double fps) => SlateCard.FramesFor(BlackSeconds, fps);

    public double SecondsAt(double fps) => fps <= 0 ? 0d : (SlateFramesAt(fps) + BlackFramesAt(fps)) / fps;
}

using System.Collections.Generic;

namespace SelreRa.Core.Decut;

/// <summary>
/// The conform timeline: its title, frame rate, frame count and frame size,
/// the clips laid down on it (<see cref="ConformTimelineClip"/>) and the black
/// gaps between them (<see cref="ConformTimelineGap"/>).
/// </summary>
public sealed record ConformTimeline(string Title, double Fps, int Frames, int Width, int Height,
    IReadOnlyList<ConformTimelineClip> Clips, IReadOnlyList<ConformTimelineGap> Gaps);

/// <summary>
/// A span of black filler on the timeline, with the reason it holds no clip.
/// </summary>
public sealed record ConformTimelineGap(int RecordStart, int RecordEnd, string Reason);

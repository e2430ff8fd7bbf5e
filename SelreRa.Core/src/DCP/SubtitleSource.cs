using SelreRa.Core.TimedText;

namespace SelreRa.Core.DCP;

/// <summary>
/// A subtitle <see cref="TimedTextTrack"/> annotated with the reel
/// boundary it lives inside.
/// </summary>
public sealed record SubtitleSource(
    TimedTextTrack Track,
    long ReelStartFrame,
    long ReelEndFrame);

using System;
using System.Collections.Immutable;
using System.Linq;

namespace SelreRa.Core.TimedText;

/// <summary>
/// A single timed text cue: one SMPTE 428-7 Subtitle or one Interop DCSubtitle Subtitle element.
/// A non-null <see cref="ImageRef"/> means a bitmap cue (PNG asset id/file name) instead of
/// <see cref="Lines"/>.
/// </summary>
public record TimedTextEvent(
    int SpotNumber,
    TimeSpan TimeIn,
    TimeSpan TimeOut,
    TimeSpan FadeIn,
    TimeSpan FadeOut,
    ImmutableArray<TimedTextLine> Lines,
    TimedTextStyle Style,
    string? ImageRef)   // reference to the bitmap when this is a bitmap cue
{
    /// <summary>
    /// Negative when TimeOut precedes TimeIn; nothing here reorders the two.
    /// </summary>
    public TimeSpan Duration => TimeOut - TimeIn;
    /// <summary>
    /// A bitmap cue is recognised only by ImageRef; the Images placements do not affect this flag.
    /// </summary>
    public bool IsImage => ImageRef is not null;
    /// <summary>
    /// Bitmap placements: the single <see cref="ImageRef"/> above has no position, while each
    /// <c>&lt;Image&gt;</c> element in a Subtitle carries Halign/Hposition and Valign/Vposition.
    /// </summary>
    public ImmutableArray<TimedTextImage> Images { get; init; } = ImmutableArray<TimedTextImage>.Empty;

    /// <summary>
    /// True when the Subtitle element spelled out its fade times.
    /// </summary>
    public bool FadesAuthored { get; init; }

    /// <summary>
    /// True when this event carries no visible glyphs: it is not a bitmap cue and all of its lines
    /// are empty.
    /// </summary>
    public bool IsEmptyFiller
        => ImageRef is null && !Lines.IsDefaultOrEmpty && Lines.All(l => string.IsNullOrEmpty(l.Text));
}

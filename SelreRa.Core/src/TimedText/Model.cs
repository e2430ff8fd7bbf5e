using System.Collections.Immutable;

namespace SelreRa.Core.TimedText;

public static class TextDirections
{
    /// <summary>
    /// Only Ttb and Btt count as vertical; Ltr and Rtl are horizontal.
    /// </summary>
    public static bool IsVertical(this TextDirection d) => d is TextDirection.Ttb or TextDirection.Btt;

    /// <summary>
    /// Null, blank or unrecognised names fall back to Ltr; matching ignores case and surrounding
    /// whitespace, and "vertical" is accepted as an alias for Ttb.
    /// </summary>
    public static TextDirection Parse(string? s) => (s ?? "").Trim().ToLowerInvariant() switch
    {
        "rtl" => TextDirection.Rtl,
        "ttb" or "vertical" => TextDirection.Ttb,
        "btt" => TextDirection.Btt,
        _ => TextDirection.Ltr
    };
}

/// <summary>One line of subtitle text, with its placement and writing direction.</summary>
public record TimedTextLine(string Text, VAlign VAlign, double VPositionPct, HAlign HAlign, double HPositionPct, TextDirection Direction)
{
    /// <summary>Styled spans of the line. Empty by default.</summary>
    public ImmutableArray<TimedTextRun> Runs { get; init; } = ImmutableArray<TimedTextRun>.Empty;
    /// <summary>Base (line-default) style; individual runs may override it.</summary>
    public TimedTextStyle Style { get; init; }
    /// <summary>The source authored an explicit vertical position.</summary>
    public bool VerticalAuthored { get; init; }
    /// <summary>The source authored an explicit horizontal position.</summary>
    public bool HorizontalAuthored { get; init; }
}

/// <summary>
/// A styled span of a line's text; the style here takes precedence over the line's base style.
/// </summary>
public sealed record TimedTextRun(string Text, TimedTextStyle Style)
{
    /// <summary>Extra inter-character spacing after this run, in em.</summary>
    public double SpaceEm { get; init; }
    /// <summary>Ruby annotation for this run; null when absent.</summary>
    public TimedTextRuby? Ruby { get; init; }
    public bool HGroup { get; init; }
    public RotateKind Rotate { get; init; }

    /// <summary>
    /// True only when the run carries no spacing, ruby, horizontal grouping or rotation, so only
    /// its text and style matter.
    /// </summary>
    internal bool IsPlain => SpaceEm == 0 && Ruby == null && !HGroup && Rotate == RotateKind.None;
}

/// <summary>Ruby text attached to a run, with its size, position and spacing.</summary>
public sealed record TimedTextRuby(string Text)
{
    /// <summary>
    /// Ruby text defaults to half the size of its base text.
    /// </summary>
    public double SizeEm { get; init; } = 0.5;
    public RubyPosition Position { get; init; }
    public double OffsetEm { get; init; }
    public double SpacingEm { get; init; }
    /// <summary>
    /// Defaults to 1, leaving the ruby's aspect unchanged.
    /// </summary>
    public double AspectAdjust { get; init; } = 1d;
}

/// <summary>Locates a timed text resource by kind, reel and language.</summary>
public record TimedTextResourceLocator(TimedTextKind Kind, int ReelNumber, string Language,
                                       string AssetIdUrn, string AnnotationText, string ResourcePath);

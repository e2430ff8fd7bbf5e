using System.Collections.Generic;
using SelreRa.Core.TimedText;

namespace SelreRa.Avalonia.Common.Video;

/// <summary>
/// One on-screen text run with its resolved style.
///
/// OUTPUT MUTATIONS: none (overlay display only).
/// </summary>
public sealed record SubtitleLine(
    TimedTextLine Line,
    TimedTextStyle Style,
    IReadOnlyDictionary<string, byte[]> Fonts,
    double Opacity,
    SubtitleStandard Standard)
{
    /// <summary>
    /// Empty bottom-centered horizontal line with zero offsets, for a subtitle that carries an
    /// image and no text.
    /// </summary>
    internal static readonly TimedTextLine NoText =
        new("", VAlign.Bottom, 0, HAlign.Center, 0, TextDirection.Horizontal);

    public TimedTextImage? Image { get; init; }
    public byte[]? ImageBytes { get; init; }

    /// <summary>The on-picture caption rather than other on-screen text.</summary>
    public bool IsCaption { get; init; }
}

/*
 * Holds one timed-text track's data (fonts, images, events, warnings and timing) as an immutable
 * record, and builds a short readable label from its kind, language and reel.
 */
using System.Collections.Immutable;

namespace SelreRa.Core.TimedText;

public record TimedTextTrack(
    Guid Id,
    string Language,
    TimedTextKind Kind,
    TimedTextSource Source,
    int? ReelNumber,
    string EditRate,
    double TimeCodeRateFps,
    TimeSpan StartTime,
    ImmutableDictionary<string, byte[]> FontFiles,
    ImmutableDictionary<string, byte[]> ImageResources,
    ImmutableArray<TimedTextEvent> Events,
    ImmutableArray<string> Warnings)
{
    public SubtitleStandard Standard { get; init; }

    public string DisplayLabel
    {
        get
        {
            // Kinds without a listed tag fall back to their enum member name.
            var tag = Kind switch
            {
                TimedTextKind.Subtitle     => "Subtitle",
                TimedTextKind.ClosedCaption => "CC",
                TimedTextKind.OpenCaption  => "Open Caption",
                _ => Kind.ToString()
            };
            var reel = ReelNumber.HasValue ? $" — Reel {ReelNumber.Value}" : "";
            // A null, empty or "??" language is left out; otherwise it is uppercased, so a
            // Subtitle in "fr" on reel 2 reads "Subtitle (FR) — Reel 2".
            var lang = string.IsNullOrEmpty(Language) || Language == "??" ? "" : $" ({Language.ToUpperInvariant()})";
            return $"{tag}{lang}{reel}";
        }
    }
}

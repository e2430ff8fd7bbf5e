using System.Collections.Immutable;

namespace SelreRa.Core.QC;

/// <summary>Speech recognized in a program's audio: the detected language and its timed segments.</summary>
public sealed record SpeechTranscript(string Language, ImmutableArray<SpeechSegment> Segments)
{
    /// <summary>
    /// A transcript with no language and no segments, so the analyzer adds only the summary event
    /// and finds no speech to match.
    /// </summary>
    public static SpeechTranscript Empty => new("", ImmutableArray<SpeechSegment>.Empty);
}

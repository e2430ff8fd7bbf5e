namespace SelreRa.Core.Audio;

/// <summary>
/// How a channel's indicated kind was reached.
/// </summary>
public enum ChannelProvenance
{
    /// <summary>
    /// Labelled means the stream named the channel; the rest record weaker routes.
    /// </summary>
    Labelled,
    ConventionUnambiguous,
    Ambiguous,
    Unrecognised,
    Unknown,
}

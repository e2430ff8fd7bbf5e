namespace SelreRa.Core.Audio;

/// <summary>
/// What an audio stream actually says about itself — the channels FFmpeg decoded and
/// the metadata the title carries. The identity resolver works on these, not on file
/// paths or on a match.
/// </summary>
public sealed record AudioStreamFacts(
    int StreamIndex,
    int Channels,
    IReadOnlyList<string> LayoutChannels,
    string LayoutName,
    string Title,
    string HandlerName,
    string Language,
    string Codec = "");

/// <summary>
/// One decoded channel of an audio stream, and what its identity means in DCP terms.
/// </summary>
public sealed record ChannelIdentity(
    int AudioStream,
    int StreamIndex,
    int ChannelInStream,
    int Number,
    DcpChannel Channel,
    string Mix,
    string Format,
    string Language,
    IdentitySource Source,
    bool Assumed,
    string TrackName);

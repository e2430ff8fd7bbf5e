using System;
using System.Collections.Generic;
using System.Threading;

namespace SelreRa.Core.QC;

/// <summary>One span of audio and the language identified in it.</summary>
public readonly record struct LanguageWindow(long StartMs, long EndMs, string Language, double Probability);

/// <summary>Reads per-window audio statistics from a media file.</summary>
public interface IAudioWindowReader
{
    IReadOnlyList<AudioWindowStat> ReadWindows(string mediaPath, int windowMs, CancellationToken ct);

    /// <summary>
    /// The default reports channel count 0 and no unread streams, so a reader that only implements
    /// ReadWindows never claims a skipped track.
    /// </summary>
    AudioWindowsRead ReadAll(string mediaPath, int windowMs, CancellationToken ct) =>
        new AudioWindowsRead(ReadWindows(mediaPath, windowMs, ct), 0, Array.Empty<string>());

    /// <summary>
    /// The default ignores the sink and drops to the plain ReadAll, so no samples reach it unless
    /// an implementation overrides this.
    /// </summary>
    AudioWindowsRead ReadAll(string mediaPath, int windowMs, CancellationToken ct, IAudioSampleSink sink) =>
        ReadAll(mediaPath, windowMs, ct);
}

/// <summary>
/// What <see cref="IAudioWindowReader"/> hands back. Carries the streams it declined to read
/// so the report can say so — an audio pass that quietly skipped a track must not let the
/// OTHER track's identification masquerade as "every audio track has been checked for a
/// language".
/// </summary>
public sealed record AudioWindowsRead(
    IReadOnlyList<AudioWindowStat> Windows,
    int Channels,
    IReadOnlyList<string> StreamsNotRead)
{
    /// <summary>
    /// Not set by the positional constructor, so it stays null unless an initializer assigns it.
    /// </summary>
    public IReadOnlyList<Audio.ChannelIdentity> Identities { get; init; }
}

namespace SelreRa.Core.Audio;

/// <summary>
/// Where a sound element's facts come from.
/// </summary>
public interface ISourceAudio
{
    /// <summary>One bounded decode of the file's audio.</summary>
    SourcePcm Open(string path);

    /// <summary>What a stream's own channel map says each channel is.</summary>
    MediaChannelIdentityResult Identify(string path);

    /// <summary>One record per audio stream the file holds, in stream order.</summary>
    IReadOnlyList<AudioStreamFacts> Facts(string path);
}

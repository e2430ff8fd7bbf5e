namespace SelreRa.Core.DCP;

/// <summary>Reads one MXF essence frame at a time.</summary>
public interface IMxfFrameReader : IDisposable
{
    /// <summary>
    /// Frame indices passed to ReadFrame are expected to be below this count.
    /// </summary>
    int FrameCount { get; }

    double EditRateFps { get; }

    bool IsSMPTE { get; }

    /// <summary>
    /// Returns one frame's raw essence bytes.
    /// </summary>
    byte[] ReadFrame(int frameIndex);
}

/// <summary>Reads interleaved PCM samples from a sound track file.</summary>
public interface IPcmFrameReader : IDisposable
{
    int ChannelCount { get; }

    int SampleRate { get; }

    int BitsPerSample { get; }

    /// <summary>
    /// Sample counts and offsets are per channel, with channels interleaved in each read.
    /// </summary>
    long TotalSamples { get; }

    double EditRateFps { get; }

    string[] ChannelLabels { get; }

    bool IsSMPTE { get; }

    /// <summary>
    /// Reads count sample frames from startSample as interleaved bytes of BitsPerSample width.
    /// </summary>
    byte[] ReadSamples(long startSample, int count);
}

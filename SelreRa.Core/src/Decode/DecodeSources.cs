/*
 * Declares the interfaces decode and playback go through: an audio source read frame by frame with
 * seeking, a playback clock, a video output that receives frames with presentation times between
 * begin and end calls, and a YUV frame source fetched asynchronously by millisecond position with
 * cancellation.
 */
using SelreRa.Core.Imaging;

namespace SelreRa.Core.Decode;

public interface IAudioSource : IDisposable
{
    int ChannelCount { get; }

    int SampleRate { get; }

    int BitsPerSample { get; }

    string[] ChannelLabels { get; }

    long TotalSamples { get; }

    long Position { get; }

    bool IsAtEnd { get; }

    void Seek(long sampleOffset);

    AudioFrame ReadFrame();
}

public interface IPlaybackClock : IDisposable
{
    TimeSpan Position { get; }
}

public interface IVideoOutput
{
    void BeginSession(int width, int height, double frameRate);

    void PresentFrame(RaldenixImage frame, TimeSpan presentationTime);

    void EndSession();
}

public interface IYuvFrameSource : IDisposable
{
    int Width { get; }

    int Height { get; }

    int BitDepth { get; }

    bool IsRgbNative { get; }

    string PixFmtName { get; }

    Task<YuvFrame> GetYuvFrameAtAsync(long posMs, CancellationToken ct);
}

/// <summary>Where a file's start timecode was read from.</summary>
public enum TimecodeSource { None, StreamTag, TmcdTrack }

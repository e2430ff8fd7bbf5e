namespace SelreRa.Core.Decut;

/// <summary>
/// The container and stream facts the new diagnostic needs about one clip —
/// the plan's process step 1 "The containers, streams and metadata of both
/// clips". Read once by ffprobe and compared once; nothing below keeps a
/// decoder available beyond its own run.
///
/// "Unavailable" is a first class state elsewhere, not an error: a clip with
/// no video stream or no decodable frames has zero <see cref="Duration"/> and
/// <see cref="FrameCount"/>, and the caller classifies off that.
/// </summary>
public sealed record DecutProbe(
    double Duration,
    double Fps,
    int Width,
    int Height,
    string Codec,
    double BitrateKbps,
    long FrameCount,
    string PixFmt,
    string ColorSpace = "",
    string ColorRange = "",
    int AudioChannels = 0,
    int AudioRate = 0,
    string Profile = "",
    double VideoBitrateKbps = 0,
    string Timecode = "",
    string Reel = "");

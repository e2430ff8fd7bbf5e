using System.IO;

namespace SelreRa.Core.Decut;

/// <summary>
/// Facts about one clip: where it is, its length, frame rate, size, codec, bitrate and
/// frame count.
/// </summary>
public sealed record ClipInfo(
    string Path, string Filename, double Duration, double Fps,
    int Width, int Height, string Codec, double Bitrate, long FrameCount);

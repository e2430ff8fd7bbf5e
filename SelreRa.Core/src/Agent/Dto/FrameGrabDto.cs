using System;
using System.Text.Json.Serialization;

namespace SelreRa.Core.Agent.Dto;

/// <summary>
/// A grabbed frame: a downscaled JPEG of the current frame with its source size,
/// carried in <see cref="IAgentImage"/> rather than in the serialized fields.
/// </summary>
public sealed record FrameGrabDto(
    int DtoVersion,
    long Frame,
    string Timecode,
    int Width,
    int Height,
    int SourceWidth,
    int SourceHeight,
    int Bytes,
    string Note) : IAgentImage
{
    /// <summary>The downscaled JPEG itself; not part of the JSON.</summary>
    [JsonIgnore]
    public byte[] ImageBytes { get; init; } = Array.Empty<byte>();

    /// <summary>
    /// Fixed because ImageBytes always holds JPEG data for this record; excluded from the JSON
    /// along with the bytes it describes.
    /// </summary>
    [JsonIgnore]
    public string ImageMime => "image/jpeg";
}

/*
 * Immutable record of one media file's metadata, filled through init-only properties whose
 * defaults stand in when a value is not set. Video, audio, subtitle, container and HDR fields are
 * stored as given. IsHdr, HasVideo, IsAudioOnly and HdrFormat are computed on each read from those
 * stored fields and keep no state of their own.
 */
namespace SelreRa.Core.Decode;

/// <summary>
/// Structured metadata of a probed media file.
/// </summary>
public sealed record MediaProbeResult
{
    public string FilePath { get; init; } = "";
    /// <summary>
    /// Required, so every object initializer must assign Error.
    /// </summary>
    public required string Error { get; init; }

    // Video
    public int BitDepth { get; init; } = 8;
    public int Width { get; init; }
    public int Height { get; init; }
    public string ColorRange { get; init; } = "limited";
    public string ColorTransfer { get; init; } = "";
    public string ColorPrimaries { get; init; } = "";
    public string ColorMatrix { get; init; } = "";
    public string ChromaSubsampling { get; init; } = "unknown";
    public string PixelFormat { get; init; } = "";
    /// <summary>
    /// With ParV, defaults to a 1:1 pixel aspect ratio when neither is set.
    /// </summary>
    public int ParH { get; init; } = 1;
    public int ParV { get; init; } = 1;
    public string DisplayAspectRatio { get; init; } = "";
    public bool IsInterlaced { get; init; }
    public string FieldOrder { get; init; } = "progressive";
    public string VideoCodec { get; init; } = "";
    public string VideoProfile { get; init; } = "";
    public string VideoCodecTag { get; init; } = "";

    // Audio streams
    public IReadOnlyList<ProbedAudioStream> AudioStreams { get; init; } = Array.Empty<ProbedAudioStream>();

    // Subtitle streams
    public IReadOnlyList<ProbedSubtitleStream> SubtitleStreams { get; init; } = Array.Empty<ProbedSubtitleStream>();

    // Container
    public string ContainerFormat { get; init; } = "";

    // Raw JSON
    public string RawJson { get; init; }

    // HDR
    public int MaxCll { get; init; }
    public int MaxFall { get; init; }
    public double MasteringMaxLuminanceCdM2 { get; init; }
    public double MasteringMinLuminanceCdM2 { get; init; }
    public bool HasMasteringDisplay { get; init; }
    public bool HasContentLightLevel { get; init; }
    public bool HasDolbyVision { get; init; }
    public bool HasHdr10Plus { get; init; }

    /// <summary>
    /// Compares ignoring case, so "SMPTE2084" also counts; the default empty ColorTransfer gives
    /// false.
    /// </summary>
    public bool IsHdr =>
        ColorTransfer.Equals("smpte2084", StringComparison.OrdinalIgnoreCase)
        || ColorTransfer.Equals("arib-std-b67", StringComparison.OrdinalIgnoreCase);

    // Format identification
    public bool HasVideo => !string.IsNullOrEmpty(VideoCodec) || Width > 0 || Height > 0;
    /// <summary>
    /// With the default empty AudioStreams this is false, so a file with no streams is neither
    /// video nor audio-only.
    /// </summary>
    public bool IsAudioOnly => !HasVideo && AudioStreams.Count > 0;

    public string HdrFormat
    {
        get
        {
            // PQ and HLG are tested separately here; "smpte428" (gamma 2.6) is not HDR and
            // falls through to "SDR" in this property, as in IsHdr.
            var isPq = ColorTransfer.Equals("smpte2084", StringComparison.OrdinalIgnoreCase);
            var isHlg = ColorTransfer.Equals("arib-std-b67", StringComparison.OrdinalIgnoreCase);

            // Dolby Vision is checked before the transfer, so HasDolbyVision with an HLG transfer
            // returns "Dolby Vision".
            if (HasDolbyVision) return "Dolby Vision";
            if (isPq)
            {
                if (HasHdr10Plus) return "HDR10+";
                // HDR10 needs both flags; PQ with only a mastering display returns the incomplete
                // label below.
                if (HasContentLightLevel && HasMasteringDisplay) return "HDR10";
                return "PQ (incomplete HDR10 metadata)";
            }
            if (isHlg) return "HLG";
            return "SDR";
        }
    }

    /// <summary>
    /// Not derived here; it stays false unless an initializer sets it.
    /// </summary>
    public bool IsTapeOriginSdHeuristic { get; init; }
}

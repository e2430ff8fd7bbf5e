/*
 * Runs seven independent checks over one EncodeSpec, and each check appends to a shared issue list
 * that Validate returns. Issues come out in check order: container, video codec, bit depth, pixel
 * format, colour tags, audio, then the codec and container pairing. An early return only ends the
 * check it is in, so an empty video codec still reaches the bit-depth, pixel-format and pairing
 * lookups. Where a CodecCapabilities lookup returns an empty collection, no rule is known for that
 * codec and the check adds nothing.
 */
namespace SelreRa.Core.Encoding;

/// <summary>
/// Pre-flight check for an <see cref="EncodeSpec"/>: catches configurations that
/// would either fail at the FFmpeg process boundary or produce muxed-but-unplayable
/// outputs.
///
/// Validation is intentionally non-throwing. Callers receive an issue list and
/// decide whether to gate, warn, or silently log.
/// </summary>
public static class EncodingValidator
{
    public static IReadOnlyList<EncodingIssue> Validate(EncodeSpec spec)
    {
        var issues = new List<EncodingIssue>();
        ValidateContainer(spec, issues);
        ValidateVideoCodec(spec, issues);
        ValidateBitDepth(spec, issues);
        ValidatePixelFormat(spec, issues);
        ValidateColorTags(spec, issues);
        ValidateAudio(spec, issues);
        ValidateCodecContainer(spec, issues);
        return issues;
    }

    private static void ValidateContainer(EncodeSpec spec, List<EncodingIssue> issues)
    {
        // Whitespace-only counts as empty, and the return stops the same value from also getting
        // the "unknown" warning.
        if (string.IsNullOrWhiteSpace(spec.Container))
        {
            issues.Add(new EncodingIssue(
                EncodingIssueSeverity.Error,
                "container.empty",
                "Container is empty. Pick mov / mp4 / mkv / mxf."));
            return;
        }

        // An unknown container is only a warning, so a caller gating on errors alone still lets it
        // through.
        if (!CodecCapabilities.KnownContainers.Contains(spec.Container))
        {
            issues.Add(new EncodingIssue(
                EncodingIssueSeverity.Warning,
                "container.unknown",
                $"Container '{spec.Container}' is not in the suite's known list — " +
                "FFmpeg may still mux it."));
        }
    }

    private static void ValidateVideoCodec(EncodeSpec spec, List<EncodingIssue> issues)
    {
        // As with the container, an empty codec gets one error here and no "unknown" warning.
        if (string.IsNullOrWhiteSpace(spec.Video.Codec))
        {
            issues.Add(new EncodingIssue(
                EncodingIssueSeverity.Error,
                "video.codec.empty",
                "Video codec is empty."));
            return;
        }

        if (!CodecCapabilities.KnownVideoCodecs.Contains(spec.Video.Codec))
        {
            issues.Add(new EncodingIssue(
                EncodingIssueSeverity.Warning,
                "video.codec.unknown",
                $"Video codec '{spec.Video.Codec}' is not in the suite's known list — " +
                "FFmpeg may still accept it."));
        }
    }

    private static void ValidateBitDepth(EncodeSpec spec, List<EncodingIssue> issues)
    {
        // If no depths are listed for the codec, including an empty or unknown codec, the return
        // also skips the libx264 12-bit warning below.
        var supported = CodecCapabilities.BitDepthsFor(spec.Video.Codec);
        if (supported.Count == 0)
            return;

        // For example, if the supported set is 8 and 10 and BitDepth is 12, the message ends
        // "Supported: 8, 10.".
        if (!supported.Contains(spec.Video.BitDepth))
        {
            issues.Add(new EncodingIssue(
                EncodingIssueSeverity.Error,
                "video.bitdepth.unsupported",
                $"Codec '{spec.Video.Codec}' does not support {spec.Video.BitDepth}-bit. " +
                $"Supported: {string.Join(", ", supported)}."));
        }

        // libx264 12-bit is a build-time toggle, not a stock FFmpeg capability.
        // Surface a warning so the user isn't surprised when their encode fails.
        if (spec.Video.Codec == "libx264" && spec.Video.BitDepth == 12)
        {
            // This check is separate from the one above, so 12-bit libx264 can get both an error
            // and this warning.
            issues.Add(new EncodingIssue(
                EncodingIssueSeverity.Warning,
                "video.bitdepth.x264_12bit",
                "libx264 12-bit requires the encoder built with --bit-depth=12. " +
                "Stock FFmpeg distributions ship 8- and 10-bit only."));
        }
    }

    private static void ValidatePixelFormat(EncodeSpec spec, List<EncodingIssue> issues)
    {
        // There is no return here, so an empty format is still compared with the expected set and
        // can also add the "unusual" warning.
        if (string.IsNullOrWhiteSpace(spec.Video.PixelFormat))
        {
            issues.Add(new EncodingIssue(
                EncodingIssueSeverity.Error,
                "video.pixfmt.empty",
                "Pixel format is empty."));
        }

        var expected = CodecCapabilities.PixelFormatsFor(spec.Video.Codec, spec.Video.BitDepth);
        // The suggested set depends on both codec and bit depth, so a format that passes at one
        // depth can warn at another.
        if (expected.Count > 0 && !expected.Contains(spec.Video.PixelFormat))
        {
            issues.Add(new EncodingIssue(
                EncodingIssueSeverity.Warning,
                "video.pixfmt.unusual",
                $"Pixel format '{spec.Video.PixelFormat}' is not in the suggested set " +
                $"for {spec.Video.Codec} {spec.Video.BitDepth}-bit ({string.Join(", ", expected)}). " +
                "FFmpeg may still accept it."));
        }
    }

    private static void ValidateColorTags(EncodeSpec spec, List<EncodingIssue> issues)
    {
        // The colour transfer / primaries / matrix triplet must agree. The most
        // common HDR mistake is mixing PQ transfer with bt709 primaries (or vice
        // versa) — FFmpeg accepts it without complaint and produces visibly
        // wrong colours downstream.
        if (spec.Color.Transfer == "smpte2084" && spec.Color.Colorspace == "bt709")
        {
            // The comparison is exact and case-sensitive, so a tag such as "BT709" does not
            // trigger this warning.
            issues.Add(new EncodingIssue(
                EncodingIssueSeverity.Warning,
                "color.hdr.tag_mismatch",
                "PQ transfer (smpte2084) is tagged with bt709 colorspace — HDR content " +
                "is almost always paired with bt2020nc colorspace."));
        }

        if (spec.Color.Transfer == "arib-std-b67" && spec.Color.Colorspace == "bt709")
        {
            issues.Add(new EncodingIssue(
                EncodingIssueSeverity.Warning,
                "color.hlg.tag_mismatch",
                "HLG transfer (arib-std-b67) is tagged with bt709 colorspace — HLG is " +
                "normally paired with bt2020nc."));
        }

        // Any value other than exactly "tv" or "pc" warns, including null or empty, which prints
        // as ''.
        if (spec.Color.Range != "tv" && spec.Color.Range != "pc")
        {
            issues.Add(new EncodingIssue(
                EncodingIssueSeverity.Warning,
                "color.range.unknown",
                $"Color range '{spec.Color.Range}' is not 'tv' or 'pc'."));
        }
    }

    private static void ValidateAudio(EncodeSpec spec, List<EncodingIssue> issues)
    {
        // Null audio means video-only output, and all audio checks are skipped.
        if (spec.Audio is null)
            return;

        // The else-if means an empty codec gets only the error and not the "unknown" warning,
        // while sample rate and channels are still checked.
        if (string.IsNullOrWhiteSpace(spec.Audio.Codec))
        {
            issues.Add(new EncodingIssue(
                EncodingIssueSeverity.Error,
                "audio.codec.empty",
                "Audio codec is empty (set Audio to null for video-only output)."));
        }
        else if (!CodecCapabilities.KnownAudioCodecs.Contains(spec.Audio.Codec))
        {
            issues.Add(new EncodingIssue(
                EncodingIssueSeverity.Warning,
                "audio.codec.unknown",
                $"Audio codec '{spec.Audio.Codec}' is not in the suite's known list."));
        }

        // Both bounds are inclusive: 8000 and 192000 pass, and 7999 warns.
        if (spec.Audio.SampleRate is < 8000 or > 192000)
        {
            issues.Add(new EncodingIssue(
                EncodingIssueSeverity.Warning,
                "audio.samplerate.unusual",
                $"Audio sample rate {spec.Audio.SampleRate} Hz is outside the common " +
                "8000–192000 Hz range."));
        }

        // Zero channels warns, and 8 passes.
        if (spec.Audio.Channels is < 1 or > 8)
        {
            issues.Add(new EncodingIssue(
                EncodingIssueSeverity.Warning,
                "audio.channels.unusual",
                $"Audio channel count {spec.Audio.Channels} is outside 1–8."));
        }
    }

    private static void ValidateCodecContainer(EncodeSpec spec, List<EncodingIssue> issues)
    {
        // An empty list means no pairing rule is known for this codec, so any container is
        // accepted.
        var validContainers = CodecCapabilities.ContainersFor(spec.Video.Codec);
        if (validContainers.Count == 0)
            return;

        // This can add a second container issue on top of the "unknown" warning from
        // ValidateContainer.
        if (!validContainers.Contains(spec.Container))
        {
            issues.Add(new EncodingIssue(
                EncodingIssueSeverity.Warning,
                "container.codec_pairing",
                $"Container '{spec.Container}' is unusual for {spec.Video.Codec} " +
                $"(common choices: {string.Join(", ", validContainers)})."));
        }
    }
}

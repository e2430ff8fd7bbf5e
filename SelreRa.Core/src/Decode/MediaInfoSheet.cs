/*
 * Turns a session record, an optional probe result, a byte count and a modification time into the
 * ordered label/value groups of the Media Info sheet. Build fills FILE, VIDEO, CONTAINER + COLOR
 * and AUDIO in that order. A probe counts only when its Error is null. When it counts, its
 * container, pixel format and audio facts replace the session's. Numbers and dates use the
 * invariant culture, so the text does not change with the machine's locale.
 */
using System.Globalization;
using System.IO;

namespace SelreRa.Core.Decode;

// The structured data behind the "Media Info" sheet: file facts, video/color
// facts, and every audio stream the probe reports.
public sealed record InfoLine(string Label, string Value);
public sealed record InfoGroup(string Title, IReadOnlyList<InfoLine> Lines);

// Groups the sheet's facts under FILE, VIDEO, CONTAINER + COLOR and AUDIO,
// preferring the probe's values and falling back to the session's. Groups
// without any line are left out.
public static class MediaInfoSheet
{
    /// <summary>
    /// Both s and probe may be null; every read of s is guarded, so a null session simply yields
    /// fewer lines. Size is shown only when fileBytes is positive, and Modified only when a time is
    /// given.
    /// </summary>
    public static IReadOnlyList<InfoGroup> Build(
        SessionInfo s, MediaProbeResult? probe, long fileBytes, DateTime? modifiedUtc)
    {
        var groups = new List<InfoGroup>();
        var inv = CultureInfo.InvariantCulture;

        var file = new List<InfoLine>();
        // A non-empty session path wins. Otherwise the probe's path is used, and this read does
        // not check the probe's Error.
        string path = s?.FilePath is { Length: > 0 } fp ? fp : probe?.FilePath ?? "";
        if (path.Length > 0)
        {
            file.Add(new InfoLine("Name", Path.GetFileName(path)));
            file.Add(new InfoLine("Path", path));
        }
        if (fileBytes > 0) file.Add(new InfoLine("Size", Bytes(fileBytes)));
        if (modifiedUtc is { } mod)
            file.Add(new InfoLine("Modified", mod.ToLocalTime().ToString("yyyy-MM-dd HH:mm", inv)));
        groups.Add(new InfoGroup("FILE", file));

        var video = new List<InfoLine>();
        // The pixel aspect suffix shows only when the ratio is positive and more than 0.001 away
        // from 1. A ratio of 1.0005 prints as plain "1920 x 1080", while 1.333 adds "  (pixel
        // aspect 1.333)".
        if (s is not null && s.Width > 0 && s.Height > 0)
            video.Add(new InfoLine("Picture", s.Width + " x " + s.Height +
                (Math.Abs(s.PixelAspectRatio - 1.0) > 1e-3 && s.PixelAspectRatio > 0
                    ? "  (pixel aspect " + s.PixelAspectRatio.ToString("0.###", inv) + ")" : "")));
        if (s is not null && s.Fps > 0)
            video.Add(new InfoLine("Frame rate", s.Fps.ToString("0.###", inv) + " fps"));
        if (s is not null && !string.IsNullOrEmpty(s.Codec))
            video.Add(new InfoLine("Codec", s.Codec));
        if (s is not null && s.BitRateKbps > 0)
            video.Add(new InfoLine("Bit rate", s.BitRateKbps.ToString("N0", inv) + " kb/s"));
        // For example, 3723456 ms is formatted as "1:02:03.456".
        if (s is not null && s.DurationMs > 0)
            video.Add(new InfoLine("Duration",
                TimeSpan.FromMilliseconds(s.DurationMs).ToString("h\\:mm\\:ss\\.fff", inv)));
        // VideoFramesTotal is preferred when positive, then FrameCount; a null session gives 0,
        // and the line is dropped.
        long frames = s is not null && s.VideoFramesTotal > 0 ? s.VideoFramesTotal : s?.FrameCount ?? 0;
        if (frames > 0) video.Add(new InfoLine("Frames", frames.ToString("N0", inv)));
        if (probe is { Error: null, BitDepth: > 0 })
            video.Add(new InfoLine("Bit depth", probe.BitDepth + "-bit"));
        groups.Add(new InfoGroup("VIDEO", video));

        var container = new List<InfoLine>();
        // This gate decides between the probe and the session for every following group.
        bool haveProbe = probe is { Error: null };
        string containerFormat = haveProbe && probe!.ContainerFormat.Length > 0
            ? probe.ContainerFormat : s?.ContainerExtension ?? "";
        string pixelFormat = haveProbe && probe!.PixelFormat.Length > 0
            ? probe.PixelFormat : s?.PixelFormat ?? "";
        if (containerFormat.Length > 0) container.Add(new InfoLine("Container", containerFormat));
        if (pixelFormat.Length > 0) container.Add(new InfoLine("Pixel format", pixelFormat));
        if (haveProbe)
        {
            var p = probe!;
            if (p.VideoProfile.Length > 0) container.Add(new InfoLine("Profile", p.VideoProfile));
            // Scan is added whenever a probe is present, with the field order shown in parentheses
            // for interlaced sources.
            container.Add(new InfoLine("Scan",
                p.IsInterlaced ? "interlaced (" + p.FieldOrder + ")" : "progressive"));
            if (p.ChromaSubsampling is { Length: > 0 } cs && cs != "unknown")
                container.Add(new InfoLine("Chroma", cs));
            // With the whole color block absent, a limited range is the
            // default rather than a tag the file states, so say so.
            bool colorBlockEmpty = p.ColorPrimaries.Length == 0 && p.ColorTransfer.Length == 0
                && p.ColorMatrix.Length == 0;
            container.Add(new InfoLine("Primaries",
                p.ColorPrimaries.Length > 0 ? p.ColorPrimaries : "not stated"));
            container.Add(new InfoLine("Transfer",
                p.ColorTransfer.Length > 0 ? p.ColorTransfer : "not stated"));
            container.Add(new InfoLine("Matrix",
                p.ColorMatrix.Length > 0 ? p.ColorMatrix : "not stated"));
            // With no primaries, transfer or matrix and a range of "limited" in any letter case,
            // the text explains the default. Any other range is shown as reported, including an
            // empty one.
            container.Add(new InfoLine("Range", colorBlockEmpty
                    && string.Equals(p.ColorRange, "limited", StringComparison.OrdinalIgnoreCase)
                ? "limited (default: the file has no color tags)" : p.ColorRange));
            // An HDR line appears only for a non-empty format other than "SDR".
            if (p.HdrFormat is { Length: > 0 } hdr && hdr != "SDR")
                container.Add(new InfoLine("HDR", hdr));
        }
        groups.Add(new InfoGroup("CONTAINER + COLOR", container));

        // Whether the clip has audio at all comes first; the stream roll below
        // answers how many, one line each.
        var audio = new List<InfoLine>();
        if (haveProbe)
        {
            // A count of 1 gives "yes (1 stream)", 3 gives "yes (3 streams)", and 0 gives "no".
            audio.Add(new InfoLine("Has audio", probe!.AudioStreams.Count > 0
                ? "yes (" + probe.AudioStreams.Count +
                  (probe.AudioStreams.Count == 1 ? " stream)" : " streams)")
                : "no"));
            // For example, aac with 2 channels, a stereo layout, 48000 Hz, no bit depth and
            // language eng reads "aac, 2 ch (stereo), 48,000 Hz, eng". A missing codec prints "?",
            // and the channel count is always printed.
            foreach (var st in probe.AudioStreams)
                audio.Add(new InfoLine("Stream " + st.Index,
                    (st.Codec.Length > 0 ? st.Codec : "?") + ", " + st.Channels + " ch" +
                    (st.ChannelLayout.Length > 0 ? " (" + st.ChannelLayout + ")" : "") +
                    (st.SampleRate > 0 ? ", " + st.SampleRate.ToString("N0", inv) + " Hz" : "") +
                    (st.BitsPerSample > 0 ? ", " + st.BitsPerSample + "-bit" : "") +
                    (st.Language.Length > 0 ? ", " + st.Language : "")));
        }
        else if (s is not null)
        {
            // Without a usable probe, the session's single audio summary is used instead of
            // per-stream lines.
            audio.Add(new InfoLine("Has audio", s.HasAudio ? "yes" : "no"));
            if (s.HasAudio)
            {
                if (s.AudioCodec.Length > 0) audio.Add(new InfoLine("Codec", s.AudioCodec));
                if (s.AudioChannels > 0)
                    audio.Add(new InfoLine("Channels", s.AudioChannels +
                        (s.AudioChannelLayout.Length > 0 ? " (" + s.AudioChannelLayout + ")" : "")));
                if (s.AudioSampleRate > 0)
                    audio.Add(new InfoLine("Sample rate", s.AudioSampleRate.ToString("N0", inv) + " Hz"));
                if (s.AudioBitDepth > 0)
                    audio.Add(new InfoLine("Bit depth", s.AudioBitDepth + "-bit"));
                if (s.AudioBitRateKbps > 0)
                    audio.Add(new InfoLine("Bit rate", s.AudioBitRateKbps.ToString("N0", inv) + " kb/s"));
            }
        }
        groups.Add(new InfoGroup("AUDIO", audio));

        // Any group left without lines is removed here, so the result can have fewer than four
        // groups.
        return groups.FindAll(g => g.Lines.Count > 0);
    }

    /// <summary>
    /// The unit is chosen by binary thresholds. For example, 3000 bytes gives "3 KB", 5242880 gives
    /// "5 MB", and 1610612736 gives "1.5 GB".
    /// </summary>
    private static string Bytes(long b)
    {
        if (b >= 1L << 30) return (b / (double)(1L << 30)).ToString("0.##", CultureInfo.InvariantCulture) + " GB";
        if (b >= 1L << 20) return (b / (double)(1L << 20)).ToString("0.#", CultureInfo.InvariantCulture) + " MB";
        return (b / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB";
    }
}

// One audio stream as the source reports it: index, codec, channel count,
// sample rate, and whatever extra detail the container gives.
public sealed record ProbedAudioStream
{
    /// <summary>
    /// Index becomes the label suffix in "Stream N" on the sheet.
    /// </summary>
    public int Index { get; init; }
    public string Codec { get; init; } = "";
    public int Channels { get; init; }
    public int SampleRate { get; init; }
    public int BitsPerSample { get; init; }
    public string ChannelLayout { get; init; } = "";
    public string Language { get; init; } = "";
}

/// <summary>
/// A subtitle stream's index, codec, language, title and two flags; Build does not read this
/// record.
/// </summary>
public sealed record ProbedSubtitleStream
{
    public int Index { get; init; }
    public string Codec { get; init; } = "";
    public string Language { get; init; } = "";
    public string Title { get; init; } = "";
    public bool Forced { get; init; }
    public bool HearingImpaired { get; init; }
}

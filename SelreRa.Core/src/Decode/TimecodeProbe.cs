namespace SelreRa.Core.Decode;

using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using SelreRa.Core.Timecode;

/// <summary>
/// Reel/tape timecode found for a file. Two carriers:
///
/// - STREAM_TAG: a <c>timecode</c> tag on the video stream or the container format.
/// - TMCD: a <c>tmcd</c> data track, whose packets carry per-frame timecode samples.
///
/// <see cref="Start"/> empty + <see cref="SampleKind"/> empty means no timecode was found.
/// </summary>
public sealed record TimecodeProbeResult(string Start, bool DropFrame, TimecodeSource Source, IReadOnlyList<TimecodeSample> Samples, string SampleKind)
{
    public static readonly TimecodeProbeResult None = new("", false, TimecodeSource.None, Array.Empty<TimecodeSample>(), "");

    /// <summary>Any timecode found — at minimum the container's start value.</summary>
    public bool HasTimecode => Source != TimecodeSource.None;
}

public static class TimecodeProbe
{
    private static readonly TimeSpan PacketsTimeout = TimeSpan.FromSeconds(30);
    public const int FirstFramesProbed = 48;

    /// <summary>
    /// Returns None only when the probe, its JSON or its path is missing; otherwise the start tag
    /// is returned even if the packet or frame scan fails, since those failures are logged, not
    /// thrown.
    /// </summary>
    public static TimecodeProbeResult Read(MediaProbeResult probe, double fps, string? ffprobePath = null, CancellationToken ct = default)
    {
        if (probe == null || string.IsNullOrEmpty(probe.RawJson) || string.IsNullOrEmpty(probe.FilePath))
            return TimecodeProbeResult.None;

        // A tmcd stream index is reported even when a video stream tag supplies the start value;
        // that index alone decides between the packet dump and the frame scan.
        var (start, from, tmcdIndex) = ParseStart(probe.RawJson);
        var dropFrame = TimecodeFrames.IsDropFrameLabel(start);
        var ffprobe = string.IsNullOrWhiteSpace(ffprobePath) ? "ffprobe" : ffprobePath;

        var samples = new List<TimecodeSample>();
        var kind = "";
        try
        {
            // When a tmcd track exists, frame side data is never scanned, even if the packet dump
            // yields no samples.
            if (tmcdIndex >= 0)
            {
                var tmDump = Run(ffprobe, PacketsTimeout, ct,
                    "-v", "error", "-select_streams", tmcdIndex.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    "-show_packets", "-show_data", "-print_format", "json", probe.FilePath);
                if (tmDump != null)
                {
                    samples.AddRange(ParseTmcdPackets(tmDump, fps, dropFrame));
                    kind = "tmcd track";
                }

                // The start tag from the stream or container wins; the first sample is used only
                // when no tag matched. Samples are sorted by frame, so this is the earliest one.
                if (samples.Count > 0 && string.IsNullOrEmpty(start))
                {
                    start = samples[0].Timecode;
                    from = TimecodeSource.TmcdTrack;
                }
            }
            else
            {
                // This cheap probe reads only the first 48 frames to decide whether any timecode
                // side data exists before the full-file scan is paid for.
                var sei = Run(ffprobe, PacketsTimeout, ct,
                    "-v", "error", "-select_streams", "v:0", "-read_intervals", "%+#" + FirstFramesProbed.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    "-show_frames", "-show_entries", "frame=pts_time,side_data_list", "-print_format", "compact", probe.FilePath);
                var probed = sei == null ? null : FrameTimecodeKind(sei);
                if (probed != null)
                {
                    kind = probed;
                    // The full scan reads every frame line; the sample index is the frame's
                    // position among all frame lines, whether or not it carries a timecode.
                    long frameNo = 0;
                    RunLines(ffprobe, ct, line =>
                    {
                        if (!line.StartsWith("frame|", StringComparison.Ordinal)) return;
                        var one = ParseFrameLine(line, frameNo++);
                        if (one != null) samples.Add(one);
                    },
                        "-v", "error", "-select_streams", "v:0", "-show_frames",
                        "-show_entries", "frame=pts_time,side_data_list", "-print_format", "compact", probe.FilePath);

                    if (samples.Count > 0 && string.IsNullOrEmpty(start))
                    {
                        start = samples[0].Timecode;
                        from = TimecodeSource.StreamTag;
                        // Drop-frame is recomputed here because the start now comes from a sample
                        // label. The tmcd branch keeps the flag from the original tag, which may
                        // be empty.
                        dropFrame = TimecodeFrames.IsDropFrameLabel(start);
                    }
                }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Console.WriteLine($"[TimecodeProbe] {ex.GetType().Name}: {ex.Message}");
        }

        return new TimecodeProbeResult(start, dropFrame, from, samples, kind);
    }

    // ------------------------------------------------------------------
    // Pure parsers.
    // ------------------------------------------------------------------

    /// <summary>
    /// Container/stream timecode: the video stream's tag, else the tmcd data stream's tag
    /// or the container format tag. Also reports the tmcd stream's index when one exists,
    /// for the sample phase.
    /// </summary>
    public static (string Start, TimecodeSource Source, int TmcdIndex) ParseStart(string json)
    {
        var start = "";
        var from = TimecodeSource.None;
        var tmcdIndex = -1;
        var tmcdTag = "";
        var formatTag = "";
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("streams", out var streams) && streams.ValueKind == JsonValueKind.Array)
            {
                foreach (var st in streams.EnumerateArray())
                {
                    var codecType = Str(st, "codec_type");
                    var tag = Tag(st, "timecode");
                    // Only the first video stream with a well-formed tag counts. Later video
                    // streams and malformed tags are ignored.
                    if (codecType == "video" && start.Length == 0 && TcValue.IsMatch(tag))
                    {
                        start = tag;
                        from = TimecodeSource.StreamTag;
                    }
                    else if (codecType == "data" && Str(st, "codec_tag_string") == "tmcd" && tmcdIndex < 0)
                    {
                        tmcdIndex = st.TryGetProperty("index", out var ix) && ix.TryGetInt32(out var ii) ? ii : -1;
                        tmcdTag = tag;
                    }
                }
            }
            if (root.TryGetProperty("format", out var fmt))
                formatTag = Tag(fmt, "timecode");
        }
        catch (JsonException) { }

        // Order of precedence: video tag, then tmcd tag, then format tag. A start value that is
        // still empty means none matched.
        if (start.Length == 0 && TcValue.IsMatch(tmcdTag))
        {
            start = tmcdTag;
            from = TimecodeSource.TmcdTrack;
        }
        else if (start.Length == 0 && TcValue.IsMatch(formatTag))
        {
            start = formatTag;
            from = TimecodeSource.StreamTag;
        }
        else if (start.Length > 0 && tmcdIndex >= 0)
        {
            from = TimecodeSource.TmcdTrack;
        }
        return (start, from, tmcdIndex);
    }

    /// <summary>
    /// Per-frame timecodes from a tmcd track's packet dump: <c>pts_time × fps</c> places
    /// each packet on the reel, and the 4-byte frame-count payload is the value.
    /// </summary>
    public static List<TimecodeSample> ParseTmcdPackets(string json, double fps, bool dropFrame)
    {
        var samples = new List<TimecodeSample>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("packets", out var packets) || packets.ValueKind != JsonValueKind.Array)
                return samples;
            foreach (var p in packets.EnumerateArray())
            {
                // Packets without a parseable pts_time or data word are skipped, not treated as
                // frame 0.
                if (!double.TryParse(Str(p, "pts_time"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var pts))
                    continue;
                var number = FrameCountFromDump(Str(p, "data"));
                if (number == null) continue;
                // Reel position is pts × fps, rounded. For example, 2.002 s at 23.976 fps gives
                // 48.
                var frame = (long)Math.Round(pts * fps);
                samples.Add(new TimecodeSample(frame, TimecodeFrames.Format(number.Value, fps, dropFrame)));
            }
        }
        catch (JsonException) { }
        // Sorting puts the packets in reel order so samples[0] is the earliest; malformed JSON
        // returns whatever was parsed before the error.
        samples.Sort((a, b) => a.Frame.CompareTo(b.Frame));
        return samples;
    }

    /// <summary>
    /// The 4-byte big-endian frame-count word of an ffprobe data dump, e.g.
    /// <c>00000000: 0000 da00 ....</c> → 55808. If a packet carries more, the first
    /// word is the answer.
    /// </summary>
    public static uint? FrameCountFromDump(string dump)
    {
        if (string.IsNullOrEmpty(dump)) return null;
        var colon = dump.IndexOf(':');
        // Text before the first colon is the dump offset, and it is stripped so its digits aren't
        // read as data.
        var body = colon >= 0 ? dump[(colon + 1)..] : dump;
        var hex = HexWord.Matches(body);
        // The first two 4-digit groups form the big-endian word. For example, "0000" + "da00" =
        // 0x0000DA00 = 55808.
        if (hex.Count < 2) return null;
        return uint.Parse(hex[0].Groups[1].Value + hex[1].Groups[1].Value,
            System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Does the frame-probe compact output carry timecode side data? Returns the
    /// kind string for <see cref="TimecodeProbeResult.SampleKind"/>, else null.
    /// </summary>
    public static string? FrameTimecodeKind(string compactLines)
    {
        if (compactLines.Contains("side_data_type=SMPTE 12-1 timecode", StringComparison.Ordinal)) return "SEI timecode";
        if (compactLines.Contains("side_data_type=GOP timecode", StringComparison.Ordinal)) return "GOP timecode";
        return null;
    }

    /// <summary>
    /// One frame line of the compact frame-entries dump → its timecode, or null. Prefers
    /// ST 12-1 side data, then GOP timecode, then the frame tag.
    /// </summary>
    public static TimecodeSample? ParseFrameLine(string line, long frameIndex)
    {
        if (!line.StartsWith("frame|", StringComparison.Ordinal)) return null;
        string? sei = null, gop = null, tag = null;
        foreach (var field in line.Split('|'))
        {
            var eq = field.IndexOf('=');
            if (eq <= 0) continue;
            var key = field[..eq];
            var value = field[(eq + 1)..];
            // A field with no key (eq 0) or a value that isn't timecode-shaped is ignored. Within
            // each kind, the first matching field wins.
            if (!TcValue.IsMatch(value)) continue;
            if (key.Contains("12_1", StringComparison.Ordinal) || key.Contains("smpte", StringComparison.OrdinalIgnoreCase)) sei ??= value;
            else if (key.Contains("gop_timecode", StringComparison.Ordinal)) gop ??= value;
            else if (key == "tag:timecode") tag ??= value;
        }
        var tc = sei ?? gop ?? tag;
        return tc == null ? null : new TimecodeSample(frameIndex, tc);
    }

    /// <summary>
    /// Accepts HH:MM:SS followed by ':', ';', '.' or ',' and 2–3 frame digits, so a one-digit hour
    /// also passes.
    /// </summary>
    private static readonly Regex TcValue = new(@"^\d{1,2}:\d{2}:\d{2}[:;.,]\d{2,3}$", RegexOptions.Compiled);
    private static readonly Regex HexWord = new(@"\b([0-9a-fA-F]{4})\b", RegexOptions.Compiled);

    private static string Str(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static string Tag(JsonElement e, string key)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("tags", out var tags)) return "";
        return Str(tags, key);
    }

    // ------------------------------------------------------------------
    // ffprobe runners (argument list, kill on timeout/cancel)
    // ------------------------------------------------------------------

    private static string? Run(string bin, TimeSpan timeout, CancellationToken ct, params string[] args)
    {
        var psi = new ProcessStartInfo
        {
            FileName = bin,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var proc = Process.Start(psi);
        if (proc == null) return null;
        using var reg = ct.Register(() => { try { proc.Kill(entireProcessTree: true); } catch { } });
        // Both pipes are drained concurrently while waiting, so a full pipe can't block the child
        // and the timeout covers the whole run.
        var stdoutTask = proc.StandardOutput.ReadToEndAsync();
        var stderrTask = proc.StandardError.ReadToEndAsync();
        if (!proc.WaitForExit((int)timeout.TotalMilliseconds))
        {
            try { proc.Kill(entireProcessTree: true); } catch { }
            return null;
        }
        var stdout = stdoutTask.GetAwaiter().GetResult();
        stderrTask.GetAwaiter().GetResult();
        // When a kill was caused by cancellation, this throws instead of returning the partial
        // output; a nonzero exit gives null.
        ct.ThrowIfCancellationRequested();
        return proc.ExitCode == 0 ? stdout : null;
    }

    /// <summary>
    /// Line-streamed variant for the full-file frame scan: each output line is handed to
    /// the caller as it arrives instead of buffering the whole dump.
    /// </summary>
    private static void RunLines(string bin, CancellationToken ct, Action<string> onLine, params string[] args)
    {
        var psi = new ProcessStartInfo
        {
            FileName = bin,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var proc = Process.Start(psi);
        if (proc == null) return;
        using var reg = ct.Register(() => { try { proc.Kill(entireProcessTree: true); } catch { } });
        // Drain stderr concurrently — a filled stderr pipe would stall ffprobe mid-probe.
        proc.ErrorDataReceived += static (_, _) => { };
        proc.BeginErrorReadLine();
        string? line;
        while ((line = proc.StandardOutput.ReadLine()) != null)
        {
            // A cancellation kill closes stdout, so the loop ends; the check after the wait still
            // throws.
            ct.ThrowIfCancellationRequested();
            onLine(line);
        }
        proc.WaitForExit();
        ct.ThrowIfCancellationRequested();
    }
}

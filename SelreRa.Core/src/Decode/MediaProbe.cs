/*
 * Runs ffprobe as a child process against a media file and turns its JSON output into a
 * MediaProbeResult describing the first video stream, every audio and subtitle stream, and the
 * container format. Probe checks the path, starts the binary with stream and format reporting,
 * waits under a timeout while draining both pipes, then hands stdout to ParseJson. When HDR side
 * data is requested and the first pass has no error, a second ffprobe run reads the first video
 * frame, and ParseHdrSideData copies mastering-display and content-light values onto a copy of the
 * first result. Probe returns its failures as Error text instead of throwing, while the HDR pass
 * falls back to the unchanged first-pass result. Small helpers read strings and ints from
 * JsonElement values and return "" or 0 when a key is missing or holds another kind of value.
 */
using System.Diagnostics;
using System.Text.Json;

namespace SelreRa.Core.Decode;

public static class MediaProbe
{
    /// <summary>
    /// Used for each ffprobe run separately when no timeout is passed, so a call that includes HDR
    /// side data can wait up to about twice this long.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// A bare name, so with shell execution off the operating system's executable search path
    /// resolves it whenever no ffprobePath is given.
    /// </summary>
    private const string DefaultProbeBinary = "ffprobe";

    public static MediaProbeResult Probe(string filePath, string? ffprobePath = null,
        TimeSpan? timeout = null, bool includeHdrSideData = false)
    {
        // An empty or whitespace path returns before FilePath is set, so the result carries only
        // the Error text.
        if (string.IsNullOrWhiteSpace(filePath))
            return new MediaProbeResult { Error = "MediaProbe.Probe called with empty filePath." };
        if (!File.Exists(filePath))
            return new MediaProbeResult { FilePath = filePath, Error = "File not found: " + filePath };

        // A whitespace-only ffprobePath is treated like null and falls back to the default binary.
        var bin = string.IsNullOrWhiteSpace(ffprobePath) ? DefaultProbeBinary : ffprobePath;

        var psi = new ProcessStartInfo
        {
            FileName = bin,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each entry as its own argument, so a file path containing spaces
        // still reaches ffprobe intact; "-v error" keeps stderr limited to errors, which are what
        // the exit-code message reports.
        psi.ArgumentList.Add("-v");              psi.ArgumentList.Add("error");
        psi.ArgumentList.Add("-show_streams");
        psi.ArgumentList.Add("-show_format");
        psi.ArgumentList.Add("-print_format");   psi.ArgumentList.Add("json");
        psi.ArgumentList.Add(filePath);

        try
        {
            using var p = Process.Start(psi);
            if (p is null)
                return new MediaProbeResult { FilePath = filePath, Error = "Failed to start " + bin + "." };

            // Both pipes are drained in the background while the timed wait runs, so a probe that
            // hangs with its pipes open is still caught by the timeout.
            var stdoutTask = p.StandardOutput.ReadToEndAsync();
            // Reading both pipes at once keeps a full stderr pipe buffer from stalling stdout.
            var stderrTask = p.StandardError.ReadToEndAsync();

            var deadline = timeout ?? DefaultTimeout;
            // The timeout is converted to whole milliseconds, e.g. 10 s becomes 10000; WaitForExit
            // returns false if the process is still running at that point.
            if (!p.WaitForExit((int)deadline.TotalMilliseconds))
            {
                // Any exception from Kill is swallowed so the timeout is still what gets reported.
                try { p.Kill(entireProcessTree: true); } catch { }
                return new MediaProbeResult
                {
                    FilePath = filePath,
                    Error = $"ffprobe timed out after {deadline.TotalSeconds:F1}s.",
                };
            }

            // The process has exited by now, so these blocking reads complete once both pipes
            // reach end of stream.
            var stdout = stdoutTask.GetAwaiter().GetResult();
            var stderr = stderrTask.GetAwaiter().GetResult();

            // A nonzero exit code turns the trimmed stderr text into the error; stdout is not
            // parsed in that case.
            if (p.ExitCode != 0)
                return new MediaProbeResult
                {
                    FilePath = filePath,
                    Error = $"ffprobe exit {p.ExitCode}: {stderr.Trim()}",
                };

            var baseResult = ParseJson(filePath, stdout);
            // The second pass runs only when ParseJson produced no error, which requires parsable
            // JSON and at least one video stream.
            if (includeHdrSideData && string.IsNullOrEmpty(baseResult.Error))
                baseResult = ProbeHdrSideData(filePath, bin, deadline, baseResult);
            return baseResult;
        }
        catch (Exception ex)
        {
            // Any exception, for example when the binary cannot be launched, becomes an error made
            // of the exception type name and message.
            return new MediaProbeResult { FilePath = filePath, Error = ex.GetType().Name + ": " + ex.Message };
        }
    }

    /// <summary>
    /// Runs the synchronous Probe on the thread pool; the token only stops the task before it
    /// starts, because Probe never observes it, so a running probe ends only on exit or timeout.
    /// </summary>
    public static Task<MediaProbeResult> ProbeAsync(string filePath, string? ffprobePath = null,
        TimeSpan? timeout = null, CancellationToken ct = default, bool includeHdrSideData = false)
        => Task.Run(() => Probe(filePath, ffprobePath, timeout, includeHdrSideData), ct);

    /// <summary>
    /// Second-pass ffprobe with `-show_frames -read_intervals %+#1`
    /// to extract quantitative HDR metadata from the first video frame.
    /// </summary>
    private static MediaProbeResult ProbeHdrSideData(string filePath, string bin,
        TimeSpan timeout, MediaProbeResult baseResult)
    {
        // Every failure in this pass, including a timeout or a nonzero exit, returns baseResult
        // unchanged, so HDR problems never become an Error on the result.
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = bin,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            psi.ArgumentList.Add("-v");              psi.ArgumentList.Add("error");
            psi.ArgumentList.Add("-select_streams"); psi.ArgumentList.Add("v:0");
            psi.ArgumentList.Add("-show_frames");
            psi.ArgumentList.Add("-read_intervals"); psi.ArgumentList.Add("%+#1");
            psi.ArgumentList.Add("-print_format");   psi.ArgumentList.Add("json");
            psi.ArgumentList.Add(filePath);

            using var p = Process.Start(psi);
            if (p is null) return baseResult;
            var stdoutTask = p.StandardOutput.ReadToEndAsync();
            // Stderr is drained but discarded; reading it still keeps a full stderr pipe from
            // blocking the process.
            _ = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit((int)timeout.TotalMilliseconds))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                return baseResult;
            }
            var stdout = stdoutTask.GetAwaiter().GetResult();
            if (p.ExitCode != 0) return baseResult;

            return ParseHdrSideData(stdout, baseResult);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[MediaProbe] HDR side-data probe failed: " + ex.Message);
            return baseResult;
        }
    }

    /// <summary>
    /// Walk frames[].side_data_list[] and lift every recognised side-data
    /// element into the typed output fields.
    /// </summary>
    private static MediaProbeResult ParseHdrSideData(string json, MediaProbeResult baseResult)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Without a frames array the HDR fields keep whatever values baseResult already had.
            if (!root.TryGetProperty("frames", out var frames) || frames.ValueKind != JsonValueKind.Array)
                return baseResult;

            // If a side-data type shows up more than once across frames, the later values
            // overwrite the earlier ones instead of being combined.
            int     maxCll = 0;
            int     maxFall = 0;
            double  maxLum = 0;
            double  minLum = 0;
            bool    hasMd = false, hasCll = false, hasDv = false, hasHdr = false;

            foreach (var frame in frames.EnumerateArray())
            {
                if (!frame.TryGetProperty("side_data_list", out var sdList) ||
                    sdList.ValueKind != JsonValueKind.Array)
                    continue;
                foreach (var sd in sdList.EnumerateArray())
                {
                    var t = GetString(sd, "side_data_type");
                    // Matching is a case-insensitive substring test and the branches are
                    // exclusive, so their order decides the outcome: a type naming both "Dolby
                    // Vision" and "HDR10+" sets only hasDv.
                    if (t.Contains("Mastering display", StringComparison.OrdinalIgnoreCase))
                    {
                        hasMd = true;
                        maxLum = ParseLumRational(GetString(sd, "max_luminance"));
                        minLum = ParseLumRational(GetString(sd, "min_luminance"));
                    }
                    else if (t.Contains("Content light level", StringComparison.OrdinalIgnoreCase))
                    {
                        hasCll = true;
                        // GetInt accepts either a JSON number or a numeric string; a missing key
                        // yields 0.
                        maxCll = GetInt(sd, "max_content");
                        maxFall = GetInt(sd, "max_average");
                    }
                    else if (t.Contains("Dolby Vision", StringComparison.OrdinalIgnoreCase)
                          || t.Contains("DOVI", StringComparison.OrdinalIgnoreCase))
                    {
                        hasDv = true;
                    }
                    else if (t.Contains("2094-40", StringComparison.OrdinalIgnoreCase)
                          || t.Contains("HDR Dynamic", StringComparison.OrdinalIgnoreCase)
                          || t.Contains("HDR10+", StringComparison.OrdinalIgnoreCase))
                    {
                        hasHdr = true;
                    }
                }
            }

            // The with expression copies baseResult and replaces only these fields, so Error,
            // streams and RawJson are kept; a frames array with no recognised side data still
            // resets them all to zero and false.
            return baseResult with
            {
                MaxCll = maxCll,
                MaxFall = maxFall,
                MasteringMaxLuminanceCdM2 = maxLum,
                MasteringMinLuminanceCdM2 = minLum,
                HasMasteringDisplay = hasMd,
                HasContentLightLevel = hasCll,
                HasDolbyVision = hasDv,
                HasHdr10Plus = hasHdr,
            };
        }
        catch { return baseResult; }
    }

    /// <summary>
    /// ffprobe writes mastering-display luminance as a fraction string,
    /// e.g. "10000000/10000" = 1000 cd/m². Parse to a double; tolerate
    /// either "n/d" or a bare int / double.
    /// </summary>
    private static double ParseLumRational(string? s)
    {
        // A bare number such as "1000" is parsed directly; null, empty or unparsable input yields
        // 0.
        if (string.IsNullOrWhiteSpace(s)) return 0;
        var slash = s.IndexOf('/');
        if (slash < 0)
        {
            return double.TryParse(s, out var v) ? v : 0;
        }
        // Either side failing to parse, or a zero denominator, yields 0, e.g. "1/0" and "abc/2"
        // both return 0, while "50/10000" returns 0.005.
        if (!double.TryParse(s[..slash], out var num) ||
            !double.TryParse(s[(slash + 1)..], out var den) || den == 0)
            return 0;
        return num / den;
    }

    private static MediaProbeResult ParseJson(string filePath, string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Held as a nullable element so that only the first video stream is kept; any later
            // video streams are ignored.
            JsonElement? video = null;
            var audios = new List<ProbedAudioStream>();
            var subs = new List<ProbedSubtitleStream>();

            if (root.TryGetProperty("streams", out var streams) && streams.ValueKind == JsonValueKind.Array)
            {
                foreach (var s in streams.EnumerateArray())
                {
                    var type = GetString(s, "codec_type");
                    // Audio and subtitle streams are collected in the order ffprobe lists them,
                    // each with its own stream index.
                    if (type == "video" && video is null) video = s;
                    else if (type == "audio") audios.Add(ParseAudio(s));
                    else if (type == "subtitle") subs.Add(ParseSubtitle(s));
                }
            }

            string containerFormat = "";
            if (root.TryGetProperty("format", out var format))
                containerFormat = GetString(format, "format_name");

            // Even without video, the result carries the audio and subtitle lists, container
            // format and raw JSON so callers can still inspect them.
            if (video is null)
                return new MediaProbeResult { FilePath = filePath, ContainerFormat = containerFormat,
                    AudioStreams = audios, SubtitleStreams = subs, RawJson = json,
                    Error = "No video stream found in ffprobe output." };

            var v = video.Value;
            var pixFmt          = GetString(v, "pix_fmt");
            var colorRangeRaw   = GetString(v, "color_range");       // "tv" | "pc" | ""
            var colorRange      = NormalizeRange(colorRangeRaw);
            var colorTransfer   = GetString(v, "color_transfer");    // e.g. "smpte2084"
            var colorPrimaries  = GetString(v, "color_primaries");   // e.g. "bt2020"
            var colorMatrix     = GetString(v, "color_space");       // e.g. "bt2020nc"
            var fieldOrder      = GetString(v, "field_order");       // "tt" | "bb" | "tb" | "bt" | "progressive" | ""
            var codecName       = GetString(v, "codec_name");
            var profileStr      = GetString(v, "profile");
            var codecTag        = GetString(v, "codec_tag_string");
            var displayAR       = GetString(v, "display_aspect_ratio");
            var sarRatio        = GetString(v, "sample_aspect_ratio"); // "1:1", "4:3" (legacy SD), etc.

            int width           = GetInt(v, "width");
            int height          = GetInt(v, "height");
            // Bit depth comes from bits_per_raw_sample when usable, otherwise from digits in the
            // pixel format name, otherwise 8.
            int bitDepth        = InferBitDepth(v, pixFmt);
            string chroma       = InferChroma(pixFmt);

            // Interlace detection: field_order is one of the interlaced orders.
            bool isInterlaced   = IsInterlacedFieldOrder(fieldOrder);

            // The sample aspect ratio defaults to 1:1 when absent or unusable, including a zero
            // term such as "0:1".
            var (parH, parV) = ParseRatio(sarRatio, 1, 1);

            return new MediaProbeResult
            {
                FilePath                = filePath,
                Error                   = "",
                BitDepth                = bitDepth,
                Width                   = width,
                Height                  = height,
                ColorRange              = colorRange,
                ColorTransfer           = colorTransfer,
                ColorPrimaries          = colorPrimaries,
                ColorMatrix             = colorMatrix,
                ChromaSubsampling       = chroma,
                PixelFormat             = pixFmt,
                ParH                    = parH,
                ParV                    = parV,
                DisplayAspectRatio      = displayAR,
                IsInterlaced            = isInterlaced,
                FieldOrder              = string.IsNullOrEmpty(fieldOrder) ? "progressive" : fieldOrder,
                VideoCodec              = codecName,
                VideoProfile            = profileStr,
                VideoCodecTag           = codecTag,
                AudioStreams            = audios,
                SubtitleStreams         = subs,
                ContainerFormat         = containerFormat,
                RawJson                 = json,
                IsTapeOriginSdHeuristic = isInterlaced && height > 0 && height < 600,
            };
        }
        catch (Exception ex)
        {
            // A JSON parse failure still keeps the raw output on the result for inspection.
            return new MediaProbeResult { FilePath = filePath, RawJson = json,
                Error = "ffprobe JSON parse failed: " + ex.GetType().Name + ": " + ex.Message };
        }
    }

    /// <summary>
    /// Missing fields become 0 or ""; sample_rate is accepted whether ffprobe writes it as a number
    /// or a numeric string.
    /// </summary>
    private static ProbedAudioStream ParseAudio(JsonElement s) => new()
    {
        Index         = GetInt(s, "index"),
        Codec         = GetString(s, "codec_name"),
        Channels      = GetInt(s, "channels"),
        SampleRate    = GetInt(s, "sample_rate"),
        BitsPerSample = GetInt(s, "bits_per_sample"),
        ChannelLayout = GetString(s, "channel_layout"),
        Language      = GetTagString(s, "language"),
    };

    private static ProbedSubtitleStream ParseSubtitle(JsonElement s)
    {
        bool forced = false, hi = false;
        // A flag counts as set only when its value is exactly 1; a missing disposition object
        // leaves both flags false.
        if (s.TryGetProperty("disposition", out var disp) && disp.ValueKind == JsonValueKind.Object)
        {
            forced = GetInt(disp, "forced") == 1;
            hi     = GetInt(disp, "hearing_impaired") == 1;
        }
        return new ProbedSubtitleStream
        {
            Index           = GetInt(s, "index"),
            Codec           = GetString(s, "codec_name"),
            Language        = GetTagString(s, "language"),
            Title           = GetTagString(s, "title"),
            Forced          = forced,
            HearingImpaired = hi,
        };
    }

    private static int InferBitDepth(JsonElement v, string pixFmt)
    {
        // The value is read with GetString, so only a string-typed bits_per_raw_sample is
        // considered, and only values from 8 to 16 are accepted.
        if (int.TryParse(GetString(v, "bits_per_raw_sample"), out var bpc) && bpc >= 8 && bpc <= 16)
            return bpc;
        if (string.IsNullOrEmpty(pixFmt)) return 8;
        // Looks for a 'p' followed by digits: "yuv420p10le" yields 10, "gbrp12le" yields 12, and
        // "yuv420p" ends in 'p' with no digits, so it falls through to 8.
        for (int k = 0; k < pixFmt.Length - 1; k++)
        {
            if (pixFmt[k] == 'p' && char.IsDigit(pixFmt[k + 1]))
            {
                int end = k + 1;
                while (end < pixFmt.Length && char.IsDigit(pixFmt[end])) end++;
                if (int.TryParse(pixFmt.AsSpan(k + 1, end - k - 1), out var n) && n >= 8 && n <= 16)
                    return n;
            }
        }
        return 8;
    }

    private static string InferChroma(string pixFmt)
    {
        if (string.IsNullOrEmpty(pixFmt)) return "unknown";
        // Lowercasing and rewriting "yuvj" to "yuv" gives the yuvj formats the same chroma as
        // their yuv counterparts, e.g. "yuvj420p" becomes "4:2:0".
        var f = pixFmt.ToLowerInvariant().Replace("yuvj", "yuv");
        if (f.StartsWith("yuv420"))                 return "4:2:0";
        // v210 is matched exactly, not by prefix.
        if (f.StartsWith("yuv422") || f.StartsWith("yuyv422") || f == "v210") return "4:2:2";
        if (f.StartsWith("yuv444") || f.StartsWith("rgb") || f.StartsWith("gbrp")) return "4:4:4";
        if (f.StartsWith("yuv411"))                 return "4:1:1";
        if (f.StartsWith("yuv410"))                 return "4:1:0";
        return "unknown";
    }

    /// <summary>
    /// An unreported range is assumed limited; any other value, such as "unknown", passes through
    /// as given.
    /// </summary>
    private static string NormalizeRange(string raw) => raw switch
    {
        "tv"   => "limited",
        "pc"   => "full",
        ""     => "limited",
        _      => raw,
    };

    /// <summary>
    /// True for fields ffprobe labels as interlaced. ffprobe values are
    /// "progressive" | "tt" (top-first) | "bb" (bottom-first) | "tb" |
    /// "bt" | "unknown" | "" (not reported).
    /// </summary>
    private static bool IsInterlacedFieldOrder(string fo)
    {
        if (string.IsNullOrEmpty(fo)) return false;
        var lower = fo.ToLowerInvariant();
        // The comparison ignores case, so "TT" counts as interlaced; "progressive" and "unknown"
        // do not.
        return lower is "tt" or "bb" or "tb" or "bt";
    }

    /// <summary>
    /// Parses ffprobe rational strings (e.g. sample_aspect_ratio "4:3",
    /// display_aspect_ratio "16:9"). Returns the parsed pair, or the
    /// supplied fallback when the input is empty / unparseable.
    /// </summary>
    private static (int h, int v) ParseRatio(string? ratio, int fallbackH, int fallbackV)
    {
        if (string.IsNullOrEmpty(ratio)) return (fallbackH, fallbackV);
        var colon = ratio.IndexOf(':');
        // A colon at the start or end falls back, e.g. ":3" and "4:" both return the fallback,
        // while "4:3" continues to (4, 3).
        if (colon <= 0 || colon == ratio.Length - 1) return (fallbackH, fallbackV);
        if (!int.TryParse(ratio.AsSpan(0, colon), out var h)) return (fallbackH, fallbackV);
        if (!int.TryParse(ratio.AsSpan(colon + 1), out var v)) return (fallbackH, fallbackV);
        // A zero term falls back as well, so the caller never gets a zero ratio component.
        if (h == 0 || v == 0) return (fallbackH, fallbackV);
        return (h, v);
    }

    /// <summary>
    /// Values that are not JSON strings, such as numbers or null, yield "" and never throw.
    /// </summary>
    private static string GetString(JsonElement obj, string key)
        => obj.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() ?? ""
            : "";

    private static int GetInt(JsonElement obj, string key)
    {
        if (!obj.TryGetProperty(key, out var p)) return 0;
        // A number outside the Int32 range or a non-numeric string yields 0, e.g. "48000" gives
        // 48000 and "48k" gives 0.
        return p.ValueKind switch
        {
            JsonValueKind.String => int.TryParse(p.GetString(), out var n) ? n : 0,
            JsonValueKind.Number => p.TryGetInt32(out var n) ? n : 0,
            _ => 0,
        };
    }

    /// <summary>
    /// Reads from the stream's tags object; a missing or non-object tags value yields "".
    /// </summary>
    private static string GetTagString(JsonElement s, string key)
    {
        if (s.TryGetProperty("tags", out var tags) && tags.ValueKind == JsonValueKind.Object)
            return GetString(tags, key);
        return "";
    }
}

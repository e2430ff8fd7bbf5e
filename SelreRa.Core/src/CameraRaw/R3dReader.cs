/*
 * Resolves an external R3D helper tool, runs it to probe clips, and routes ffmpeg runs through it
 * so ffmpeg reads decoded output instead of the clip file. ProbeAsync starts the tool's "probe"
 * command, parses its JSON with ParseInfo and caches the result per path and settings key.
 * FfmpegStartInfo ties the pieces together: it finds a handled clip in an ffmpeg argument list,
 * probes it, rewrites the input with PipeArgs, and wraps both programs in one bash pipeline built
 * by PipeStartInfo. Settings fall back to the mutable AnalysisSettings wherever none are given.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using SelreRa.Core.Common;

namespace SelreRa.Core.CameraRaw;

/// <summary>
/// The R3D adapter. Clips are read through an external helper tool.
/// </summary>
public static class R3dReader
{
    /// <summary>
    /// When this variable is set to a non-empty value, it alone decides the tool location: a
    /// missing file there yields null rather than falling back to the bundled or per-user copy.
    /// </summary>
    public const string ToolEnv = "SELRERA_R3D_TOOL";
    /// <summary>
    /// Probe results keyed by the clip path, a newline, then the settings key, so the same clip
    /// probed under different settings is cached separately.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Info> Infos
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Searches three places in order: the environment variable, the app bundle helper, then a
    /// fixed folder under the user's Application Support directory; returns null when none exists.
    /// </summary>
    public static string? ToolPath()
    {
        string? env = Environment.GetEnvironmentVariable(ToolEnv);
        if (!string.IsNullOrEmpty(env))
        {
            return File.Exists(env) ? env : null;
        }
        string? bundled = AppBundle.Helper("r3d-tool", "r3d-tool");
        if (bundled is not null && File.Exists(bundled)) return bundled;
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string path = Path.Combine(home, "Library", "Application Support",
            "Raldenix", "r3d-tool", "r3d-tool");
        return File.Exists(path) ? path : null;
    }
    /// <summary>
    /// Case-insensitive extension test; null gives false.
    /// </summary>
    public static bool IsR3d(string? path) => path?.EndsWith(".r3d", StringComparison.OrdinalIgnoreCase) == true;
    /// <summary>
    /// True for every file of a spanned R3D clip after the first ("_001").
    /// </summary>
    public static bool IsLaterSpan(string? path)
    {
        // Only a three-digit suffix right before the extension counts: "clip_002.r3d" is true,
        // "clip_001.r3d" and "clip.r3d" are false.
        if (IsR3d(path))
        {
            Match m = Regex.Match(Path.GetFileNameWithoutExtension(path!), @"_(\d{3})$");
            return m.Success && m.Groups[1].Value != "001";
        }
        return false;
    }
    /// <summary>
    /// Checks for the tool on every call, since ToolPath touches the file system each time.
    /// </summary>
    public static bool Handles(string? path) => IsR3d(path) && ToolPath() is not null;

    /// <summary>The clip's stream facts (geometry, rate, timecode) — no image.</summary>
    public static async Task<Info> ProbeAsync(string path, CameraRawSettings? settings = null, CancellationToken ct = default)
    {
        // The settings' Key is part of the cache key, so the default settings must be chosen
        // before the key is built.
        settings ??= AnalysisSettings;
        string key = path + "\n" + settings.Key;
        if (Infos.TryGetValue(key, out Info? cached)) return cached;
        using Process proc = Process.Start(ToolStart("probe", path, settings.ToolArgs()))!;
        // Standard error is drained concurrently with standard output so a full stderr pipe cannot
        // stall the tool while stdout is being read.
        Task<string> err = proc.StandardError.ReadToEndAsync(ct);
        string json = await proc.StandardOutput.ReadToEndAsync(ct).ConfigureAwait(false);
        await proc.WaitForExitAsync(ct).ConfigureAwait(false);
        string stderr = await err.ConfigureAwait(false);
        // A non-zero exit puts the tool's trimmed stderr text into the exception, and nothing is
        // cached, so a later call retries.
        if (proc.ExitCode != 0)
        {
            throw new InvalidOperationException("The R3D reader could not open the clip (exit "
                + proc.ExitCode + "): " + stderr.Trim());
        }
        Info info = ParseInfo(json);
        Infos[key] = info;
        return info;
    }

    /// <summary>
    /// Blocks the calling thread on the async probe; it shares the same cache.
    /// </summary>
    public static Info Probe(string path, CameraRawSettings settings)
        => ProbeAsync(path, settings).GetAwaiter().GetResult();

    /// <summary>
    /// Reads an ffprobe-style JSON shape; any required property that is absent makes GetProperty
    /// throw. If several streams share a type, the last one wins.
    /// </summary>
    public static Info ParseInfo(string json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        // Defaults used when no video or audio stream is present: 24/1 rate, zero sizes, counts
        // and rates, empty tags.
        string rate = "24/1";
        int audioChannels = 0, audioRate = 0, width = 0, height = 0;
        long frames = 0;
        string timecode = "", camera = "";
        foreach (JsonElement stream in root.GetProperty("streams").EnumerateArray())
        {
            string type = stream.GetProperty("codec_type").GetString()!;
            if (type == "video")
            {
                rate = stream.GetProperty("r_frame_rate").GetString() ?? rate;
                width = stream.GetProperty("width").GetInt32();
                height = stream.GetProperty("height").GetInt32();
                // nb_frames arrives as a string and is parsed with the invariant culture.
                frames = long.Parse(stream.GetProperty("nb_frames").GetString() ?? "0",
                    CultureInfo.InvariantCulture);
                if (stream.TryGetProperty("tags", out JsonElement tags))
                {
                    timecode = tags.TryGetProperty("timecode", out JsonElement tc) ? tc.GetString() ?? "" : "";
                    camera = tags.TryGetProperty("camera_model", out JsonElement cam) ? cam.GetString() ?? "" : "";
                }
            }
            else if (type == "audio")
            {
                audioChannels = stream.GetProperty("channels").GetInt32();
                audioRate = int.Parse(stream.GetProperty("sample_rate").GetString() ?? "0",
                    CultureInfo.InvariantCulture);
            }
        }
        // Converts the rational rate to frames per second, e.g. "24000/1001" gives about 23.976; a
        // malformed rate or a zero denominator falls back to 24.0.
        string[] rationalParts = rate.Split('/');
        double fps = rationalParts.Length == 2
            && double.TryParse(rationalParts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double n)
            && double.TryParse(rationalParts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
            && d > 0 ? n / d : 24.0;
        // format.duration wins when it parses; otherwise duration is derived, e.g. 240 frames at
        // 24 fps gives 10 seconds.
        double duration = double.TryParse(
            root.GetProperty("format").GetProperty("duration").GetString(), NumberStyles.Float,
            CultureInfo.InvariantCulture, out double dur) ? dur : frames / fps;
        string decodeLevel = root.TryGetProperty("decode_level", out JsonElement lvl) ? lvl.GetString() ?? "" : "";
        // Decode width and height are required at the root and give the size of the frames the
        // tool emits, which PipeArgs uses for the raw video size.
        return new Info(json, width, height,
            root.GetProperty("decode_width").GetInt32(), root.GetProperty("decode_height").GetInt32(),
            decodeLevel, rate,
            fps, frames, duration, audioChannels, audioRate, timecode, camera,
            root.TryGetProperty("raw", out JsonElement raw) ? ParseRaw(raw) : null);
    }

    /// <summary>Parse the reader's "raw" object.</summary>
    private static RawInfo ParseRaw(JsonElement r)
    {
        // Builds one look from its JSON object; lut maps JSON null to null, otherwise true only
        // for the string "on". The same reader serves both the current and the as-shot look. Gqs
        // reads a two-element array as a (min, max) pair.
        LookValues Look(JsonElement e) => new(
            e.GetProperty("pipeline").GetString() ?? "",
            e.GetProperty("iso").GetInt32(),
            (float)e.GetProperty("kelvin").GetDouble(),
            (float)e.GetProperty("tint").GetDouble(),
            (float)e.GetProperty("exposure").GetDouble(),
            e.GetProperty("space").GetString() ?? "",
            e.GetProperty("gamma").GetString() ?? "",
            e.GetProperty("tonemap").GetString() ?? "",
            e.GetProperty("rolloff").GetString() ?? "",
            e.GetProperty("lut").ValueKind == JsonValueKind.Null ? null
                : e.GetProperty("lut").GetString() == "on");
        (float, float) Gqs(JsonElement e) => ((float)e[0].GetDouble(), (float)e[1].GetDouble());
        // The HDRx track defaults to "a" only when the property holds JSON null.
        return new RawInfo(
            Look(r.GetProperty("look")), Look(r.GetProperty("as_shot")),
            r.GetProperty("has_rmd").GetBoolean(), r.GetProperty("hdrx").GetBoolean(),
            r.GetProperty("hdrx_track").GetString() ?? "a",
            r.GetProperty("extended_highlights").GetBoolean(),
            r.GetProperty("min_pipeline").GetString() ?? "",
            r.GetProperty("levels").EnumerateArray().Select(l => new LevelSize(
                l.GetProperty("name").GetString() ?? "",
                l.GetProperty("width").GetInt32(), l.GetProperty("height").GetInt32())).ToList(),
            r.GetProperty("iso_list").EnumerateArray().Select(x => x.GetInt32()).ToList(),
            Gqs(r.GetProperty("kelvin_range")),
            Gqs(r.GetProperty("tint_range")),
            Gqs(r.GetProperty("exposure_range")));
    }

    /// <summary>
    /// Rewrite an ffmpeg argument list that reads the clip directly into one
    /// that reads the reader's raw output from standard input.
    /// </summary>
    public static List<string> PipeArgs(IReadOnlyList<string> args, string path, Info info, bool audio)
    {
        // Works on a copy, so the caller's list is left unchanged.
        var output = new List<string>(args);
        // Only the first argument equal to the path is rewritten.
        int ti = output.FindIndex(x => x == path);
        // The path must be preceded by three tokens starting with the first token of the "file"
        // input policy; a missing path gives an index of -1 and also fails this check.
        if (ti < 3 || output[ti - 3] != FfmpegInputPolicy.Args("file")[0])
            throw new ArgumentException("The ffmpeg arguments have no whitelisted input for the clip.", nameof(args));
        int start = ti - 3;
        // Removes the four tokens from the policy marker through the clip path.
        output.RemoveRange(start, 4);
        var pre = new List<string>();
        if (audio)
        {
            // Audio is described as signed 32-bit big-endian PCM at the probed sample rate and
            // channel count.
            pre.AddRange(["-f", "s32be", "-ar", info.AudioRate.ToString(CultureInfo.InvariantCulture),
                "-ac", info.AudioChannels.ToString(CultureInfo.InvariantCulture)]);
        }
        else
        {
            // Video is described as raw BGRA frames at the decode size and the probed rational
            // rate, since a raw pipe carries no header.
            pre.AddRange(["-f", "rawvideo", "-pix_fmt", "bgra",
                "-s", $"{info.DecodeWidth}x{info.DecodeHeight}", "-framerate", info.Rate]);
        }
        // The replacement input allows both file and pipe protocols and reads from standard input.
        pre.AddRange(FfmpegInputPolicy.Args("file,pipe")); pre.AddRange(["-i", "pipe:0"]);
        // The new input goes where the old one was, so options before and after it keep their
        // order.
        output.InsertRange(start, pre);
        return output;
    }

    /// <summary>The reader process feeding the prepared ffmpeg pipeline.</summary>
    public static ProcessStartInfo PipeStartInfo(string ffmpeg, string path, bool audio,
        IReadOnlyList<string> ffmpegArgs, CameraRawSettings? settings = null)
    {
        string tool = ToolPath() ?? throw new InvalidOperationException("The R3D reader is not installed.");
        // pipefail reports a failure of either process, not just the last one.
        var psi = new ProcessStartInfo("/bin/bash")
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            RedirectStandardInput = true, UseShellExecute = false, CreateNoWindow = true
        };
        // Inside the script, "r3d" becomes $0; $1 is the tool, the words up to "--" are its
        // arguments, the next word is ffmpeg, and everything after is ffmpeg's arguments.
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add("set -o pipefail; t=\"$1\"; shift; ta=(); "
            + "while [ \"$1\" != \"--\" ]; do ta+=(\"$1\"); shift; done; shift; "
            + "ff=\"$1\"; shift; \"$t\" \"${ta[@]}\" | \"$ff\" \"$@\"");
        psi.ArgumentList.Add("r3d");
        psi.ArgumentList.Add(tool);
        // The tool command is "audio" or "frames"; settings arguments are passed only for frames.
        psi.ArgumentList.Add(audio ? "audio" : "frames");
        psi.ArgumentList.Add(path);
        if (!audio)
            foreach (string a in (settings ?? AnalysisSettings).ToolArgs())
                psi.ArgumentList.Add(a);
        // The separator that ends the tool's arguments in the script loop.
        psi.ArgumentList.Add("--");
        psi.ArgumentList.Add(ffmpeg);
        foreach (string a in ffmpegArgs) psi.ArgumentList.Add(a);
        return psi;
    }

    /// <summary>A starter that routes an ffmpeg invocation through the reader.</summary>
    public static ProcessStartInfo? FfmpegStartInfo(IReadOnlyList<string> args, string ffmpeg,
        CameraRawSettings? settings = null)
    {
        // The first argument that is an R3D path and can be handled is taken as the clip; null
        // tells the caller there is nothing to reroute.
        string? path = args.FirstOrDefault(x => IsR3d(x) && Handles(x));
        if (path is null) return null;
        // The presence of -vn selects the audio pipeline, matching the PCM input description.
        bool audio = args.Contains("-vn");
        // A synchronous probe, so this call can block while the tool runs.
        Info info = Probe(path, settings ?? AnalysisSettings);
        return PipeStartInfo(ffmpeg, path, audio, PipeArgs(args, path, info, audio), settings);
    }

    /// <summary>
    /// Arguments go to the tool in the order command, clip path, extra arguments; throws when no
    /// tool can be found.
    /// </summary>
    public static ProcessStartInfo ToolStart(string command, string path, IEnumerable<string> args)
    {
        var psi = new ProcessStartInfo(ToolPath()
            ?? throw new InvalidOperationException("The R3D reader is not installed."))
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            CreateNoWindow = true
        };
        psi.ArgumentList.Add(command);
        psi.ArgumentList.Add(path);
        foreach (string a in args) psi.ArgumentList.Add(a);
        return psi;
    }

    /// <summary>
    /// Rounds up to the first frame at or after the time, with a small tolerance against floating
    /// error: 1.0 s at 24 fps gives 24 - 1e-6, so 24; 0.5 s at 23.976 fps gives 11.988, so 12.
    /// Negative times clamp to 0.
    /// </summary>
    public static long FrameAt(double seconds, double fps)
        => Math.Max(0L, (long)Math.Ceiling(seconds * fps - 1e-6));
    /// <summary>
    /// The settings used wherever none are passed; changing it changes later cache keys and tool
    /// arguments.
    /// </summary>
    public static CameraRawSettings AnalysisSettings { get; set; } = CameraRawSettings.Analysis;

    /// <param name="Pipeline">The colour pipeline.</param>
    /// <param name="Iso">Sensitivity.</param>
    /// <param name="Kelvin">The colour temperature in effect.</param>
    /// <param name="Tint">Green/magenta balance.</param>
    /// <param name="Exposure">Exposure adjustment.</param>
    /// <param name="Space">Colour space of the working image.</param>
    /// <param name="Gamma">Transfer curve.</param>
    /// <param name="ToneMap">Tone mapping.</param>
    /// <param name="RollOff">Highlight roll-off.</param>
    /// <param name="Lut">Whether a look LUT is on; null when it does not apply.</param>
    public sealed record LookValues(string Pipeline, int Iso, float Kelvin, float Tint,
        float Exposure, string Space, string Gamma, string ToneMap, string RollOff, bool? Lut);

    /// <param name="Width">Pixel width of one decode level.</param>
    /// <param name="Height">Pixel height of one decode level.</param>
    public sealed record LevelSize(string Name, int Width, int Height);

    /// <summary>
    /// The clip's colour facts, with the current look and the as-shot look kept apart.
    /// </summary>
    /// <param name="AsShot">What the camera recorded as metadata.</param>
    /// <param name="HdrxTrack">Which HDRx track is decoded.</param>
    /// <param name="ExtendedHighlights">Whether extended highlights are on.</param>
    /// <param name="MinPipeline">The oldest pipeline able to hold these values;
    /// empty when any can.</param>
    /// <param name="Levels">Sizes the clip can be decoded at.</param>
    /// <param name="IsoList">ISO values the clip offers.</param>
    /// <param name="KelvinRange">Writable colour-temperature range.</param>
    /// <param name="TintRange">Writable tint range.</param>
    /// <param name="ExposureRange">Writable exposure range.</param>
    public sealed record RawInfo(LookValues Look, LookValues AsShot, bool HasRmd, bool Hdrx,
        string HdrxTrack, bool ExtendedHighlights, string MinPipeline, IReadOnlyList<LevelSize> Levels,
        IReadOnlyList<int> IsoList, (float Min, float Max) KelvinRange, (float Min, float Max) TintRange,
        (float Min, float Max) ExposureRange);
    /// <summary>
    /// ProbeJson keeps the tool's full output. Width and Height come from the video stream, while
    /// DecodeWidth and DecodeHeight give the size of the frames the tool writes; Raw is null when
    /// the JSON has no "raw" object.
    /// </summary>
    public sealed record Info(string ProbeJson, int Width, int Height, int DecodeWidth, int DecodeHeight, string DecodeLevel, string Rate,
        double Fps, long Frames, double Duration, int AudioChannels, int AudioRate,
        string Timecode, string Camera, RawInfo? Raw);
}

/*
 * Runs external tools as short-lived child processes and turns their output into frame bytes and
 * media metadata. RunAsync starts the executable in a fresh temporary directory with a cleared
 * environment. It reads stdout and stderr while polling the working set every 400 ms, turns a
 * timeout, memory overrun or signal exit into an exception, and deletes the directory afterwards.
 * FfmpegFrameGrabber calls it for a 9x8 frame, retries once in rgb24, and remembers per path when
 * that retry worked. FfprobeMediaProbe calls it for ffprobe JSON and combines
 * DecutFrameExtractor's parse with its own pass for profile, colour, audio codec and timecode.
 */
using SelreRa.Core.Common;
using SelreRa.Core.Decut;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace SelreRa.Core.Library;

/// <summary>The only supported way to run a library child. The child runs
/// in a scratch directory with a minimal environment, a timeout, and a
/// working-set limit.</summary>
public sealed class LibraryChildProcess
{
    /// <summary>
    /// 3L &lt;&lt; 30 is 3 × 2^30 = 3,221,225,472 bytes; RunAsync compares it with the child's
    /// working set, and a limit of zero or below disables that check.
    /// </summary>
    public const long DefaultMemoryLimit = 3L << 30;

    /// <summary>Exit codes above 128 are "killed by signal N" on POSIX.</summary>
    public static bool IsSignalExit(int exit) => exit >= 129 && exit <= 159;

    /// <summary>
    /// Returns the whole stdout, the exit code and at most the last 400 characters of stderr; an
    /// exit code outside 129–159 is returned rather than thrown, so callers must check Exit
    /// themselves.
    /// </summary>
    public static async Task<(byte[] Stdout, int Exit, string Error)> RunAsync(
        string exe, IEnumerable<string> args, TimeSpan timeout, CancellationToken ct,
        long memoryLimit = DefaultMemoryLimit)
    {
        // A new GUID per call gives each child its own directory, also used as HOME and TMPDIR, so
        // concurrent runs don't share files.
        var work = Path.Combine(Path.GetTempPath(), "fplib-child-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = work
        };
        // Clearing first means no variable of the worker reaches the child; only the four set
        // below exist, and PATH limits command lookups to the two system directories.
        psi.Environment.Clear();
        psi.Environment["PATH"] = "/usr/bin:/bin";
        psi.Environment["HOME"] = work;
        psi.Environment["TMPDIR"] = work;
        psi.Environment["LANG"] = "C";
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var proc = new Process { StartInfo = psi };
        try
        {
            proc.Start();
            // Setting the priority can fail depending on platform or permissions; the child then
            // keeps running at its normal priority.
            try { proc.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
            // Closing stdin gives the child end-of-file at once, so a tool that waits for input
            // does not hang until the timeout.
            proc.StandardInput.Close();
            // Both pipes are read before waiting: if either pipe buffer filled with nobody
            // reading, the child would block on write and never exit.
            var se = proc.StandardError.ReadToEndAsync();
            var ms = new MemoryStream();
            var so = proc.StandardOutput.BaseStream.CopyToAsync(ms);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source cancels on either the caller's token or the timeout; the catch
            // below tells the two apart by checking ct.
            cts.CancelAfter(timeout);
            try
            {
                var exited = proc.WaitForExitAsync(cts.Token);
                // Poll the child's working set while waiting, so a runaway
                // child can't balloon the worker.
                while (!exited.IsCompleted)
                {
                    // When the timeout fires, the cancelled Delay ends WhenAny without throwing,
                    // but exited is cancelled too and counts as completed; the loop ends and the
                    // await after it throws OperationCanceledException.
                    await Task.WhenAny(exited, Task.Delay(400, cts.Token)).ConfigureAwait(false);
                    if (exited.IsCompleted) break;
                    long wset = 0;
                    // Refresh is needed because Process caches WorkingSet64; if the child exited
                    // in between, the read throws and wset stays 0, which never trips the limit.
                    try { proc.Refresh(); wset = proc.WorkingSet64; } catch { }
                    if (memoryLimit > 0 && wset > memoryLimit)
                    {
                        try { proc.Kill(entireProcessTree: true); } catch { }
                        // This exception is not caught by the OperationCanceledException handler,
                        // so it reaches the caller after the finally block removes the directory.
                        throw new LibraryChildMemoryException(Path.GetFileName(exe), wset);
                    }
                }
                await exited.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                // Caller cancellation propagates unchanged; only a cancel caused by the timeout
                // becomes a TimeoutException.
                if (ct.IsCancellationRequested) throw;
                throw new TimeoutException($"{Path.GetFileName(exe)} did not finish in {timeout.TotalSeconds:0} s and was killed");
            }
            // Awaiting the copy after exit makes sure bytes still buffered in the pipe are in ms
            // before ToArray.
            await so.ConfigureAwait(false);
            var err = await se.ConfigureAwait(false);
            if (IsSignalExit(proc.ExitCode))
                throw new LibraryChildCrashException(Path.GetFileName(exe), proc.ExitCode, err.Length > 400 ? err[^400..] : err);
            return (ms.ToArray(), proc.ExitCode, err.Length > 400 ? err[^400..] : err);
        }
        finally
        {
            // Deletion errors are swallowed so cleanup never replaces the result or an exception
            // already in flight.
            try { Directory.Delete(work, true); } catch { }
        }
    }
}

/// <summary>One representative frame for the thumbnail signals, resized to
/// a 9x8 grid. ffmpeg runs through the bounded child helper.</summary>
public sealed class FfmpegFrameGrabber : IFrameGrabber
{
    private readonly LibraryChildLimits _limits;
    /// <summary>
    /// Used as a concurrent set of paths whose rgb24 retry succeeded; the value is always true and
    /// entries are never removed, so they last as long as the grabber.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _needsTag = new();
    public FfmpegFrameGrabber(LibraryChildLimits? limits = null) => _limits = limits ?? new();

    public async Task<byte[]?> Grab9x8Async(string path, double seconds, string pixFmt, CancellationToken ct)
    {
        var ff = FfmpegLocator.ResolveFfmpeg(_limits.FfmpegPath);
        // Files that needed the tag retry are grabbed in RGB directly.
        if (_needsTag.ContainsKey(path)) pixFmt = "rgb24";
        var (stdout, exit, err) = await LibraryChildProcess.RunAsync(
            ff, DecutFrameExtractor.BuildFrameAtArgs(path, seconds, 9, 8, pixFmt),
            _limits.FrameTimeout, ct).ConfigureAwait(false);
        // 72 is 9 × 8; only the first 72 bytes are returned and any longer output is cut.
        if (stdout.Length >= 72) return stdout.AsSpan(0, 72).ToArray();
        // DecutFrameExtractor decides from the exit code and whether the requested format was
        // already RGB whether a second run is worth it; that run asks for rgb24.
        if (DecutFrameExtractor.ShouldRetryWithTag(0, exit, DecutFrameExtractor.IsRgbPixelFormat(pixFmt)))
        {
            (stdout, exit, err) = await LibraryChildProcess.RunAsync(
                ff, DecutFrameExtractor.BuildFrameAtArgs(path, seconds, 9, 8, "rgb24"),
                _limits.FrameTimeout, ct).ConfigureAwait(false);
            if (stdout.Length >= 72)
            {
                // Recording the path sends later grabs of the same file straight to rgb24,
                // skipping the failing first run.
                _needsTag[path] = true;
                return stdout.AsSpan(0, 72).ToArray();
            }
        }
        // The output was short by now; a non-zero exit, from the retry when one ran, becomes an
        // exception, while a clean exit with too little output yields null.
        if (exit != 0) throw new InvalidOperationException($"ffmpeg exit {exit}: {err.Trim()}");
        return null;
    }
}

/// <summary>Metadata probe through the bounded child helper, reusing the
/// existing ffprobe JSON parser for duration, fps, geometry, codec, bit
/// depth, and colorspace.</summary>
public sealed class FfprobeMediaProbe : IMediaProbe
{
    private readonly LibraryChildLimits _limits;
    public FfprobeMediaProbe(LibraryChildLimits? limits = null) => _limits = limits ?? new();

    public async Task<SignatureProbe> ProbeAsync(string path, CancellationToken ct)
    {
        var args = new List<string> { "-v", "quiet", "-print_format", "json", "-show_streams", "-show_format" };
        args.AddRange(FfmpegInputPolicy.Args("file"));
        args.Add(path);
        var (stdout, exit, err) = await LibraryChildProcess.RunAsync(
            FfmpegLocator.ResolveFfprobe(_limits.FfprobePath), args, _limits.ProbeTimeout, ct).ConfigureAwait(false);
        // Here any non-zero exit is fatal, not just the signal range RunAsync checks.
        if (exit != 0) throw new InvalidOperationException($"ffprobe exit {exit}: {err.Trim()}");
        var json = global::System.Text.Encoding.UTF8.GetString(stdout);
        // The JSON text is parsed twice: ParseProbe supplies the core fields and Extras reads the
        // rest from the same string.
        var probe = DecutFrameExtractor.ParseProbe(json);
        var (profile, prim, trc, acodec, tc) = Extras(json);
        // The twelfth argument is true only when both width and height are positive.
        return new SignatureProbe(probe.Duration, probe.Fps, probe.Width, probe.Height, probe.Codec,
            probe.BitrateKbps, probe.PixFmt, probe.ColorSpace, probe.ColorRange,
            probe.AudioChannels, probe.AudioRate, probe.Width > 0 && probe.Height > 0,
            profile, prim, trc, acodec, tc);
    }

    /// <summary>
    /// Any parse failure, including malformed JSON, yields five nulls instead of an exception, so a
    /// probe still succeeds without the extra fields.
    /// </summary>
    public static (string? Profile, string? Prim, string? Trc, string? Acodec, string? Tc) Extras(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            string? profile = null, prim = null, trc = null, acodec = null, tc = null;
            if (doc.RootElement.TryGetProperty("streams", out var streams) && streams.ValueKind == JsonValueKind.Array)
                foreach (var s in streams.EnumerateArray())
                {
                    var ct = StringOf(s, "codec_type");
                    // A video stream whose disposition.attached_pic is 1 is embedded cover art and
                    // is skipped. The test is on profile still being null, so if the chosen stream
                    // has no profile string, a later video stream sets profile, primaries and
                    // transfer again.
                    if (ct == "video" && profile == null
                        && !(s.TryGetProperty("disposition", out var disp) &&
                             disp.TryGetProperty("attached_pic", out var ap) && ap.ValueKind == JsonValueKind.Number &&
                             ap.GetInt32() == 1))
                    {
                        profile = StringOf(s, "profile"); prim = StringOf(s, "color_primaries");
                        trc = StringOf(s, "color_transfer"); tc ??= TimecodeOf(s);
                    }
                    else if (ct == "audio" && acodec == null) acodec = StringOf(s, "codec_name");
                    // Timecode comes from the first stream of any type that carries tags.timecode;
                    // the format's tags are the fallback.
                    tc ??= TimecodeOf(s);
                }
            if (doc.RootElement.TryGetProperty("format", out var format) && tc == null) tc = TimecodeOf(format);
            return (Known(profile), Known(prim), Known(trc), Known(acodec), Known(tc));
        }
        catch { return (null, null, null, null, null); }
    }

    internal static string? StringOf(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    internal static string? TimecodeOf(JsonElement e)
        => e.TryGetProperty("tags", out var tags) && tags.ValueKind == JsonValueKind.Object ? StringOf(tags, "timecode") : null;
    /// <summary>
    /// For example "bt709" passes through, while "unknown", "unspecified", "" or "  " become null.
    /// </summary>
    internal static string? Known(string? v) => string.IsNullOrWhiteSpace(v) || v == "unknown" || v == "unspecified" ? null : v;
}

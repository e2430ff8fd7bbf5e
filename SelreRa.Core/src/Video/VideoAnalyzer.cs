using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SelreRa.Core.Common;

namespace SelreRa.Core.Video;

/// <summary>
/// Crop rectangle detected from the stable black borders around the picture.
/// </summary>
public sealed record CropDetectResult(int X, int Y, int Width, int Height)
{
    /// <summary>Canonical <c>crop=w:h:x:y</c> filter string (libavfilter syntax).</summary>
    public string ToFfmpegFilter() => $"crop={Width}:{Height}:{X}:{Y}";

    /// <summary>True when no border was detected (the frame is already filled).</summary>
    public bool IsFullFrame(int sourceWidth, int sourceHeight) =>
        X == 0 && Y == 0 && Width == sourceWidth && Height == sourceHeight;

    /// <summary>
    /// Both offsets zero gives no label. X=0 with Y=136 gives "(letterbox)".
    /// </summary>
    public string ToDisplayString() =>
        $"{Width}x{Height} +{X}+{Y}{(Y > 0 && X == 0 ? " (letterbox)" : (X > 0 && Y == 0 ? " (pillarbox)" : (X > 0 && Y > 0 ? " (windowbox)" : "")))}";
}

/// <summary>
/// Picture-level analysis of a video file using ffmpeg.
/// </summary>
public static class VideoAnalyzer
{
    // Fraction of the film (from the start) skipped so black fade-in at the beginning
    // does not bias the crop detection upward.
    private const double SkipFraction = 0.1;
    // absolute cap on how long cropdetect scans (keeps it fast even on half-hour files)
    private const double MaxScanSeconds = 240.0;
    // shorter than this detects nothing: title card/fade is all black
    private const double MinScanSeconds = 2.0;
    // cropdetect's limit: luma levels below this count as black
    private const int CropdetectLimit = 24;

    /// <summary>
    /// Detect letterbox / black-bar crop with FFmpeg's <c>cropdetect</c> filter.
    /// Samples start after skipping the leading fraction of the film, run for at
    /// most <see cref="MaxScanSeconds"/>, and the final crop is the per-value
    /// <b>median</b> of all readings (robust against a single fade frame).
    /// Returns null when nothing usable is detected (process failure, no samples,
    /// or a file too short to sample) so the caller can fall back to full frame.
    /// </summary>
    public static async Task<CropDetectResult?> DetectCropAsync(
        string filePath, double durationMs,
        string ffmpegPath = "ffmpeg",
        CancellationToken ct = default)
    {
        // --- window selection --------------------------------------------------
        double totalSec = durationMs / 1000.0;
        // Example: a 3600 s film skips 360 s and leaves 3240 s, which the cap below cuts to 240 s.
        // A 10 s clip skips 1 s and scans 9 s.
        double skipSec = totalSec * SkipFraction;
        double scanSec = totalSec - skipSec;

        // Cap the scan so long films stay fast; trim to the remaining film length so
        // we never scan past the end of the file.
        double scanSecCapped = Math.Min(MaxScanSeconds, scanSec);
        // This also rejects zero or negative durations. A 2 s file leaves only 1.8 s after the
        // skip, so it returns null here.
        if (scanSecCapped < MinScanSeconds)
        {
            Console.WriteLine(
                $"[VideoAnalyzer] File too short for cropdetect " +
                $"(scanSec={scanSecCapped:F1} < min={MinScanSeconds}): {filePath}");
            return null;
        }

        double skip = skipSec;
        double scanDur = scanSecCapped;

        // -ss BEFORE -i (input seek) is fast on long files. -t bounds the scan window.
        string args =
            $"-hide_banner " +
            $"-ss {skip.ToString("F3", CultureInfo.InvariantCulture)} " +
            FfmpegInputPolicy.Inline("file") +
            $"-i {QuoteArgument(filePath)} " +
            $"-vf \"cropdetect=limit={CropdetectLimit}:round=2:reset=1\" " +     // round=2 keeps 1920x816, not a 16px grid
            $"-t {scanDur.ToString("F3", CultureInfo.InvariantCulture)} " +
            $"-an -f null -";

        Console.WriteLine(
            $"[VideoAnalyzer] cropdetect: skip={skip:F1}s scan={scanDur:F1}s " +
            $"file={Path.GetFileName(filePath)}");

        // UseShellExecute must be false for the stream redirection to work.
        var psi = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            Arguments = args,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        List<(int x, int y, int w, int h)> samples;
        try
        {
            samples = await RunCropdetectAsync(psi, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine("[VideoAnalyzer] cropdetect canceled by caller");
            // Cancellation is rethrown, not turned into null. Every other failure, including a
            // failed start or an int.Parse overflow on huge digits, falls through to the null
            // return.
            throw; // propagate cancellation -- the caller tore us down
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[VideoAnalyzer] cropdetect process failed: {ex.GetType().Name}: {ex.Message}");
            return null;
        }

        if (samples.Count == 0)
        {
            Console.WriteLine("[VideoAnalyzer] cropdetect produced no samples -- full frame assumed");
            return null;
        }

        // each value is the median over all samples
        var final = new CropDetectResult(
            Median(samples.Select(s => s.x)),
            Median(samples.Select(s => s.y)),
            Median(samples.Select(s => s.w)),
            Median(samples.Select(s => s.h)));

        Console.WriteLine(
            $"[VideoAnalyzer] cropdetect complete: {samples.Count} samples -> {final.ToDisplayString()}");
        return final;
    }

    /// <summary>
    /// Runs ffmpeg and parses cropdetect's <c>w:N h:N x:N y:N</c> readings from stderr,
    /// falling back to <c>crop=w:h:x:y</c> (e.g. <c>crop=1920:816:0:136</c>) when none are found.
    /// </summary>
    private static async Task<List<(int x, int y, int w, int h)>> RunCropdetectAsync(
        ProcessStartInfo psi, CancellationToken ct)
    {
        using var proc = Process.Start(psi)
            ?? throw new InvalidOperationException(
                $"Failed to start ffmpeg at '{psi.FileName}' -- check that the executable exists and is on PATH");

        // The callback kills the whole ffmpeg tree on cancel. Disposing the registration when the
        // method ends stops a late cancel from touching the disposed process.
        await using var reg = ct.Register(() =>
        {
            try { proc.Kill(entireProcessTree: true); } catch { /* already gone */ }
        });

        // Stderr is drained to the end before waiting for exit, so ffmpeg cannot stall on a full
        // pipe while we wait.
        string stderr = await proc.StandardError.ReadToEndAsync(ct).ConfigureAwait(false);
        await proc.WaitForExitAsync(ct).ConfigureAwait(false);
        // If the token fired and the kill ended ffmpeg, this raises cancellation instead of
        // returning readings from a truncated run.
        ct.ThrowIfCancellationRequested();

        int exit = proc.ExitCode;
        // A non-zero exit is only logged. Any readings already printed are still parsed and
        // returned.
        if (exit != 0)
        {
            Console.WriteLine(
                $"[VideoAnalyzer] ffmpeg cropdetect exited with code {exit} " +
                $"-- partial results may still be usable");
        }

        var list = new List<(int x, int y, int w, int h)>();

        // -- per-frame readings: "w:1920 h:816 x:0 y:136" --
        foreach (Match m in CropWHXY.Matches(stderr))
        {
            // The regex captures in w, h, x, y order, while the tuple is laid out x, y, w, h.
            list.Add((
                x: int.Parse(m.Groups[3].Value),
                y: int.Parse(m.Groups[4].Value),
                w: int.Parse(m.Groups[1].Value),
                h: int.Parse(m.Groups[2].Value)));
        }

        // -- crop=w:h:x:y (printed filter chain): "crop=1920:816:0:136" --
        if (list.Count == 0)
        {
            foreach (Match m in CropFilter.Matches(stderr))
            {
                list.Add((
                    x: int.Parse(m.Groups[3].Value),
                    y: int.Parse(m.Groups[4].Value),
                    w: int.Parse(m.Groups[1].Value),
                    h: int.Parse(m.Groups[2].Value)));
            }
        }

        Console.WriteLine(
            $"[VideoAnalyzer] cropdetect stderr: {stderr.Length} chars, {list.Count} sample(s) parsed (exit={exit})");
        return list;
    }

    private static readonly Regex CropWHXY = new(@"\bw:(\d+)\s+h:(\d+)\s+x:(\d+)\s+y:(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex CropFilter = new(@"\bcrop=(\d+):(\d+):(\d+):(\d+)\b", RegexOptions.Compiled);

    // Median of the crop values: picks the middle reading, so a single atypical fade
    // frame cannot drag the crop.
    // lower median of the sorted values; 0 for an empty sequence
    private static int Median(IEnumerable<int> values)
    {
        var arr = values.OrderBy(v => v).ToList();
        // Lower median: for an even count the lower of the two middle values wins, e.g. widths
        // [800, 816, 816, 820] give index 1, which is 816. The empty case never arises from
        // DetectCropAsync because it returns before calling Median when there are no samples.
        return arr.Count == 0 ? 0 : arr[(arr.Count - 1) / 2];
    }

    // Quotes a value as one command-line argument (backslashes before quotes and at the end doubled).
    private static string QuoteArgument(string value) =>
        "\"" + Regex.Replace(Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";
}

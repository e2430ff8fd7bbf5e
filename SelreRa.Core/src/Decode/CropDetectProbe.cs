using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SelreRa.Core.Common;

namespace SelreRa.Core.Decode;

/// <summary>
/// Margins are measured in pixels from each edge of the full frame to the active rect. When Success
/// is false, the sizes stay at zero.
/// </summary>
public sealed record CropDetectResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public int FullWidth { get; init; }
    public int FullHeight { get; init; }
    public int ActiveX { get; init; }
    public int ActiveY { get; init; }
    public int ActiveWidth { get; init; }
    public int ActiveHeight { get; init; }
    public int MarginTop { get; init; }
    public int MarginBottom { get; init; }
    public int MarginLeft { get; init; }
    public int MarginRight { get; init; }
    public bool IsFullFrame =>
        MarginTop == 0 && MarginBottom == 0 && MarginLeft == 0 && MarginRight == 0;
    /// <summary>Windows actually sampled.</summary>
    public int WindowsSampled { get; init; }
    /// <summary>Windows that yielded a non-degenerate crop rect.</summary>
    public int WindowsWithContent { get; init; }
}

/// <summary>
/// Deterministic, non-mutating active-picture probe.
///
/// Runs `ffmpeg -vf cropdetect ... -f null -` as read-only introspection to decide whether the clip has
/// black bars and to report the active geometry (x/y/width/height). It never writes crop/resize/pad
/// filters into any encoding job.
///
/// Output format (ffmpeg prints repeated `crop=W:H:X:Y` lines on stderr; the LAST one is the steady-state value):
///   [Parsed_cropdetect_0 @ ...] crop=1920:800:0:140
/// </summary>
public static class CropDetectProbe
{
    private static readonly Regex CropRegex = new(@"crop=(\d+):(\d+):(\d+):(\d+)", RegexOptions.Compiled);

    /// <summary>
    /// Parse the final steady-state crop line from ffmpeg cropdetect stderr (LAST match wins).
    /// Returns null when no well-formed `crop=W:H:X:Y` line is present.
    /// </summary>
    public static (int W, int H, int X, int Y)? ParseCrop(string? stderrText)
    {
        if (string.IsNullOrEmpty(stderrText)) return null;
        (int, int, int, int)? last = null;
        // The last match is kept because cropdetect keeps printing lines as it sees frames, and
        // the final line is the settled value.
        foreach (Match m in CropRegex.Matches(stderrText))
        {
            int w = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            int h = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            int x = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            int y = int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture);
            // Zero-size matches are skipped, so a clip where every line is degenerate parses to
            // null and counts as a window without content.
            if (w <= 0 || h <= 0) continue; // degenerate rect == nothing-to-crop, not real geometry
            last = (w, h, x, y);
        }
        return last;
    }

    /// <summary>
    /// Take the bounding box of all per-window crops. If no crop was reported, returns a full-frame rect.
    /// An unknown width/height is reported as failure so callers never treat the value as real.
    /// </summary>
    public static CropDetectResult Union(
        IReadOnlyList<(int W, int H, int X, int Y)> crops,
        int fullW,
        int fullH,
        int windowsSampled)
    {
        if (fullW <= 0 || fullH <= 0)
        {
            return new CropDetectResult
            {
                Success = false,
                Error = "Full frame dimensions unknown.",
                WindowsSampled = windowsSampled,
            };
        }

        // An empty list also covers the case where some windows failed and the rest had no
        // content; DetectAsync reports a probe whose windows all failed as a failure instead.
        // WindowsWithContent 0 is the only way to tell.
        if (crops.Count == 0)
        {
            // No bars detected anywhere: full-frame, zero margins.
            return new CropDetectResult
            {
                Success = true,
                FullWidth = fullW,
                FullHeight = fullH,
                ActiveX = 0,
                ActiveY = 0,
                ActiveWidth = fullW,
                ActiveHeight = fullH,
                MarginTop = 0,
                MarginBottom = 0,
                MarginLeft = 0,
                MarginRight = 0,
                WindowsSampled = windowsSampled,
                WindowsWithContent = 0,
            };
        }

        // The sentinels make the first crop set all four edges. The loop only runs when crops is
        // not empty, so the sentinels never reach the result.
        int unionX = int.MaxValue;
        int unionY = int.MaxValue;
        int unionRight = int.MinValue;
        int unionBottom = int.MinValue;

        foreach ((int w, int h, int x, int y) in crops)
        {
            if (x < unionX) unionX = x;
            if (y < unionY) unionY = y;
            // The right and bottom edges are exclusive (x + w). For crop=1920:800:0:140 on
            // 1920x1080, bottom is 940, so the bottom margin is 140.
            if (x + w > unionRight) unionRight = x + w;
            if (y + h > unionBottom) unionBottom = y + h;
        }

        // Clamp defensively to the true frame bounds.
        if (unionX < 0) unionX = 0;
        if (unionY < 0) unionY = 0;
        // Clamping here keeps the margins from going negative when a reported rect runs past the
        // frame given by the caller.
        if (unionRight > fullW) unionRight = fullW;
        if (unionBottom > fullH) unionBottom = fullH;

        // Math.Max keeps the size at zero when clamping leaves right at or left of x, for example
        // when x is at least fullW.
        int activeWidth = Math.Max(0, unionRight - unionX);
        int activeHeight = Math.Max(0, unionBottom - unionY);

        return new CropDetectResult
        {
            Success = true,
            FullWidth = fullW,
            FullHeight = fullH,
            ActiveX = unionX,
            ActiveY = unionY,
            ActiveWidth = activeWidth,
            ActiveHeight = activeHeight,
            MarginLeft = unionX,
            MarginTop = unionY,
            MarginRight = Math.Max(0, fullW - unionRight),
            MarginBottom = Math.Max(0, fullH - unionBottom),
            WindowsSampled = windowsSampled,
            WindowsWithContent = crops.Count,
        };
    }

    /// <summary>
    /// Read-only multi-window cropdetect introspection. Samples 3–6 windows spread between 10% and 90% of
    /// the clip (count by duration). Each window runs its own ffmpeg process.
    ///
    /// If a window's ffmpeg run throws, or its stderr has no parseable crop line, it is skipped and
    /// excluded from the union.
    /// </summary>
    public static async Task<CropDetectResult> DetectAsync(
        string filePath,
        int fullWidth,
        int fullHeight,
        double durationMs,
        string ffmpegPath,
        CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(ffmpegPath))
        {
            return new CropDetectResult { Success = false, Error = "Missing file or ffmpeg path." };
        }
        if (fullWidth <= 0 || fullHeight <= 0)
        {
            return new CropDetectResult { Success = false, Error = "Full frame dimensions unknown (need ffprobe dims first)." };
        }

        double durSec = durationMs > 0 ? durationMs / 1000.0 : 0.0;
        // Short clips: single window (whole clip is the timeline).
        List<double> positions = new();
        // For clips of 3 seconds or less there is a single window at 0, because 10–90% positions
        // would leave little room for a 1.5 s window.
        if (durSec <= 3.0)
        {
            positions.Add(0.0);
        }
        else
        {
            // Under 30 s, 3 windows; under 120 s, 5; from 120 s up, 6.
            int windows = durSec < 30 ? 3 : (durSec < 120 ? 5 : 6);
            double start = durSec * 0.10;
            double end = durSec * 0.90;
            for (int i = 0; i < windows; i++)
            {
                // Positions run evenly from 10% to 90% of the clip. For 60 s with 5 windows, the
                // step is (54-6)/4 = 12, so the starts are 6, 18, 30, 42 and 54 s. Math.Max guards
                // the divisor if the window count ever drops to 1.
                positions.Add(start + (end - start) * i / Math.Max(1, windows - 1));
            }
        }

        List<(int W, int H, int X, int Y)> crops = new();
        int failedWindows = 0;
        foreach (double pos in positions)
        {
            ct.ThrowIfCancellationRequested();
            // `-t 1.5` is a short analysis window.
            string args = $"-hide_banner -nostdin -ss {pos.ToString("0.000", CultureInfo.InvariantCulture)} " +
                          $"-t {1.5.ToString("0.0", CultureInfo.InvariantCulture)} {FfmpegInputPolicy.Inline("file")}-i {QuoteArg(filePath)} " +
                          $"-vf cropdetect=limit=24:round=2:reset=0 -an -f null -";

            try
            {
                string stderr = await RunFfmpegStderrAsync(ffmpegPath, args, ct).ConfigureAwait(false);
                var parsed = ParseCrop(stderr);
                Console.WriteLine($"[CropDetectProbe] window @{pos:0.0}s -> {(parsed is { } _parsed ? $"crop={_parsed.W}:{_parsed.H}:{_parsed.X}:{_parsed.Y}" : "(no content)")}");
                if (parsed is { } p) crops.Add(p);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CropDetectProbe] window @{pos:0.0}s ffmpeg error: {ex.GetType().Name}: {ex.Message}");
                failedWindows++;
                // Window failed — EXCLUDE it (don't count as content, don't count as no-bars). Keep going.
            }
        }

        if (failedWindows == positions.Count)
        {
            return new CropDetectResult
            {
                Success = false,
                Error = "ffmpeg cropdetect failed for every window.",
                WindowsSampled = positions.Count,
            };
        }

        // WindowsSampled counts every position tried, including windows that failed, so
        // WindowsWithContent can be lower.
        CropDetectResult result = Union(crops, fullWidth, fullHeight, positions.Count);
        Console.WriteLine($"[CropDetectProbe] {Path.GetFileName(filePath)}: full={fullWidth}x{fullHeight} " +
                          $"active={result.ActiveWidth}x{result.ActiveHeight}@{result.ActiveX},{result.ActiveY} " +
                          $"margins T/B/L/R={result.MarginTop}/{result.MarginBottom}/{result.MarginLeft}/{result.MarginRight} " +
                          $"(windows {result.WindowsWithContent}/{result.WindowsSampled})");
        return result;
    }

    /// <summary>
    /// Quotes one argument for Windows command-line parsing. Backslashes are doubled only when they
    /// come before a quote or the closing quote; other backslashes are copied as they are.
    /// </summary>
    private static string QuoteArg(string value)
    {
        var sb = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char ch in value)
        {
            if (ch == '\\') { backslashes++; continue; }
            sb.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            sb.Append(ch);
        }
        sb.Append('\\', backslashes * 2).Append('"');
        return sb.ToString();
    }

    private static async Task<string> RunFfmpegStderrAsync(string ffmpegPath, string args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            Arguments = args,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        Console.WriteLine("[CropDetectProbe] spawn: \"" + ffmpegPath + "\" " + args);

        using var proc = new Process { StartInfo = psi };
        var sb = new StringBuilder();
        // stderr is read line by line in the background. The StringBuilder is only read after
        // exit, once the output has been received.
        proc.ErrorDataReceived += (_, e) => { if (e.Data != null) sb.AppendLine(e.Data); };
        proc.Start();
        proc.BeginErrorReadLine();
        // Drain stdout so a chatty ffmpeg can't block on a full pipe (we only care about stderr).
        _ = proc.StandardOutput.ReadToEndAsync();

        // Cancelling the wait throws, but the process is not killed here.
        await proc.WaitForExitAsync(ct).ConfigureAwait(false);
        // A file ffmpeg can't open or read ends with a nonzero exit: the window failed.
        if (proc.ExitCode != 0) throw new InvalidOperationException($"ffmpeg exit {proc.ExitCode}");

        return sb.ToString();
    }
}

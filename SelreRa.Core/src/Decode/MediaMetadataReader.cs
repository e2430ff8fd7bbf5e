/*
 * Holds a description of a media stream (video rate, size, codec and audio properties) plus a
 * helper that pulls one still frame out of a file. The frame helper spawns ffmpeg to write a
 * single PNG frame to its stdout, buffers that output and decodes it with SkiaSharp. It then
 * copies the pixels into a tightly packed four-bytes-per-pixel array for a RaldenixImage. Any
 * failure is logged to the console and returns null, except cancellation, which propagates.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelreRa.Core.Common;

namespace SelreRa.Core.Decode;

/// <summary>
/// Immutable init-only record; string properties default to empty and pixel aspect ratio to 1.0 so
/// unset values stay usable.
/// </summary>
public sealed record SessionInfo
{
    public string FilePath { get; init; } = "";
    public double Fps { get; init; }
    public double AvgFps { get; init; }
    public int FpsNum { get; init; }
    public int FpsDen { get; init; }
    public long DurationMs { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public double PixelAspectRatio { get; init; } = 1.0;
    public string Codec { get; init; } = "";
    public bool HasAudio { get; init; }
    public int BitRateKbps { get; init; }
    public long FrameCount { get; init; }
    public string ContainerExtension { get; init; } = "";
    public string PixelFormat { get; init; } = "";
    public string ColorFormat { get; init; } = "";
    public long VideoFramesTotal { get; init; }
    public string AudioCodec { get; init; } = "";
    public int AudioChannels { get; init; }
    public string AudioChannelLayout { get; init; } = "";
    public int AudioSampleRate { get; init; }
    public string AudioSampleFormat { get; init; } = "";
    public int AudioBitDepth { get; init; }
    public int AudioBitRateKbps { get; init; }

    /// <summary>
    /// Frame length from the rational rate, e.g. FpsNum 30000 and FpsDen 1001 give 1001*1000/30000
    /// ≈ 33.37 ms; a non-positive numerator yields 0 rather than dividing by zero.
    /// </summary>
    public double FrameDurationMs => FpsNum > 0 ? (FpsDen * 1000.0 / FpsNum) : 0;
    public bool CanPlay => DurationMs > 0 && Fps > 0;
}

public static class SingleFrameProbe
{
    /// <summary>Decodes one PNG frame from <paramref name="filePath"/> at <paramref name="positionMs"/> via ffmpeg stdout pipe. Returns null on any error.</summary>
    public static async Task<SelreRa.Core.Imaging.RaldenixImage?> DecodeFrameAtAsync(
        string filePath, double positionMs, string ffmpegPath, CancellationToken ct = default)
    {
        // Two-step seek: a coarse -ss before the input, then an accurate -ss after it.
        if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(ffmpegPath))
        {
            Console.WriteLine("[SingleFrameProbe] missing file or ffmpeg path; no frame decoded.");
            return null;
        }
        // Example: positionMs 10000 gives sec 10, coarse 4, fine 6; positionMs 3000 gives coarse
        // 0, fine 3; negative positions clamp to 0.
        double sec = Math.Max(0, positionMs / 1000.0);
        double coarse = Math.Max(0, sec - 6.0);
        double fine = sec - coarse;
        // The path sits inside double quotes in the argument string, so embedded quotes are
        // backslash-escaped.
        string safePath = filePath.Replace("\"", "\\\"");
        // Output options ask for exactly one video frame, no audio, encoded as rgb24 PNG and
        // streamed to stdout ("-").
        string args = $"-hide_banner -nostdin -ss {coarse.ToString("0.000", CultureInfo.InvariantCulture)} {FfmpegInputPolicy.Inline("file")}" +
                      $"-i \"{safePath}\" -ss {fine.ToString("0.000", CultureInfo.InvariantCulture)} " +
                      $"-frames:v 1 -an -c:v png -pix_fmt rgb24 -f image2pipe -";
        var psi = new ProcessStartInfo
        {
            FileName = ffmpegPath, Arguments = args,
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        Console.WriteLine($"[SingleFrameProbe] spawn: \"{ffmpegPath}\" {args}");
        using var proc = new Process { StartInfo = psi };
        var errSb = new System.Text.StringBuilder();
        // Stderr is gathered line by line for the failure messages; a null Data marks the end of
        // the stream.
        proc.ErrorDataReceived += (_, e) => { if (e.Data != null) errSb.AppendLine(e.Data); };
        try
        {
            proc.Start();
        }
        catch (Exception ex)
        {
            // ffmpeg missing or not startable → spawn fails. Visible diagnostic instead of silent null.
            Console.WriteLine($"[SingleFrameProbe] ffmpeg spawn failed: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
        // Draining stderr concurrently keeps ffmpeg from blocking on a full stderr pipe while
        // stdout is being copied.
        proc.BeginErrorReadLine();
        using var ms = new MemoryStream();
        try
        {
            // Stdout is read to its end before waiting for exit, so the whole PNG is buffered.
            await proc.StandardOutput.BaseStream.CopyToAsync(ms, ct).ConfigureAwait(false);
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Console.WriteLine($"[SingleFrameProbe] read/await failed: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
        // Empty stdout means ffmpeg wrote no frame; the exit code and stderr tail are logged
        // instead.
        if (ms.Length == 0)
        {
            Console.WriteLine($"[SingleFrameProbe] no frame decoded at {sec:0.000}s (exit={SafeExit(proc)}); " +
                              $"stderr tail: {Tail(errSb.ToString())}");
            return null;
        }
        try
        {
            using var bmp = SkiaSharp.SKBitmap.Decode(ms.ToArray());
            if (bmp is null)
            {
                Console.WriteLine($"[SingleFrameProbe] PNG decode failed at {sec:0.000}s: SKBitmap.Decode returned null; " +
                                  $"stderr tail: {Tail(errSb.ToString())}");
                return null;
            }
            // Force BGRA8888 when the decoded bitmap has another color type.
            SkiaSharp.SKBitmap working = bmp;
            // Only the converted copy is disposed in the finally below; the original bitmap is
            // released by its using.
            SkiaSharp.SKBitmap? converted = null;
            if (bmp.ColorType != SkiaSharp.SKColorType.Bgra8888)
            {
                converted = bmp.Copy(SkiaSharp.SKColorType.Bgra8888);
                if (converted is null)
                {
                    Console.WriteLine($"[SingleFrameProbe] PNG decode failed: cannot convert {bmp.ColorType} to Bgra8888");
                    return null;
                }
                working = converted;
            }
            try
            {
                int w = working.Width, h = working.Height;
                if (w <= 0 || h <= 0) { Console.WriteLine($"[SingleFrameProbe] PNG decode produced empty dimensions {w}x{h}"); return null; }
                // RowBytes can exceed w*4 because of row padding, so each row is copied
                // separately, e.g. w=3 with RowBytes 16 copies 12 bytes per row to destination
                // offset row*12.
                var rgba = new byte[w * h * 4];
                nint src = working.GetPixels();
                int rowBytes = working.RowBytes;
                for (int row = 0; row < h; row++)
                    System.Runtime.InteropServices.Marshal.Copy(src + row * rowBytes, rgba, row * w * 4, w * 4);
                return new SelreRa.Core.Imaging.RaldenixImage(w, h, rgba);
            }
            finally { converted?.Dispose(); }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SingleFrameProbe] PNG decode failed: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// ExitCode throws when the process has not exited or its state is unavailable; -1 is reported
    /// then.
    /// </summary>
    private static int SafeExit(Process p) { try { return p.ExitCode; } catch { return -1; } }
    /// <summary>
    /// Trims the text and keeps at most the last n characters, e.g. a 300-character log becomes
    /// "..." plus its final 240; empty input shows "(empty)".
    /// </summary>
    private static string Tail(string s, int n = 240)
    {
        if (string.IsNullOrEmpty(s)) return "(empty)";
        s = s.Trim();
        return s.Length <= n ? s : "..." + s[^n..];
    }
}

/// <summary>
/// Pairs a frame index with its timecode text.
/// </summary>
public sealed record TimecodeSample(long Frame, string Timecode);

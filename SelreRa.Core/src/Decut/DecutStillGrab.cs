using System.Diagnostics;
using System.Globalization;
using SelreRa.Core.Common;

namespace SelreRa.Core.Decut;

/// <summary>
/// One frame of a clip as PNG, by frame number. ffmpeg is asked to seek half a
/// frame before the frame's start (frame 0 seeks to zero) and to write the first
/// decoded frame as PNG to its standard output. Returns null when ffmpeg cannot
/// be run or writes no PNG.
/// </summary>
public static class DecutStillGrab
{
    public static async Task<byte[]?> GrabPngAsync(string videoPath, long frameIndex, double fps, int width = 640, string? ffmpegPath = null, CancellationToken ct = default)
    {
        // Seeks half a frame early so rounding lands on the requested frame. At 25 fps, frame 10
        // seeks to 0.38 s. An fps below 1 is treated as 1.
        double seconds = frameIndex <= 0 ? 0 : (frameIndex - 0.5) / Math.Max(1, fps);
        var psi = new ProcessStartInfo(ffmpegPath ?? "ffmpeg")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        var args = new List<string> { "-v", "error", "-nostdin" };
        // Input options must come before -i to apply to the input file.
        args.AddRange(FfmpegInputPolicy.Args("file"));
        args.AddRange([
            "-ss", seconds.ToString("F6", CultureInfo.InvariantCulture),
            "-i", videoPath,
            "-vframes", "1",
            "-vf", $"scale={width.ToString(CultureInfo.InvariantCulture)}:-2",
            "-f", "image2pipe", "-c:v", "png", "pipe:1"
        ]);
        foreach (var a in args) psi.ArgumentList.Add(a);

        try
        {
            using var p = Process.Start(psi)!;
            // Stderr is drained in the background so a full error pipe cannot stall ffmpeg while
            // stdout is being read.
            _ = p.StandardError.ReadToEndAsync();
            using var ms = new MemoryStream();
            await p.StandardOutput.BaseStream.CopyToAsync(ms, ct).ConfigureAwait(false);
            await p.WaitForExitAsync(ct).ConfigureAwait(false);
            // Accepts output only if longer than 8 bytes and its second byte is 'P', as in a PNG
            // signature. Anything else returns null.
            return ms.Length > 8 && ms.ToArray()[1] == (byte)'P' ? ms.ToArray() : null;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            return null;
        }
    }
}

using System.Diagnostics;
using SelreRa.Core.Common;

namespace SelreRa.Core.Decut;

/// <summary>
/// One frame of a clip as 320×180 gray bytes, the size the boundary SSIM check scores at. The seek
/// lands half a frame before the frame's start (frame 0 seeks to zero). Null when ffmpeg cannot be
/// run or gives no whole frame.
/// </summary>
public static class DecutBoundaryFrames
{
    public const int Width = 320;
    public const int Height = 180;

    public static async Task<byte[]?> GrabAsync(string videoPath, long frame, double fps, string? pixFmt,
        string? ffmpegPath = null, CancellationToken ct = default)
    {
        double seconds = frame <= 0 ? 0 : (frame - 0.5) / Math.Max(1, fps);
        var psi = new ProcessStartInfo(FfmpegLocator.ResolveFfmpeg(ffmpegPath))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in DecutFrameExtractor.BuildFrameAtArgs(videoPath, seconds, Width, Height, pixFmt))
            psi.ArgumentList.Add(a);
        try
        {
            using var p = Process.Start(psi)!;
            _ = p.StandardError.ReadToEndAsync();
            using var ms = new MemoryStream();
            await p.StandardOutput.BaseStream.CopyToAsync(ms, ct).ConfigureAwait(false);
            await p.WaitForExitAsync(ct).ConfigureAwait(false);
            return ms.Length >= Width * Height ? ms.ToArray()[..(Width * Height)] : null;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            return null;
        }
    }
}

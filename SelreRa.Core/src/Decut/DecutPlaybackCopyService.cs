/*
 * Keeps re-encoded playback copies of source videos under one root folder, each stored as an mp4
 * plus a JSON sidecar named from a stamp of the source's path, size and modification time. Find
 * reports a copy only when both files exist and the sidecar still matches the current stamp and
 * recipe 1. CreateAsync reuses such a copy or runs ffmpeg into a uniquely named part file, reports
 * progress from its output, probes the result with ffprobe and keeps it only if the frame count
 * matches. Remove, Stats and Clear work on files under the same root.
 */
using System.Text;
using System.Text.Json;
using SelreRa.Core.Common;

namespace SelreRa.Core.Decut;

/// <summary>
/// Keeps the playback copies in their own folder, next to a small JSON file that
/// records which source file and recipe each copy was made from.
/// </summary>
public sealed class DecutPlaybackCopyService
{
    private readonly string _root, _ffmpeg, _ffprobe;

    public DecutPlaybackCopyService(string root, string? ffmpegPath = null, string? ffprobePath = null)
    {
        _root = root;
        // The folder is created up front, so Stats and Clear can enumerate it even before any copy
        // exists.
        Directory.CreateDirectory(root);
        _ffmpeg = FfmpegLocator.ResolveFfmpeg(ffmpegPath);
        _ffprobe = FfmpegLocator.ResolveFfprobe(ffprobePath);
    }

    /// <summary>
    /// Shared stem for the mp4, the sidecar and the part files of one source; only the extension
    /// differs.
    /// </summary>
    private string Base(DecutFileStamp s) => Path.Combine(_root, DecutPlaybackCopy.Key(s));

    public DecutCopyInfo? Find(string sourcePath)
    {
        DecutFileStamp stamp = DecutFileStamp.Of(sourcePath);
        string video = Base(stamp) + ".mp4", meta = Base(stamp) + ".json";
        try
        {
            if (!File.Exists(video) || !File.Exists(meta))
                return null;
            Sidecar? s = JsonSerializer.Deserialize<Sidecar>(File.ReadAllText(meta));
            // A changed size, modification time, path (compared case-sensitively) or a recipe
            // other than 1 makes the copy stale; it is ignored here, not deleted.
            if (s == null || s.Recipe != 1 ||
                s.SourceSize != stamp.Size || s.SourceMtimeTicks != stamp.MtimeTicks ||
                !string.Equals(s.SourcePath, stamp.Path, StringComparison.Ordinal))
                return null;
            return new DecutCopyInfo(video, stamp.Path, s.Frames, s.Fps, s.Width, s.Height,
                new FileInfo(video).Length);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Unreadable or malformed files count as no copy rather than an error for the caller.
            return null;
        }
    }

    /// <summary>libx264 where ffmpeg has it, otherwise h264_videotoolbox.</summary>
    private async Task<string> EncoderAsync(CancellationToken ct)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(_ffmpeg, "-hide_banner -encoders")
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        using var p = System.Diagnostics.Process.Start(psi)!;
        string outText = await p.StandardOutput.ReadToEndAsync(ct).ConfigureAwait(false);
        await p.WaitForExitAsync(ct).ConfigureAwait(false);
        // The spaces on both sides require a whole token, so a line listing only libx264rgb would
        // not match.
        return outText.Contains(" libx264 ", StringComparison.Ordinal)
            ? "libx264" : "h264_videotoolbox";
    }

    /// <summary>
    /// Write to a part file and rename only after the frame count checks out.
    /// </summary>
    public async Task<DecutCopyInfo> CreateAsync(string sourcePath, ClipInfo source, string pixFmt,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        DecutFileStamp stamp = DecutFileStamp.Of(sourcePath);
        DecutCopyInfo? existing = Find(sourcePath);
        if (existing != null)
            return existing;
        // The encoder list is queried again by a separate ffmpeg run on every creation.
        string encoder = await EncoderAsync(ct).ConfigureAwait(false);
        string video = Base(stamp) + ".mp4";
        // The random eight-character suffix keeps two concurrent creations for the same source
        // from writing the same part file.
        string part = Base(stamp) + "." + Guid.NewGuid().ToString("N")[..8] + ".part.mp4";
        var psi = new System.Diagnostics.ProcessStartInfo(_ffmpeg)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            RedirectStandardInput = true, UseShellExecute = false, CreateNoWindow = true,
        };
        foreach (string a in DecutPlaybackCopy.BuildArgs(sourcePath, part,
                     source.Width, source.Height, pixFmt, encoder))
            psi.ArgumentList.Add(a);
        using var proc = new System.Diagnostics.Process { StartInfo = psi };
        var err = new StringBuilder();
        proc.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null)
                return;
            // The handler runs on another thread, hence the lock; once the text passes 3000
            // characters the oldest 1500 are dropped, so only the tail reaches the error message.
            lock (err)
            {
                err.AppendLine(e.Data);
                if (err.Length > 3000) err.Remove(0, 1500);
            }
        };
        proc.Start();
        // Closing stdin at once gives ffmpeg end of input should it try to read from it.
        proc.StandardInput.Close();
        proc.BeginErrorReadLine();
        // On cancellation ffmpeg and its children are killed.
        using var _kill = ct.Register(() => { try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { } });
        try
        {
            string? line;
            while ((line = await proc.StandardOutput.ReadLineAsync().ConfigureAwait(false)) != null)
            {
                // Only lines that ParseProgress turns into a value are forwarded to the progress
                // callback.
                var t = DecutPlaybackCopy.ParseProgress(line, source.Duration);
                if (t.HasValue) progress?.Report(t.Value);
            }
            await proc.WaitForExitAsync().ConfigureAwait(false);
            // A kill on cancellation also leaves a nonzero exit code; checking the token first
            // raises cancellation instead of the ffmpeg error.
            ct.ThrowIfCancellationRequested();
            if (proc.ExitCode != 0 || !File.Exists(part))
                throw new InvalidOperationException(
                    $"The playback copy could not be made (ffmpeg exit {proc.ExitCode}): {err.ToString().Trim()}");
            DecutProbe probe = await DecutFrameExtractor.ProbeAsync(part, _ffprobe, ct).ConfigureAwait(false);
            if (probe.FrameCount != source.FrameCount)
                throw new InvalidOperationException(
                    $"The playback copy has {probe.FrameCount} frames but the clip has {source.FrameCount}; " +
                    "it would not line up, so it was not kept.");
            // Overwriting replaces an mp4 left behind with a stale sidecar; the sidecar is written
            // after the move, so a fresh video whose new sidecar was not written is not found by
            // Find.
            File.Move(part, video, overwrite: true);
            var s = new Sidecar(stamp.Path, stamp.Size, stamp.MtimeTicks, 1,
                probe.FrameCount, probe.Fps, probe.Width, probe.Height,
                DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
            File.WriteAllText(Base(stamp) + ".json", JsonSerializer.Serialize(s));
            progress?.Report(1.0);
            return new DecutCopyInfo(video, stamp.Path, probe.FrameCount, probe.Fps,
                probe.Width, probe.Height, new FileInfo(video).Length);
        }
        finally
        {
            // Runs on success too, but by then the part file has been moved away; on any failure
            // the half-made file is removed.
            try { if (File.Exists(part)) File.Delete(part); } catch { }
        }
    }

    public void Remove(string sourcePath)
    {
        DecutFileStamp s = DecutFileStamp.Of(sourcePath);
        // Each file is deleted separately, so a failure on the video still lets the sidecar go.
        foreach (string f in new[] { Base(s) + ".mp4", Base(s) + ".json" })
            try { File.Delete(f); } catch { }
    }

    /// <summary>Count and bytes, video files only; part files are someone's copy in progress.</summary>
    public (int Count, long Bytes) Stats()
    {
        var files = Directory.EnumerateFiles(_root, "*.mp4")
            .Where(f => !f.EndsWith(".part.mp4", StringComparison.Ordinal))
            .Select(f => new FileInfo(f)).ToList();
        return (files.Count, files.Sum(f => f.Length));
    }

    public void Clear()
    {
        // Deletes everything in the root, sidecars and part files of copies still being made
        // included.
        foreach (string f in Directory.EnumerateFiles(_root))
            try { File.Delete(f); } catch { }
    }

    /// <summary>
    /// Recipe is compared with 1 in Find; CreatedUtc is written in round-trip format but never read
    /// back here.
    /// </summary>
    private sealed record Sidecar(string SourcePath, long SourceSize, long SourceMtimeTicks,
        int Recipe, long Frames, double Fps, int Width, int Height, string CreatedUtc);
}

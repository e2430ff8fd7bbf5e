using System.Diagnostics;
using SelreRa.Core.Common;

namespace SelreRa.Core.Prep;

/// <summary>The ffmpeg the extraction runs, and what it can encode and decode.</summary>
public static class PrepToolchain
{
    public static (string Path, bool Bundled) ResolveFfmpeg()
    {
        var path = FfmpegLocator.ResolveFfmpeg();
        return (path, FfmpegLocator.IsBundledTool(path));
    }

    /// <summary>Asks ffmpeg for its encoders and decoders. An ffmpeg that cannot be started gives a
    /// report that refuses every job.</summary>
    public static async Task<PrepToolchainReport> ProbeAsync(string ffmpegPath, CancellationToken ct = default)
    {
        var encoders = await ListAsync(ffmpegPath, "-encoders", ct);
        var decoders = await ListAsync(ffmpegPath, "-decoders", ct);
        return new PrepToolchainReport(ffmpegPath, encoders is not null, encoders ?? new HashSet<string>(), decoders ?? new HashSet<string>());
    }

    private static async Task<HashSet<string>?> ListAsync(string ffmpegPath, string what, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(ffmpegPath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.ArgumentList.Add("-hide_banner");
        psi.ArgumentList.Add(what);
        Process? p;
        try { p = Process.Start(psi); }
        catch (System.ComponentModel.Win32Exception) { return null; }
        if (p is null) return null;
        using (p)
        {
            using var reg = ct.Register(() => { try { p.Kill(entireProcessTree: true); } catch { } });
            var stdout = p.StandardOutput.ReadToEndAsync(ct);
            var stderr = p.StandardError.ReadToEndAsync(ct);
            await p.WaitForExitAsync(ct);
            var text = await stdout;
            await stderr;
            if (p.ExitCode != 0) return null;
            // Lines read " V....D png   PNG (Portable Network Graphics) image": flags, then the name.
            var names = new HashSet<string>(StringComparer.Ordinal);
            var listing = false;
            foreach (var line in text.Split('\n'))
            {
                var t = line.Trim();
                if (t.StartsWith("------", StringComparison.Ordinal)) { listing = true; continue; }
                if (!listing) continue;
                var parts = t.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2) names.Add(parts[1]);
            }
            return names;
        }
    }
}

public sealed record PrepToolchainReport(
    string FfmpegPath, bool Runs, IReadOnlySet<string> Encoders, IReadOnlySet<string> Decoders)
{
    /// <summary>Why this ffmpeg cannot run a job writing the given stills from the given source
    /// codec, or null when it can.</summary>
    public string? Refusal(PrepStillFormat format, string? sourceCodec)
    {
        if (!Runs) return $"ffmpeg could not be run ({FfmpegPath}).";
        var encoder = format == PrepStillFormat.Jpg ? "mjpeg" : "png";
        if (!Encoders.Contains(encoder))
            return $"This ffmpeg has no {encoder} encoder, so it cannot write {format} stills.";
        if (!string.IsNullOrWhiteSpace(sourceCodec) && !Decoders.Contains(sourceCodec))
            return $"This ffmpeg cannot decode the source's codec ({sourceCodec}).";
        return null;
    }
}

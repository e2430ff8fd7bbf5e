using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SelreRa.Core.Common;
using SelreRa.Core.Licensing;

namespace SelreRa.Core.Decut;

/// <summary>
/// Writes a conformed <see cref="ConformTimeline"/> as an AAF.
/// <para>The work is delegated to a small Python helper (write_aaf.py) built on pyaaf2. The helper reads a JSON request and writes the AAF.</para>
/// </summary>
public static class DecutAafWriter
{
    /// <summary>The packaged helper's Python, or null. Searched in this order: the SELRERA_AAF_PYTHON override, then beside the application.</summary>
    public static string? FindPython()
    {
        string? over = Environment.GetEnvironmentVariable("SELRERA_AAF_PYTHON");
        if (!string.IsNullOrWhiteSpace(over) && File.Exists(over)) return over;
        string beside = Path.Combine(AppContext.BaseDirectory, "aaf-helper", "python", "bin", "python3");
        return File.Exists(beside) ? beside : null;
    }

    /// <summary>True when the AAF helper can run.</summary>
    public static bool Available => FindPython() != null;

    /// <summary>Runs ffprobe on one file and returns its streams and format as JSON, so the AAF can describe the media.</summary>
    private static async Task<JsonNode> ProbeAsync(string file, string? ffprobe, CancellationToken ct)
    {
        ProcessStartInfo psi = new(Common.FfmpegLocator.ResolveFfprobe(ffprobe)) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (string a in new[] { "-v", "quiet", "-print_format", "json", "-show_streams", "-show_format" })
            psi.ArgumentList.Add(a);
        foreach (string a in FfmpegInputPolicy.Args("file")) psi.ArgumentList.Add(a);
        psi.ArgumentList.Add(file);
        using Process p = new() { StartInfo = psi };
        p.Start();
        // ffprobe never needs stdin; closing it at once keeps the probe from waiting on input that
        // will not come.
        p.StandardInput.Close();
        // Stderr is drained alongside stdout so neither pipe can fill and stall ffprobe before it
        // exits.
        Task<string> err = p.StandardError.ReadToEndAsync(ct);
        string json = await p.StandardOutput.ReadToEndAsync(ct).ConfigureAwait(false);
        await p.WaitForExitAsync(ct).ConfigureAwait(false);
        await err.ConfigureAwait(false);
        if (p.ExitCode != 0) throw new InvalidOperationException($"ffprobe could not read {Path.GetFileName(file)}.");
        return JsonNode.Parse(json)!;
    }

    /// <summary>Writes the AAF to <paramref name="outPath"/>, then re-reads it and checks every picture clip came back on the right span and source before the file is allowed to stand. A file that fails verification is not saved and the method throws.</summary>
    public static async Task WriteAsync(ConformTimeline t, string outPath, string? ffprobe = null, CancellationToken ct = default)
    {
        LicenseSecret.Require("License invalid — cannot export the conformed timeline.");
        string py = FindPython() ?? throw new InvalidOperationException("AAF writing needs the AAF helper (a Python with pyaaf2), which is not installed with this build.");
        if (t.Clips.Count == 0) throw new InvalidOperationException("The timeline has no clips to write.");
        // One entry per distinct file; clips refer to it by index.
        List<string> files = t.Clips.Select(c => c.SourcePath).Distinct(StringComparer.Ordinal).ToList();
        JsonArray fileNodes = new();
        foreach (string f in files)
            fileNodes.Add(new JsonObject { ["path"] = Path.GetFullPath(f), ["probe"] = await ProbeAsync(f, ffprobe, ct).ConfigureAwait(false) });
        // Rate reports whether the frame rate is an NTSC one; then the AAF gets num*1000/1001, so
        // 30 with ntsc set is written as 30000/1001.
        var (num, ntsc) = DecutConformFormats.Rate(t.Fps);
        JsonObject req = new()
        {
            ["title"] = t.Title,
            ["fps"] = new JsonObject { ["num"] = ntsc ? num * 1000 : num, ["den"] = ntsc ? 1001 : 1 },
            ["frames"] = t.Frames,
            ["files"] = fileNodes,
            ["clips"] = new JsonArray(t.Clips.Select(c => (JsonNode)new JsonObject
            {
                // The file index points into the distinct list built above, so clips sharing a
                // source share one file entry and one probe.
                ["start"] = c.RecordStart, ["end"] = c.RecordEnd, ["file"] = files.IndexOf(c.SourcePath), ["in"] = c.SourceIn, ["out"] = c.SourceOut,
            }).ToArray()),
        };

        // Each export gets its own scratch folder, so concurrent exports never share the script,
        // request or output file, and the finally block can delete it whole.
        string dir = Path.Combine(Path.GetTempPath(), "fp-aaf-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        try
        {
            string script = Path.Combine(dir, "write_aaf.py");
            using (Stream s = typeof(DecutAafWriter).Assembly.GetManifestResourceStream("SelreRa.Core.Decut.write_aaf.py")
                              ?? throw new InvalidOperationException("The AAF helper script is missing from this build."))
            using (FileStream fs = File.Create(script))
                await s.CopyToAsync(fs, ct).ConfigureAwait(false);
            string reqPath = Path.Combine(dir, "request.json");
            await System.IO.File.WriteAllTextAsync(reqPath, req.ToJsonString(), ct).ConfigureAwait(false);
            string tmpOut = Path.Combine(dir, "out.aaf");

            ProcessStartInfo psi = new(py) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            // -I: isolated mode — no PYTHONPATH, no user site-packages. The helper must run against the pyaaf2 copy packaged beside it and nothing else.
            foreach (string a in new[] { "-I", script, reqPath, tmpOut }) psi.ArgumentList.Add(a);
            using Process p = new() { StartInfo = psi };
            p.Start();
            Task<string> err = p.StandardError.ReadToEndAsync(ct);
            Task<string> outp = p.StandardOutput.ReadToEndAsync(ct);
            await p.WaitForExitAsync(ct).ConfigureAwait(false);
            string stderr = await err.ConfigureAwait(false);
            await outp.ConfigureAwait(false);
            // Exit code 3 means the helper wrote a JSON list of files it could not link to stderr;
            // any other failure shows only the last stderr line.
            if (p.ExitCode == 3)
                throw new InvalidOperationException("Some files cannot be linked in an AAF: " + string.Join("; ", ParseErrors(stderr)));
            if (p.ExitCode != 0 || !File.Exists(tmpOut))
                throw new InvalidOperationException("The AAF helper failed" + (stderr.Length > 0 ? ": " + stderr.Trim().Split('\n').Last() : "."));

            // READ-BACK VERIFY. Nothing is published until the written file parses cleanly and every picture clip comes back on the right span and source.
            Verify(t, tmpOut);

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath))!);
            // The AAF is moved into place only after Verify passes, so a failed write never
            // replaces an existing file at outPath.
            File.Move(tmpOut, outPath, overwrite: true);
        }
        finally { try { Directory.Delete(dir, recursive: true); } catch (IOException) { } }
    }

    private static IEnumerable<string> ParseErrors(string json)
    {
        try
        {
            return JsonDocument.Parse(json).RootElement
                .EnumerateArray()
                .Select(x => Path.GetFileName(x.GetProperty("file").GetString()!) + " (" + x.GetProperty("reason").GetString() + ")")
                .ToList();
        }
        catch (JsonException)
        {
            // When stderr is not the expected JSON array, its raw text becomes the single reported
            // error.
            return new[] { json.Trim() };
        }
    }

    /// <summary>Re-reads the written AAF with DecutAafReader and checks it describes the intended timeline: one composition, the same picture-clip count, and for each Nth clip the same record start, the same span, the same source start, and a source that resolves to the intended file.</summary>
    internal static void Verify(ConformTimeline t, string aafPath)
    {
        AafRead read = DecutAafReader.Read(aafPath);
        if (read.Compositions.Count != 1)
            throw new InvalidOperationException("The written AAF does not hold exactly one composition.");
        // Picture clips are matched to timeline clips by position after sorting on record start,
        // so the timeline clips must already be in record order for the comparison to line up.
        List<AafClip> pic = read.Compositions[0].Clips.Where(c => c.Track.StartsWith('V')).OrderBy(c => c.RecordStart).ToList();
        if (pic.Count != t.Clips.Count)
            throw new InvalidOperationException($"The written AAF holds {pic.Count} picture clips, not {t.Clips.Count}.");
        for (int i = 0; i < pic.Count; i++)
        {
            ConformTimelineClip c = t.Clips[i];
            AafClip got = pic[i];
            // A clip with no URL gives a null path, which never equals a full source path and so
            // fails the check.
            string? gotPath = got.Url == null ? null : DecutTimelineReader.FromUrl(got.Url);
            if (got.RecordStart != c.RecordStart || got.Length != c.RecordEnd - c.RecordStart
                || got.SourceStart != c.SourceIn
                || gotPath != Path.GetFullPath(c.SourcePath))
                throw new InvalidOperationException($"The written AAF does not match the timeline at clip {i + 1} ({Path.GetFileName(c.SourcePath)}); it was not saved.");
        }
    }
}

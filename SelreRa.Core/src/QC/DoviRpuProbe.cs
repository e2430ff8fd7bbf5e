/*
 * Extracts a Dolby Vision RPU into a uniquely named temp file by piping the HEVC stream into
 * `dovi_tool extract-rpu`. It then runs `dovi_tool info --summary` on that file and parses the
 * text into a `DoviRpuSummary`. `ProbeAsync` does the process work and returns null on a nonzero
 * exit, a missing RPU file or a summary without data. `Parse` only scans text, so it can also be
 * called on saved output. The temp file is deleted in the `finally`, so cancellation and
 * exceptions also remove it.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using SelreRa.Core.Decode;

namespace SelreRa.Core.QC;

/// <summary>
/// Reads a Dolby Vision stream's RPU with dovi_tool: the RPU is extracted from the HEVC
/// stream ffmpeg pulls out, then <c>dovi_tool info --summary</c> is parsed into a
/// <see cref="DoviRpuSummary"/>. Null when the tool fails or finds no RPU.
/// </summary>
public static class DoviRpuProbe
{
    public static async Task<DoviRpuSummary?> ProbeAsync(string mediaPath, string doviTool, string ffmpeg, CancellationToken ct)
    {
        // The GUID in "N" format is 32 hex digits, so concurrent probes write to separate files.
        var rpuPath = Path.Combine(Path.GetTempPath(), "selrera-rpu-" + Guid.NewGuid().ToString("N") + ".bin");
        try
        {
            // The frame limit passed is 0, which `Hdr10PlusProbe` documents as reading the whole
            // stream.
            var (exit, _) = await ToolPipe.HevcIntoAsync(mediaPath, ffmpeg, doviTool,
                new[] { "extract-rpu", "-", "-o", rpuPath }, 0, ct).ConfigureAwait(false);
            // Both checks are needed: a zero exit with no RPU file written still means there is
            // nothing to summarise.
            if (exit != 0 || !File.Exists(rpuPath)) return null;

            var psi = new System.Diagnostics.ProcessStartInfo(doviTool)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var a in new[] { "info", "-i", rpuPath, "--summary" }) psi.ArgumentList.Add(a);
            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc is null) return null;
            // Both output streams are read concurrently before waiting for exit, so a full pipe
            // cannot stall the tool; stderr is drained and then discarded.
            var stdout = proc.StandardOutput.ReadToEndAsync(ct);
            var stderr = proc.StandardError.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
            await stderr.ConfigureAwait(false);
            if (proc.ExitCode != 0) return null;
            var summary = Parse(await stdout.ConfigureAwait(false));
            return summary.HasData ? summary : null;
        }
        finally
        {
            // Only IO and permission errors from the delete are swallowed, so they neither replace
            // the result nor hide an exception already in flight.
            try { File.Delete(rpuPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Parses the text of <c>dovi_tool info --summary</c>.</summary>
    public static DoviRpuSummary Parse(string text)
    {
        // Re-splits the text on every call and returns the rest of the first trimmed line that
        // starts with the label, ignoring case, with leading colons and spaces stripped. For
        // example, "  Profile: 8.1" gives "8.1". It returns null when no line matches.
        string? Line(string label) => text.Split('\n')
            .Select(l => l.Trim())
            .FirstOrDefault(l => l.StartsWith(label, StringComparison.OrdinalIgnoreCase))?[label.Length..].TrimStart(':', ' ');
        // Parses the chosen group of the first regex match with the invariant culture. By default
        // it takes the first number on the line, so "Frames: 1440" gives 1440.
        static double? Num(string? s, int group = 1, string pattern = @"([0-9]+(?:\.[0-9]+)?)")
        {
            if (s is null) return null;
            var m = Regex.Match(s, pattern);
            return m.Success && double.TryParse(m.Groups[group].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
        }
        static (double? Min, double? Max) Range(string? s)
        {
            if (s is null) return (null, null);
            // Matches "min/max nits", so "0.0050/1000 nits" gives (0.005, 1000). The regex admits
            // only digits and a dot, which lets `double.Parse` run unguarded.
            var m = Regex.Match(s, @"([0-9]+(?:\.[0-9]+)?)\s*/\s*([0-9]+(?:\.[0-9]+)?)\s*nits");
            return m.Success
                ? (double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture))
                : (null, null);
        }

        var profileLine = Line("Profile");
        var dm = Line("DM version");
        var l1 = Line("RPU content light level (L1)");
        var l6 = Line("L6 metadata");
        var (mMin, mMax) = Range(Line("RPU mastering display"));
        var (l6Min, l6Max) = Range(l6);
        // Takes the CM version from the DM line, so "... CM v4.0" gives "4.0". It is null when
        // either the line or the pattern is absent.
        var cm = dm is null ? null : Regex.Match(dm, @"CM v([0-9.]+)") is { Success: true } c ? c.Groups[1].Value : null;
        // Frame and scene counts are truncated to int. The L6 MaxCLL and MaxFALL patterns accept
        // only whole numbers, while the L1 ones allow decimals. Profile keeps the first word of
        // its line.
        return new DoviRpuSummary
        {
            Frames = Num(Line("Frames")) is { } fr ? (int)fr : null,
            Profile = profileLine is null ? null : profileLine.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(),
            CmVersion = cm,
            SceneCount = Num(Line("Scene/shot count")) is { } sc ? (int)sc : null,
            RpuMasteringMinNits = mMin,
            RpuMasteringMaxNits = mMax,
            RpuL1MaxCllNits = Num(l1, 1, @"MaxCLL:\s*([0-9]+(?:\.[0-9]+)?)"),
            RpuL1MaxFallNits = Num(l1, 1, @"MaxFALL:\s*([0-9]+(?:\.[0-9]+)?)"),
            L6MaxCll = Num(l6, 1, @"MaxCLL:\s*([0-9]+)") is { } l6c ? (int)l6c : null,
            L6MaxFall = Num(l6, 1, @"MaxFALL:\s*([0-9]+)") is { } l6f ? (int)l6f : null,
            L6MasteringMinNits = l6Min,
            L6MasteringMaxNits = l6Max,
            L5Offsets = Line("L5 offsets"),
            L9MasteringPrimaries = Line("L9 MDP"),
            RawSummary = text ?? "",
        };
    }
}

using System.Diagnostics;
using System.Globalization;
using SelreRa.Core.Common;

namespace SelreRa.Core.DCP;

/// <summary>
/// Runs <c>asdcp-info</c> against an MXF to read per-asset properties from the MXF header:
/// picture size, aspect ratio, audio sampling rate / channels / bit depth, duration,
/// bit rate and whether the essence is encrypted.
/// A missing binary, a missing file, a timeout or a failed run yields null, so the caller
/// can fall back to another probe.
/// </summary>
public static class MxfProbe
{
    /// <summary>
    /// The lookup is cached for the process lifetime, including a miss, so a tool installed later
    /// is not seen until restart.
    /// </summary>
    private static string? _asdcpInfoPath;
    private static bool _asdcpInfoSearched;

    public static MxfProbeResult? Probe(string mxfPath)
    {
        if (string.IsNullOrWhiteSpace(mxfPath) || !File.Exists(mxfPath)) return null;
        var bin = ResolveAsdcpInfo();
        if (bin is null) return null;
        try
        {
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = bin,
                RedirectStandardOutput = true,
                RedirectStandardError = false,
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { "-v", "-i", "-d", "-r", "-t", "1000000", mxfPath },
            });
            if (p is null) return null;
            var stdoutTask = p.StandardOutput.ReadToEndAsync();
            // Stdout is read asynchronously so a full pipe can't block the timed wait.
            if (!p.WaitForExit(10_000))
            {
                // Killing can throw if the process already exited; either way the run counts as
                // failed.
                try { p.Kill(entireProcessTree: true); } catch { }
                return null;
            }
            // After WaitForExit returns true the stream has closed, so the pending read completes
            // promptly.
            return Parse(stdoutTask.GetAwaiter().GetResult());
        }
        catch
        {
            return null;
        }
    }

    private static string? ResolveAsdcpInfo()
    {
        // The flag and path are set without a lock, so concurrent first calls may each resolve the
        // tool.
        if (_asdcpInfoSearched) return _asdcpInfoPath;
        _asdcpInfoSearched = true;
        var r = ExternalToolLocator.Resolve(ExternalTools.AsdcpInfo);
        _asdcpInfoPath = r.Found ? r.Path : null;
        return _asdcpInfoPath;
    }

    /// <summary>Parse the labelled "Key : Value" output of `asdcp-info -v -i -d` into an
    /// <see cref="MxfProbeResult"/>. Unknown / missing keys leave their field at the zero
    /// default so the caller knows which ones to honour.</summary>
    private static MxfProbeResult Parse(string stdout)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Whole integers are taken as is; a ratio such as "48000/1" falls back to integer
        // division, so "24000/1001" gives 23. A zero denominator or unparsable value gives 0.
        int Pi(string k) { return dict.TryGetValue(k, out var v) && !string.IsNullOrEmpty(v) && int.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : (dict.TryGetValue(k, out var v2) && !string.IsNullOrEmpty(v2) && v2.IndexOf('/') is int sl && sl > 0 && int.TryParse(v2[..sl].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var a) && int.TryParse(v2[(sl + 1)..].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var b) && b > 0 ? a / b : 0); }
        // A known unit suffix is stripped once before parsing, so "250 Mb/s" reads as 250; a ratio
        // is divided in floating point; anything unreadable gives 0.
        double Pd(string k) { if (!dict.TryGetValue(k, out var v) || string.IsNullOrEmpty(v)) return 0; var t = v; foreach (var s in new[] { "Mb/s", "Mbps", "Mb", "Hz" }) { if (t.EndsWith(s, StringComparison.OrdinalIgnoreCase)) { t = t[..^s.Length].Trim(); break; } } if (double.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)) return d; var sl = t.IndexOf('/'); if (sl > 0 && double.TryParse(t[..sl].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var n) && double.TryParse(t[(sl + 1)..].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var b) && b != 0) return n / b; return 0; }
        string Ps(string k) => dict.TryGetValue(k, out var v) ? v : string.Empty;

        foreach (var raw in stdout.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            var sep = line.IndexOf(':');
            // Lines with no key before the colon or nothing after it are skipped.
            if (sep <= 0 || sep >= line.Length - 1) continue;
            // Spaces and tabs are removed from keys, so "Stored Width" is looked up as
            // "StoredWidth".
            var key = line[..sep].Trim().Replace(" ", "").Replace("\t", "");
            var val = line[(sep + 1)..].Trim();
            // A repeated key keeps its first occurrence.
            if (!dict.ContainsKey(key)) dict[key] = val;
        }

        // Only "Yes", "1" or "true" mark encryption; a missing key means not encrypted.
        bool enc = dict.TryGetValue("EncryptedEssence", out var e) && (e.Equals("Yes", StringComparison.OrdinalIgnoreCase) || e == "1" || e.Equals("true", StringComparison.OrdinalIgnoreCase));

        // When no essence type is reported, infer picture or audio from the stream properties;
        // with neither present it stays empty.
        var essenceType = Ps("EssenceType");
        if (string.IsNullOrEmpty(essenceType))
        {
            // Width wins over sampling rate, so a result with both is treated as picture.
            if (Pi("StoredWidth") > 0) essenceType = "JPEG_2000";
            else if (Pi("AudioSamplingRate") > 0) essenceType = "PCM";
        }

        return new MxfProbeResult(
            EssenceType: essenceType,
            StoredWidth: Pi("StoredWidth"),
            StoredHeight: Pi("StoredHeight"),
            AspectRatio: Ps("AspectRatio"),
            AudioSamplingRate: Pi("AudioSamplingRate"),
            ChannelCount: Pi("ChannelCount"),
            QuantizationBits: Pi("QuantizationBits"),
            ContainerDuration: Pi("ContainerDuration"),
            MaxBitRateMbs: Pd("MaxBitRate") > 0 ? Pd("MaxBitRate") : Pd("BitRate"),
            EncryptedEssence: enc);
    }
}

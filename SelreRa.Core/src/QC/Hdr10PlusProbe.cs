using System.Text.Json;

namespace SelreRa.Core.QC;

/// <summary>What hdr10plus_tool reads of a stream's SMPTE ST 2094-40 dynamic metadata.</summary>
public sealed record Hdr10PlusSummary(string Profile, int FrameCount, int SceneCount, int? PeakMaxScl, double? AvgAverageRgb)
{
    public bool HasData => FrameCount > 0;
}

/// <summary>
/// Reads HDR10+ dynamic metadata with hdr10plus_tool: the HEVC stream ffmpeg pulls out is
/// handed to <c>hdr10plus_tool extract</c>, and its JSON is summarised. Null when the tool
/// fails or the stream carries none.
/// </summary>
public static class Hdr10PlusProbe
{
    /// <param name="frameLimit">Frames to read; 0 reads the whole stream.</param>
    public static async Task<Hdr10PlusSummary?> ProbeAsync(string mediaPath, string tool, string ffmpeg, int frameLimit, CancellationToken ct)
    {
        var jsonPath = Path.Combine(Path.GetTempPath(), "selrera-hdr10plus-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            var (exit, _) = await ToolPipe.HevcIntoAsync(mediaPath, ffmpeg, tool,
                new[] { "extract", "-", "-o", jsonPath }, frameLimit, ct).ConfigureAwait(false);
            if (exit != 0 || !File.Exists(jsonPath)) return null;
            var summary = Parse(await File.ReadAllTextAsync(jsonPath, ct).ConfigureAwait(false));
            return summary is { HasData: true } ? summary : null;
        }
        finally
        {
            try { File.Delete(jsonPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Summarises hdr10plus_tool's JSON: profile, frames, scenes, peak MaxScl and mean AverageRGB.</summary>
    public static Hdr10PlusSummary? Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        string profile = root.TryGetProperty("JSONInfo", out var info) && info.TryGetProperty("HDR10plusProfile", out var p)
            ? p.GetString() ?? "" : "";
        if (!root.TryGetProperty("SceneInfo", out var frames) || frames.ValueKind != JsonValueKind.Array)
            return null;
        int count = 0;
        int? peak = null;
        double sumAvg = 0;
        int avgN = 0;
        var scenes = new HashSet<int>();
        foreach (var f in frames.EnumerateArray())
        {
            count++;
            if (f.TryGetProperty("SceneId", out var sid) && sid.TryGetInt32(out var s)) scenes.Add(s);
            if (!f.TryGetProperty("LuminanceParameters", out var lum)) continue;
            if (lum.TryGetProperty("AverageRGB", out var avg) && avg.TryGetDouble(out var a)) { sumAvg += a; avgN++; }
            if (lum.TryGetProperty("MaxScl", out var scl) && scl.ValueKind == JsonValueKind.Array)
                foreach (var v in scl.EnumerateArray())
                    if (v.TryGetInt32(out var c)) peak = Math.Max(peak ?? 0, c);
        }
        int sceneCount = scenes.Count;
        if (root.TryGetProperty("SceneInfoSummary", out var sum) && sum.TryGetProperty("SceneFirstFrameIndex", out var firsts)
            && firsts.ValueKind == JsonValueKind.Array)
            sceneCount = firsts.GetArrayLength();
        return new Hdr10PlusSummary(profile, count, sceneCount, peak, avgN > 0 ? sumAvg / avgN : null);
    }
}

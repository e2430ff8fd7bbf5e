using System.Text.Json;

namespace SelreRa.Core.DCP;

/// <summary>A small BGRA picture of the frame being encoded, for the run panel.</summary>
public sealed record ProxyThumb(int Width, int Height, byte[] Bgra)
{
    /// <summary>Mean Rec.709 luma of the thumbnail, 0..1.</summary>
    public double MeanLuma { get; init; }

    /// <summary>Scale a packed RGB24 frame down to at most <paramref name="maxWidth"/> wide, keeping its shape.</summary>
    public static ProxyThumb FromRgb24(byte[] rgb, int width, int height, int maxWidth)
    {
        int w = Math.Max(1, Math.Min(width, maxWidth));
        int h = Math.Max(1, (int)Math.Round((double)height * w / Math.Max(1, width)));
        var bgra = new byte[w * h * 4];
        double luma = 0;
        for (int y = 0; y < h; y++)
        {
            int sy = Math.Min(height - 1, (int)((long)y * height / h));
            for (int x = 0; x < w; x++)
            {
                int sx = Math.Min(width - 1, (int)((long)x * width / w));
                int s = (sy * width + sx) * 3, d = (y * w + x) * 4;
                if (s + 2 >= rgb.Length) continue;
                bgra[d] = rgb[s + 2]; bgra[d + 1] = rgb[s + 1]; bgra[d + 2] = rgb[s]; bgra[d + 3] = 255;
                luma += (0.2126 * rgb[s] + 0.7152 * rgb[s + 1] + 0.0722 * rgb[s + 2]) / 255.0;
            }
        }
        return new ProxyThumb(w, h, bgra) { MeanLuma = luma / (w * h) };
    }
}

/// <summary>How far an encode has got, with the file being written and, now and then, a thumbnail.</summary>
public sealed record ProxyFrameProgress(int FramesDone, int FramesTotal, string OutputPath, ProxyThumb? Thumb);

/// <summary>One item of a proxy or export run: its title, the frames expected and the source's rate.</summary>
public sealed record ProxyRunItem(string Title, long ExpectedFrames = 0, double SourceFps = 0, string? OutputPath = null)
{
    public ProxyRunItem(string title, string? outputPath) : this(title, 0, 0, outputPath) { }
}

/// <summary>
/// The record written beside a finished proxy: what it was made from, how, and when. A proxy
/// without one is unfinished.
/// </summary>
public sealed record ProxySidecar(
    int Version,
    string ProxyPath,
    string SourceDcpFolder,
    string CplTitle,
    string CplUuid,
    int CplIndex,
    int LowresLevel,
    string AudioVariant,
    string FirstPicturePath,
    long SourceBytes,
    DateTime SourceNewestWriteUtc,
    long FrameCount,
    double FpsExact,
    int EncodedWidth,
    int EncodedHeight,
    DateTime GeneratedAtUtc,
    string RecipeEncoder,
    int RecipeQuality,
    string RecipePurpose,
    string RecipeVideoArgs,
    string[]? PicturePaths,
    string ColorPipeline = "")
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>True when the proxy was encoded through the accurate colour pipeline.</summary>
    public bool IsAccurateColor => !string.IsNullOrEmpty(ColorPipeline);

    public static string SidecarPathFor(string proxyPath) => proxyPath + ".json";

    /// <summary>The sidecar beside a proxy, or null when there is none or it does not read.</summary>
    public static ProxySidecar? Load(string proxyPath)
    {
        try
        {
            var path = SidecarPathFor(proxyPath);
            return File.Exists(path) ? JsonSerializer.Deserialize<ProxySidecar>(File.ReadAllText(path), Json) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    public void Write(Action<string>? warn = null)
    {
        var path = SidecarPathFor(ProxyPath);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, path, true);
        if (PicturePaths is not { Length: > 0 }) warn?.Invoke("no picture reels recorded; staleness cannot be checked");
    }

    /// <summary>
    /// Whether the package the proxy was made from is still as it was: Offline when its folder is
    /// gone, Orphaned when its reels are, Stale when their size or time changed.
    /// </summary>
    public ProxySourceState CheckSource(out string why)
    {
        why = "";
        if (!string.IsNullOrEmpty(SourceDcpFolder) && !Directory.Exists(SourceDcpFolder))
        {
            why = "the package folder is not reachable";
            return ProxySourceState.Offline;
        }
        var reels = PicturePaths is { Length: > 0 } p ? p : [FirstPicturePath];
        if (reels.Any(r => string.IsNullOrEmpty(r) || !File.Exists(r)))
        {
            why = "a picture reel it was made from is gone";
            return ProxySourceState.Orphaned;
        }
        if (PicturePaths is not { Length: > 0 }) return ProxySourceState.Current;
        var (bytes, newest) = Measure(PicturePaths);
        if (bytes != SourceBytes)
        {
            why = "the picture reels changed size";
            return ProxySourceState.Stale;
        }
        if (newest > SourceNewestWriteUtc.AddSeconds(2))
        {
            why = "the picture reels were written after the proxy was made";
            return ProxySourceState.Stale;
        }
        return ProxySourceState.Current;
    }

    /// <summary>Whether the proxy shows this composition: same CPL, same picture reels.</summary>
    public ProxyBinding BindTo(string? cplUuid, IReadOnlyList<string>? pictureReels, out string why)
    {
        why = "";
        if (string.IsNullOrWhiteSpace(cplUuid) || string.IsNullOrWhiteSpace(CplUuid))
        {
            why = "the proxy or the package names no composition";
            return ProxyBinding.Unverifiable;
        }
        if (!string.Equals(NormaliseId(cplUuid), NormaliseId(CplUuid), StringComparison.Ordinal))
        {
            why = "the proxy was made from another composition" + (CplTitle.Length > 0 ? " (" + CplTitle + ")" : "");
            return ProxyBinding.OtherComposition;
        }
        if (pictureReels is { Count: > 0 } && PicturePaths is { Length: > 0 }
            && !pictureReels.Select(Path.GetFileName).SequenceEqual(PicturePaths.Select(Path.GetFileName), StringComparer.OrdinalIgnoreCase))
        {
            why = "the composition's picture reels differ from the ones the proxy was made from";
            return ProxyBinding.PictureDiffers;
        }
        return ProxyBinding.Matches;
    }

    /// <summary>Bring an older sidecar up to date: record the picture reels and their state when it lacks them.</summary>
    public static void UpgradeLegacy(string proxyPath, IReadOnlyList<string> picturePaths, Action<string>? say = null)
    {
        var sc = Load(proxyPath);
        if (sc is null || sc.PicturePaths is { Length: > 0 } || picturePaths is not { Count: > 0 }) return;
        var (bytes, newest) = Measure(picturePaths);
        try
        {
            (sc with { PicturePaths = [.. picturePaths], SourceBytes = bytes, SourceNewestWriteUtc = newest }).Write(say);
            say?.Invoke("[ProxySidecar] recorded the picture reels of " + Path.GetFileName(proxyPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            say?.Invoke("[ProxySidecar] could not update " + Path.GetFileName(proxyPath) + ": " + ex.Message);
        }
    }

    private static (long Bytes, DateTime Newest) Measure(IEnumerable<string> paths)
    {
        long bytes = 0;
        var newest = DateTime.MinValue;
        foreach (var p in paths)
        {
            var fi = new FileInfo(p);
            if (!fi.Exists) continue;
            bytes += fi.Length;
            if (fi.LastWriteTimeUtc > newest) newest = fi.LastWriteTimeUtc;
        }
        return (bytes, newest);
    }

    private static string NormaliseId(string id) =>
        (id.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase) ? id[9..] : id).Trim().ToLowerInvariant();
}

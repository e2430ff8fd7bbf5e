using System.Text.RegularExpressions;

namespace SelreRa.Core.TimedText;

/// <summary>
/// Discovers and loads sidecar caption scripts that sit next to a video proxy
/// file (e.g. <c>Movie.mp4</c> accompanied by <c>Movie.en.srt</c>,
/// <c>Movie.zh-TW.vtt</c>, <c>Movie.ja.ttml</c>). The returned tracks carry the
/// language implied by each filename and the format of the loader that parsed them.
/// Files whose extension isn't a caption format are silently ignored here.
/// </summary>
public static class CaptionSourceDiscovery
{
    // A language infix such as "en", "eng" or "zh-TW".
    private static readonly Regex LangInfix = new(
        @"^[A-Za-z]{2,3}(-[A-Za-z0-9]{2,4})?$",
        RegexOptions.Compiled);

    /// <summary>
    /// One discovered caption file plus the language implied by its filename.
    /// </summary>
    public readonly record struct SidecarSource(
        string Path,
        ITimedTextLoader Loader,
        string Language,
        TimedTextSource Format);

    /// <summary>Returns the loader for a caption file extension, or null if unsupported.</summary>
    public static ITimedTextLoader? LoaderForExtension(string ext) => (ext ?? "").TrimStart('.').ToLowerInvariant() switch
    {
        "srt" => new SrtSubtitleLoader(),
        "vtt" => new WebVttSubtitleLoader(),
        "ttml" or "dfxp" or "itt" => new TtmlSubtitleLoader(),
        _ => null,
    };

    /// <summary>
    /// Enumerates sidecar caption files in <paramref name="videoPath"/>'s
    /// directory whose name starts with the video's basename (case-insensitive)
    /// and carry a recognised caption extension. A leftover language infix
    /// (e.g. <c>en</c>, <c>zh-TW</c>) parses as the language tag; a missing or
    /// non-language infix (e.g. <c>movie_st2052.srt</c>) collapses to <c>"??"</c>.
    /// </summary>
    public static IReadOnlyList<SidecarSource> FindSidecars(string videoPath)
    {
        var results = new List<SidecarSource>();
        // A blank or whitespace path yields an empty list rather than throwing, so callers can
        // pass an unset path.
        if (string.IsNullOrWhiteSpace(videoPath)) return results;
        string? dir = Path.GetDirectoryName(videoPath);
        // A bare filename has no directory part; it is not resolved against the working directory,
        // so no sidecars are found.
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return results;
        string baseName = Path.GetFileNameWithoutExtension(videoPath);
        if (string.IsNullOrEmpty(baseName)) return results;

        // Enumeration is not recursive and its order follows the file system, so the result order
        // is not sorted.
        foreach (var file in Directory.EnumerateFiles(dir))
        {
            // The extension is checked before the name so unrelated files never reach the prefix
            // test. A new loader instance is made per file.
            ITimedTextLoader? loader = LoaderForExtension(Path.GetExtension(file));
            if (loader == null) continue; // Not a caption file — ignore.
            string stem = Path.GetFileNameWithoutExtension(file);
            // The prefix test alone also admits longer names, so "Movie2.en.srt" matches a video
            // named "Movie" and yields infix "2.en", which falls back to "??".
            if (!stem.StartsWith(baseName, StringComparison.OrdinalIgnoreCase)) continue;
            // Leading separators are trimmed, so "Movie.en", "Movie_en" and "Movie - en" all give
            // "en"; the video's own basename gives an empty infix.
            string infix = stem.Substring(baseName.Length).TrimStart('.', '_', '-', ' ');
            // Only a two or three letter tag with an optional short subtag is kept; for example
            // "st2052" fails the pattern and becomes "??".
            string language = LangInfix.IsMatch(infix) ? infix : "??";
            results.Add(new SidecarSource(file, loader, language, loader.Source));
        }

        return results;
    }

    /// <summary>
    /// Discovers sidecar caption tracks and parses each one. A sidecar that
    /// fails to load is reported through <paramref name="log"/> (or the console)
    /// and skipped; cancellation is rethrown.
    /// </summary>
    public static async Task<IReadOnlyList<TimedTextTrack>> LoadSidecarsAsync(
        string videoPath,
        CancellationToken ct = default,
        Action<string>? log = null)
    {
        var tracks = new List<TimedTextTrack>();
        foreach (var sc in FindSidecars(videoPath))
        {
            // Cancellation is checked between files, so a cancelled token stops before the next
            // sidecar is read.
            ct.ThrowIfCancellationRequested();
            try
            {
                // The loader stamps its own TimedTextSource onto the result, and the
                // locator carries the filename-derived language onto the track.
                var locator = new TimedTextResourceLocator(
                    TimedTextKind.Subtitle, 0, sc.Language, "", null, sc.Path);
                tracks.Add(await sc.Loader.LoadAsync(sc.Path, locator, ct).ConfigureAwait(false));
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation is not swallowed by the general handler below and
                // logged as a load failure.
                throw;
            }
            catch (Exception ex)
            {
                (log ?? Console.WriteLine)(
                    $"[CaptionSourceDiscovery] Failed to load sidecar '{sc.Path}': {ex.Message}");
            }
        }

        // Tracks come back in discovery order; failed sidecars are simply absent, so the count can
        // be lower than the sidecar count.
        return tracks;
    }
}

using System;
using System.Collections.Generic;
using System.IO;

namespace SelreRa.Core.Decut;

/// <summary>How the app found (or failed to find) the ffmpeg pair.</summary>
/// <param name="Source">
/// Where the pair came from: your own choice, bundled with the app, PATH, a well-known
/// folder, or missing.
/// </param>
/// <param name="Directory">
/// The folder ffmpeg and ffprobe were found in, or empty when nothing was found.
/// </param>
/// <param name="Message">What the app can say about the result, in plain words.</param>
public sealed record DecutToolStatus(bool Found, string Source, string Directory, string Message)
{
    /// <summary>Folders where package managers usually install ffmpeg.</summary>
    public static readonly string[] WellKnown =
    [
        "/opt/homebrew/bin",
        "/usr/local/bin",
        "/opt/local/bin",
    ];

    /// <summary>
    /// Decide where the ffmpeg pair lives. Priority: the folder you chose, then the app's
    /// own folder (its FFmpeg subfolder first), then PATH, then the well-known folders.
    /// </summary>
    /// <param name="pathDirs">The folders named in PATH, in order.</param>
    /// <param name="exists">Returns true when a file exists.</param>
    public static DecutToolStatus Find(
        string? userDir, string baseDir, IEnumerable<string> pathDirs, Func<string, bool> exists)
    {
        // A folder counts only when it holds both tools; a folder with ffmpeg alone is skipped,
        // and an empty folder name never matches.
        bool Both(string dir) =>
            !string.IsNullOrEmpty(dir) && Has(dir, "ffmpeg", exists) && Has(dir, "ffprobe", exists);

        if (!string.IsNullOrWhiteSpace(userDir) && Both(userDir!))
            return new DecutToolStatus(true, "your choice", userDir!, $"FFmpeg from the folder you chose ({userDir}).");

        // The FFmpeg subfolder is tried before the base folder itself, so a copy kept there wins
        // over loose binaries beside the app.
        foreach (var bundled in new[] { Path.Combine(baseDir, "FFmpeg"), baseDir })
            if (Both(bundled))
                return new DecutToolStatus(true, "bundled", bundled, "FFmpeg that ships with the app.");

        // PATH folders are tried in the order given, so the first folder holding both tools wins,
        // as a shell would pick it.
        foreach (var dir in pathDirs)
            if (Both(dir))
                return new DecutToolStatus(true, "PATH", dir, $"FFmpeg found on the search path ({dir}).");

        foreach (var dir in WellKnown)
            if (Both(dir))
                return new DecutToolStatus(
                    true, "well-known folder", dir,
                    $"FFmpeg found in {dir}, which the app adds to its search path.");

        // The extra sentence appears only when a folder was chosen, so a missing result explains
        // why that choice was passed over.
        var note = string.IsNullOrWhiteSpace(userDir)
            ? ""
            : $" The folder you chose ({userDir}) does not hold both ffmpeg and ffprobe.";
        return new DecutToolStatus(
            false, "missing", "",
            "FFmpeg was not found. Decut needs ffmpeg and ffprobe to read clips. " +
            "Install them (for example with Homebrew: brew install ffmpeg) or choose " +
            $"the folder that holds them.{note}");
    }

    /// <summary>True when a folder holds the named tool, with or without .exe.</summary>
    private static bool Has(string dir, string name, Func<string, bool> exists) =>
        exists(Path.Combine(dir, name)) || exists(Path.Combine(dir, name + ".exe"));

    /// <summary>
    /// Put a folder at the very front of a PATH string, or return the path unchanged when
    /// the folder is already first or is empty.
    /// </summary>
    public static string PrependPath(string? path, string dir)
    {
        if (string.IsNullOrEmpty(dir)) return path ?? "";
        var separator = Path.PathSeparator;
        // An empty or null PATH becomes just the folder, with no stray separator.
        if (string.IsNullOrEmpty(path)) return dir;
        // Only the first PATH entry is compared, so a folder that appears later still gets added
        // at the front, leaving a duplicate further down.
        return path.Split(separator)[0] == dir ? path : dir + separator + path;
    }
}

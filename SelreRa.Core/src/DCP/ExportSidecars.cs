using SelreRa.Core.Review;

namespace SelreRa.Core.DCP;

/// <summary>
/// Derives the sidecar paths the DCP export writes next to its copy, and
/// writes the review-notes EDL/CSV sidecars.
/// </summary>
public static class ExportSidecars
{
    /// <summary>
    /// Directory plus file name without extension, so sidecars share the copy's name:
    /// "out/Dupe.mxf" gives "out/Dupe.manifest.json".
    /// </summary>
    static string Stem(string copyPath) =>
        Path.Combine(Path.GetDirectoryName(copyPath) ?? "",
                     Path.GetFileNameWithoutExtension(copyPath));

    public static string ManifestPath(string copyPath) => Stem(copyPath) + ".manifest.json";
    public static string NotesCsvPath(string copyPath) => Stem(copyPath) + ".notes.csv";
    public static string NotesEdlPath(string copyPath) => Stem(copyPath) + ".notes.edl";

    /// <summary>Write notes.csv + notes.edl beside the copy. One frame rate
    /// for the whole EDL is enough for the Resolve handoff; we use the first
    /// note's recorded fps, falling back to the supplied value.</summary>
    public static (string csv, string edl)? WriteNotes(string copyPath,
        IReadOnlyList<ReviewNote> notes, string title, int fallbackFps)
    {
        if (notes == null || notes.Count == 0) return null;
        // The first note's fps wins even if later notes differ; a non-positive fallback ends at
        // 24.
        int fps = notes[0].Fps > 0 ? notes[0].Fps : (fallbackFps > 0 ? fallbackFps : 24);
        string csv = NotesCsvPath(copyPath);
        string edl = NotesEdlPath(copyPath);
        // UTF-8 without a byte order mark, so the first CSV header and EDL line start with plain
        // text.
        var enc = new System.Text.UTF8Encoding(false);
        File.WriteAllText(csv, ReviewNotes.ToCsv(notes, title), enc);
        File.WriteAllText(edl, ReviewNotes.ToResolveEdl(notes, title, fps, 0L), enc);
        return (csv, edl);
    }

    /// <summary>Size and SHA-256 of each file written with the copy, in the order given.</summary>
    public static IReadOnlyList<ManifestFile> Files(IReadOnlyList<(string what, string path)> written, CancellationToken ct)
    {
        var files = new List<ManifestFile>(written.Count);
        foreach (var (what, path) in written)
        {
            ct.ThrowIfCancellationRequested();
            using var stream = File.OpenRead(path);
            files.Add(new ManifestFile(what, Path.GetFileName(path), stream.Length,
                Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream))));
        }
        return files;
    }

    /// <summary>One watermarked copy per recipient instead of a
    /// single copy shared by everyone. Output name = the chosen copy name + recipient,
    /// sanitized for a filename ("Dupe_v3.mxf" → "Dupe_v3_Smith.mxf").</summary>
    public static string RecipientCopyPath(string basePath, string recipient,
        Func<string, bool>? exists = null)
    {
        exists ??= File.Exists;
        string dir = Path.GetDirectoryName(basePath) ?? "";
        string ext = Path.GetExtension(basePath);
        string baseName = Path.GetFileNameWithoutExtension(basePath);
        // Any run of characters that isn't a letter, digit or hyphen becomes one underscore: "J.
        // O'Neil" gives "J_O_Neil".
        string safe = System.Text.RegularExpressions.Regex.Replace(
            recipient.Trim(), @"[^\p{L}\p{N}\-]+", "_").Trim('_');
        // Capped at 40 characters, trimming a trailing underscore the cut may expose.
        if (safe.Length > 40) safe = safe[..40].TrimEnd('_');
        // A recipient made only of symbols still gets a usable name.
        if (safe.Length == 0) safe = "copy";
        string p = Path.Combine(dir, baseName + "_" + safe + ext);
        int n = 2;
        // Existing files are never overwritten; the counter starts at 2: "Dupe_v3_Smith-2.mxf",
        // then -3.
        while (exists(p)) { p = Path.Combine(dir, baseName + "_" + safe + "-" + n + ext); n++; }
        return p;
    }

    /// <summary>Provenance record: one row per copy with the per-file SHA-256,
    /// next to the copies.</summary>
    public static string RecipientsSheetPath(string basePath) => Stem(basePath) + ".recipients.csv";

    /// <summary>The clean video beside the burnin one. Keeps the format suffix:
    /// 'feature_burnin.mp4' → 'feature_clean.mp4'.</summary>
    public static string CleanCopyPath(string overlayCopyPath, Func<string, bool>? exists = null)
    {
        exists ??= File.Exists;
        string dir = Path.GetDirectoryName(overlayCopyPath) ?? "";
        string ext = Path.GetExtension(overlayCopyPath);
        string baseName = Path.GetFileNameWithoutExtension(overlayCopyPath);
        // Every "_burnin" in the name is replaced, in any case; without one, "_clean" is appended.
        baseName = baseName.Contains("_burnin", StringComparison.OrdinalIgnoreCase)
            ? System.Text.RegularExpressions.Regex.Replace(baseName, "_burnin", "_clean",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            : baseName + "_clean";
        string p = Path.Combine(dir, baseName + ext);
        int n = 2;
        // Same rule as recipient copies: a taken name gets "-2", "-3" and so on before the
        // extension.
        while (exists(p)) { p = Path.Combine(dir, baseName + "-" + n + ext); n++; }
        return p;
    }
}

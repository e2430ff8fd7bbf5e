using System;
using System.Collections.Generic;
using System.IO;

namespace SelreRa.Core.TimedText;

/// <summary>
/// Resolves the font references that subtitle XML names to the font bytes themselves, either from
/// the resources read out of the MXF or from a file beside the XML.
/// </summary>
public static class TimedTextFonts
{
    /// <summary>
    /// Largest font accepted, so a subtitle XML cannot make the reader load an arbitrary amount of data.
    /// Real subtitle fonts are a few hundred KB, far under this bound.
    /// </summary>
    public const long MaxFontBytes = 32L * 1024L * 1024L;

    /// <summary>
    /// Resolves a reference (a guid, optionally prefixed with <c>urn:uuid:</c>) against the Subtitle
    /// resources read out of the file itself.
    /// </summary>
    public static byte[]? FromMxfResources(IReadOnlyDictionary<Guid, byte[]> resources, string? reference)
    {
        if (resources is null || string.IsNullOrWhiteSpace(reference)) return null;
        // Only the leading urn:uuid: prefix is stripped, case-insensitively; Guid.TryParse then
        // accepts the usual guid spellings, with or without braces.
        string r = reference.Trim();
        if (r.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase))
            r = r["urn:uuid:".Length..];
        if (!Guid.TryParse(r, out var id)) return null;
        // A stored resource that is empty or over the cap is treated the same as a missing one.
        return resources.TryGetValue(id, out var bytes) && bytes.Length > 0 && bytes.Length <= MaxFontBytes
            ? bytes
            : null;
    }

    /// <summary>
    /// Resolves a file name relative to the subtitle XML's own folder. Never accepts absolute paths,
    /// URLs, or anything that escapes the folder - a subtitle document must not be able to read
    /// arbitrary files.
    /// </summary>
    public static byte[]? FromFileBesideXml(string? xmlFolder, string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference) || string.IsNullOrEmpty(xmlFolder)) return null;
        string r = reference.Trim();
        // URLs, file: URIs and rooted paths such as drive or UNC paths are refused before any path
        // is built.
        if (r.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
            || r.Contains("://", StringComparison.Ordinal)
            || Path.IsPathRooted(r))
            return null;
        string baseDir = Path.GetFullPath(xmlFolder);
        // The trailing separator makes the prefix test match whole folder names, so a sibling such
        // as "fonts2" does not pass as inside "fonts".
        string basePrefix = baseDir.EndsWith(Path.DirectorySeparatorChar)
            ? baseDir
            : baseDir + Path.DirectorySeparatorChar;
        // GetFullPath collapses ".." segments, so any escape shows up as a prefix mismatch on the
        // next line.
        string full = Path.GetFullPath(Path.Combine(baseDir, r));
        // The comparison is ordinal and case-sensitive, so on a case-insensitive file system a
        // differently cased but equivalent path is refused rather than accepted.
        if (!full.StartsWith(basePrefix, StringComparison.Ordinal)) return null;   // ../traversal
        var info = new FileInfo(full);
        // The size is checked before reading, so an oversized file is never loaded into memory.
        if (!info.Exists || info.Length == 0 || info.Length > MaxFontBytes) return null;
        return File.ReadAllBytes(full);
    }
}

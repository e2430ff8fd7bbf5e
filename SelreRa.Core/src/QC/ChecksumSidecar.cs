/*
 * Collects every checksum listed for one media file from the files beside it. Find walks the
 * folder in ordinal name order and sends .mhl files to FromMhl. It parses other list-like files
 * line by line in BSD, md5sum/shasum or bare-digest form. SameName matches listed names, and
 * AlgorithmOf names the digest when the line does not.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace SelreRa.Core.QC;

/// <summary>
/// Finds the checksums a sender put beside a media file: a per-file sidecar
/// (<c>clip.mov.md5</c>, <c>clip.sha256</c>), a checksums list in the folder
/// (md5sum / shasum style, or BSD <c>ALG (name) = hex</c>), or a Media Hash List (.mhl).
/// </summary>
public static class ChecksumSidecar
{
    private static readonly string[] Extensions = { "md5", "sha1", "sha256", "sha384", "sha512", "xxh64", "xxhash", "xxhash64" };

    /// <summary>
    /// BSD form, as in SHA256 (clip.mov) = ab12: group 1 is the algorithm, group 2 the listed name,
    /// group 3 the digest.
    /// </summary>
    private static readonly Regex Bsd = new(@"^\s*([A-Za-z0-9-]+)\s*\((.+)\)\s*=\s*([0-9A-Fa-f]+)\s*$", RegexOptions.Compiled);
    /// <summary>
    /// md5sum style: 16 to 128 hex digits, whitespace, an optional * binary marker, then the name
    /// with trailing space dropped.
    /// </summary>
    private static readonly Regex Plain = new(@"^\s*([0-9A-Fa-f]{16,128})\s+\*?(.+?)\s*$", RegexOptions.Compiled);

    public static IReadOnlyList<ChecksumEntry> Find(string mediaPath)
    {
        var found = new List<ChecksumEntry>();
        var dir = Path.GetDirectoryName(Path.GetFullPath(mediaPath)) ?? ".";
        var name = Path.GetFileName(mediaPath);
        if (!Directory.Exists(dir)) return found;

        IEnumerable<string> candidates;
        // ToList enumerates inside the try, so a folder that fails to list gives an empty result.
        try { candidates = Directory.EnumerateFiles(dir).ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return found; }

        // Ordinal order keeps the order of entries stable for the same folder contents.
        foreach (var file in candidates.OrderBy(f => f, StringComparer.Ordinal))
        {
            // EnumerateFiles returns full paths here, so this skips the media file itself.
            if (string.Equals(file, Path.GetFullPath(mediaPath), StringComparison.Ordinal)) continue;
            var ext = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
            try
            {
                if (ext == "mhl")
                {
                    // FromMhl is a lazy iterator; AddRange runs it inside the try, so a malformed
                    // MHL is caught below as an XmlException.
                    found.AddRange(FromMhl(file, name));
                    continue;
                }
                bool listExt = Extensions.Contains(ext);
                bool listName = Path.GetFileName(file).Contains("checksum", StringComparison.OrdinalIgnoreCase)
                    || Path.GetFileName(file).Contains("md5sum", StringComparison.OrdinalIgnoreCase)
                    || Path.GetFileName(file).Contains("shasum", StringComparison.OrdinalIgnoreCase);
                if (!listExt && !listName) continue;
                // Lists larger than 4 MiB are skipped unread.
                if (new FileInfo(file).Length > 4 * 1024 * 1024) continue;

                // A sidecar named after the file may hold a bare digest with no file name.
                var stem = Path.GetFileNameWithoutExtension(file);
                // clip.mov.md5 (stem clip.mov) and clip.md5 (stem clip) both count as clip.mov's
                // own sidecar; names like checksums.txt never do.
                bool ownSidecar = listExt && (string.Equals(stem, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(stem, Path.GetFileNameWithoutExtension(name), StringComparison.OrdinalIgnoreCase));
                foreach (var line in File.ReadLines(file))
                {
                    var bsd = Bsd.Match(line);
                    if (bsd.Success)
                    {
                        if (SameName(bsd.Groups[2].Value, name))
                            found.Add(new ChecksumEntry(FileHasher.Normalise(bsd.Groups[1].Value), bsd.Groups[3].Value.ToLowerInvariant(), file));
                        continue;
                    }
                    var plain = Plain.Match(line);
                    if (plain.Success)
                    {
                        if (SameName(plain.Groups[2].Value, name))
                            found.Add(new ChecksumEntry(AlgorithmOf(ext, plain.Groups[1].Value), plain.Groups[1].Value.ToLowerInvariant(), file));
                        continue;
                    }
                    var bare = line.Trim();
                    if (ownSidecar && Regex.IsMatch(bare, "^[0-9A-Fa-f]{16,128}$"))
                        found.Add(new ChecksumEntry(AlgorithmOf(ext, bare), bare.ToLowerInvariant(), file));
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Xml.XmlException)
            {
                // An unreadable manifest is the same as none.
            }
        }
        return found;
    }

    private static IEnumerable<ChecksumEntry> FromMhl(string mhlPath, string name)
    {
        var doc = XDocument.Load(mhlPath);
        foreach (var hash in doc.Descendants().Where(e => e.Name.LocalName == "hash"))
        {
            // Elements are compared by local name, so namespaced MHL documents match too; the
            // first file or path child names the entry.
            var file = hash.Elements().FirstOrDefault(e => e.Name.LocalName is "file" or "path")?.Value;
            if (file is null || !SameName(file, name)) continue;
            // Every other child outside the excluded names is taken as a digest named by its
            // element, such as an md5 element.
            foreach (var h in hash.Elements().Where(e => e.Name.LocalName is not ("file" or "path" or "size" or "lastmodificationdate" or "hashdate")))
            {
                var hex = h.Value.Trim();
                if (hex.Length > 0) yield return new ChecksumEntry(FileHasher.Normalise(h.Name.LocalName), hex.ToLowerInvariant(), mhlPath);
            }
        }
    }

    /// <summary>
    /// Backslashes become slashes before the last segment is taken, so sub\clip.mov or sub/clip.mov
    /// matches clip.mov on any platform, ignoring case.
    /// </summary>
    private static bool SameName(string listed, string name) =>
        string.Equals(Path.GetFileName(listed.Trim().Replace('\\', '/')), name, StringComparison.OrdinalIgnoreCase);

    /// <summary>The algorithm a list's extension names, or else the one its digest length implies.</summary>
    private static string AlgorithmOf(string ext, string hex)
    {
        switch (ext)
        {
            case "md5": case "sha1": case "sha256": case "sha384": case "sha512": return ext;
            case "xxh64": case "xxhash": case "xxhash64": return "xxhash64";
        }
        // With no telling extension, as for checksums.txt, the length decides: 32 hex digits give
        // md5, 64 give sha256 and 16 give xxhash64.
        return hex.Length switch
        {
            32 => "md5",
            40 => "sha1",
            64 => "sha256",
            96 => "sha384",
            128 => "sha512",
            16 => "xxhash64",
            _ => "unknown",
        };
    }
}

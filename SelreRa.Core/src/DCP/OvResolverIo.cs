using System.IO;

namespace SelreRa.Core.DCP;

/// <summary>IO glue around <see cref="OvResolver"/>: look in known OVs and sidecar/library folders.</summary>
public static class OvResolverIo
{
    /// <summary>
    /// Read the package's own list and every candidate's own asset map, then resolve. Candidates
    /// with an empty asset map are dropped, and a candidate that is the package's own folder is
    /// skipped. The id set of the package's own ASSETMAP lets an incomplete OV be told apart
    /// from a VF.
    /// </summary>
    public static OvResolutionResult ResolveAcross(string ownFolder, string cplPath, IReadOnlyList<string> candidateFolders)
    {
        // The asset map lists files present, while the declared set comes from the ASSETMAP. Their
        // difference is what lets Resolve report missing own files instead of searching other
        // packages.
        var reels = DcpXmlParser.ExtractReelAssetRefs(cplPath);
        var own = DcpXmlParser.BuildAssetMap(ownFolder);
        var declared = DcpXmlParser.DeclaredAssetIds(ownFolder);
        var candidates = new List<CandidatePackage>();
        foreach (var f in candidateFolders ?? Array.Empty<string>())
        {
            // Skipping its own folder keeps a package from being resolved as its own OV.
            if (string.IsNullOrWhiteSpace(f) || PathsEqual(f, ownFolder)) continue;
            var map = DcpXmlParser.BuildAssetMap(f);
            // A candidate with an empty map could resolve nothing, so it is dropped.
            if (map.Count > 0) candidates.Add(new CandidatePackage(f, map));
        }
        return OvResolver.Resolve(reels, own, ownFolder, candidates, declared);
    }

    /// <summary>
    /// Discover plausible OV folders within reach of <paramref name="ownFolder"/>: whatever
    /// <paramref name="seedFolders"/> the caller already knows about, the sibling directories under
    /// the package's parent that carry an ASSETMAP, plus directories under each of
    /// <paramref name="scanRoots"/> that carry an ASSETMAP, descending at most
    /// <paramref name="scanDepth"/> levels.
    /// </summary>
    public static IReadOnlyList<string> DiscoverCandidateFolders(
        string ownFolder,
        IReadOnlyList<string>? seedFolders = null,
        IReadOnlyList<string>? scanRoots = null,
        int scanDepth = 1)
    {
        var ordered = new List<string>();
        // Case-insensitive dedupe keeps the first sighting. Seeds rank ahead of siblings, and
        // siblings ahead of scan roots; passed on as candidates, this order is the first-wins
        // order.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string ownFull = SafeFull(ownFolder);

        void Add(string? f)
        {
            if (string.IsNullOrWhiteSpace(f)) return;
            var full = SafeFull(f);
            if (full.Length == 0) return;
            if (PathsEqual(full, ownFull)) return;
            if (!seen.Add(full)) return;
            // A path that does not exist is marked seen but never listed.
            if (Directory.Exists(full)) ordered.Add(full);
        }

        foreach (var f in seedFolders ?? Array.Empty<string>()) Add(f);

        var parent = Directory.GetParent(ownFull)?.FullName;
        // Siblings are scanned one level deep whatever scanDepth is. A null parent, at a drive
        // root, scans nothing.
        ScanOneLevel(parent, 1);

        foreach (var root in scanRoots ?? Array.Empty<string>()) ScanOneLevel(root, scanDepth);

        return ordered;

        void ScanOneLevel(string? root, int depth)
        {
            if (string.IsNullOrWhiteSpace(root) || depth < 1) return;
            try
            {
                foreach (var dir in Directory.GetDirectories(SafeFull(root)))
                {
                    // A folder with an ASSETMAP is not descended into, so packages nested inside a
                    // package are not found.
                    if (HasAssetMap(dir)) Add(dir);
                    else if (depth > 1) ScanOneLevel(dir, depth - 1);
                }
            }
            catch { /* unreadable root — skip, never block */ }
        }
    }

    /// <summary>True when the folder is itself a DCP (carries an ASSETMAP file).</summary>
    public static bool HasAssetMap(string folder)
    {
        try
        {
            // The exact-name probe is cheap. The enumeration then catches case variants such as
            // "assetmap.xml" on case-sensitive file systems.
            if (File.Exists(Path.Combine(folder, "ASSETMAP")) || File.Exists(Path.Combine(folder, "ASSETMAP.xml"))) return true;
            foreach (var f in Directory.EnumerateFiles(folder))
            {
                var n = Path.GetFileName(f);
                if (string.Equals(n, "ASSETMAP", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(n, "ASSETMAP.xml", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
        catch { return false; }
    }

    private static string SafeFull(string p)
    {
        if (string.IsNullOrWhiteSpace(p)) return "";
        // If the path cannot be made absolute, the raw path is used as it stands.
        try { return Path.GetFullPath(p); } catch { return p; }
    }

    private static bool PathsEqual(string a, string b)
    {
        // Trailing separators are trimmed, so "/a/b/" equals "/a/b". An empty path never equals
        // anything.
        var x = SafeFull(a).TrimEnd('/', '\\');
        var y = SafeFull(b).TrimEnd('/', '\\');
        return x.Length > 0 && string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
    }
}

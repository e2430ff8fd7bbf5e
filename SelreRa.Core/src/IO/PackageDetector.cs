namespace SelreRa.Core.IO;

/// <summary>
/// Finds the package folder (DCP or IMF) a path points at, and explains a
/// near miss where only the ASSETMAP's spelling is wrong.
/// </summary>
public static class PackageDetector
{
    /// <summary>
    /// A file as deep as three folders below the package root (for example pkg/a/b/c/file) still
    /// finds pkg.
    /// </summary>
    private const int MaxWalkUpDepth = 3;

    /// <summary>
    /// The package folder for <paramref name="anyInput"/>: for a folder, the
    /// folder itself or one of its immediate subfolders; for a file, its own
    /// folder or one of up to <see cref="MaxWalkUpDepth"/> parents. Null when
    /// none carries an ASSETMAP of the right name.
    /// </summary>
    public static string? Resolve(string? anyInput, PackageKind kind)
    {
        if (string.IsNullOrWhiteSpace(anyInput)) return null;
        string[] names = AssetmapNamesFor(kind);
        // An unknown PackageKind has no ASSETMAP name, so nothing ever resolves for it.
        if (names.Length == 0) return null;

        if (Directory.Exists(anyInput))
        {
            // For a folder input, only one level of subfolders is searched; a package nested
            // deeper is not found.
            if (HasAnyAssetmap(anyInput, names)) return anyInput;
            try
            {
                // An unreadable folder ends the subfolder search with null instead of throwing.
                foreach (string sub in Directory.EnumerateDirectories(anyInput))
                    if (HasAnyAssetmap(sub, names)) return sub;
            }
            catch { }
            return null;
        }

        if (File.Exists(anyInput))
        {
            string? dir = Path.GetDirectoryName(anyInput);
            for (int depth = 0; dir != null && depth <= MaxWalkUpDepth; depth++)
            {
                if (HasAnyAssetmap(dir, names)) return dir;
                string? parent = Directory.GetParent(dir)?.FullName;
                // This stops at the filesystem root, where GetParent returns null.
                if (parent == null || string.Equals(parent, dir)) break;
                dir = parent;
            }
            return null;
        }
        return null;
    }

    /// <summary>
    /// Interop DCPs use an extensionless ASSETMAP and SMPTE DCPs use ASSETMAP.xml, while IMF
    /// accepts only ASSETMAP.xml.
    /// </summary>
    private static string[] AssetmapNamesFor(PackageKind kind) => kind switch
    {
        PackageKind.Dcp => new[] { "ASSETMAP", "ASSETMAP.xml" },
        PackageKind.Imf => new[] { "ASSETMAP.xml" },
        _ => Array.Empty<string>(),
    };

    private static bool HasAnyAssetmap(string dir, string[] names)
    {
        foreach (string file in SafeEnumerateFiles(dir))
        {
            string leaf = Path.GetFileName(file);
            foreach (string name in names)
                if (string.Equals(leaf, name, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    private static string[] SafeEnumerateFiles(string dir)
    {
        // An unreadable folder simply counts as having no files.
        try { return Directory.GetFiles(dir); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// A sentence naming an ASSETMAP that differs from the required name only
    /// in case, or null when there is none.
    /// </summary>
    public static string? DescribeNearMiss(string? anyInput, PackageKind kind)
    {
        if (string.IsNullOrWhiteSpace(anyInput)) return null;
        string[] names = AssetmapNamesFor(kind);
        if (names.Length == 0) return null;

        var folders = new List<string>();
        if (Directory.Exists(anyInput))
        {
            folders.Add(anyInput);
            // This searches the same folders Resolve does for a folder input; for a file input
            // only its own folder is checked, without walking up.
            try { folders.AddRange(Directory.EnumerateDirectories(anyInput)); }
            catch { }
        }
        else if (File.Exists(anyInput))
        {
            string? parent = Path.GetDirectoryName(anyInput);
            if (parent != null) folders.Add(parent);
        }

        foreach (string folder in folders)
        {
            foreach (string file in SafeEnumerateFiles(folder))
            {
                string found = Path.GetFileName(file);
                foreach (string expected in names)
                {
                    // A name that matches only when case is ignored is a near miss;
                    // "assetmap.XML", for example, is reported against "ASSETMAP.xml".
                    if (string.Equals(found, expected, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(found, expected, StringComparison.Ordinal))
                    {
                        return kind == PackageKind.Dcp
                            ? $"found '{found}'; a DCP requires '{expected}' (or extensionless 'ASSETMAP' for Interop)"
                            : $"found '{found}'; an IMF package requires '{expected}'";
                    }
                }
            }
        }
        return null;
    }
}

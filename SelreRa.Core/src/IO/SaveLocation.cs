namespace SelreRa.Core.IO;

/// <summary>
/// Where a save dialog should open: the folder the user already chose for
/// input files, so outputs are where the files are.
/// </summary>
public static class SaveLocation
{
    /// <summary>
    /// First candidate (in priority order) that names an existing folder or a
    /// file inside one. A file candidate contributes its parent folder.
    /// Returns null when nothing usable exists, so callers fall back to the
    /// dialog's own default.
    /// </summary>
    public static string? StartFolder(params string?[] candidates)
    {
        foreach (string? c in candidates)
        {
            if (string.IsNullOrWhiteSpace(c)) continue;
            string d = c;
            try
            {
                // A file candidate contributes its folder. A parent that is null becomes "", which
                // the Length test below rejects.
                if (File.Exists(d)) d = Path.GetDirectoryName(d) ?? "";
                // never propose a folder inside a package, and never let the
                // dialog descend into one — a save there would be refused
                string? pkg = PackageWriteGuard.EnclosingPackage(d);
                if (pkg is not null)
                    d = Path.GetDirectoryName(pkg.TrimEnd('/', '\\')) ?? "";
                // The guard is tested again because the package's parent can itself lie inside an
                // outer package; such a candidate is skipped.
                if (d.Length > 0 && Directory.Exists(d)
                    && PackageWriteGuard.EnclosingPackage(d) is null)
                    return d;
            }
            catch { }
        }
        return null;
    }

    /// <summary>The folder that holds the package enclosing
    /// <paramref name="packagePath"/> (any file or folder inside it), or the
    /// parent of the path itself when it is in no package.</summary>
    public static string? PackageParent(string? packagePath)
    {
        if (string.IsNullOrWhiteSpace(packagePath)) return null;
        try
        {
            string dir = Directory.Exists(packagePath)
                ? packagePath : Path.GetDirectoryName(packagePath)!;
            // When no package encloses it, this is the parent of the path itself. Trimming
            // separators keeps "pkg/" from yielding "pkg" as its own parent.
            return Path.GetDirectoryName(
                (PackageWriteGuard.EnclosingPackage(dir) ?? packagePath)
                .TrimEnd('/', '\\'));
        }
        catch { return null; }
    }

    /// <summary>The refusal sentence for a destination inside a package, or null.</summary>
    public static string? Refusal(string? destination)
    {
        if (string.IsNullOrWhiteSpace(destination)) return null;
        // Only the destination's folder is tested, not the destination itself, so a folder named
        // like a package does not count unless an ASSETMAP sits above the file.
        string? pkg = PackageWriteGuard.EnclosingPackage(Path.GetDirectoryName(destination));
        return pkg is null ? null
            : "Not saved: " + Path.GetFileName(destination)
              + " would be written inside the DCP package "
              + Path.GetFileName(pkg.TrimEnd('/', '\\'))
              + ". SelreRa never writes into a package; choose a folder outside it.";
    }
}

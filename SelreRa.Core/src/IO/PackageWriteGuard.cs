namespace SelreRa.Core.IO;

/// <summary>
/// Finds the DCP or IMF package a folder lies in, so that writes into a
/// package can be refused.
/// </summary>
public static class PackageWriteGuard
{
    /// <summary>
    /// Both spellings are checked whatever the kind, so this guard refuses DCPs and IMF packages
    /// alike.
    /// </summary>
    private static readonly string[] AssetMapNames = { "ASSETMAP", "ASSETMAP.xml" };

    /// <summary>
    /// The nearest folder at or above <paramref name="folder"/> (the folder
    /// itself included) that carries an ASSETMAP, or null when none does.
    /// </summary>
    public static string? EnclosingPackage(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        try
        {
            // The walk goes all the way to the volume root with no depth limit, unlike
            // PackageDetector.
            DirectoryInfo? d = new(folder);
            while (d != null)
            {
                foreach (string name in AssetMapNames)
                    if (File.Exists(Path.Combine(d.FullName, name))) return d.FullName;
                d = d.Parent;
            }
        }
        catch { }
        return null;
    }
}

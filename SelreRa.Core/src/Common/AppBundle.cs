namespace SelreRa.Core.Common;

/// <summary>
/// Where the shipped resources and helpers live on disk when running from a
/// macOS .app bundle.
/// </summary>
public static class AppBundle
{
    /// <summary>
    /// The bundle's Contents folder for an executable at Contents/MacOS/, otherwise null.
    /// </summary>
    public static string? ContentsDir(string? baseDirectory = null)
    {
        string dir = Path.TrimEndingDirectorySeparator(baseDirectory ?? AppContext.BaseDirectory);
        // Ordinal, so the bundle folder names must match exactly in case.
        if (!string.Equals(Path.GetFileName(dir), "MacOS", StringComparison.Ordinal)) return null;
        string? contents = Path.GetDirectoryName(dir);
        return contents != null && string.Equals(Path.GetFileName(contents), "Contents", StringComparison.Ordinal) ? contents : null;
    }

    /// <summary>Contents/Resources/parts..., or null when not running from a bundle.</summary>
    public static string? Resource(params string[] parts) => Under("Resources", parts);

    /// <summary>Contents/Helpers/parts..., or null when not running from a bundle.</summary>
    public static string? Helper(params string[] parts) => Under("Helpers", parts);

    private static string? Under(string folder, string[] parts)
    {
        string? contents = ContentsDir();
        // Parts are appended in order, so Resource("a", "b") yields Contents/Resources/a/b.
        return contents == null ? null : Path.Combine([contents, folder, .. parts]);
    }
}

namespace SelreRa.Core.IO;

/// <summary>
/// Does a path live on a volume that is mounted but empty, or not mounted?
///
/// No File.Exists on a path under an empty mountpoint can have a true
/// answer, so "offline" must be told apart from "nothing here" by every
/// consumer that draws a conclusion from an absence.
/// </summary>
public static class VolumeState
{
    public const string MacVolumesRoot = "/Volumes";

    /// <summary>
    /// The mounted volume a path's content lives under: the first component
    /// below <paramref name="volumesRoot"/>, or on Windows the path's drive
    /// root. Null when not determinable.
    /// </summary>
    public static string? VolumeRootOf(string? path, string volumesRoot = MacVolumesRoot)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // For example, "/Volumes/Media/DCP/x" gives "/Volumes/Media". A path of "/Volumes/" alone
        // gives null.
        string root = volumesRoot.TrimEnd('/', '\\');
        string full = path.Replace('\\', '/');
        string rootPrefix = root.Replace('\\', '/') + "/";
        StringComparison cmp = OperatingSystem.IsLinux()
            ? StringComparison.Ordinal
            : StringComparison.OrdinalIgnoreCase;
        // Backslashes are normalised first, so a Windows-style volumes root matches either
        // separator.
        if (full.StartsWith(rootPrefix, cmp))
        {
            string rest = full[rootPrefix.Length..];
            int slash = rest.IndexOf('/');
            string name = slash < 0 ? rest : rest[..slash];
            return name.Length == 0 ? null : Path.Combine(root, name);
        }
        // Outside the Volumes tree only a Windows drive names a volume.
        if (OperatingSystem.IsWindows())
        {
            try
            {
                string? drive = Path.GetPathRoot(path);
                // On Windows a relative path has an empty root and yields null.
                return string.IsNullOrEmpty(drive) ? null : drive;
            }
            catch
            {
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// True when the path's volume is missing, unreadable or empty — so an
    /// absence under it means "not visible", never "absent".
    /// </summary>
    public static bool IsOffline(string? path, string volumesRoot = MacVolumesRoot)
    {
        string? volume = VolumeRootOf(path, volumesRoot);
        // A volume that cannot be determined is never called offline; the caller falls back to a
        // plain existence test.
        if (volume is null) return false;
        try
        {
            if (!Directory.Exists(volume)) return true;
            // A mountpoint folder that exists but is empty is how an unmounted volume looks under
            // /Volumes, so it counts as offline.
            return !Directory.EnumerateFileSystemEntries(volume).Any();
        }
        catch
        {
            // An unreadable volume counts as offline, so a failure never becomes "absent".
            return true;
        }
    }

    /// <summary>
    /// True only where the filesystem proves nothing exists at the path: no
    /// entry of any kind, no symlink on the way up, the volume is not
    /// offline, and the deepest existing ancestor is a populated directory.
    /// Any failure counts as not provable.
    /// </summary>
    public static bool ProvablyAbsent(string? path, string volumesRoot = MacVolumesRoot)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            // An existing entry disproves absence. A dangling link reports false for both tests,
            // and is caught by the ancestor walk only when it lies above the path.
            if (Directory.Exists(path) || File.Exists(path)) return false;
            if (IsOffline(path, volumesRoot)) return false;
            string? ancestor = Path.GetFullPath(path).TrimEnd('/', '\\');
            while (!string.IsNullOrEmpty(ancestor) && !Directory.Exists(ancestor))
            {
                // A link on the way up could point at offline storage, so absence beneath it
                // cannot be proved.
                if (IsSymlink(ancestor)) return false;
                ancestor = Path.GetDirectoryName(ancestor);
            }
            if (string.IsNullOrEmpty(ancestor)) return false;
            // An empty deepest ancestor might be an unmounted mountpoint outside /Volumes, so only
            // a populated one proves absence.
            return Directory.EnumerateFileSystemEntries(ancestor).Any();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// One honest sentence for a verdict that could not be reached because
    /// the volume holding the named content is not mounted or not readable.
    /// </summary>
    public static string OfflineSentence(string subject, string path, string toDo,
        string volumesRoot = MacVolumesRoot)
    {
        string? volume = VolumeRootOf(path, volumesRoot);
        // With no determinable volume, the sentence blames an unreadable folder instead of a
        // volume.
        if (volume is null)
            return $"{subject} cannot be read right now (a folder above it is not readable); nothing is concluded from it.";
        return $"{subject} offline: the volume {volume} is not mounted or cannot be read. "
               + $"Connect it to {toDo}.";
    }

    /// <summary>A symlink, including a dangling one, or an unreadable link.</summary>
    private static bool IsSymlink(string p)
    {
        // Unlike OutputPathPolicy.IsLink, an unreadable entry counts as a link here, which keeps
        // ProvablyAbsent from returning true.
        try { return new FileInfo(p).LinkTarget is not null; }
        catch { return true; }
    }
}

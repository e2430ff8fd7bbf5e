using System.Text.Json;

namespace SelreRa.Core.DCP;

/// <summary>
/// One remembered KDM session.
/// </summary>
/// <param name="Path">The KDM file's path.</param>
/// <param name="Title">The KDM title, if any.</param>
/// <param name="SavedUtc">When it was saved/loaded, for display.</param>
public sealed record KdmSessionRef(string Path, string? Title, string SavedUtc);

/// <summary>
/// The list of KDM sessions the app remembers, persisted as JSON in the given
/// support folder.
/// </summary>
public static class KdmSessionStore
{
    public const string FileName = "kdm-session.json";

    private const int MaxEntries = 24;

    /// <summary>The store's file path inside the given support folder.</summary>
    public static string PathFor(string appSupportDir) => Path.Combine(appSupportDir, FileName);

    /// <summary>
    /// Loads the remembered sessions. A missing or unreadable store reads as empty
    /// (the KDM sessions feature is a convenience, never an obstacle).
    /// </summary>
    public static List<KdmSessionRef> Load(string appSupportDir)
    {
        try
        {
            var p = PathFor(appSupportDir);
            if (!File.Exists(p))
                return [];
            var json = File.ReadAllText(p);
            // A file holding JSON null deserializes to null, which is read as an empty list.
            return JsonSerializer.Deserialize<List<KdmSessionRef>>(json) ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>Saves the remembered sessions (capped at <see cref="MaxEntries"/>), best-effort.</summary>
    public static void Save(string appSupportDir, IEnumerable<KdmSessionRef> refs)
    {
        try
        {
            Directory.CreateDirectory(appSupportDir);
            // Save caps the list itself, so callers may pass a longer list and only the first 24
            // entries are written.
            var list = refs.Take(MaxEntries).ToList();
            var json = JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(PathFor(appSupportDir), json);
        }
        catch
        {
            // Best effort: losing the recent-sessions list is harmless.
        }
    }

    /// <summary>
    /// Remembers a session: <paramref name="path"/> goes to the top of the list
    /// (de-duplicated case-insensitively), and the new list is saved and returned.
    /// </summary>
    public static List<KdmSessionRef> Remember(
        string appSupportDir, string path, string? title, string savedUtc)
    {
        var refs = Load(appSupportDir);
        // Paths differing only in case count as one session, so reopening a file never leaves two
        // entries for it.
        refs.RemoveAll(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase));
        refs.Insert(0, new KdmSessionRef(path, title, savedUtc));
        // After the insert the list holds at most 25 entries, so only the oldest one is trimmed.
        if (refs.Count > MaxEntries)
            refs = refs.Take(MaxEntries).ToList();
        Save(appSupportDir, refs);
        return refs;
    }
}

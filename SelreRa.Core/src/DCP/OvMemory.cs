using System.Text.Json;

namespace SelreRa.Core.DCP;

/// <summary>
/// A per-CPL memory of which search folders resolved that CPL's original version. Keyed by
/// CPL id (case-insensitive) and capped; the oldest entries fall off first.
/// JSON shape: { "&lt;cplId&gt;": ["&lt;ovFolder&gt;", ...] } — pure logic, no IO or UI.
/// An older schema stored a single folder string per CPL; such a value still parses as a
/// one-element list.
/// </summary>
public static class OvMemory
{
    /// <summary>Cap so the stored document stays bounded; the oldest entries fall off.</summary>
    public const int MaxEntries = 200;

    /// <summary>
    /// The remembered search-folder list for a CPL, or empty when none is remembered for it
    /// or its entry is unreadable. Accepts both the single-string and the list schema.
    /// </summary>
    /// <param name="cplId">CPL uuid the decision was made for.</param>
    public static IReadOnlyList<string> Get(string? json, string? cplId)
    {
        if (string.IsNullOrWhiteSpace(cplId)) return [];
        foreach (var (k, v) in Parse(json))
            if (string.Equals(k, cplId.Trim(), StringComparison.OrdinalIgnoreCase)) return v;
        return [];
    }

    /// <summary>
    /// The map with <paramref name="cplId"/>'s search-folder list replaced (blanks dropped,
    /// case-insensitively de-duplicated, capped at <see cref="MaxEntries"/>); empty
    /// <paramref name="ovFolders"/> clears it. Re-remembering an existing CPL moves it to the
    /// end, so the newest decision is never the first one evicted by the cap.
    /// </summary>
    public static string Set(string? json, string? cplId, IEnumerable<string> ovFolders)
    {
        // Folders are compared case-insensitively but not normalised, so "X:\a" and "X:\a\" both
        // stay.
        var list = ovFolders.Where(f => !string.IsNullOrWhiteSpace(f))
                            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var map = Parse(json);
        // Removing first then appending moves an updated CPL to the newest slot.
        map.RemoveAll(e => string.Equals(e.CplId, cplId!.Trim(), StringComparison.OrdinalIgnoreCase));
        if (list.Count > 0) map.Add((cplId!.Trim(), list));
        // Trimming from the front drops the oldest; 205 entries lose the first 5.
        if (map.Count > MaxEntries) map.RemoveRange(0, map.Count - MaxEntries);
        return Write(map);
    }

    /// <summary>The map with this CPL's entry removed, re-serialised.</summary>
    public static string Forget(string? json, string? cplId)
    {
        var map = Parse(json);
        // A null or blank id throws here rather than leaving the map unchanged.
        map.RemoveAll(e => string.Equals(e.CplId, cplId!.Trim(), StringComparison.OrdinalIgnoreCase));
        return Write(map);
    }

    /// <summary>Number of remembered CPLs.</summary>
    public static int Count(string? json) => Parse(json).Count;

    // The pair list keeps insertion order, oldest first, so the cap evicts the oldest entries.
    private static string Write(List<(string CplId, List<string> Folders)> map)
    {
        var o = new Dictionary<string, List<string>>();
        // Keys differing only in case become separate JSON properties since this dictionary is
        // case-sensitive.
        foreach (var (k, v) in map) o[k] = v;
        return JsonSerializer.Serialize(o);
    }

    private static List<(string CplId, List<string> Folders)> Parse(string? json)
    {
        var list = new List<(string CplId, List<string> Folders)>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return list;
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                var folders = new List<string>();
                // An empty folder string is dropped, and an entry left with no folders is not
                // kept.
                if (p.Value.ValueKind == JsonValueKind.String && p.Value.GetString() is { Length: > 0 } oneFolder)
                    folders.Add(oneFolder);   // single-string schema
                else if (p.Value.ValueKind == JsonValueKind.Array)
                    foreach (var el in p.Value.EnumerateArray())
                        if (el.ValueKind == JsonValueKind.String && el.GetString() is { Length: > 0 } f) folders.Add(f);
                // Object property order becomes list order, which is what the cap treats as age.
                if (folders.Count > 0) list.Add((p.Name, folders));
            }
        }
        catch (JsonException) { }   // a corrupt memory degrades to "no memory yet", never a crash
        return list;
    }
}

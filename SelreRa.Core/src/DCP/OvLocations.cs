namespace SelreRa.Core.DCP;

/// <summary>
/// The OV (original version) search-folder list: an ORDERED list of locations searched for the
/// OV partner of a VF, in priority order. The list persists newline-separated; a single stored
/// folder is a valid one-line list.
/// Pure logic, no IO or UI.
/// </summary>
public static class OvLocations
{
    /// <summary>How deep each search location is walked.</summary>
    public const int SearchDepth = 6;

    /// <summary>Parse the stored setting into an ordered, de-duplicated location list
    /// (case-insensitive — Windows paths).</summary>
    public static IReadOnlyList<string> Parse(string? stored)
    {
        var list = new List<string>();
        // A null setting parses as an empty list; Windows line endings leave a "\r" that Normalise
        // trims away.
        foreach (var raw in (stored ?? "").Split('\n'))
            list = Add(list, raw).ToList();
        return list;
    }

    /// <summary>Serialize back to the stored setting (newline-joined).</summary>
    public static string Serialize(IEnumerable<string> locations)
        => string.Join("\n", locations);

    /// <summary>
    /// Load the configured list: prefer the stored list, but if it was never saved, fall back
    /// to the legacy single-folder value.
    /// </summary>
    public static IReadOnlyList<string> Load(string? storedList, string? legacyLibrary)
        => storedList is not null ? Parse(storedList) : Parse(legacyLibrary);

    /// <summary>Trimmed and stripped of trailing separators (so "X:\a\" and "X:\a" de-dupe);
    /// a lone separator is kept.</summary>
    public static string Normalise(string? path)
    {
        var p = (path ?? "").Trim();
        // A lone "/" or "\" is kept so a root separator does not normalise to blank; "C:\" keeps
        // its separator so it still names the drive root.
        while (p.Length > 1 && (p.EndsWith('/') || p.EndsWith('\\')) && p[^2] != ':')
            p = p[..^1];
        return p;
    }

    /// <summary>Append a location, ignoring blanks and case-insensitive duplicates.</summary>
    public static IReadOnlyList<string> Add(IReadOnlyList<string> list, string? path)
    {
        var p = Normalise(path);
        // Existing entries are normalised again, so a list built outside Add still de-dupes
        // correctly.
        return p is { Length: > 0 } && !list.Any(x => string.Equals(Normalise(x), p, StringComparison.OrdinalIgnoreCase))
            ? list.Concat([p]).ToList() : list;
    }

    /// <summary>Remove the location at an index; out-of-range is a no-op.</summary>
    public static IReadOnlyList<string> RemoveAt(IReadOnlyList<string> list, int index)
        => index >= 0 && index < list.Count ? list.Where((_, i) => i != index).ToList() : list;

    /// <summary>
    /// Reorder: move the location at <paramref name="index"/> by <paramref name="delta"/> positions,
    /// clamped to the list bounds. Returns the new list and the index the item landed at;
    /// out-of-range input is a no-op returning the input unchanged; a no-op move (pinned at a
    /// bound) returns the same list.
    /// </summary>
    public static (IReadOnlyList<string> List, int Index) Move(IReadOnlyList<string> list, int index, int delta)
    {
        if (index < 0 || index >= list.Count) return (list, index);
        // A delta past either end pins to it: index 1, delta -5 lands at 0.
        var target = Math.Clamp(index + delta, 0, list.Count - 1);
        // Returning the same list instance lets callers detect a move that changed nothing.
        if (target == index) return (list, index);
        var copy = list.ToList();
        var item = copy[index];
        copy.RemoveAt(index);
        copy.Insert(target, item);
        return (copy, target);
    }
}

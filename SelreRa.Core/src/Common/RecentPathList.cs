namespace SelreRa.Core.Common;

/// <summary>
/// A most-recent-first list of items that each name a path: pushing an item moves it
/// to the front, drops any older entry for the same path, and keeps the list within
/// its cap.
/// </summary>
public static class RecentPathList
{
    /// <summary>How two paths are compared on <paramref name="os"/>: case-sensitive
    /// on Linux, case-insensitive elsewhere.</summary>
    public static StringComparison PathComparison(ToolOs os) =>
        os != ToolOs.Linux ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>Puts <paramref name="item"/> at the front of <paramref name="list"/>.
    /// An item with an empty path is not added. Returns the same list.</summary>
    public static List<T> Push<T>(List<T> list, T item, Func<T, string> pathOf, int cap,
        StringComparison comparison)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(pathOf);
        if (cap < 1) throw new ArgumentOutOfRangeException(nameof(cap), "cap must be at least 1");

        string key = Trim(pathOf(item));
        if (key.Length == 0) return list;

        // Older entries with the same path are removed before inserting, so an item already
        // present moves to the front instead of appearing twice.
        list.RemoveAll(x => string.Equals(Trim(pathOf(x)), key, comparison));
        list.Insert(0, item);
        // Example: cap 3 and four entries after the insert drops the oldest, the last one.
        if (list.Count > cap) list.RemoveRange(cap, list.Count - cap);
        return list;
    }

    private static string Trim(string? p)
    {
        string s = (p ?? "").Trim();
        // Trailing separators are ignored, so "/a/b/" and "/a/b" count as one path; "/" alone is
        // kept.
        return s.Length <= 1 ? s : s.TrimEnd('/', '\\');
    }
}

using SelreRa.Core.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Avalonia.Common;

/// <summary>
/// A per-surface store of recently used paths, for pickers and the launcher.
/// Kept under its prefs key in <see cref="UserPrefs"/>.
/// </summary>
public sealed class RecentPaths
{
    private readonly string _key;
    private readonly int _max;
    private readonly Func<string, bool> _exists;

    /// <summary>
    /// Path matching follows the current OS, either case-sensitive or case-insensitive, and is used
    /// for both deduplication and pushing.
    /// </summary>
    private static StringComparison Cmp => RecentPathList.PathComparison(
        ExternalToolLocator.CurrentOs);

    private static StringComparer Comparer =>
        Cmp == StringComparison.Ordinal
            ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

    /// <param name="exists">An entry is shown only while this holds — deleted
    /// or unmounted paths are skipped at display, never purged from prefs.</param>
    public RecentPaths(string prefsKey, int max, Func<string, bool> exists)
    {
        _key = prefsKey; _max = max; _exists = exists;
    }

    /// <summary>Strips trailing separators so " /x " and "/x/" are one entry.</summary>
    public static string Normalise(string p)
    {
        string t = p.Trim().TrimEnd('/', '\\');
        // A path made only of separators, such as "/", would trim to nothing, so it falls back to
        // the merely trimmed input.
        return t.Length > 0 ? t : p.Trim();
    }

    private IEnumerable<string> Stored()
        => UserPrefs.Get<string>(_key, "")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(Normalise);

    /// <summary>
    /// Dedupe runs before the existence filter and before Take, so up to max existing paths are
    /// shown even when stale entries sit ahead of them.
    /// </summary>
    public List<string> Load()
        => Stored().Distinct(Comparer)
            .Where(p => { try { return _exists(p); } catch { return false; } })
            .Take(_max).ToList();

    public void Add(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var add = RecentPathList.Push(
            Stored().Distinct(Comparer).ToList(),
            Normalise(path), p => p, _max, Cmp);
        // Entries are newline-joined, so a path containing a newline would be split into separate
        // entries on the next read.
        UserPrefs.Set(_key, string.Join("\n", add));
    }

    public void Clear() => UserPrefs.Set(_key, "");
}

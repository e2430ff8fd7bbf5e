using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.DCP;

/// <summary>One row of the findings pane's grouped list: a single finding, or several that all say the
/// same thing about the same kind of assets.
///
/// Grouping collapses the NOISE, never the finding: every item of a group is kept, in order, and is
/// still reachable (the group row's DisclosureGroup expands to them). This is the Slice D review of
/// the QC sidebar, design decision 3: 29 wall-broken + 16 trailer-priming + 13 trailer-broken read as
/// "53 rows to open before deciding", and 14 PKL filenames read as verification work when 11 of them
/// are relabels of one cosmetic finding. It does NOT filter, and does NOT enable any action -
/// that part of the decision is deliberately reverted (no check has a mutation and nothing may swap
/// reels silently), so this file has no idea what an asset is.</summary>
public sealed record FindingCluster<T>(string Check, string Severity, IReadOnlyList<T> Items)
{
    /// <summary>Three items is the threshold: group two-or-fewer and you have just renamed the row.
    /// (And a DisclosureGroup of two, each of whose rows is one line, costs as much as the two rows.)</summary>
    public bool IsGroup => Items.Count >= 3;

    /// <summary>The single item when <see cref="IsGroup"/> is false - what the row shows directly.</summary>
    public T First => Items[0];
}

public static class FindingGrouping
{
    /// <summary>Inclusive: 3+ items of one check+severity collapse into one expandable row (Slice D).
    /// So a group needs THREE things that agree, and two findings that agree are not a pattern slot.</summary>
    public const int MinGroup = 3;

    private sealed record Single<T>(T Item);

    /// <summary>The clusters in their FIRST-APPEARANCE order, the same order the builder walks the
    /// findings - and every finding's index therefore maps to exactly one cluster, in order (which is
    /// what item templates need: they build their children from a cluster indexed by finding index).</summary>
    public static IReadOnlyList<FindingCluster<T>> Build<T>(IEnumerable<T> items, Func<T, string> check, Func<T, string> severity)
    {
        // Items are walked twice, so a one-shot sequence is materialised first instead of
        // enumerated twice.
        IReadOnlyList<T> xs = items as IReadOnlyList<T> ?? items.ToList();

        // A key counts every item that matched it, so a third identical copy still lands in a group
        // rather than standing alone.
        var size = new Dictionary<(string Check, string Sev), int>();
        // First pass only counts, because whether an item joins a group depends on how many share
        // its key, which the ordering pass needs before it reaches the first one.
        foreach (T it in xs)
        {
            (string Check, string Sev) key = Key(it, check, severity);
            // Keys are trimmed, and severity is also lower-cased, so "Error" and "error " fall
            // into the same bucket.
            size[key] = size.TryGetValue(key, out int n) ? n + 1 : 1;
        }

        var collected = new Dictionary<(string, string), List<T>>();
        var order = new List<object>();
        foreach (T it in xs)
        {
            (string Check, string Sev) key = Key(it, check, severity);
            // Below MinGroup every item stands alone at its own position; at or above, all of them
            // share one bucket placed where the first appeared.
            if (size[key] >= MinGroup)
            {
                // The key goes into order only once, when its bucket is created, so a group
                // appears once at its first item's position.
                if (!collected.TryGetValue(key, out List<T>? bucket)) { bucket = new List<T>(); collected[key] = bucket; order.Add(key); }
                bucket.Add(it);
            }
            else order.Add(new Single<T>(it));
        }

        var @out = new List<FindingCluster<T>>(order.Count);
        foreach (object o in order)
        {
            // A single keeps its raw check and severity (null becomes ""), while a group row uses
            // the trimmed and lower-cased key.
            if (o is Single<T> s) @out.Add(new FindingCluster<T>(check(s.Item) ?? "", severity(s.Item) ?? "", new[] { s.Item }));
            else { (string Check, string Sev) key = ((string, string))o; @out.Add(new FindingCluster<T>(key.Check, key.Sev, collected[key])); }
        }
        return @out;
    }

    private static (string Check, string Sev) Key<T>(T it, Func<T, string> check, Func<T, string> severity)
        => ((check(it) ?? "").Trim(), (severity(it) ?? "").Trim().ToLowerInvariant());

    /// <summary>The assets a group's findings name, for the group SUMMARY - so a 53-row wall reads as
    /// "53 findings across 31 assets" rather than as 53 unknown rows (Slice D, decision 3).
    ///
    /// The first word of an asset name is its sort, but it is used ONLY when the findings agree on what
    /// sort of thing it was: "11 PKLs", "27 reels", "ASSETMAP.xml". When they do not, "assets" stands
    /// in - because "11 assets (PKLs, reels)" is no summary at all, and a summary that publishes its
    /// own uncertainty is worse than one that shrugs: it invites the reviewer to act on an unverified
    /// guess.</summary>
    public static string AssetsText(IEnumerable<string> assets)
    {
        // Blank names are dropped, and duplicates after trimming count once, compared
        // case-sensitively.
        var names = assets.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim())
                          .Distinct(StringComparer.Ordinal).ToList();
        if (names.Count == 0) return "";
        // Computed before the single-name return, yet only used for two or more names; one name is
        // shown as itself.
        string? sort = CommonFirstWord(names);
        if (names.Count == 1) return names[0];
        string what = sort == null ? "assets" : Plural(sort.ToLowerInvariant());
        return names.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + what;
    }

    private static string? CommonFirstWord(List<string> xs)
    {
        string? head = null;
        foreach (string x in xs)
        {
            int sp = x.IndexOf(' ');
            // A name with no space, or one that starts with a space, has no sort word, so the
            // whole summary falls back to "assets".
            if (sp <= 0) return null;
            string w = x[..sp];
            if (head == null) head = w;
            else if (!string.Equals(head, w, StringComparison.OrdinalIgnoreCase)) return null;
        }
        return head;
    }

    private static string Plural(string w)
        => w.EndsWith('s') ? w : w.EndsWith('y') && w.Length > 1 && !"aeiou".Contains(w[^2]) ? w[..^1] + "ies" : w + "s";
}

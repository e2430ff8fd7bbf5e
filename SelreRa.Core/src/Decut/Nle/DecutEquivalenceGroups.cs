using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.Decut.Nle;

/// <summary>
/// Confirmed duplicate content as identity: union-find over the recorded equivalences. Nothing infers equivalence,
/// and a pair not recorded as equivalent is never grouped.
/// </summary>
public sealed class DecutEquivalenceGroups
{
    private readonly Dictionary<string, string> _parent = new(StringComparer.OrdinalIgnoreCase);

    private string Find(string x)
    {
        if (!_parent.TryGetValue(x, out var p))
        {
            // Looking up an unknown path registers it as its own root, so Find has a side effect.
            _parent[x] = x;
            return x;
        }
        // Path compression: each node on the search path is pointed directly at the root.
        return p == x ? x : _parent[x] = Find(p);
    }

    /// <summary>
    /// Records what was confirmed about a pair. Both paths become known; only when <paramref name="relation"/> is
    /// <see cref="DecutRelation.Same"/> are they joined into one group. Any other relation is not identity.
    /// </summary>
    public void Add(string a, string b, DecutRelation relation)
    {
        // Both paths are registered even for non-equivalent relations, so they become known to
        // AreEquivalent and Siblings.
        Find(a);
        Find(b);
        if (relation == DecutRelation.Same)
        {
            _parent[Find(a)] = Find(b);
        }
    }

    /// <summary>Whether both paths are known and belong to the same group.</summary>
    public bool AreEquivalent(string a, string b)
    {
        // The containment checks run first, so a query about unknown paths does not register them.
        return _parent.ContainsKey(a) && _parent.ContainsKey(b) && Find(a) == Find(b);
    }

    /// <summary>Known sibling duplicates of <paramref name="path"/>; empty where none were recorded.</summary>
    public IReadOnlyList<string> Siblings(string path)
    {
        if (!_parent.ContainsKey(path))
        {
            return [];
        }
        var root = Find(path);
        // Scans every known path on each call, so the cost grows with the total number of paths
        // recorded.
        return _parent.Keys
            .Where(k => Find(k) == root && !string.Equals(k, path, StringComparison.OrdinalIgnoreCase))
            .OrderBy(k => k, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Every group with at least two members, each as its sorted member list.</summary>
    public IReadOnlyList<IReadOnlyList<string>> Groups => _parent.Keys
        .GroupBy(Find)
        .Where(g => g.Count() > 1)
        .Select(g => (IReadOnlyList<string>)g.OrderBy(k => k, StringComparer.Ordinal).ToList())
        .OrderBy(g => g[0], StringComparer.Ordinal)
        .ToList();
}

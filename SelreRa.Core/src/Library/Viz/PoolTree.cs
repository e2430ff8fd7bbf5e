using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.Library.Viz;

/// <summary>
/// Builds the drill-down tree from a folded snapshot and shapes it for the surfaces
/// that draw it. No UI, no I/O.
/// </summary>
public static class PoolTree
{
    /// <summary>
    /// Cell key for a folder. <see cref="CellFor"/> and <see cref="Find"/> both go through
    /// this, so the two can never disagree about what a key means. <paramref name="path"/>
    /// is the folder relative to its volume; a volume root is path <c>""</c>.
    /// </summary>
    public static string KeyOf(long volumeId, string path) =>
        "v" + volumeId + ":" + path;

    /// <summary>
    /// Build the whole tree from the folder stats. A nested folder can sort before its
    /// parent, so every folder is *inserted* before any are *summed*.
    /// </summary>
    public static IReadOnlyList<PoolNode> Build(PoolSnapshot snap)
    {
        var roots = new List<PoolNode>();
        var all = new Dictionary<string, PoolNode>(StringComparer.Ordinal);

        foreach (var v in snap.Volumes.OrderBy(v => v.Label, StringComparer.Ordinal).ThenBy(v => v.Id))
        {
            var node = new PoolNode { Key = KeyOf(v.Id, ""), Name = v.Label,
                IsVolume = true, VolumeId = v.Id, Online = v.Online, Path = "" };
            roots.Add(node);
            all[node.Key] = node;
        }

        foreach (var f in snap.Folders.OrderBy(f => f.VolumeId).ThenBy(f => f.Folder, StringComparer.Ordinal))
        {
            // A folder whose volume has no root node is dropped, so stats for unknown volumes
            // never create orphan branches.
            if (!all.TryGetValue(KeyOf(f.VolumeId, ""), out var node)) continue;
            var at = "";
            foreach (var part in f.Folder.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                // Path is rebuilt from the split parts, so "a//b/" and "a/b" map to the same key
                // "a/b".
                at = at.Length == 0 ? part : at + "/" + part;
                var key = KeyOf(f.VolumeId, at);
                // An intermediate folder with no stats of its own still gets a node here, with
                // zero Own, so totals can roll up through it.
                if (!all.TryGetValue(key, out var child))
                {
                    child = new PoolNode { Key = key, Name = part, VolumeId = f.VolumeId,
                        Online = node.Online, Path = at, Parent = node };
                    node.Children.Add(child);
                    all[key] = child;
                }
                node = child;
            }
            // Stats are added, not assigned, so two entries for the same folder path accumulate
            // into one node.
            node.Own.Add(f.Tally);
        }

        // Sorting and totalling wait until every folder is inserted, because a parent may first
        // appear as an intermediate of a later entry.
        foreach (var n in roots) { Sort(n); Total(n); }

        // A root whose only entry is one folder holding everything would otherwise
        // render as a chain of one-child rows. Join collapses each such single-child
        // pass-through run into one node whose Name is the slash-joined path, so the
        // drill-down starts at the first folder that actually branches. Run this on the
        // finished tree only, and roots are never joined (each root stays its own share).
        foreach (var n in roots)
            foreach (var c in n.Children.ToList()) Join(c);

        return roots;
    }

    private static void Sort(PoolNode n)
    {
        n.Children.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        foreach (var c in n.Children) Sort(c);
    }

    private static void Total(PoolNode n)
    {
        // Total holds Own plus every descendant's Total; with Own 3 files and children of 2 and 5,
        // Total is 10 files.
        n.Total.Add(n.Own);
        foreach (var c in n.Children) { Total(c); n.Total.Add(c.Total); }
    }

    /// <summary>
    /// Collapse runs of pass-through folders: while a node has exactly one child
    /// and holds no files of its own, fold the child into it — the name becomes
    /// "parent/child/…", the path the deepest folder of the run. Totals and the
    /// grandchildren carry over unchanged. A single child that holds files, or a
    /// run split by sibling subfolders, is never touched.
    /// </summary>
    private static void Join(PoolNode n)
    {
        while (n.Children.Count == 1 && n.Own.Files == 0)
        {
            var c = n.Children[0];
            // After a merge, Key and Find still refer to the first folder of the run, while Path
            // moves to the deepest one.
            n.Name = n.Name + "/" + c.Name;
            n.Path = c.Path;
            n.Children.Clear();
            n.Children.AddRange(c.Children);
            // Re-parent the grandchildren, or their Parent would point at the node that was folded
            // away.
            foreach (var g in n.Children) g.Parent = n;
            n.Own.Add(c.Own);
        }
        foreach (var c in n.Children) Join(c);
    }

    /// <summary>
    /// The node a drill view should present, descending through pass-throughs: a
    /// node with exactly one child and no files of its own opens straight onto that
    /// child's breakdown.
    /// </summary>
    public static PoolNode Focus(PoolNode n)
    {
        while (n.Children.Count == 1 && n.Own.Files == 0) n = n.Children[0];
        return n;
    }

    /// <summary>
    /// The map cell a moving folder sits in: the volume cell while viewing the roots,
    /// otherwise this level's tile whose subtree contains it, otherwise the "here" wedge.
    /// </summary>
    public static string? CellFor(IReadOnlyList<PoolNode> roots, PoolNode? view, long volumeId, string folder)
    {
        if (view == null)
            return roots.FirstOrDefault(r => r.VolumeId == volumeId)?.Key;
        if (view.VolumeId != volumeId) return null;
        var at = view.Path;
        // A folder outside the viewed subtree has no cell at this level; the volume root (empty
        // path) contains every folder.
        if (at.Length > 0 && folder != at && !folder.StartsWith(at + "/", StringComparison.Ordinal)) return null;
        if (folder == at) return view.Key + "#own";
        foreach (var c in view.Children)
            if (folder == c.Path || folder.StartsWith(c.Path + "/", StringComparison.Ordinal)) return c.Key;
        // Files sitting directly in this folder, or in a folder with no tile, land in the view's
        // own wedge.
        return view.Key + "#own";
    }

    public static PoolNode? Find(IReadOnlyList<PoolNode> roots, string key)
    {
        // Roots are searched in order and the first match wins.
        foreach (var r in roots) { var hit = FindIn(r, key); if (hit != null) return hit; }
        return null;
    }

    private static PoolNode? FindIn(PoolNode n, string key)
    {
        if (n.Key == key) return n;
        foreach (var c in n.Children) { var hit = FindIn(c, key); if (hit != null) return hit; }
        return null;
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SelreRa.Core.Prep;

/// <summary>
/// Working out where the dataset root is, taken from the folders already chosen
/// for the classes.
///
/// The workspace points its folder settings straight at the classes source tree,
/// so it holds the exact answer without asking. This is not a guess - the
/// exporter writes each class into its <em>own</em> output folder, and training
/// reads those folders as siblings under one root. The root is therefore the
/// parent directory every configured class folder shares.
///
/// Pure: path computation only, nothing touches the disk.
/// </summary>
public record PrepClassFoldersDerivation(bool Ok, string? Parent, string Message);

public static class PrepClassFolders
{
    /// <summary>
    /// The one folder every entry sits in, case-insensitively. Two classes differing
    /// only in alphabetic case point at the same parent - on Windows and on a
    /// case-insensitive Mac volume they are literally the same directory - so an
    /// ordinal compare here would report a scattered layout that does not exist.
    /// </summary>
    public static PrepClassFoldersDerivation DeriveCommonParent(
        IReadOnlyDictionary<string, string> foldersByClass)
    {
        var present = new List<(string Name, string Folder, string Parent)>();
        foreach (var (name, raw) in foldersByClass)
        {
            // Blank entries are treated as unconfigured and skipped rather than failing the whole
            // derivation.
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var folder = raw.Trim();
            string? parent;
            try
            {
                // Trailing separators are trimmed first, otherwise "D:\set\cats\" would yield
                // "D:\set\cats" as its own parent instead of "D:\set".
                parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)));
                // A folder at a drive root has no parent, and one such folder fails the whole
                // derivation instead of being skipped.
                if (string.IsNullOrEmpty(parent))
                    return new(false, null,
                        $"Cannot derive a dataset root: the folder for \"{name}\" " +
                        $"({folder}) sits at a drive root, so it has no parent directory.");
            }
            catch (Exception e)
            {
                // Any exception from path resolution stops at the first bad entry, naming the
                // class and folder so the user can find it.
                return new(false, null,
                    $"Cannot derive a dataset root: the folder for \"{name}\" " +
                    $"({folder}) is not a valid path ({e.Message}).");
            }
            present.Add((name, folder, parent));
        }

        if (present.Count == 0)
            return new(false, null,
                "No class folders are configured. Set per-class output folders on the " +
                "Classes tab first, or browse to a dataset root directly.");

        // Parents are compared case-insensitively, so "D:\Set" and "d:\set" count as one root and
        // the first spelling seen is the one returned.
        var parents = present.Select(r => r.Parent).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (parents.Count == 1)
            return new(true, parents[0],
                string.Create(CultureInfo.InvariantCulture,
                    $"Dataset root derived from {present.Count} class folder(s): {parents[0]}"));

        // Scattered - name them, so the user can see which folder broke it.
        var lines = new List<string> {
            "Cannot derive a dataset root: the configured class folders are " +
            $"scattered across {parents.Count} different parent directories. " +
            "Training reads sibling class folders under ONE root."
        };
        // Every configured class is listed with its parent, not only the odd ones out, so the user
        // can see which groups disagree.
        foreach (var (name, _, parent) in present)
            lines.Add("  " + name + "  ->  " + parent);
        lines.Add("Move the folders under a common parent, or set the dataset root explicitly.");
        return new(false, null, string.Join("\n", lines));
    }
}

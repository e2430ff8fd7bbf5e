using System;
using System.Collections.Generic;
using System.IO;
using SelreRa.Core.Prep;

namespace SelreRa.Core.Common
{
    /// <summary>
    /// Fold SelreRa's previous install directories into the convention: a
    /// data directory then holds only directories whose names mean
    /// something, and the hidden stays reserved for the one legitimate
    /// machine-written cache.
    /// </summary>
    public static class DecutFolderMigration
    {
        /// <summary>What one pass moved: a note per step (moved,
        /// kept, left-alone) for the product log, and the old path→new path map
        /// of moved library entries so a folder-named setting can be rewritten to match.</summary>
        public sealed record Result(
            IReadOnlyList<string> Notes,
            IReadOnlyDictionary<string, string> MovedLibraries);

        /// <summary>
        /// Fold the previous install directories into the convention at startup; a
        /// no-op once the source is gone. <paramref name="previousHidden"/> is the
        /// old machine-owned directory holding decut-library/ and decut-conform/hashes/.
        /// Every move is per-entry — a destination that already
        /// exists is kept untouched rather than merged, and a failed move leaves
        /// the source in place.
        /// </summary>
        public static Result Run(string previousHidden, string librariesDir, string conformCacheDir)
        {
            // Notes collect every outcome instead of throwing, so startup never fails on this
            // step.
            var notes = new List<string>();
            // Ordinal keys, since paths are compared exactly as enumerated.
            var movedLibraries = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                var libLegacy = Path.Combine(previousHidden, "decut-library");
                if (Directory.Exists(libLegacy))
                {
                    // Created before the loop so each move has a target directory.
                    Directory.CreateDirectory(librariesDir);
                    foreach (var entry in Directory.EnumerateFileSystemEntries(libLegacy))
                    {
                        var name = Path.GetFileName(entry);
                        // Finder metadata is deleted instead of moved, so it never blocks
                        // RemoveIfEmpty.
                        if (name == ".DS_Store") { TryDelete(entry); continue; }
                        var dest = Path.Combine(librariesDir, name);
                        // An existing destination is kept untouched, never merged, and the source
                        // stays in place.
                        if (Directory.Exists(dest) || File.Exists(dest))
                        {
                            notes.Add($"kept {entry}: {dest} already exists");
                            continue;
                        }
                        try
                        {
                            if (Directory.Exists(entry)) Directory.Move(entry, dest);
                            else File.Move(entry, dest);
                            // Recorded only after the move succeeds, so the map lists real moves
                            // only.
                            movedLibraries[entry] = dest;
                            notes.Add($"moved {entry} -> {dest}");
                        }
                        catch (Exception e) { notes.Add($"could not move {entry}: {e.Message}"); }
                    }
                    RemoveIfEmpty(libLegacy, notes);
                }

                var conLegacy = Path.Combine(previousHidden, "decut-conform");
                var hashes = Path.Combine(conLegacy, "hashes");
                // The whole hashes directory moves as one unit, unlike libraries, which move one
                // entry at a time.
                if (Directory.Exists(hashes))
                {
                    if (Directory.Exists(conformCacheDir))
                        notes.Add($"kept {hashes}: {conformCacheDir} already exists");
                    else
                    {
                        try
                        {
                            // Only the parent is created; Directory.Move fails if the target
                            // itself exists.
                            Directory.CreateDirectory(Path.GetDirectoryName(conformCacheDir)!);
                            Directory.Move(hashes, conformCacheDir);
                            notes.Add($"moved {hashes} -> {conformCacheDir}");
                        }
                        catch (Exception e) { notes.Add($"could not move {hashes}: {e.Message}"); }
                    }
                }
                // The parents are removed from the inside out, and only when empty, so anything
                // left over is preserved.
                if (Directory.Exists(conLegacy)) RemoveIfEmpty(conLegacy, notes);
                if (Directory.Exists(previousHidden)) RemoveIfEmpty(previousHidden, notes);
            }
            catch (Exception e) { notes.Add($"Decut folder move skipped: {e.Message}"); }
            return new Result(notes, movedLibraries);
        }

        private static void RemoveIfEmpty(string dir, List<string> notes)
        {
            try
            {
                // A stray .DS_Store alone would otherwise keep the directory from counting as
                // empty.
                TryDelete(Path.Combine(dir, ".DS_Store"));
                if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0)
                {
                    Directory.Delete(dir);
                    notes.Add($"removed the empty {dir}");
                }
            }
            catch (Exception e) { notes.Add($"left {dir}: {e.Message}"); }
        }

        private static void TryDelete(string file)
        {
            // Errors are swallowed because a leftover file only leaves the directory in place.
            try { if (File.Exists(file)) File.Delete(file); } catch { }
        }
    }
}

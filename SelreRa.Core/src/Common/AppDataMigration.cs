using System.Text.Json;

namespace SelreRa.Core.Common;

/// <summary>
/// Moves an app's data folder from its old location to its new one, once, at launch.
///
/// "Move" means: every file arrives at the new location before the original is
/// touched, the original is removed only after every file has landed, and the
/// stored paths that embedded the old root are rewritten to the new one. Files
/// still held open are retried on the next launch; the move finishes every file
/// it can, so a file unmoved now does not hold back the rest.
/// </summary>
public static class AppDataMigration
{
    /// <summary>Left in the old shared folder so the move is findable by hand.</summary>
    public const string MovedNoteName = "MOVED-TO-DorsaDex.txt";
    public const string PreviousMovedNoteName = "MOVED-TO-SelreRaDCP.txt";

    /// <summary>Created before the move begins and removed only after it has finished.</summary>
    public const string PendingSuffix = ".migration-pending";

    /// <summary>A copy in progress, deleted before a retry and after a failure.</summary>
    public const string CopyingSuffix = ".fp-migrating";

    /// <summary>Larger files are compared by length as they land: reading both sides
    /// back byte-for-byte (rundata BWFs are tens of GB) would double a move that has
    /// to be retried launch after launch while its files are still held.</summary>
    private const long FullCompareLimit = 64L * 1024 * 1024;

    /// <summary>The marker left while a move is unfinished, for the data root the move is heading to.</summary>
    public static string PendingMarkerFor(string newRoot) =>
        newRoot.TrimEnd('/', '\\') + PendingSuffix;

    /// <summary>Carries one legacy folder to the data root, verifying every
    /// file as it is copied and removing the source only after the whole tree
    /// has arrived. Licence files are copied (not moved) so the old install
    /// keeps working if this move is reversed for any reason.</summary>
    public static IReadOnlyList<string> Run(string legacyHostDir, string legacySharedDir, string newRoot, Io? io = null)
    {
        // Every outcome is reported through this log; Run never throws, catching all errors at the
        // end.
        var log = new List<string>();
        var moveDir = io?.MoveDirectory ?? ((from, to) => Directory.Move(from, to));
        var writeCopy = io?.CopyFile ?? ((from, to) => File.Copy(from, to, overwrite: false));
        // A data root without a pending marker has already been moved to.
        string marker = PendingMarkerFor(newRoot);
        // The marker rule: a new root with no marker is done; a marker means a retry even though
        // the root exists.
        try
        {
            bool wasPending = File.Exists(marker);
            if (Directory.Exists(newRoot) && !wasPending) return log;

            bool legacyHost = Directory.Exists(legacyHostDir);
            bool anyLicenceFile = LicenceFiles.Any(f => File.Exists(Path.Combine(legacySharedDir, f)));
            if (!legacyHost && !anyLicenceFile)
            {
                // Nothing left to move, so a stale marker from an earlier try is cleared.
                if (wasPending) TryDelete(marker);
                return log;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(newRoot)!);
            // Written before any file moves, so a crash at any later step leaves the retry flag
            // behind.
            File.WriteAllText(marker, "A data migration into " + newRoot + " has not finished; SelreRa DCP retries it at launch.\n");
            if (wasPending) log.Add("retrying an unfinished data migration into " + newRoot);

            int pending = 0;
            bool wholeHostDone = false;
            // A plain move (a rename on the same file system) when possible.
            if (legacyHost && !Directory.Exists(newRoot))
            {
                try
                {
                    // Renames fail across volumes or on an existing target; a failure falls
                    // through to the file-by-file copy.
                    moveDir(legacyHostDir, newRoot);
                    log.Add("moved " + legacyHostDir + " -> " + newRoot);
                    legacyHost = false;
                }
                catch (Exception moveError)
                {
                    log.Add("move failed (" + moveError.Message + "); copying instead, the original stays until every file has arrived");
                }
            }

            Directory.CreateDirectory(newRoot);

            // The device certificate and license are not in the app folder - one
            // DorsaDex licence covers every app, so they sit in the shared folder.
            foreach (string file in LicenceFiles)
            {
                string source = Path.Combine(legacySharedDir, file), target = Path.Combine(newRoot, file);
                // An existing target licence is never overwritten, so a retry keeps whatever
                // already landed.
                if (File.Exists(source) && !File.Exists(target))
                {
                    if (CopyVerified(source, target, writeCopy, out string? licenceError)) log.Add("copied license file " + file);
                    else { pending++; log.Add("license file " + file + " not copied: " + licenceError); }
                }
            }

            // Settle once every copy works; then rewrite stored paths and remove the original.
            var copied = new List<string>();
            if (legacyHost)
            {
                wholeHostDone = true;
                // Files under proxies come last, so settings and logs land before the bulky media.
                foreach (string source in OrderedFiles(legacyHostDir))
                {
                    string rel = Path.GetRelativePath(legacyHostDir, source);
                    string target = Path.Combine(newRoot, rel);
                    try
                    {
                        if (File.Exists(target))
                        {
                            // An earlier run's copy counts as landed only if it matches; a
                            // mismatch is skipped without counting as pending.
                            if (SameContent(source, target)) copied.Add(source);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        if (CopyVerified(source, target, writeCopy, out string? error)) copied.Add(source);
                        else { pending++; log.Add("not copied: " + rel + " (" + error + ")"); }
                    }
                    catch (Exception copyError)
                    {
                        pending++;
                        log.Add("not copied: " + rel + " (" + copyError.Message + ")");
                    }
                }
                log.Add("copied " + copied.Count + " file(s) from " + legacyHostDir + " -> " + newRoot);
            }

            // Runs even on an unfinished move, so copied settings already point at the new root.
            int rewritten = RewritePaths(newRoot, legacyHostDir, newRoot);
            if (rewritten > 0) log.Add("rewrote stored paths in " + rewritten + " file(s)");

            // With anything pending no original is deleted and the marker stays, so the next
            // launch retries.
            if (pending > 0)
            {
                log.Add("migration unfinished: " + pending + " file(s) did not arrive; the originals are untouched and the next launch retries");
                return log;
            }

            // Only a copied host tree has originals left to remove.
            if (wholeHostDone)
            {
                int removed = 0;
                // Only sources with a verified copy are deleted; a failed delete is left in place
                // silently.
                foreach (string source in copied) { try { File.Delete(source); removed++; } catch { } }
                RemoveEmptyDirs(legacyHostDir);
                log.Add("removed " + removed + " original file(s) after checking their copies");
            }

            // Note where it went, in the shared folder.
            try
            {
                Directory.CreateDirectory(legacySharedDir);
                File.WriteAllText(Path.Combine(legacySharedDir, MovedNoteName),
                    "SelreRa DCP keeps its preferences, logs, device certificate and license in\n" + newRoot +
                    "\n(moved here " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + ").\n" +
                    "Proxies are in ~/DorsaDex/proxies unless you chose another folder.\n");
                // The pre-release note has nothing more to say here.
                TryDelete(Path.Combine(legacySharedDir, PreviousMovedNoteName));
            }
            catch { }

            // Finished: the marker goes.
            TryDelete(marker);
        }
        catch (Exception ex)
        {
            log.Add("migration stopped: " + ex.Message + " (the next launch retries)");
        }
        return log;
    }

    /// <summary>Copies to a sibling name, proves the copy reads back (length always, bytes for
    /// small files), then renames into place - so the final name appears only for a whole copy.</summary>
    private static bool CopyVerified(string from, string to, Action<string, string> copy, out string? error)
    {
        // The .fp-migrating name is skipped by OrderedFiles, so a half copy is never taken for a
        // source.
        string partial = to + CopyingSuffix;
        try
        {
            if (File.Exists(partial)) File.Delete(partial);
            copy(from, partial);
            if (!SameContent(from, partial)) { TryDelete(partial); error = "the copy did not match the original"; return false; }
            // No overwrite: a target that appeared meanwhile makes this throw, and the partial is
            // cleaned up.
            File.Move(partial, to, overwrite: false);
            error = null;
            return true;
        }
        catch (Exception ex) { TryDelete(partial); error = ex.Message; return false; }
    }

    private static bool SameContent(string a, string b)
    {
        try
        {
            var ai = new FileInfo(a);
            var bi = new FileInfo(b);
            if (!ai.Exists || !bi.Exists || ai.Length != bi.Length) return false;
            // Above 64 MiB equal lengths are trusted; below, both files are read whole into
            // memory.
            return ai.Length > FullCompareLimit || File.ReadAllBytes(a).AsSpan().SequenceEqual(File.ReadAllBytes(b));
        }
        catch { return false; }
    }

    private static IEnumerable<string> OrderedFiles(string root)
    {
        var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .Where(f => !f.EndsWith(CopyingSuffix, StringComparison.Ordinal)).ToList();
        // The trailing separator keeps a sibling such as "proxies-old" out of the proxy group.
        string proxies = Path.Combine(root, "proxies") + Path.DirectorySeparatorChar;
        return files.Where(f => !f.StartsWith(proxies, StringComparison.Ordinal))
            .Concat(files.Where(f => f.StartsWith(proxies, StringComparison.Ordinal)));
    }

    private static void RemoveEmptyDirs(string dir)
    {
        try
        {
            foreach (string sub in Directory.GetDirectories(dir)) RemoveEmptyDirs(sub);
            // Children first, so a tree of only empty folders collapses; the root goes too when
            // emptied.
            if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
        }
        catch { }
    }

    private static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }

    /// <summary>Rewrites every stored path that embeds the old root to the new one,
    /// in place (atomically), across the .json files at the top of a data folder
    /// and every .json under its proxies folder.</summary>
    internal static int RewritePaths(string root, string from, string to)
    {
        int changed = 0;
        var files = new List<string>();
        try { files.AddRange(Directory.GetFiles(root, "*.json")); } catch { }
        string proxies = Path.Combine(root, "proxies");
        try { if (Directory.Exists(proxies)) files.AddRange(Directory.GetFiles(proxies, "*.json", SearchOption.AllDirectories)); } catch { }
        // The serializer escapes backslashes and other characters, so stored paths
        // can be spelled two ways.
        string escapedFrom = JsonEncodedText.Encode(from).ToString(), escapedTo = JsonEncodedText.Encode(to).ToString();
        foreach (string file in files)
        {
            try
            {
                // The plain replace covers unescaped paths; on Windows the JSON form doubles
                // backslashes, hence the second pass.
                string text = File.ReadAllText(file), updated = text.Replace(from, to, StringComparison.Ordinal);
                if (escapedFrom != from) updated = updated.Replace(escapedFrom, escapedTo, StringComparison.Ordinal);
                if (updated == text) continue;
                string tmp = file + CopyingSuffix;
                File.WriteAllText(tmp, updated);
                // Temp-then-move so a crash mid-write never leaves a truncated settings file.
                File.Move(tmp, file, overwrite: true);
                changed++;
            }
            catch { }
        }
        return changed;
    }

    /// <summary>Device certificate, license token, cached license, offline-grant key.</summary>
    public static readonly string[] LicenceFiles = ["license.key", "machine.id", "license.cache", "license.lic", "device.salt"];

    /// <summary>Test seam: the filesystem operations behind the move.</summary>
    public sealed class Io
    {
        public Action<string, string>? MoveDirectory { get; init; }
        public Action<string, string>? CopyFile { get; init; }
    }
}

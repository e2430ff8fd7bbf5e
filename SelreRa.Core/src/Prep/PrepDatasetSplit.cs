using System.IO;
using SelreRa.Core.Common;

namespace SelreRa.Core.Prep;

/// <summary>What a foundry split sync did, per class plus anything it could not do.</summary>
public sealed record PrepSplitResult(
    IReadOnlyList<PrepSplitClass> Classes,
    IReadOnlyList<string> Problems,
    // True when the root already held another workflow's split (which has no marker file);
    // nothing was touched, and the caller should not treat that as a failure.
    bool LeftAsIs = false)
{
    public int NewTrain => Classes.Sum(c => c.NewTrain);
    public int NewVal => Classes.Sum(c => c.NewVal);
    public int Train => Classes.Sum(c => c.Train);
    public int Val => Classes.Sum(c => c.Val);
    public int Pruned => Classes.Sum(c => c.Pruned);
}

/// <summary>
/// Maintains the root-level <c>train/</c> and <c>val/</c> folders the trainer reads.
/// These stand beside the class folders and hold entries that <b>link</b> to the
/// originals rather than copying them (on Windows a plain copy is made instead).
///
/// The split is derived from a hash of each frame's name: roughly one in five frames
/// goes to <c>val/</c>, the rest go to <c>train/</c>. Entries already present keep the
/// assignment they have, so re-extracting one class never disturbs the others.
///
/// A root that already holds <c>train/</c> or <c>val/</c> <b>without</b> the Lab's
/// marker was made by a different workflow, and syncing would add entries to that
/// split and prune the dead links out of it. The sync backs off entirely in that case.
/// </summary>
public static class PrepDatasetSplit
{
    /// <summary>Marks train/ and val/ as this tool's, so the next sync is allowed to grow and prune them.</summary>
    public const string MarkerFile = ".selrera_lab_split";

    /// <summary>
    /// Any existing train/ or val/ without the marker counts as foreign, even an empty folder left
    /// by an earlier run that failed before writing the marker.
    /// </summary>
    public static bool IsForeignSplit(string root) =>
        (Directory.Exists(Path.Combine(root, "train")) || Directory.Exists(Path.Combine(root, "val"))) &&
        !File.Exists(Path.Combine(root, MarkerFile));

    private static readonly string[] ImageExt = [".png", ".jpg", ".jpeg", ".bmp", ".webp"];

    /// <summary>
    /// One in five frames, deterministically: the same extraction always splits the same way,
    /// and only newly added frames are decided here. The name carries the frame number and the
    /// clip, so that widening a window later does not reshuffle which crops are validation crops.
    /// </summary>
    public static bool IsVal(string fileName)
    {
        // FNV-1a over UTF-16 chars; unchecked lets the multiply wrap modulo 2^32 instead of
        // throwing in a checked build, and the wrapped value is what makes the split stable across
        // runs.
        unchecked
        {
            uint h = 2166136261;
            foreach (char ch in fileName) { h ^= ch; h *= 16777619; }
            // Case-sensitive and ordinal: renaming "A.png" to "a.png" may move a frame between
            // train and val.
            return h % 5 == 0;
        }
    }

    public static bool IsImage(string path) =>
        ImageExt.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>
    /// For each class, first discards the train/ and val/ entries whose target is gone,
    /// then adds entries for frames not yet in either folder.
    /// </summary>
    public static PrepSplitResult Sync(
        string root,
        IEnumerable<string>? classes = null,
        Action<string, string>? link = null)
    {
        // Another workflow's train/ and val/ is not ours to add to or prune.
        if (IsForeignSplit(root))
            return new PrepSplitResult(Array.Empty<PrepSplitClass>(), Array.Empty<string>(), LeftAsIs: true);

        try
        {
            Directory.CreateDirectory(root);
            // The marker is written before any entry is added, so a sync that fails partway still
            // leaves the split marked as ours for the next run.
            File.WriteAllText(Path.Combine(root, MarkerFile),
                "train/ and val/ here are made by SelreRa Lab from the class folders; see PrepDatasetSplit.\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Without the marker nothing is linked, because the next sync would otherwise see a
            // foreign split and refuse to touch it.
            return new PrepSplitResult(Array.Empty<PrepSplitClass>(),
                new[] { "the split marker could not be written: " + ex.Message });
        }

        // A real copy is a valid stand-in where the OS cannot make symlinks.
        link ??= OperatingSystem.IsWindows()
            ? (src, dst) => File.Copy(src, dst)
            : (src, dst) => File.CreateSymbolicLink(dst, Path.GetFullPath(src));

        var rows = new List<PrepSplitClass>();
        var problems = new List<string>();
        foreach (string cls in classes ?? ClassNames.All)
        {
            // A missing class folder still allows pruning and reporting of entries already in
            // train/ and val/.
            string? from = TrainingService.FindClassDir(root, cls);
            string trainDir = Path.Combine(root, "train", cls);
            string valDir = Path.Combine(root, "val", cls);

            // Entries that no longer point at anything are dropped here, with a count.
            int pruned = PruneDeadLinks(trainDir, problems, cls) + PruneDeadLinks(valDir, problems, cls);
            var train = Names(trainDir);
            var val = Names(valDir);
            int newTrain = 0, newVal = 0;

            if (from is not null)
            {
                // Ordinal sorting fixes which frame is "last" for the fallback below, so a rerun
                // picks the same one.
                var frames = Directory.EnumerateFiles(from).Where(IsImage).OrderBy(p => p, StringComparer.Ordinal).ToList();
                // Computed once, before the loop, so the fallback applies to at most the last
                // frame, and only when neither earlier syncs nor the hash place anything in val/.
                bool valMatters = val.Count > 0 || frames.Any(p => IsVal(Path.GetFileName(p)));
                foreach (string file in frames)
                {
                    string name = Path.GetFileName(file);
                    // A name already in either folder keeps its side even if the hash now says
                    // otherwise; this is what stops a resync from reshuffling.
                    if (train.Contains(name) || val.Contains(name)) continue;
                    // Hashing gives ~a fifth, but a class with only a few frames must still
                    // reach val/; with no val frames at all, the last frame is taken.
                    bool isVal = IsVal(name) || (!valMatters && file == frames[^1]);
                    string dest = isVal ? valDir : trainDir;
                    try
                    {
                        Directory.CreateDirectory(dest);
                        link(file, Path.Combine(dest, name));
                        // Counted and recorded only after the link succeeds, so a failed link is
                        // retried on the next sync.
                        if (isVal) { newVal++; val.Add(name); } else { newTrain++; train.Add(name); }
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        problems.Add($"{cls}/{name}: {ex.Message}");
                    }
                }
            }

            // Classes with no source folder and no entries are left out of the result rather than
            // reported as zeros.
            if (from is not null || train.Count + val.Count > 0)
                rows.Add(new PrepSplitClass(cls, train.Count, val.Count, newTrain, newVal, pruned));
        }

        return new PrepSplitResult(rows, problems);
    }

    /// <summary>
    /// Removes the entries of a train/ or val/ class folder whose link target is gone.
    /// </summary>
    private static int PruneDeadLinks(string dir, List<string> problems, string cls)
    {
        if (!Directory.Exists(dir)) return 0;
        int pruned = 0;
        foreach (var file in new DirectoryInfo(dir).EnumerateFiles())
        {
            string? target = file.LinkTarget;
            // Plain files, including Windows copies, have no link target and are never pruned.
            if (target is null) continue;
            // A relative link target is relative to the link's own folder, not to the working
            // directory.
            string resolved = Path.IsPathRooted(target) ? target : Path.Combine(dir, target);
            if (File.Exists(resolved)) continue;
            try { file.Delete(); pruned++; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                problems.Add($"{cls}/{file.Name}: dead link not removed: {ex.Message}");
            }
        }
        return pruned;
    }

    /// <summary>Image names in a folder. Links count like any other entry.</summary>
    private static HashSet<string> Names(string dir) => Directory.Exists(dir)
        ? Directory.EnumerateFiles(dir).Where(IsImage).Select(Path.GetFileName).OfType<string>().ToHashSet(StringComparer.Ordinal)
        : new HashSet<string>(StringComparer.Ordinal);
}

/*
 * Walks a temp folder, records its files as known along with their sampled block hashes, renames
 * one file, walks again and reconciles. The walk must leave out the .git folder. The reconciler
 * must pair the renamed file with its old record instead of reporting one file new and another
 * missing.
 */
using SelreRa.Core.Library;
using Xunit;

namespace SelreRa.Tests.Core3;

public class LibraryWalkTests
{
    [Fact]
    public void WalkThenReconcileFindsTheRenamedFileAsMoved()
    {
        var root = Directory.CreateTempSubdirectory("core3-walk-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            Directory.CreateDirectory(Path.Combine(root, ".git"));
            File.WriteAllBytes(Path.Combine(root, "a.mov"), Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray());
            File.WriteAllBytes(Path.Combine(root, "sub", "b.mov"), Enumerable.Range(0, 7000).Select(i => (byte)(i * 7)).ToArray());
            File.WriteAllText(Path.Combine(root, ".git", "HEAD"), "ref");

            var first = LibraryWalker.Walk(root, "", new WalkOptions(), CancellationToken.None);
            Assert.True(first.Completed);
            // Paths come back relative, with forward slashes, and .git/HEAD is absent. They are
            // sorted ordinally because the walk order is not asserted.
            Assert.Equal(new[] { "a.mov", "sub/b.mov" }, first.Files.Select(f => f.RelPath).OrderBy(p => p, StringComparer.Ordinal));

            // Hash serves twice: once to build the known records, and again when passed to
            // Reconcile as its way of hashing found files.
            BlockHashes Hash(FoundFile f)
            {
                using var s = File.OpenRead(Path.Combine(root, f.RelPath));
                return BlockHasher.Compute(s);
            }
            long id = 0;
            // The pre-increment numbers the records from 1.
            var known = first.Files.Select(f => new KnownFile(++id, f.RelPath, f.SizeBytes, f.MtimeNs, f.FsFileId, Hash(f).Sampled, true)).ToList();

            File.Move(Path.Combine(root, "sub", "b.mov"), Path.Combine(root, "sub", "c.mov"));
            var second = LibraryWalker.Walk(root, "", new WalkOptions(), CancellationToken.None);
            var result = Reconciler.Reconcile(known, second.Files,
                new ReconcileOptions(1_000_000, FileIdsStable: false, WalkCompleted: second.Completed, VolumeOnline: true), Hash);

            Assert.Contains(result.Actions, a => a.Kind == ReconcileKind.Unchanged && a.Found!.RelPath == "a.mov");
            Assert.Contains(result.Actions, a => a.Kind == ReconcileKind.Moved && a.Found!.RelPath == "sub/c.mov" && a.Known!.RelPath == "sub/b.mov");
            Assert.DoesNotContain(result.Actions, a => a.Kind is ReconcileKind.New or ReconcileKind.Missing);
        }
        finally { Directory.Delete(root, recursive: true); }
    }
}

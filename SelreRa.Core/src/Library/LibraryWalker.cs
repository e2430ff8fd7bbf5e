using System.Diagnostics;
using System.IO.Enumeration;
using System.Runtime.InteropServices;

namespace SelreRa.Core.Library;

public static class LibraryWalker
{
    /// <summary>
    /// Enumerate a directory subtree on the mount <b>without</b> following symlinks or other reparse points: such entries
    /// are skipped. Directories that cannot be read are skipped and counted, and the walk is then reported as incomplete.
    /// </summary>
    /// <param name="mountPoint">Absolute mount point of the read-only export.</param>
    /// <param name="relRoot">Subtree to walk, relative to the mount point (<c>""</c> = whole export).</param>
    public static WalkResult Walk(string mountPoint, string relRoot, WalkOptions o, CancellationToken ct,
        Action<WalkProgress>? progress = null)
    {
        List<FoundFile> files = [];
        List<long> readNs = [];
        List<string> errors = [];
        int dirsRead = 0, dirsSkipped = 0;
        bool completed = true;

        Stack<string> stack = new();
        // Trimming slashes makes "" or "/" mean the whole export and keeps joined paths free of
        // doubled separators.
        stack.Push(relRoot.Trim('/'));
        while (stack.Count > 0)
        {
            // Cancellation is checked once per directory. The files found so far are still
            // returned, with completed set to false.
            if (ct.IsCancellationRequested) { completed = false; break; }
            string relDir = stack.Pop();
            string absDir = relDir.Length == 0 ? mountPoint : Path.Combine(mountPoint, relDir);
            Stopwatch sw = Stopwatch.StartNew();
            int entries = 0;
            try
            {
                foreach ((string name, bool isDir, bool skipped, long size, long mtimeNs, long birthNs) in
                    new FileSystemEnumerable<(string Name, bool IsDir, bool Skipped, long Size, long Mtime, long Birth)>(
                        absDir,
                        static (ref FileSystemEntry e) => (e.FileName.ToString(), e.IsDirectory,
                            ((e.Attributes & FileAttributes.ReparsePoint) != 0),
                            e.IsDirectory ? 0L : e.Length, ToNs(e.LastWriteTimeUtc), ToNs(e.CreationTimeUtc)),
                        new EnumerationOptions
                            { IgnoreInaccessible = false, RecurseSubdirectories = false, AttributesToSkip = FileAttributes.None, ReturnSpecialDirectories = false }))
                {
                    entries++;
                    // Reparse points still count toward entries but are neither recorded nor
                    // descended into.
                    if (skipped) continue;
                    string relPath = relDir.Length == 0 ? name : relDir + "/" + name;
                    if (isDir)
                    {
                        if (!LibraryFileRules.SkipDirectory(name)) stack.Push(relPath);
                        continue;
                    }
                    // Without file ids, or off macOS, FsFileId stays null.
                    long? inode = o.ReadFileIds ? FsStat.Inode(Path.Combine(mountPoint, relPath)) : null;
                    files.Add(new FoundFile(
                        LibraryFileRules.Nfc(relPath), name, size, mtimeNs,
                        birthNs > 0 ? birthNs : null, inode, LibraryFileRules.Kind(name)));
                }
                dirsRead++;
                sw.Stop();
                // Records the average time per entry in microseconds for this directory. Only
                // directories with at least 10 entries are sampled, so tiny folders do not skew
                // the figure.
                if (entries >= 10) readNs.Add(sw.ElapsedTicks * 1_000_000L / Math.Max(1, Stopwatch.Frequency) / entries);
                // Progress fires when the running file count crossed a multiple of ReportEvery
                // within this directory. For example, with ReportEvery 1000, reaching 1003 files
                // after 10 entries gives 3 < 10, so it reports. Max(1, …) keeps a zero setting
                // from dividing by zero.
                if (files.Count % Math.Max(1, o.ReportEvery) < entries)
                    progress?.Invoke(new WalkProgress(files.Count, dirsRead, relDir));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                dirsSkipped++;
                // Only the first 50 messages are kept, but dirsSkipped still counts every failure.
                if (errors.Count < 50) errors.Add($"{relDir}: {e.Message}");
                completed = false;
            }
        }

        // Sorting lets the median sample be picked as the reported read time. With no samples it
        // is 0.
        readNs.Sort();
        return new WalkResult(files, completed, dirsRead, dirsSkipped,
            readNs.Count == 0 ? 0 : readNs[readNs.Count / 2], errors);
    }

    /// <summary>Unix nanoseconds from a UTC timestamp (resolution of 100 ns ticks).</summary>
    private static long ToNs(DateTimeOffset t) => (t.UtcTicks - DateTime.UnixEpoch.Ticks) * 100;
}

/// <summary><c>lstat(2)</c> on macOS; on other platforms nothing is reported.</summary>
public static class FsStat
{
    /// <summary>Subset of <c>struct stat</c> as read by <see cref="TryLstat"/>.</summary>
    public readonly record struct Info(long Inode, long Size, long MtimeNs, long BirthNs, bool IsSymlink);

    public static long? Inode(string path) => TryLstat(path, out Info info) ? info.Inode : null;

    public static bool TryLstat(string path, out Info info)
    {
        info = default;
        // Off macOS this returns false, so Inode yields null.
        if (!OperatingSystem.IsMacOS()) return false;
        try
        {
            // The buffer is larger than the fields read below, so lstat has room to write the
            // whole struct.
            byte[] b = new byte[256];
            if (lstat(path, b) != 0) return false;
            // struct stat (64-bit inode): st_mode at 4, st_ino at 8, st_mtimespec at 48, st_birthtimespec at 80, st_size at 96.
            ushort mode = BitConverter.ToUInt16(b, 4);
            long ino = (long)BitConverter.ToUInt64(b, 8);
            long mtimeS = BitConverter.ToInt64(b, 48), mtimeN = BitConverter.ToInt64(b, 56);
            long birthS = BitConverter.ToInt64(b, 80), birthN = BitConverter.ToInt64(b, 88);
            long size = BitConverter.ToInt64(b, 96);
            // The file-type bits of st_mode equal 0xA000 (S_IFLNK) only for a symbolic link. Times
            // are combined as seconds × 10⁹ plus nanoseconds.
            info = new Info(ino, size, mtimeS * 1_000_000_000 + mtimeN, birthS * 1_000_000_000 + birthN, (mode & 0xF000) == 0xA000);
            return true;
        }
        catch (Exception) { return false; }
    }

    [DllImport("libc", EntryPoint = "lstat", SetLastError = true)]
    private static extern int lstat(string path, byte[] buf);
}

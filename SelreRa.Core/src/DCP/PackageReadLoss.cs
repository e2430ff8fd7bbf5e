namespace SelreRa.Core.DCP;

/// <summary>
/// Finds out, after a run ended, whether a DCP folder could no longer be read — the drive that
/// held it was disconnected or put to sleep while a long run went on. The loss is reported
/// plainly at the run's end rather than as something the user has to guess from a framework
/// error.
/// </summary>
public static class PackageReadLoss
{
    /// <summary>How long a drive gets to answer the re-verification; past it the folder is taken
    /// to be unreachable.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Off the calling thread, and under a deadline: a drive that hangs instead of failing with
    /// an error must not be able to hold the caller.
    /// </summary>
    public static async Task<string?> CheckAsync(IEnumerable<string?> folders, TimeSpan timeout)
    {
        // The folders are copied here so the caller's enumerable is read on the caller's thread,
        // not the pool thread.
        var list = new List<string?>(folders);
        try
        {
            // WaitAsync stops only the waiting. Check keeps running on the pool thread against the
            // hung drive.
            return await Task.Run(() => Check(list)).WaitAsync(timeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // The cast truncates, so a 15-second timeout reads "15 s" and a 1.5-second one reads
            // "1 s".
            return "the drive holding the package did not answer within "
                 + (int)timeout.TotalSeconds + " s when the run ended; it was probably disconnected or asleep.";
        }
    }

    /// <summary>
    /// Returns a plain sentence describing the loss, or null when the folder can still be read.
    /// Synchronous and unbounded in wall time by itself, so the async overload is the one the
    /// interface uses. The signals:
    /// <list type="bullet">
    /// <item>the folder is gone,</item>
    /// <item>the directory can no longer be enumerated, or an .xml or .mxf file at its root can
    /// no longer be opened, given one 1-byte read each.</item>
    /// </list>
    /// Files inside subdirectories are not visited.
    /// </summary>
    public static string? Check(IEnumerable<string?> folders)
    {
        // The first lost folder is reported, and the folders after it are not checked.
        foreach (var raw in folders)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var folder = raw!;
            var leaf = Path.GetFileName(folder.TrimEnd('/', '\\'));
            if (!Directory.Exists(folder))
                return "the folder of " + leaf + " was no longer there when the run ended (" + folder
                     + "); the drive holding it was probably disconnected.";
            IEnumerable<string> entries;
            try { entries = Directory.EnumerateFiles(folder); }
            catch (UnauthorizedAccessException) { continue; }
            catch (IOException e) { return Lost(leaf, e); }
            // EnumerateFiles is lazy, so a drive failure may surface only while iterating. The
            // outer catch covers that.
            try
            {
                foreach (var path in entries)
                {
                    var ext = Path.GetExtension(path);
                    if (!ext.Equals(".xml", StringComparison.OrdinalIgnoreCase)
                        && !ext.Equals(".mxf", StringComparison.OrdinalIgnoreCase)) continue;
                    // Directories, device files and links are not read this way.
                    try
                    {
                        var attrs = File.GetAttributes(path);
                        if ((attrs & (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) != 0)
                            continue;
                        // FileShare.ReadWrite still opens files another process holds open. A
                        // buffer size of 1 disables FileStream's own buffering.
                        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                                      FileShare.ReadWrite, 1);
                        // An empty file returns -1 here without error and counts as readable.
                        fs.ReadByte();
                    }
                    catch (UnauthorizedAccessException) { }
                    // The file vanished between the listing and the open while the folder itself
                    // is still there.
                    catch (FileNotFoundException) when (Directory.Exists(folder)) { }
                    catch (IOException e) { return Lost(leaf, e); }
                }
            }
            catch (IOException e) { return Lost(leaf, e); }
        }
        // Null is also returned when every folder was blank or skipped for access.
        return null;
    }

    private static string Lost(string name, Exception ex) =>
        "the files of " + name + " could not be read when the run ended (" + ex.Message.TrimEnd('.')
        + "); the drive holding it was probably disconnected.";
}

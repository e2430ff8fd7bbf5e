namespace SelreRa.Core.Common;

/// <summary>
/// Moves the proxies from the old default proxy folder to the new default one. A stored
/// setting that still names the old default is cleared so the new default applies; a
/// folder the user chose elsewhere is left alone. A note in the note folder says where
/// the proxies went and what, if anything, was left behind.
/// </summary>
public static class ProxyFolderMove
{
    public const string MovedNoteName = "PROXIES-MOVED-TO-DorsaDex.txt";

    /// <summary>The proxy folder setting to keep, what was done, and how many items
    /// were moved.</summary>
    public sealed record Result(string StoredDir, IReadOnlyList<string> Notes, int Moved = 0);

    public static Result Run(string oldDefault, string newDefault, string storedDir, string noteDir)
    {
        var notes = new List<string>();
        string stored = storedDir ?? "";
        // A setting that names any folder other than the old default is kept as is and nothing is
        // moved.
        if (stored.Length > 0 && !SamePath(stored, oldDefault))
            return new Result(stored, notes, 0);
        if (stored.Length > 0)
        {
            notes.Add("proxy folder setting was the old default (" + oldDefault + "); cleared so the new default applies");
            stored = "";
        }
        if (!Directory.Exists(oldDefault))
            return new Result(stored, notes, 0);

        try
        {
            // An empty old folder is only removed; no note is written for it.
            if (!Directory.EnumerateFileSystemEntries(oldDefault).Any())
            {
                TryDeleteDir(oldDefault);
                return new Result(stored, notes, 0);
            }
        }
        catch (Exception ex)
        {
            notes.Add("could not read " + oldDefault + ": " + ex.Message);
            return new Result(stored, notes, 0);
        }

        var left = new List<string>();
        int moved = 0;
        try
        {
            // Trimming first makes GetDirectoryName return the real parent when newDefault ends in
            // a separator.
            string? parent = Path.GetDirectoryName(newDefault.TrimEnd('/', '\\'));
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);

            if (!Directory.Exists(newDefault))
            {
                try
                {
                    // Counted before the move, because after the move the old path no longer
                    // exists.
                    int count = Directory.EnumerateFileSystemEntries(oldDefault).Count();
                    // Directory.Move fails with IOException when the target is on another volume;
                    // the item-by-item path below handles that case.
                    Directory.Move(oldDefault, newDefault);
                    notes.Add("moved proxy folder " + oldDefault + " -> " + newDefault);
                    WriteNote(noteDir, oldDefault, newDefault, left);
                    return new Result(stored, notes, count);
                }
                catch (IOException)
                {
                    // The folder could not be moved whole: move it item by item instead.
                    Directory.CreateDirectory(newDefault);
                }
            }

            foreach (var entry in Directory.EnumerateFileSystemEntries(oldDefault).ToList())
            {
                string itemName = Path.GetFileName(entry);
                string target = Path.Combine(newDefault, itemName);
                // An existing item in the new folder is never overwritten; it stays in the old one
                // and is listed in the note.
                if (File.Exists(target) || Directory.Exists(target))
                {
                    left.Add(itemName);
                    continue;
                }
                try
                {
                    if (Directory.Exists(entry)) Directory.Move(entry, target);
                    else File.Move(entry, target);
                    moved++;
                }
                catch (Exception ex)
                {
                    left.Add(itemName);
                    notes.Add("could not move " + itemName + ": " + ex.Message);
                }
            }

            notes.Add("moved " + moved.ToString() + " item(s) from " + oldDefault + " to " + newDefault
                + (left.Count > 0
                    ? "; left " + left.Count.ToString() + " in place (same name already there, or could not move)"
                    : ""));
            // The old folder is removed only when everything left it, so nothing left behind is
            // deleted.
            if (left.Count == 0) TryDeleteDir(oldDefault);
            WriteNote(noteDir, oldDefault, newDefault, left);
        }
        catch (Exception ex)
        {
            notes.Add("proxy folder move stopped: " + ex.Message);
        }
        return new Result(stored, notes, moved);
    }

    private static bool SamePath(string a, string b)
    {
        try
        {
            return string.Equals(
                Path.GetFullPath(a).TrimEnd('/', '\\'),
                Path.GetFullPath(b).TrimEnd('/', '\\'),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Removes <paramref name="dir"/> when it exists and is empty; never throws.</summary>
    private static void TryDeleteDir(string dir)
    {
        try
        {
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }
        catch { /* a folder left behind is harmless */ }
    }

    private static void WriteNote(string noteDir, string from, string to, List<string> left)
    {
        try
        {
            Directory.CreateDirectory(noteDir);
            string text = "SelreRa DCP moved its proxies on " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm") + " UTC\n"
                + "from " + from + "\n"
                + "to   " + to + "\n"
                + (left.Count > 0
                    ? "\nLeft in the old folder (a file of the same name was already in the new one, or it could not be moved):\n  "
                        + string.Join("\n  ", left) + "\n"
                    : "");
            File.WriteAllText(Path.Combine(noteDir, MovedNoteName), text);
        }
        catch { /* the note is a courtesy; the move stands without it */ }
    }
}

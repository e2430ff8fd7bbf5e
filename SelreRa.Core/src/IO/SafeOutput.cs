namespace SelreRa.Core.IO;

/// <summary>
/// Crash-safe output writing: data lands in a hidden sibling whose name
/// carries <see cref="TempInfix"/>, then a rename is the commit — a crash
/// leaves either the whole file or, at worst, a recognizable sibling on
/// disk, never a truncated file wearing the good report's name.
/// </summary>
public static class SafeOutput
{
    public const string TempInfix = ".fp-partial-";

    /// <summary>The hidden sibling a write of <paramref name="destination"/> stages through.</summary>
    public static string TempSiblingFor(string destination)
    {
        // The temp file sits beside the destination, in the same folder, so the commit is a rename
        // on one volume.
        string dir = Path.GetDirectoryName(destination) ?? "";
        string name = Path.GetFileNameWithoutExtension(destination);
        string ext = Path.GetExtension(destination);
        // For example, "report.pdf" becomes ".report.fp-partial-<12 hex>.pdf". The leading dot
        // hides it on Unix, the random part keeps concurrent writers apart, and the kept extension
        // leaves the type recognisable.
        return Path.Combine(dir, "." + name + TempInfix
            + Guid.NewGuid().ToString("N")[..12] + ext);
    }

    /// <summary>True when <paramref name="path"/>'s leaf is a staging sibling
    /// of this writer's.</summary>
    public static bool IsTempSibling(string path)
    {
        string leaf = Path.GetFileName(path);
        // Both the dot and the infix are required, so a user file that merely contains the infix
        // is not taken for a staging file.
        return leaf.StartsWith('.') && leaf.Contains(TempInfix, StringComparison.Ordinal);
    }

    /// <summary>Commit a fully written temp file onto its destination.</summary>
    public static void Commit(string temp, string destination)
    {
        // A missing temp file means the write never completed; the existing destination is left
        // untouched and the caller gets the reason.
        if (!File.Exists(temp))
            throw new IOException("The new file was not written (" + Path.GetFileName(temp)
                + " is missing); " + Path.GetFileName(destination) + " was left as it was.");
        File.Move(temp, destination, overwrite: true);
    }

    /// <summary>Deletes a staging file, ignoring any failure.</summary>
    public static void Discard(string temp)
    {
        if (string.IsNullOrEmpty(temp)) return;
        // Cleanup must not mask the original exception that the caller is about to rethrow.
        try { if (File.Exists(temp)) File.Delete(temp); } catch { }
    }

    public static void WriteAllText(string destination, string text)
    {
        string tmp = TempSiblingFor(destination);
        try
        {
            // Any failure, cancellation included, discards the temp file and rethrows, so only
            // complete data is committed.
            File.WriteAllText(tmp, text);
            Commit(tmp, destination);
        }
        catch { Discard(tmp); throw; }
    }

    public static async Task WriteAllTextAsync(string destination, string text,
        CancellationToken ct = default)
    {
        string tmp = TempSiblingFor(destination);
        try
        {
            // A cancellation mid-write goes to the catch, which leaves the destination unchanged.
            await File.WriteAllTextAsync(tmp, text, ct).ConfigureAwait(false);
            Commit(tmp, destination);
        }
        catch { Discard(tmp); throw; }
    }
}

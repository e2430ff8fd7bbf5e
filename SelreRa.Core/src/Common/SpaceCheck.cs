namespace SelreRa.Core.Common;

/// <summary>
/// Whether there is room for what a run is about to write, decided before the run starts.
/// </summary>
public sealed record SpaceDecision(
    SpaceVerdict Verdict, long NeededBytes, long FreeBytes, string Volume, string Message)
{
    /// <summary>True when the run may go ahead. A tight volume still runs; only a
    /// volume that cannot hold the output at all blocks the start.</summary>
    public bool MayStart => Verdict != SpaceVerdict.Refuse;
}

public static class SpaceCheck
{
    /// <summary>
    /// How much more than the estimate a volume must hold to count as room. Below this,
    /// but at or above the estimate, the run still goes ahead and is reported as tight.
    /// </summary>
    public const double TightFactor = 1.5;

    /// <summary>
    /// The decision, pure: no I/O. <paramref name="neededBytes"/> at or below zero is an
    /// honest "unknown" (the source's length was still being read), never a refusal.
    /// </summary>
    public static SpaceDecision Decide(
        long neededBytes, long freeBytes, string volume, string what,
        string remedy, string whose, string unknownReason = "its length is not known yet")
    {
        // Zero or negative size means unknown, so a length still being read never refuses a run.
        if (neededBytes <= 0)
            return new SpaceDecision(SpaceVerdict.Unknown, neededBytes, freeBytes, volume,
                $"Free space not checked for {what}: {unknownReason}.");
        // -1 from FreeSpaceFor lands here, so an unreadable volume is reported rather than treated
        // as full.
        if (freeBytes < 0)
            return new SpaceDecision(SpaceVerdict.Unknown, neededBytes, freeBytes, volume,
                $"Free space not checked for {what}: {whose} volume could not be read.");

        string detail = $"needs about {Gb(neededBytes)}, {Gb(freeBytes)} free on {volume}";
        if (freeBytes < neededBytes)
            return new SpaceDecision(SpaceVerdict.Refuse, neededBytes, freeBytes, volume,
                $"Not enough disk space for {what}: {detail}. {remedy}");
        // Example: 10 GB needed with 12 GB free is Tight, because 12 is below 15; with 15 GB free
        // it Fits.
        if (freeBytes < neededBytes * TightFactor)
            return new SpaceDecision(SpaceVerdict.Tight, neededBytes, freeBytes, volume,
                $"Disk space is tight for {what}: {detail}.");
        return new SpaceDecision(SpaceVerdict.Fits, neededBytes, freeBytes, volume,
            $"Disk space for {what}: {detail}.");
    }

    /// <summary>A size for a message: gigabytes to one decimal, or whole megabytes when
    /// it is under one gigabyte. Written out in decimal: disks are sold in those units and
    /// a reader checks the numbers against what Finder, Explorer or `ls -l` shows.</summary>
    public static string Gb(long bytes)
    {
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        // Megabytes round up, so 1 byte shows as "1 MB", never "0 MB".
        return bytes < 1_000_000_000L
            ? Math.Max(0.0, Math.Ceiling(bytes / 1_000_000.0)).ToString("0", ci) + " MB"
            : (bytes / 1_000_000_000.0).ToString("0.0", ci) + " GB";
    }

    /// <summary>The mount whose space applies to <paramref name="fullPath"/>: the one
    /// holding the most path, so a removable volume beats the disk that anchors it.
    /// The first listed wins a tie. Null when nothing holds it (a relative path, an
    /// empty list).</summary>
    public static string? PickMount(string fullPath, IEnumerable<string> mounts)
    {
        string? best = null;
        foreach (var raw in mounts)
        {
            if (string.IsNullOrEmpty(raw)) continue;
            // A single "/" is kept untrimmed; "C:\" trims to "C:" and "/mnt/usb/" to "/mnt/usb".
            string m = raw.Length > 1 ? raw.TrimEnd('/', '\\') : raw;
            // Appending the separator stops "/mnt/usb" from matching "/mnt/usb2".
            bool holds = m == "/"
                || string.Equals(fullPath, m, StringComparison.Ordinal)
                || fullPath.StartsWith(m + "/", StringComparison.Ordinal)
                || fullPath.StartsWith(m + "\\", StringComparison.OrdinalIgnoreCase)
                || (m.Length >= 2 && m[1] == ':'   // a windows drive root: D:
                    && fullPath.StartsWith(m, StringComparison.OrdinalIgnoreCase));
            if (!holds) continue;
            // Strictly longer replaces, so on equal lengths the earlier mount stays.
            if (best == null || m.Length > best.Length) best = m;
        }
        return best;
    }

    /// <summary>
    /// Free space on the volume <paramref name="folder"/> lands on, and that volume's name.
    /// (-1, "?") when the volume cannot be read: the caller treats that as unknown, not as
    /// empty, so an unreadable volume never blocks a run.
    /// </summary>
    public static (long FreeBytes, string Volume) FreeSpaceFor(string folder)
    {
        try
        {
            string full = Path.GetFullPath(folder);
            var drives = DriveInfo.GetDrives();
            var mounts = new List<string>();
            foreach (var d in drives) mounts.Add(d.Name);
            var name = PickMount(full, mounts);
            if (name == null) return (-1, "?");
            foreach (var d in drives)
            {
                // The name is trimmed the same way as in PickMount, or the trimmed result would
                // never equal a raw drive name.
                string n = d.Name.Length > 1 ? d.Name.TrimEnd('/', '\\') : d.Name;
                // A matching drive that is not ready falls through to (-1, "?").
                if (n == name && d.IsReady) return (d.AvailableFreeSpace, name);
            }
        }
        catch { /* unreadable space is unknown, never a blocked run */ }
        return (-1, "?");
    }
}

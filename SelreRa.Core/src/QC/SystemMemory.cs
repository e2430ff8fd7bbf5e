using System.Globalization;

namespace SelreRa.Core.QC;

/// <summary>
/// The machine's physical memory: total and currently available bytes. Read from
/// /proc/meminfo where it exists; elsewhere only the total the runtime knows of is given.
/// </summary>
public static class SystemMemory
{
    public static bool TryGetAvailablePhysicalBytes(out ulong availableBytes)
        => TryGetTotalAndAvailablePhysicalBytes(out _, out availableBytes);

    public static bool TryGetTotalAndAvailablePhysicalBytes(out ulong totalBytes, out ulong availableBytes)
    {
        totalBytes = 0;
        availableBytes = 0;
        try
        {
            const string MemInfo = "/proc/meminfo";
            if (File.Exists(MemInfo))
            {
                ulong total = 0, available = 0;
                foreach (var line in File.ReadLines(MemInfo))
                {
                    if (line.StartsWith("MemTotal:", StringComparison.Ordinal)) total = Kib(line);
                    else if (line.StartsWith("MemAvailable:", StringComparison.Ordinal)) available = Kib(line);
                }
                if (total > 0 && available > 0)
                {
                    totalBytes = total;
                    availableBytes = available;
                    return true;
                }
            }
            // Without a memory table, the runtime's view of the machine is the best there is:
            // the total it may use, less what the process has committed.
            var gc = GC.GetGCMemoryInfo();
            if (gc.TotalAvailableMemoryBytes > 0)
            {
                totalBytes = (ulong)gc.TotalAvailableMemoryBytes;
                long free = gc.TotalAvailableMemoryBytes - gc.MemoryLoadBytes;
                availableBytes = free > 0 ? (ulong)free : 0;
                return availableBytes > 0;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return false;
    }

    /// <summary>The "NNN kB" value of one /proc/meminfo line, in bytes.</summary>
    private static ulong Kib(string line)
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 && ulong.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var kib)
            ? kib * 1024
            : 0;
    }
}

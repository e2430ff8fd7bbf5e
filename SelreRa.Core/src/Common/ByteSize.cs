using System.Globalization;

namespace SelreRa.Core.Common;

/// <summary>
/// How sizes read in this app: decimal steps, GB to two places, MB to one, KB whole.
/// </summary>
public static class ByteSize
{
    public static string Format(long bytes)
    {
        var inv = CultureInfo.InvariantCulture;
        if (bytes >= 1_000_000_000) return (bytes / 1e9).ToString("0.##", inv) + " GB";
        if (bytes >= 1_000_000) return (bytes / 1e6).ToString("0.#", inv) + " MB";
        // Everything under 1 MB is in KB: 499 bytes reads "0 KB", 1500 reads "2 KB", 999999 reads
        // "1000 KB".
        return (bytes / 1e3).ToString("0", inv) + " KB";              // rounding, not precision
    }
}

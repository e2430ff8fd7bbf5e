using System.Diagnostics;

namespace SelreRa.Core.DCP;

/// <summary>
/// Which encoders this ffmpeg build actually has, asked once per binary and cached.
///
/// Probed from the -encoders listing rather than by running one encode of each, which would be
/// slow and would only answer by failing.
/// </summary>
public static class EncoderInventory
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, HashSet<string>> Cache = new(StringComparer.Ordinal);

    /// <summary>The encoder names this ffmpeg can offer, or null if it cannot be read.</summary>
    /// <remarks>
    /// Null means UNKNOWN and every caller treats it that way - it is never the same as "you have
    /// nothing". That distinction is the whole point: a binary we could not question must not be
    /// rejected as one that definitely cannot encode.
    /// </remarks>
    public static HashSet<string>? Probe(string? ffmpegPath)
    {
        if (string.IsNullOrWhiteSpace(ffmpegPath)) return null;
        // The lock only guards the dictionary. Two first calls can both run the probe, and the
        // last one to finish writes the cached value.
        lock (Gate) { if (Cache.TryGetValue(ffmpegPath, out var hit)) return hit; }
        var set = ProbeUncached(ffmpegPath);
        // A null result is cached too, so a binary that could not be read is never asked again for
        // the rest of the process.
        lock (Gate) Cache[ffmpegPath] = set!;
        return set;
    }

    /// <summary>
    /// The candidates this ffmpeg can actually offer, in their original order.
    /// Unknown inventory changes nothing, keeping the list exactly as it was.
    /// </summary>
    public static IReadOnlyList<string> Reachable(HashSet<string>? inventory,
                                                  IReadOnlyList<string>? candidates)
    {
        if (candidates == null) return Array.Empty<string>();
        // An empty inventory is handled like an unknown one, so a list that parsed to nothing
        // never removes every candidate.
        if (inventory == null || inventory.Count == 0) return candidates; // unknown, keep it all
        var kept = new List<string>(candidates.Count);
        foreach (var c in candidates) if (inventory.Contains(c)) kept.Add(c);
        return kept;
    }

    /// <summary>
    /// Why a recipe can never encode here, or null when there is nothing to say.
    /// Null is RETURNED when the inventory is unknown, because "we will not offer it"
    /// is not the same claim as "it definitely cannot run".
    /// </summary>
    public static string? Missing(string? ffmpegPath, EncodeRecipe? recipe)
    {
        if (recipe == null) return null;
        var inv = Probe(ffmpegPath);
        // This matches Reachable: no inventory or an empty one never reports an encoder as
        // missing.
        if (inv == null || inv.Count == 0) return null;
        if (inv.Contains(recipe.Encoder)) return null;
        return "This ffmpeg build has no encoder named '" + recipe.Encoder + "' "
             + "(wanted by the '" + recipe.Purpose + "' recipe). Its -encoders list was read "
             + "directly, so this is a real absence, not a guess.";
    }

    private static HashSet<string>? ProbeUncached(string ffmpegPath)
    {
        try
        {
            var psi = new ProcessStartInfo(ffmpegPath, "-hide_banner -encoders")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = false, // we never read stderr; a full pipe would stall ffmpeg
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            if (p == null) return null;
            // Start the read BEFORE waiting: ffmpeg fills the pipe as it lists, and waiting first
            // could deadlock.
            var readTask = p.StandardOutput.ReadToEndAsync();
            // After five seconds the probe gives up and returns null (unknown), so a hung binary
            // cannot block the caller forever.
            if (!p.WaitForExit(5000))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                return null;
            }
            string text = readTask.GetAwaiter().GetResult();
            // A non-zero exit means the listing cannot be trusted, so the result is unknown, not
            // an empty set.
            if (p.ExitCode != 0) return null;

            var set = new HashSet<string>(StringComparer.Ordinal);
            bool inList = false;
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                if (!inList)
                {
                    // The legend line beginning with dashes is the last thing before the list.
                    // Matching on it instead of a fixed line number keeps this working across the
                    // version differences in how much header ffmpeg prints.
                    if (line.Contains("------")) inList = true;
                    continue;
                }
                // "A....D name            description" : flags, name, description.
                var cols = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                // A line with fewer than two columns, such as a blank trailing line, is skipped,
                // not taken for an encoder name.
                if (cols.Length >= 2) set.Add(cols[1]);
            }
            // A list with neither of these cannot be the one we asked for.
            if (!set.Contains("mjpeg") && !set.Contains("aac")) return null; // not a usable list
            return set;
        }
        catch
        {
            return null; // unreadable: the caller falls back to the unprobed candidate set
        }
    }
}

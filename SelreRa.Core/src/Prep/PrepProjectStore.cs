/*
 * Reads and writes json files with camelCase web defaults and indented output, and keeps the
 * previous copy as .bak so a read can fall back to it.
 */
using System.Text.Json;
using SelreRa.Core.Common;

namespace SelreRa.Core.Prep;

public static class PrepJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}

/// <summary>Json files that keep their previous version as <c>.bak</c>, so a damaged file
/// falls back to the last good one.</summary>
public static class PrepProjectStore
{
    public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Tries the file, then its .bak. A missing, unparsable, unreadable or literally null file
    /// moves on to the next, and null means neither gave a value.
    /// </summary>
    public static T? ReadWithBackupFallback<T>(string path) where T : class
    {
        foreach (var p in new[] { path, path + ".bak" })
        {
            try
            {
                if (!File.Exists(p)) continue;
                var value = JsonSerializer.Deserialize<T>(File.ReadAllText(p), PrepJson.Options);
                if (value is not null) return value;
            }
            catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { }
        }
        return null;
    }

    public static void WriteWithBackupRotation<T>(string path, T value)
    {
        // The old file is copied to .bak before it is replaced, so .bak holds the version this
        // write supersedes.
        if (File.Exists(path)) File.Copy(path, path + ".bak", overwrite: true);
        AtomicJsonWriter.Write(path, value, PrepJson.Options);
    }
}

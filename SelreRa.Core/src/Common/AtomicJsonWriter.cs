using System.Text.Json;

namespace SelreRa.Core.Common;

/// <summary>
/// Crash-safe JSON writes. A plain File.WriteAllText can leave a half-written
/// file behind if the power goes.
///
/// Writes to a temp file, flushes it all the way to disk, then moves it over the
/// destination, so the destination is always either the old file or the whole new one.
/// </summary>
public static class AtomicJsonWriter
{
    private static readonly JsonSerializerOptions DefaultOptions = new() { WriteIndented = true };

    public static void Write<T>(string path, T obj, JsonSerializerOptions? options = null)
    {
        string json = JsonSerializer.Serialize(obj, options ?? DefaultOptions);
        WriteRaw(path, json);
    }

    public static void WriteRaw(string path, string json)
    {
        // One fixed temp name per target; two concurrent writes to the same path collide on it.
        string tmp = path + ".tmp";
        try
        {
            using (FileStream fs = new(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (StreamWriter sw = new(fs, System.Text.Encoding.UTF8))
            {
                sw.Write(json);
                sw.Flush();
                // Data reaches the disk before the rename, so the rename can never expose an empty
                // or partial file.
                fs.Flush(flushToDisk: true);   // fsync, not just hand it to the OS
            }
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            // The temp is removed on failure, but the original exception is rethrown to the
            // caller.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            throw;
        }
    }

    /// <summary>Read and deserialize, or default when the file is missing. A corrupt file
    /// still throws - the caller decides whether to quarantine it and start fresh.</summary>
    public static T? Read<T>(string path, JsonSerializerOptions? options = null)
    {
        // Missing file gives default(T), null for classes; an empty file is not missing and throws
        // in the deserializer.
        if (!File.Exists(path)) return default;
        string json = File.ReadAllText(path, System.Text.Encoding.UTF8);
        return JsonSerializer.Deserialize<T>(json, options ?? DefaultOptions);
    }
}

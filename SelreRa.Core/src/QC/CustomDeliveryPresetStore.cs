using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelreRa.Core.Common;

namespace SelreRa.Core.QC;

/// The presets a user has saved: one small JSON file per preset in a folder inside application
/// support, so a preset is a file that can be copied or deleted.
public sealed class CustomDeliveryPresetStore
{
    /// The preset directory's name, inside the application-support folder.
    public const string FolderName = "delivery-presets";

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// The folder presets are stored in.
    public string Directory { get; }

    /// Files that could not be read, names that collide, or presets that could not be deleted, found by
    /// [Load] or [Delete]; a file that cannot be read is left where it is.
    public List<string> Problems { get; } = new();

    /// Opens (without creating) the presets in <paramref name="appSupportRoot"/> (application support).
    public CustomDeliveryPresetStore(string appSupportRoot) =>
        Directory = Path.Combine(appSupportRoot, FolderName);

    /// The saved presets, by name (ordinal, case-insensitive). <see cref="Directory"/> is not created.
    public IReadOnlyList<CustomDeliveryPreset> Load()
    {
        var loaded = new List<CustomDeliveryPreset>();
        if (!System.IO.Directory.Exists(Directory)) return loaded;
        IReadOnlyList<string> files;
        try
        {
            files = System.IO.Directory.EnumerateFiles(Directory, "*.json").OrderBy(f => f, StringComparer.Ordinal).ToList();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Problems.Add("The saved presets folder could not be read: " + exception.Message);
            return loaded;
        }
        foreach (var file in files)
        {
            var preset = ReadFile(file);
            if (preset is null)
            {
                Problems.Add("The saved preset file " + Path.GetFileName(file) + " could not be read and was left alone.");
                continue;
            }
            // Files are enumerated in ordinal order, so of two files with the same name the
            // ordinally first file wins each time.
            if (loaded.Any(x => string.Equals(x.Name, preset.Name, StringComparison.OrdinalIgnoreCase)))
            {
                Problems.Add("Two saved preset files are called “" + preset.Name + "”; " + Path.GetFileName(file) + " is not shown.");
                continue;
            }
            loaded.Add(preset);
        }
        // Sorting happens after duplicate checks so the kept file does not depend on name order.
        return loaded.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// The saved preset with this name, or `null`.
    public CustomDeliveryPreset? Find(string name) =>
        Load().FirstOrDefault(p => string.Equals(p.Name, Normalise(name), StringComparison.OrdinalIgnoreCase));

    /// Saves [values] under [name] (creating or replacing the file). `null` when saved, else a sentence
    /// for the user.
    public string? Save(string name, DeliveryValues values, DateTimeOffset now)
    {
        name = Normalise(name);
        if (NameProblem(name) is { } problem) return problem;
        var existing = Find(name);
        // Replacing keeps the original creation time; only Modified takes now.
        var preset = new CustomDeliveryPreset(name, existing?.Created ?? now, now, values);
        return Write(preset, existing);
    }

    /// Renames the preset [from]; [to] must not already be taken. `null` on success.
    public string? Rename(string from, string to, DateTimeOffset now)
    {
        to = Normalise(to);
        var existing = Find(from);
        if (existing is null) return "There is no saved preset called “" + Normalise(from) + "”.";
        if (NameProblem(to) is { } problem) return problem;
        // Renaming to the same name in another case is allowed, because Find(to) would return the
        // preset itself.
        if (!string.Equals(existing.Name, to, StringComparison.OrdinalIgnoreCase) && Find(to) is not null) return "A preset called “" + to + "” already exists; choose another name.";
        // A change of case only reaches Write, which rewrites the same path with the new spelling;
        // an identical name has nothing to do.
        if (existing.Name == to) return null;
        // The file path follows the name, so a rename removes the old file once the new one is written.
        return Write(existing with { Name = to, Modified = now }, existing);
    }

    /// Deletes the preset. `true` when a saved one was deleted.
    public bool Delete(string name)
    {
        var existing = Find(name);
        if (existing is null) return false;
        try { File.Delete(PathFor(existing.Name)); return true; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { Problems.Add("The saved preset “" + existing.Name + "” could not be deleted: " + exception.Message); return false; }
    }

    /// `null` when [name] is acceptable, else why not.
    public static string? NameProblem(string name)
    {
        if (name.Length == 0) return "A preset needs a name.";
        // The limit counts UTF-16 chars after normalising.
        if (name.Length > 60) return "A preset's name is at most 60 characters.";
        // "Custom" is reserved alongside each built-in's label and id, compared without regard to
        // case.
        if (string.Equals(name, "Custom", StringComparison.OrdinalIgnoreCase) || DeliveryPresets.All.Any(p => string.Equals(p.Label, name, StringComparison.OrdinalIgnoreCase) || string.Equals(p.Id, name, StringComparison.OrdinalIgnoreCase))) return "“" + name + "” is a built-in preset; choose another name.";
        return null;
    }

    /// The preset name as typed, with runs of whitespace collapsed and ends trimmed; empty when there is
    /// no name at all.
    public static string Normalise(string name) => string.Join(' ', (name ?? "").Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));

    /// The file for a preset name. The lower-cased name is sanitised for a file name, then kept apart
    /// from other names that sanitise alike by a hash of the lower-cased name. The stored name comes
    /// from the preset itself, never the file name.
    public string PathFor(string name)
    {
        var sanitised = new StringBuilder();
        // Lower-casing first makes names differing only in case map to one file, matching the
        // case-insensitive name rules in Load and Find.
        var trimmed = name.ToLowerInvariant();
        foreach (var c in trimmed)
            sanitised.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 || c == '.' || c == ' ' ? '_' : c);
        // A name of only invalid characters would leave an empty prefix, so "preset" stands in;
        // the hash still keeps such names apart.
        var prefix = sanitised.Length == 0 ? "preset" : sanitised.ToString();
        // FNV-1a, 32-bit: offset basis 2166136261 and prime 16777619, over UTF-16 chars; uint
        // arithmetic wraps unchecked, so the multiply never throws.
        uint hash = 2166136261;
        foreach (var c in trimmed) { hash ^= c; hash *= 16777619; }
        // The hash is formatted as eight hex digits, so every file ends ".xxxxxxxx.json" whatever
        // the name.
        return Path.Combine(Directory, prefix + "." + hash.ToString("x8") + ".json");
    }

    private string? Write(CustomDeliveryPreset preset, CustomDeliveryPreset? replacing)
    {
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            var path = PathFor(preset.Name);
            // The new file is written before the old one is deleted, so a failure leaves the
            // original preset in place.
            AtomicJsonWriter.Write(path, new CustomDeliveryPresetFile { Preset = preset }, Json);
            if (replacing is not null)
            {
                var oldPath = PathFor(replacing.Name);
                // Old and new paths match when a save keeps the name, so the file just written is
                // not deleted.
                if (oldPath is not null && !string.Equals(oldPath, path, StringComparison.Ordinal) && File.Exists(oldPath)) File.Delete(oldPath);
            }
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return "The preset could not be saved: " + exception.Message;
        }
    }

    public static CustomDeliveryPreset? ReadFile(string path)
    {
        try
        {
            var file = JsonSerializer.Deserialize<CustomDeliveryPresetFile>(File.ReadAllText(path), Json);
            // Only version 1 is read; any other version, or a missing preset, reads as unreadable.
            if (file is not { Version: 1, Preset: { } }) return null;
            var preset = file.Preset;
            if (preset.Values is null) return null;
            // Stored names are normalised again, so hand-edited whitespace cannot produce a second
            // spelling of a name.
            var name = Normalise(preset.Name);
            if (name.Length == 0) return null;
            if (!preset.Values.IsValid) return null;
            // The groups are copied so the returned preset does not share the deserialised dictionary.
            return preset with { Name = name, Values = preset.Values with { Groups = new Dictionary<string, bool>(preset.Values.Groups) } };
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or InvalidOperationException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            // Any unreadable or invalid file returns null so Load can report it and carry on.
            return null;
        }
    }
}

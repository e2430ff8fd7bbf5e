using System.Text.Json;

namespace SelreRa.Core.Keys;

/// <summary>One named arrangement of keys.</summary>
/// <param name="Id">A built-in preset's own id, or "mine:&lt;name&gt;" for one kept on this Mac.</param>
/// <param name="Bindings">What the arrangement changes, by command id: the chords for each. Anything it leaves out keeps the editor's default.</param>
public sealed record KeyPreset(string Id, string Name, string Source, IReadOnlyDictionary<string, string[]> Bindings, bool Mine = false);

/// <summary>The editor's built-in arrangements.</summary>
public static class KeyPresets
{
    /// <summary>
    /// Keep "selrera" first with no bindings: choosing it puts every command back on the editor's
    /// default. The Premiere entry only lists chords that differ from those defaults.
    /// </summary>
    public static IReadOnlyList<KeyPreset> All { get; } =
    [
        new("selrera", "SelreRa", "SelreRa defaults", new Dictionary<string, string[]>()),
        new("premiere", "Adobe Premiere Pro",
            "Premiere Pro: Zoom In = , Zoom Out = - and Zoom to Sequence = \\. Bare - is reserved for typed timecode here, so Zoom Out takes the ⌘ - alternative",
            new Dictionary<string, string[]>
            {
                ["zoom.in"] = ["OemPlus"],
                ["zoom.out"] = ["Meta+OemMinus"],
                ["zoom.fit"] = ["OemPipe"],
            })
    ];
}

/// <summary>Where each reviewer's key file lives, and how it gets there: one JSON file per reviewer.</summary>
public sealed class KeyMapStore
{
    /// <summary>The file's name when no reviewer is known.</summary>
    public const string Fallback = "this-mac";

    private readonly string _dir;

    /// <summary>
    /// Every reviewer file lives directly in this folder, and the presets folder sits beneath it.
    /// </summary>
    public KeyMapStore(string dataFolder) => _dir = Path.Combine(dataFolder, "keymaps");

    /// <summary>Who owns a file, as a file name: only letters, digits, '-' and '_' are kept.</summary>
    public static string FileId(string? reviewerId)
    {
        if (string.IsNullOrWhiteSpace(reviewerId))
            return Fallback;
        // Every other character is dropped, not replaced, so "a.b" and "ab" end up sharing one
        // file. Dots and slashes can never reach the path this way.
        string id = new(reviewerId.Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_').ToArray());
        // A name made entirely of dropped characters falls back to the shared file, just as a
        // blank name does.
        return id.Length > 0 ? id : Fallback;
    }

    public string PathFor(string? reviewerId) => Path.Combine(_dir, FileId(reviewerId) + ".json");


    /// <summary>The reviewer's own arrangement, with the saved preset the file names.</summary>
    /// <returns>What the file's arrangement did not take, by file reference. Empty on a first visit.</returns>
    public IReadOnlyList<(string FileReference, string Reason)> Load(KeyMap map, string? reviewerId)
    {
        string path = PathFor(reviewerId);
        // A missing file means a first visit. It is not an error, so nothing is reported.
        if (!File.Exists(path))
            return [];
        try
        {
            // Saved presets are read fresh on each load, so the file can name a preset that was
            // kept after the app started.
            return map.ImportUser(File.ReadAllText(path), AllPresets());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A broken file must never keep the app from opening: start from the defaults, and say what happened.
            return [("", "The key file could not be read: " + ex.Message)];
        }
    }

    /// <summary>Write the reviewer's arrangement to their file.</summary>
    /// <param name="preset">Which preset the arrangement came from, as a preset's Id; leave it out and the arrangement keeps whatever it last took.</param>
    public void Save(KeyMap map, string? reviewerId, string? preset = null)
    {
        Directory.CreateDirectory(_dir);
        string path = PathFor(reviewerId), tmp = path + ".tmp";
        // If the caller gives no preset, the one the map last took is kept. An empty string means
        // no preset at all.
        preset ??= map.Preset?.Id ?? "";
        // An arrangement with no preset and no changes needs no file: remove any left over.
        if (preset.Length == 0 && map.Commands.All(c => !map.IsChanged(c.Id)))
        {
            if (File.Exists(path))
                File.Delete(path);
            return;
        }
        // The file is written beside the target and then moved over it. A crash mid-write can only
        // leave the .tmp behind, never half a key file.
        File.WriteAllText(tmp, map.ExportUser(preset));
        File.Move(tmp, path, overwrite: true);
    }

    // The presets a person keeps for themselves: one file per name, in presets/ beside the reviewers' files above.

    /// <summary>Marks a preset's id as one kept on this Mac.</summary>
    public const string MinePrefix = "mine:";

    /// <summary>Names stop here so a field can say it and a file name stays short.</summary>
    public const int MaxPresetName = 40;

    private string PresetsDir => Path.Combine(_dir, "presets");

    /// <summary>The file's name from a preset's name: what a reviewer sees, put to a file's rules, letters and digits at least.</summary>
    private static string PresetFileId(string name)
    {
        // Unlike FileId, this swaps each stray character for '-' and trims dashes at the ends. For
        // example, " My Keys! " becomes "My-Keys".
        string id = new string(name.Trim().Select(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '-').ToArray()).Trim('-');
        // Lowercasing lets names differing only in case reach the same file. The file id is
        // lowercased, but the name shown is not.
        return id.Length > 0 ? id.ToLowerInvariant() : "preset";
    }

    /// <summary>The presets a person has kept, by name. A file that no longer reads is named in <paramref name="unreadable"/> instead.</summary>
    public IReadOnlyList<KeyPreset> SavedPresets(List<string>? unreadable = null)
    {
        var saved = new List<KeyPreset>();
        string[] files;
        // A folder that does not exist yet simply means nothing has been kept.
        try { files = Directory.Exists(PresetsDir) ? Directory.GetFiles(PresetsDir, "*.json") : []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            unreadable?.Add("presets folder: " + ex.Message);
            return saved;
        }
        foreach (string path in files)
        {
            try
            {
                // A file that holds JSON null deserializes to null instead of throwing, which is
                // why the null check follows.
                var file = JsonSerializer.Deserialize<PresetFile>(File.ReadAllText(path));
                if (file == null || string.IsNullOrWhiteSpace(file.Name) || file.Bindings == null)
                    { unreadable?.Add(Path.GetFileName(path)); continue; }
                // Every chord in a kept preset must parse: a file with one that doesn't is reported, not half-loaded.
                if (file.Bindings.Any(kv => kv.Value == null || kv.Value.Length == 0 || kv.Value.Any(c => !KeyChord.TryParse(c, out _))))
                    { unreadable?.Add(Path.GetFileName(path)); continue; }
                // The id comes from the file's name; the name shown comes from inside it.
                saved.Add(new KeyPreset(MinePrefix + Path.GetFileNameWithoutExtension(path), file.Name.Trim(), "Saved on this Mac", file.Bindings, Mine: true));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            { unreadable?.Add(Path.GetFileName(path)); }
        }
        // Sorting uses the current culture and ignores case, matching how names are compared when
        // saving.
        return [.. saved.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>The built-in presets, then the ones kept on this Mac.</summary>
    public IReadOnlyList<KeyPreset> AllPresets() => [.. KeyPresets.All, .. SavedPresets()];

    /// <summary>What is the matter with a name: blank, too long, or one of the editor's own presets. Null if it is fine.</summary>
    public static string? PresetNameProblem(string? name)
    {
        string n = (name ?? "").Trim();
        if (n.Length == 0)
            return "Type a name for the preset.";
        if (n.Length > MaxPresetName)
            return "A preset's name can be at most " + MaxPresetName + " characters.";
        // A built-in preset's name is taken, whatever its case.
        if (KeyPresets.All.Any(p => string.Equals(p.Name, n, StringComparison.CurrentCultureIgnoreCase)))
            return "\"" + n + "\" is one of SelreRa's own presets. Choose another name.";
        return null;
    }

    /// <summary>File the reviewer's arrangement under a name of its own: everything the reviewer changed, kept out of the main file.</summary>
    /// <remarks>A name already kept, in any case, is replaced in its own file. A built-in preset's name is refused.</remarks>
    public KeyPreset SavePreset(KeyMap map, string name, out bool replaced)
    {
        string? problem = PresetNameProblem(name);
        if (problem != null)
            throw new ArgumentException(problem, nameof(name));
        name = name.Trim();
        Directory.CreateDirectory(PresetsDir);
        // A name already kept reuses its file; a new one takes the first free file name.
        KeyPreset? existing = SavedPresets().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.CurrentCultureIgnoreCase));
        replaced = existing != null;
        // A replaced preset keeps its old file id even if its case now differs, so its id stays
        // the same.
        string fileId = existing?.Id[MinePrefix.Length..] ?? PresetFileId(name);
        // A new name whose file is already taken gets a number from 2 upward. For example, "Edit"
        // becomes "edit", then "edit-2", then "edit-3".
        if (existing == null) { int n = 2; while (File.Exists(Path.Combine(PresetsDir, fileId + ".json"))) fileId = PresetFileId(name) + "-" + n++; }
        // The keys are sorted so the same set of changes always writes the same file.
        var bindings = new SortedDictionary<string, string[]>(map.DifferencesFromDefaults().ToDictionary(kv => kv.Key, kv => kv.Value));
        string path = Path.Combine(PresetsDir, fileId + ".json");
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(new PresetFile(1, name, bindings), new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, path, overwrite: true);
        return new(MinePrefix + fileId, name, "Saved on this Mac", bindings, Mine: true);
    }

    /// <summary>Delete a preset kept on this Mac. Built-in presets and ids that would leave the presets folder are refused.</summary>
    public bool DeletePreset(string presetId)
    {
        if (!presetId.StartsWith(MinePrefix, StringComparison.Ordinal))
            return false;
        string fileId = presetId[MinePrefix.Length..];
        // The id's remainder goes straight into a path, so anything with a separator or ".." is
        // refused. This keeps the delete inside the presets folder.
        if (fileId.Length == 0 || fileId.Contains('/') || fileId.Contains('\\') || fileId.Contains(".."))
            return false;
        string path = Path.Combine(PresetsDir, fileId + ".json");
        if (!File.Exists(path))
            return false;
        File.Delete(path);
        return true;
    }

    /// <summary>What a saved preset's file says: a name, and only what was changed.</summary>
    private sealed record PresetFile(int Version, string Name, SortedDictionary<string, string[]> Bindings);
}

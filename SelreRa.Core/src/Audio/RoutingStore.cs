using System.Text.Json;
using System.Text.Json.Serialization;
using SelreRa.Core.Common;
using SelreRa.Core.Library;

namespace SelreRa.Core.Audio;

/// <summary>Saved routing presets and the routing kept for each file,
/// stored as JSON under Application Support.</summary>
public sealed class RoutingStore
{
    /// <summary>
    /// Enums are stored by name rather than number.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public string Folder { get; }
    public List<string> Problems { get; } = [];

    public RoutingStore(string folder) => Folder = folder;

    public static RoutingStore Suite() => new(Path.Combine(AppDataFolders.Root(AppDataFolders.ApplicationSupport, "SelreRa Suite"), "audio-routing"));

    /// <summary>The key a file's routing is kept under: a sampled hash of the
    /// file, so a large file is never read end to end. `null` when the file
    /// cannot be read.</summary>
    public static string? KeyOf(string path)
    {
        try
        {
            // ReadWrite sharing lets a key be taken while another process still has the file open
            // for writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Lower-case hex keeps the key usable as a file name, and the same bytes always give
            // the same text.
            return Convert.ToHexString(BlockHasher.Compute(stream).Sampled).ToLowerInvariant();
        }
        catch { return null; }
    }

    private string PresetsPath => Path.Combine(Folder, "presets.json");

    public List<RoutingPreset> Presets() => Read<List<RoutingPreset>>(PresetsPath) ?? [];

    private void WritePresets(List<RoutingPreset> list) => Write(PresetsPath, list);

    /// <summary>Save under a name. A name already in use is replaced, keeping
    /// its place, so saving over is the same act as saving new.</summary>
    public void SavePreset(RoutingPreset p)
    {
        var all = Presets();
        // Names are compared ordinally and case-sensitively, so "Stereo" and "stereo" are two
        // presets.
        var i = all.FindIndex(x => x.Name == p.Name);
        if (i >= 0) all[i] = p; else all.Add(p);
        WritePresets(all);
    }

    public bool RenamePreset(string from, string to)
    {
        var all = Presets();
        var i = all.FindIndex(x => x.Name == from);
        // Returns false without writing when the old name is unknown, the new name is blank or the
        // new name is taken. Renaming a preset to its own name is refused because that name is
        // taken.
        if (i < 0 || string.IsNullOrWhiteSpace(to) || all.Any(x => x.Name == to)) return false;
        all[i] = all[i] with { Name = to };
        WritePresets(all);
        // A kept choice that named the old name would otherwise dangle;
        // carry it forward rather than silently forgetting.
        foreach (var f in Files().Where(f => f.FromPreset == from))
            SaveFile(f with { FromPreset = to });
        return true;
    }

    public string? DuplicatePreset(string name)
    {
        var all = Presets();
        var i = all.FindIndex(x => x.Name == name);
        if (i < 0) return null;
        var copy = name + " copy";
        var n = 2;
        // For example, "Mix" gives "Mix copy", then "Mix copy 2", then "Mix copy 3".
        while (all.Any(x => x.Name == copy)) { copy = name + " copy " + n; n++; }
        // The copy is placed right after the original and is not offered
        // until the user says so.
        all.Insert(i + 1, all[i] with { Name = copy, Offer = false });
        WritePresets(all);
        return copy;
    }

    public void DeletePreset(string name)
    {
        var all = Presets();
        // Nothing is written when no preset had the name. Every preset with that name goes.
        if (all.RemoveAll(x => x.Name == name) == 0) return;
        WritePresets(all);
        // A kept choice that named it keeps its routing but no longer names
        // a preset.
        foreach (var f in Files().Where(f => f.FromPreset == name))
            SaveFile(f with { FromPreset = null });
    }

    /// <summary>Whether the preset is offered for files it fits.</summary>
    public void SetOffer(string name, bool offer)
    {
        var all = Presets();
        var i = all.FindIndex(x => x.Name == name);
        if (i < 0) return;
        all[i] = all[i] with { Offer = offer };
        WritePresets(all);
    }

    private string FilePath(string key) => Path.Combine(Folder, "files", key + ".json");

    /// <summary>
    /// An empty key never reaches the path, so it cannot resolve to a stray "files/.json".
    /// </summary>
    public FileRouting? File(string key) => string.IsNullOrEmpty(key) ? null : Read<FileRouting>(FilePath(key));

    public void SaveFile(FileRouting f)
    {
        if (string.IsNullOrEmpty(f.Key)) return;
        Write(FilePath(f.Key), f);
    }

    /// <summary>Drop the routing kept for a file, so it is read its own way
    /// next time.</summary>
    public void ForgetFile(string key)
    {
        // A failure is recorded in Problems instead of being thrown to the caller.
        try { if (!string.IsNullOrEmpty(key) && System.IO.File.Exists(FilePath(key))) System.IO.File.Delete(FilePath(key)); }
        catch (Exception ex) { Problems.Insert(0, "could not forget the routing kept for this file: " + ex.Message); }
    }

    /// <summary>
    /// This is read lazily. Files that fail to parse are set aside by Read and skipped here.
    /// </summary>
    private IEnumerable<FileRouting> Files()
    {
        var folder = Path.Combine(Folder, "files");
        if (!Directory.Exists(folder)) yield break;
        foreach (var p in Directory.EnumerateFiles(folder, "*.json"))
            if (Read<FileRouting>(p) is { } f) yield return f;
    }

    // ---- Matching --------------------------------------------------------

    /// <summary>Which presets can be offered for this file: those marked to
    /// be offered whose channel count matches the file's and, when the file
    /// carries any readable labels, whose labels equal the file's in order.
    /// When the file has no readable labels every fitting preset is offered
    /// and marked as such.</summary>
    public static List<PresetOffer> Offers(IEnumerable<RoutingPreset> presets, IReadOnlyList<string> fileLabels)
    {
        // Labels that are all empty count as unreadable, the same as having no labels.
        var tagsReadable = fileLabels.Any(l => !string.IsNullOrEmpty(l));
        var list = new List<PresetOffer>();
        foreach (var p in presets)
        {
            // A preset that is not offered, or whose channel count differs, is left out whatever
            // its labels are.
            if (!p.Offer || p.Channels != fileLabels.Count) continue;
            if (!tagsReadable) { list.Add(new(p, true)); continue; }
            // This check is needed because Zip stops at the shorter list and would pass a preset
            // with extra labels.
            if (p.Labels.Count != fileLabels.Count) continue;
            if (p.Labels.Zip(fileLabels).All(z => string.Equals(z.First, z.Second, StringComparison.Ordinal)))
                list.Add(new(p, false));
        }
        return list;
    }

    /// <summary>Whether two layouts hold the same buses in the same order and
    /// the same channel seats in any order.</summary>
    public static bool Same(BusLayout a, BusLayout b)
    {
        // Buses are compared through their JSON, so their order and every serialized field count.
        string Buses(BusLayout l) => string.Join("\n", l.Buses.Select(x => JsonSerializer.Serialize(x, Json)));
        string Seats(BusLayout l) => string.Join("\n", l.Assignments
            .Select(x => x.SourceIndex + "|" + x.BusName + "|" + x.BusChannel)
            .OrderBy(x => x, StringComparer.Ordinal));
        return Buses(a) == Buses(b) && Seats(a) == Seats(b);
    }

    public static bool Fits(RoutingPreset p, int channels) => p.Channels == channels;

    /// <summary>The layout a preset saves. Buses the user made only out of
    /// channels of the automatic mono tracks are left out, and those channels
    /// go back to the mono bus when it is still there.</summary>
    public static BusLayout PresetLayout(BusLayout edited, BusLayout? auto)
    {
        if (auto == null) return edited;
        var mono = auto.Buses.FirstOrDefault(b => b.Name == "Mono tracks");
        if (mono == null) return edited;
        var monoSources = auto.Assignments.Where(a => a.BusName == mono.Name).Select(a => a.SourceIndex).ToHashSet();
        var autoNames = auto.Buses.Select(b => b.Name).ToHashSet(StringComparer.Ordinal);
        var made = edited.Buses
            .Where(b => !autoNames.Contains(b.Name))
            .Where(b =>
            {
                var sources = edited.Assignments.Where(a => a.BusName == b.Name).Select(a => a.SourceIndex).ToList();
                // A bus with no channels is kept. Only a non-empty bus fed wholly by mono-track
                // channels counts as made.
                return sources.Count > 0 && sources.All(monoSources.Contains);
            })
            .Select(b => b.Name)
            .ToHashSet(StringComparer.Ordinal);
        if (made.Count == 0) return edited;

        var seats = edited.Assignments.Where(a => !made.Contains(a.BusName)).ToList();
        foreach (var seat in auto.Assignments.Where(a => a.BusName == mono.Name))
        {
            // A mono seat comes back only when the mono bus survives in the edit, the seat is not
            // already there, and its channel sat in a dropped bus.
            if (edited.Buses.Any(b => b.Name == mono.Name)
                && !seats.Any(x => x.SourceIndex == seat.SourceIndex && x.BusName == mono.Name)
                && edited.Assignments.Any(x => x.SourceIndex == seat.SourceIndex && made.Contains(x.BusName)))
                seats.Add(seat);
        }
        // The record copy keeps every other field of the edited layout.
        return edited with { Buses = edited.Buses.Where(b => !made.Contains(b.Name)).ToList(), Assignments = seats };
    }

    /// <summary>One line per bus: its name, configuration, role, language and
    /// the channels it takes.</summary>
    public static List<string> Describe(BusLayout layout)
    {
        return layout.Buses.Select(b =>
        {
            // Distinct is needed because one channel may fill several seats of the same bus.
            var chs = layout.Assignments.Where(a => a.BusName == b.Name).Select(a => a.SourceIndex).Distinct().OrderBy(i => i).ToList();
            // An empty language adds nothing. Both cases of zxx read as no dialog.
            var lang = b.Language switch { "" => "", "zxx" or "ZXX" => " · no dialog", _ => " · " + b.Language };
            return $"{b.Name}  ·  {b.Config.Label} · {RoleWord(b.Role)}{lang} · {(chs.Count == 0 ? "no channels" : "ch " + Ranges(chs))}";
        }).ToList();
    }

    public static string RoleWord(BusRole r) => r switch
    {
        BusRole.Programme => "Program",
        BusRole.Stem => "Stem",
        BusRole.Accessibility => "Accessibility",
        _ => "Other",
    };

    private static string Ranges(List<int> xs)
    {
        var parts = new List<string>();
        var i = 0;
        while (i < xs.Count)
        {
            var j = i;
            while (j + 1 < xs.Count && xs[j + 1] == xs[j] + 1) j++;
            // For example, [1,2,3,5,7,8] gives "1–3, 5, 7–8".
            parts.Add(j == i ? xs[i].ToString() : $"{xs[i]}–{xs[j]}");
            i = j + 1;
        }
        return string.Join(", ", parts);
    }

    private T? Read<T>(string path) where T : class
    {
        // A missing file gives null without being reported as a problem.
        if (!System.IO.File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<T>(System.IO.File.ReadAllText(path), Json); }
        catch (Exception ex)
        {
            // The newest problem goes first. Setting the file aside means the same bad file is not
            // reported on every read. A failed move is ignored.
            Problems.Insert(0, Path.GetFileName(path) + " could not be read (" + ex.Message + "); it was set aside as .unreadable");
            try { System.IO.File.Move(path, path + ".unreadable", true); } catch { }
            return null;
        }
    }

    private void Write<T>(string path, T value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a temporary file and then moving it means a failed write leaves the
            // previous file whole.
            var tmp = path + ".tmp";
            System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(value, Json));
            System.IO.File.Move(tmp, path, true);
        }
        catch (Exception ex) { Problems.Insert(0, "could not save " + Path.GetFileName(path) + ": " + ex.Message); }
    }
}

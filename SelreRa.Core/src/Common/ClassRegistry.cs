using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelreRa.Core.Prep;

namespace SelreRa.Core.Common
{
    /// Cross-product class registry vocabulary. ***ONE*** definition, consumed by
    /// both the prep platform and the overlay — change it here and both products
    /// see it. The JSON shape and normalization rules mirror
    /// prep-schema.js `raldenix.registry` (keep them in lockstep) so a registry
    /// written by either product round-trips through the other.

    /// <summary>The closed severity vocabulary, most severe first.</summary>
    public static class ClassRegistryVocab
    {
        /// <summary>
        /// Order runs most severe first, so an index comparison ranks severity.
        /// </summary>
        public static readonly string[] Severities = { "error", "warning", "info", "none" };
        public static readonly string[] States = { "active", "pending_train", "disabled", "experimental" };

        /// <summary>
        /// Null is never in either array, so it reads as not a member.
        /// </summary>
        public static bool IsSeverity(string? s) => Array.IndexOf(Severities, s) >= 0;
        public static bool IsState(string? s) => Array.IndexOf(States, s) >= 0;
    }

    public class ClassDefinition
    {
        /// Stable snake_case id, the join key for evidence + model metrics.
        public string Id { get; set; } = "";
        /// 0..N-1 into the model's output dimension; null = NOT BUILT YET — PRESERVED,
        /// never removed.
        public int? Index { get; set; }
        public string Label { get; set; } = "";
        /// #RRGGBB
        public string Color { get; set; } = "#9B59B6";
        public string Severity { get; set; } = "info";
        public string State { get; set; } = "pending_train";
        public bool BuiltIn { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Notes { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? AddedAt { get; set; }

        /// <summary>
        /// Shallow copy; every member is a string, int?, or bool, so the clone shares no mutable
        /// state.
        /// </summary>
        public ClassDefinition Clone() => (ClassDefinition)MemberwiseClone();
    }

    public class ClassRegistry
    {
        /// <summary>
        /// Parse keeps whatever version the file carries; only Defaults() sets it.
        /// </summary>
        public int Version { get; set; } = 1;  // REGISTRY_VERSION
        public List<ClassDefinition> Classes { get; set; } = new();
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ProducedBy { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? UpdatedAt { get; set; }
    }

    /// Pure operations — load/normalize/serialize/merge/lookup/index/add.
    /// Persistence lives in ClassRegistryStore.
    public static class ClassRegistryOps
    {
        /// The key the inference runtime stamps the class order on in the ONNX file.
        public const string OnnxRegistryKey = "raldenix_class_registry";

        /// <summary>
        /// The seed list. The built-ins keep their indices (ClassNames — already-trained
        /// models whose ONNX file carries no registry fall back on this exact order);
        /// show_slate is built in but not trained yet, so it has no index.
        /// </summary>
        public static ClassRegistry Defaults() => new()
        {
            Version = 1,
            ProducedBy = "raldenix-shared-defaults",
            Classes = new List<ClassDefinition>
            {
                new() { Id = "countdown_slate", Label = "Countdown Slate", Color = "#E74C3C",
                    Severity = "info", State = "active", Index = 0, BuiltIn = true },
                new() { Id = "test_signal", Label = "Test Signal", Color = "#3498DB",
                    Severity = "info", State = "active", Index = 1, BuiltIn = true },
                new() { Id = "offline_slug", Label = "Offline / Slug", Color = "#E67E22",
                    Severity = "error", State = "active", Index = 2, BuiltIn = true },
                new() { Id = "artifact", Label = "Video Artifact", Color = "#F39C12",
                    Severity = "error", State = "active", Index = 3, BuiltIn = true },
                new() { Id = "normal", Label = "Normal Content", Color = "#95A5A6",
                    Severity = "none", State = "active", Index = 4, BuiltIn = true },
                new() { Id = "show_slate", Label = "Show Slate", Color = "#06b6d4",
                    Severity = "info", State = "pending_train", Index = null, BuiltIn = true },
            },
        };

        public static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false,
        };

        /// <summary>
        /// Tolerant parse — anything that doesn't look like a registry falls back
        /// to Defaults() (the prep normalize() contract: never throws on junk input).
        /// </summary>
        public static ClassRegistry Parse(string? json)
        {
            // Null, empty or whitespace input yields a fresh Defaults() instance.
            if (string.IsNullOrWhiteSpace(json)) return Defaults();
            try
            {
                // A JSON null literal deserializes to null and also falls back to Defaults() on
                // the next line.
                var reg = JsonSerializer.Deserialize<ClassRegistry>(json, Json);
                // A registry with no classes is treated as junk, so an emptied file restores the
                // seed list.
                if (reg?.Classes == null || reg.Classes.Count == 0) return Defaults();
                return reg;
            }
            catch (JsonException) { return Defaults(); }
        }

        public static string Serialize(ClassRegistry reg)
        {
            // Stamps the caller's object in place, so the passed registry's UpdatedAt changes as a
            // side effect.
            reg.UpdatedAt = DateTime.UtcNow.ToString("o");   // new Date().toISOString() equivalent
            return JsonSerializer.Serialize(reg, Json);
        }

        /// Classes assigned to the trained output, in output-index order.
        public static List<ClassDefinition> ActiveClasses(ClassRegistry reg) =>
            reg.Classes
                .Where(c => c.State == "active" && c.Index != null)
                .OrderBy(c => c.Index!.Value)
                .ToList();

        /// <summary>
        /// Returns the first match only; ids are kept unique by AddCustomClass but not by Parse.
        /// </summary>
        public static ClassDefinition? Find(ClassRegistry reg, string id) =>
            reg.Classes.FirstOrDefault(c => c.Id == id);

        /// One past the highest assigned index (never recycles one; NOT BUILT YET holes stay).
        public static int NextClassIndex(ClassRegistry reg)
        {
            // Starting at -1 makes an all-unindexed registry return 0; e.g. indices {0,1,4} give
            // 5.
            int max = -1;
            foreach (var c in reg.Classes)
                if (c.Index is int i && i > max) max = i;
            return max + 1;
        }

        /// <summary>Add a custom class — pending-train until retrained + Add-Model'd.</summary>
        public static ClassRegistry AddCustomClass(ClassRegistry reg, string id, string label,
            string color, string severity, string? notes)
        {
            // The duplicate check runs before the severity check, so a duplicate id with a bad
            // severity throws InvalidOperationException.
            if (reg.Classes.Any(c => c.Id == id))
                throw new InvalidOperationException($"Class ID \"{id}\" already exists in the registry");
            if (!ClassRegistryVocab.IsSeverity(severity))
                throw new ArgumentException($"Unknown severity \"{severity}\"", nameof(severity));
            // Works on a copy, so the caller's registry is untouched if anything after this
            // throws.
            var next = CloneRegistry(reg);
            next.UpdatedAt = DateTime.UtcNow.ToString("o");
            next.Classes.Add(new ClassDefinition
            {
                Id = id,
                Label = label,
                Color = color,
                Severity = severity,
                State = "pending_train",
                Index = null,           // NOT BUILT YET until retrained + Add-Modeled
                BuiltIn = false,
                Notes = string.IsNullOrWhiteSpace(notes) ? null : notes,
                AddedAt = DateTime.UtcNow.ToString("o"),
            });
            return next;
        }

        /// Stable snake_case id from a human label.
        public static string Slugify(string? label)
        {
            // Null or empty gives "", and so does a label with no ASCII letters or digits.
            if (string.IsNullOrEmpty(label)) return "";
            return System.Text.RegularExpressions.Regex.Replace(
                label.ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_');
        }

        /// <summary>
        /// Merge upgrade: a registry persisted by an older version of Raldenix
        /// knows fewer built-ins. Append any built-in the registry doesn't have yet
        /// (in Defaults() order, at the end so their assigned indices after the
        /// stored ones are untouched), and write the upgrade back. Non-destructive
        /// both ways: custom classes and already-assigned built-ins are untouched.
        /// </summary>
        public static ClassRegistry MergeNewBuiltIns(ClassRegistry stored)
        {
            // Matching is by id only, so a stored class that reuses a built-in id blocks the
            // default from being appended.
            var storedIds = new HashSet<string>(stored.Classes.Select(c => c.Id));
            var missing = Defaults().Classes
                .Where(c => c.BuiltIn && !storedIds.Contains(c.Id))
                .ToList();
            // Returns the same instance when nothing is missing, so callers can use reference
            // equality to tell whether an upgrade happened.
            if (missing.Count == 0) return stored;
            var next = CloneRegistry(stored);
            next.UpdatedAt = DateTime.UtcNow.ToString("o");
            // The appended items come from a fresh Defaults() call, so they share nothing with
            // other registries.
            next.Classes.AddRange(missing);
            return next;
        }

        private static ClassRegistry CloneRegistry(ClassRegistry reg) => new()
        {
            Version = reg.Version,
            ProducedBy = reg.ProducedBy,
            UpdatedAt = reg.UpdatedAt,
            Classes = reg.Classes.Select(c => c.Clone()).ToList(),
        };
    }

    /// <summary>
    /// Disk round-trip over the registry operations. One file per install, in the
    /// shared data directory Prep and Raldenix-Local use. Tolerates a
    /// corrupt/missing/unreadable file by falling back to defaults — the registry
    /// is metadata, never a hard failure.
    /// </summary>
    public sealed class ClassRegistryStore
    {
        private readonly string _path;

        public ClassRegistryStore(string? path = null)
        {
            // With no path given, the shared lab storage file is used.
            _path = path ?? LabStorage.RegistryFile;
        }

        /// The on-disk path. Read-only.
        public string FilePath => _path;

        /// <summary>Load + merge-upgrade (ensures built-ins a newer Raldenix
        /// build added — show_slate — are present even in a registry written by an
        /// older one). Missing file / garbage / unreadable → Defaults().</summary>
        public ClassRegistry Load()
        {
            try
            {
                // A missing file gives Defaults() without running the merge, since Defaults()
                // already holds every built-in.
                if (!File.Exists(_path)) return ClassRegistryOps.Defaults();
                var raw = File.ReadAllText(_path);
                return ClassRegistryOps.MergeNewBuiltIns(ClassRegistryOps.Parse(raw));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return ClassRegistryOps.Defaults();
            }
        }

        /// <summary>Serialize + write atomically (write to a .tmp then replace) so
        /// a crash mid-write can't truncate the registry.</summary>
        public void Save(ClassRegistry reg)
        {
            // The parent directory may not exist yet on a first save.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, ClassRegistryOps.Serialize(reg));
            // The replace with overwrite is what keeps readers from seeing a half-written file; a
            // crash leaves only the .tmp behind.
            File.Move(tmp, _path, overwrite: true);
        }
    }
}

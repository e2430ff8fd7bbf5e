/*
 * Stores presets as one JSON file per id in a single directory, reading and writing them through
 * PrepProjectStore's backup-aware helpers. Save is the only writer. It assigns ids, keeps creation
 * times, stamps the update time and schema version, and both import and built-in seeding go
 * through it. List reads every preset file, drops unreadable files and newer schemas, and puts
 * built-ins first. Remove deletes a preset file together with its ".bak" companion.
 */
using SelreRa.Core.Common;

namespace SelreRa.Core.Prep;

public sealed class PrepPresetStore(string presetsDir)
{
    /// <summary>
    /// A blank directory is rejected in the constructor, so every later path is built under a real
    /// folder name.
    /// </summary>
    public string PresetsDir { get; } = !string.IsNullOrWhiteSpace(presetsDir)
        ? presetsDir
        : throw new ArgumentException("presetsDir must be non-empty.", nameof(presetsDir));

    /// <summary>
    /// The id is used directly as the file name. Ids minted here are 32 hex digits, and the
    /// built-in ids are fixed strings.
    /// </summary>
    private string PathFor(string id) => Path.Combine(PresetsDir, $"{id}.json");

    public List<PrepPreset> List()
    {
        var result = new List<PrepPreset>();
        // A directory that does not exist yet gives an empty list rather than an exception.
        if (!Directory.Exists(PresetsDir)) return result;

        // Only top-level "*.json" files are enumerated, so "<id>.json.bak" companions are not
        // listed as presets.
        foreach (var path in Directory.EnumerateFiles(PresetsDir, "*.json"))
        {
            var preset = PrepProjectStore.ReadWithBackupFallback<PrepPreset>(path);
            // Presets that cannot be read (null) or that carry a SchemaVersion above 1 are
            // skipped.
            if (preset is not null && preset.SchemaVersion <= 1) result.Add(preset);
        }

        // Ordering by a descending boolean puts ids starting with "builtin-" first, then sorts by
        // name ignoring case.
        return result
            .OrderByDescending(p => p.Id.StartsWith("builtin-", StringComparison.Ordinal))
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Unlike List, Get applies no schema-version filter, and it returns null when no file can be
    /// read.
    /// </summary>
    public PrepPreset? Get(string id) => PrepProjectStore.ReadWithBackupFallback<PrepPreset>(PathFor(id));

    public PrepPreset Save(PrepPreset preset)
    {
        Directory.CreateDirectory(PresetsDir);
        long now = PrepProjectStore.NowMs();
        // A blank id marks a new preset: it gets a fresh GUID and a creation time of now.
        if (string.IsNullOrWhiteSpace(preset.Id))
        {
            preset.Id = Guid.NewGuid().ToString("N");
            preset.CreatedAt = now;
        }
        else
        {
            // For an existing file the stored CreatedAt wins. That is how re-seeding built-ins
            // keeps their creation time. A new id with a non-zero CreatedAt keeps the value it was
            // given.
            var prev = Get(preset.Id);
            if (prev is not null) preset.CreatedAt = prev.CreatedAt;
            else if (preset.CreatedAt == 0) preset.CreatedAt = now;
        }
        // Save changes the passed instance and returns that same object, with UpdatedAt set to now
        // and the schema pinned at 1, which List accepts.
        preset.UpdatedAt = now;
        preset.SchemaVersion = 1;
        PrepProjectStore.WriteWithBackupRotation(PathFor(preset.Id), preset);
        return preset;
    }

    public bool Remove(string id)
    {
        string path = PathFor(id);
        // The return value reports whether the main file existed before deletion.
        bool existed = File.Exists(path);
        try { File.Delete(path); } catch (FileNotFoundException) { }
        // Any failure deleting the backup is swallowed, so the result depends only on the main
        // file.
        try { File.Delete(path + ".bak"); } catch { /* best effort */ }
        return existed;
    }

    /// <summary>
    /// Reads a preset file from outside the presets directory, assigns it a
    /// fresh id (so an imported file never overwrites an existing entry) and
    /// stores it.
    /// </summary>
    public PrepPreset ImportFromFile(string srcPath)
    {
        // A source that cannot be read as a preset throws InvalidDataException naming the path.
        var parsed = PrepProjectStore.ReadWithBackupFallback<PrepPreset>(srcPath)
            ?? throw new System.IO.InvalidDataException($"Not a valid preset file: {srcPath}");
        // Clearing the id sends Save down the new-preset branch, which mints an id and sets
        // CreatedAt to now.
        parsed.Id = "";
        parsed.CreatedAt = 0;
        return Save(parsed);
    }

    /// <summary>Exports one preset to an explicit path.</summary>
    public void ExportToFile(string id, string destPath)
    {
        // A missing preset throws FileNotFoundException carrying the path where its file would be.
        var preset = Get(id) ?? throw new System.IO.FileNotFoundException($"No preset with id {id}", PathFor(id));
        SelreRa.Core.Common.AtomicJsonWriter.Write(destPath, preset, PrepJson.Options);
    }

    /// <summary>
    /// Writes the built-in starter presets, whose ids start with "builtin-".
    /// Saving again under the same id keeps each preset's creation time.
    /// </summary>
    public void SeedBuiltinPresets()
    {
        // Each call returns a new settings object, so the presets do not share one mutable
        // dictionary.
        static PrepOutputSettings Output640() => new()
        {
            OutputFolders = new Dictionary<string, string>(),
            OutputFps = 2.0, OutputWidth = 640, OutputHeight = 640,
        };

        // The fixed ids make seeding repeatable: each call overwrites the preset's content while
        // Save keeps its original creation time.
        Save(new PrepPreset
        {
            Id = "builtin-quick-start", Name = "Fast Iteration (Nano)",
            Description = "yolov8n-cls - fastest training, ideal for prototyping & dataset validation. Batch 32, ~2 GB VRAM.",
            Settings = Output640(),
            Training = new PrepPresetTraining
            {
                ModelSize = "yolov8n-cls", Epochs = 200, BatchSize = 32, Imgsz = 640,
                Device = "auto", Patience = 30, Lr0 = 0.01, Lrf = 0.01,
            },
        });
        // This preset, like most of the built-ins, differs from the others only in model size,
        // epochs, batch, patience and learning rate. The output stays at 640x640 for all of them.
        Save(new PrepPreset
        {
            Id = "builtin-high-quality", Name = "Broadcast QC (Small)",
            Description = "yolov8s-cls - recommended for production QC models. Batch 16, ~5 GB VRAM.",
            Settings = Output640(),
            Training = new PrepPresetTraining
            {
                ModelSize = "yolov8s-cls", Epochs = 500, BatchSize = 16, Imgsz = 640,
                Device = "auto", Patience = 50, Lr0 = 0.001, Lrf = 0.01,
            },
        });
        Save(new PrepPreset
        {
            Id = "builtin-max-quality", Name = "Max Accuracy (Medium)",
            Description = "yolov8m-cls - highest accuracy potential, needs more data & VRAM. Batch 8, ~8 GB VRAM.",
            Settings = Output640(),
            Training = new PrepPresetTraining
            {
                ModelSize = "yolov8m-cls", Epochs = 500, BatchSize = 8, Imgsz = 640,
                Device = "auto", Patience = 50, Lr0 = 0.0005, Lrf = 0.01,
            },
        });
        Save(new PrepPreset
        {
            Id = "builtin-imbalanced", Name = "Imbalanced Data (Small)",
            Description = "yolov8s-cls - tuned for datasets where \"normal\" dominates and anomaly classes have few samples. Batch 16, ~5 GB VRAM.",
            Settings = Output640(),
            Training = new PrepPresetTraining
            {
                ModelSize = "yolov8s-cls", Epochs = 800, BatchSize = 16, Imgsz = 640,
                Device = "auto", Patience = 75, Lr0 = 0.001, Lrf = 0.01,
            },
        });
        Save(new PrepPreset
        {
            Id = "builtin-recommended", Name = "Recommended (Medium + Long Patience)",
            Description = "yolov8m-cls with patience 100 - the current best-practice recipe for the 5-class QC taxonomy with real-world-gap training data. Batch 8, ~8 GB VRAM.",
            Settings = Output640(),
            Training = new PrepPresetTraining
            {
                ModelSize = "yolov8m-cls", Epochs = 1000, BatchSize = 8, Imgsz = 640,
                Device = "auto", Patience = 100, Lr0 = 0.0005, Lrf = 0.01,
            },
        });

        // Bake-off series: one preset per candidate architecture, each at
        // 80 epochs / patience 15 / min_delta 0.002 / seed 42.
        Save(new PrepPreset
        {
            Id = "builtin-bakeoff-convnext-v2-tiny", Name = "Bake-Off: ConvNeXt-V2-Tiny (Top Pick)",
            Description = "ConvNeXt-V2-Tiny @ 640 with FCMAE + ImageNet-22k pretraining. Top-pick candidate for the D-032 bake-off. MIT license. batch=8, ~8-10 GB VRAM at 640px.",
            Settings = Output640(),
            Training = new PrepPresetTraining
            {
                ModelArchitecture = "convnext_v2_tiny", ModelSize = "yolov8s-cls",
                Epochs = 80, BatchSize = 8, Imgsz = 640, Device = "auto", Patience = 15,
                Lr0 = 0.0003, Lrf = 0.01, WeightDecay = 0.05, MinDelta = 0.002, Seed = 42,
            },
        });
        Save(new PrepPreset
        {
            Id = "builtin-bakeoff-efficientnetv2-s", Name = "Bake-Off: EfficientNetV2-S (Tier-1 Alt)",
            Description = "EfficientNetV2-S @ 640 - slightly better ImageNet per-param than ConvNeXt-V2. Apache 2.0. batch=12, ~9 GB VRAM on RTX 3060.",
            Settings = Output640(),
            Training = new PrepPresetTraining
            {
                ModelArchitecture = "efficientnetv2_s", ModelSize = "yolov8s-cls",
                Epochs = 80, BatchSize = 12, Imgsz = 640, Device = "auto", Patience = 15,
                Lr0 = 0.0003, Lrf = 0.01, WeightDecay = 0.01, MinDelta = 0.002, Seed = 42,
            },
        });
        // This is the only built-in whose imgsz (240) differs from its 640x640 output size.
        Save(new PrepPreset
        {
            Id = "builtin-bakeoff-efficientnet-b1", Name = "Bake-Off: EfficientNet-B1 (Lightweight)",
            Description = "EfficientNet-B1 @ 240 - 8M params, ~3x faster inference than ConvNeXt-V2. Apache 2.0. batch=32, ~3 GB VRAM. Train last if tier-1 models are already decisive.",
            Settings = Output640(),
            Training = new PrepPresetTraining
            {
                ModelArchitecture = "efficientnet_b1", ModelSize = "yolov8s-cls",
                Epochs = 80, BatchSize = 32, Imgsz = 240, Device = "auto", Patience = 15,
                Lr0 = 0.0003, Lrf = 0.01, WeightDecay = 0.005, MinDelta = 0.002, Seed = 42,
            },
        });
        // This preset matches the one above except for imgsz 640 and batch 16.
        Save(new PrepPreset
        {
            Id = "builtin-bakeoff-efficientnet-b1-640", Name = "Bake-Off: EfficientNet-B1 (640px)",
            Description = "EfficientNet-B1 @ 640 - same arch as the Lightweight preset but trained at full resolution. Use to measure the accuracy gain from higher-res input vs the 240px lightweight variant. Apache 2.0. batch=16, ~6 GB VRAM.",
            Settings = Output640(),
            Training = new PrepPresetTraining
            {
                ModelArchitecture = "efficientnet_b1", ModelSize = "yolov8s-cls",
                Epochs = 80, BatchSize = 16, Imgsz = 640, Device = "auto", Patience = 15,
                Lr0 = 0.0003, Lrf = 0.01, WeightDecay = 0.005, MinDelta = 0.002, Seed = 42,
            },
        });
    }
}

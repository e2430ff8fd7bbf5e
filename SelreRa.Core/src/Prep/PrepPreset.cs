namespace SelreRa.Core.Prep;

/// <summary>A saved prep recipe: the output settings and the training settings, stored as one
/// json file per preset.</summary>
public sealed class PrepPreset
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public PrepOutputSettings Settings { get; set; } = new();
    public PrepPresetTraining Training { get; set; } = new();
    public int SchemaVersion { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
}

/// <summary>What a preset writes: the class output folders and the still size and rate.</summary>
public sealed class PrepOutputSettings
{
    public Dictionary<string, string> OutputFolders { get; set; } = new();
    public double OutputFps { get; set; }
    public int OutputWidth { get; set; }
    public int OutputHeight { get; set; }
}

/// <summary>The training half of a preset.</summary>
public sealed class PrepPresetTraining
{
    public string? ModelArchitecture { get; set; }
    public string ModelSize { get; set; } = "";
    public int Epochs { get; set; }
    public int BatchSize { get; set; }
    public int Imgsz { get; set; }
    public string Device { get; set; } = "auto";
    public int Patience { get; set; }
    public double Lr0 { get; set; }
    public double Lrf { get; set; }
    public double? WeightDecay { get; set; }
    public double? MinDelta { get; set; }
    public int? Seed { get; set; }
}

/// <summary>The validated extraction settings a job spec is built from.</summary>
public sealed class PrepExtractionSettings
{
    public double OutputFps { get; set; }
    public int OutputWidth { get; set; }
    public int OutputHeight { get; set; }
    public bool MultiCrop { get; set; }
    public int MultiCropCount { get; set; }
    public PrepStillFormat ImageFormat { get; set; }
    public int JpegQuality { get; set; }
}

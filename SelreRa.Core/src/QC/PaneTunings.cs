using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelreRa.Core.QC;

/// <summary>The ML detector's tunings. <see cref="Default"/> gives the standard values.</summary>
public sealed record MlTuning(double Confidence, int MinFrames, bool Throttled, double ThrottleFps, bool Thumbnails, bool Tiled, int TileRows, int TileCols, double TileOverlap)
{
    public static MlTuning Default => new(0.5, 1, false, 6.0, true, false, 2, 2, 0);

    public MlTuning Clamped() => this with
    {
        Confidence = Math.Round(Math.Clamp(Confidence, 0.1, 0.95), 2),
        MinFrames = Math.Clamp(MinFrames, 1, 600),
        ThrottleFps = Math.Round(Math.Clamp(ThrottleFps, 0.5, 24.0) * 2) / 2,
        TileRows = Math.Clamp(TileRows, 1, 8),
        TileCols = Math.Clamp(TileCols, 1, 8),
        TileOverlap = Math.Round(Math.Clamp(TileOverlap, 0, 0.45), 2),
    };

    public AnalysisOptions Apply(AnalysisOptions o) => o with
    {
        ConfidenceThreshold = (float)Confidence,
        MinEventFrames = MinFrames,
        SamplingMode = Throttled ? SamplingMode.Throttled : SamplingMode.EveryFrame,
        ThrottleFps = ThrottleFps,
        CaptureThumbnails = Thumbnails,
        Tiling = Tiled ? new TilingConfig { Rows = TileRows, Cols = TileCols, OverlapFrac = TileOverlap } : null,
    };
}

/// <summary>The audio checks' tunings.
/// Read through <see cref="PaneTunings.AudioOrDefault"/>: a config saved before this group existed deserializes with
/// <c>Audio = null</c>, and every key here is additive and defaulted, so old configs keep behaving as before.</summary>
public sealed record AudioTuning(
    bool DualMono,
    double DualMonoSharePct,
    bool DualMonoIsError,
    bool SilentChannel = true,
    bool Polarity = true,
    double PolarityCorrelationPct = 80,
    bool Clicks = true)
{
    /// <summary>
    /// The three required values are set here, and the remaining values come from the constructor
    /// defaults.
    /// </summary>
    public static AudioTuning Default => new(true, 90, false);

    public AudioTuning Clamped() => this with
    {
        DualMonoSharePct = Math.Round(Math.Clamp(DualMonoSharePct, 50, 100)),
        PolarityCorrelationPct = Math.Round(Math.Clamp(PolarityCorrelationPct, 50, 100)),
    };

    public AnalysisOptions Apply(AnalysisOptions o) => o with
    {
        DualMonoEnabled = DualMono,
        DualMonoMinShare = DualMonoSharePct / 100.0,
        DualMonoSeverity = DualMonoIsError ? QcSeverity.Error : QcSeverity.Warning,
        SilentChannelEnabled = SilentChannel,
        PolarityEnabled = Polarity,
        PolarityMinCorrelation = PolarityCorrelationPct / 100.0,
        AudioClickEnabled = Clicks,
    };
}

/// <summary>All tunable groups of the findings checks. <see cref="Default"/> gives every group's standard values.</summary>
public sealed record PaneTunings(
    PseTuning Pse, FramesTuning Frames, ArtifactTuning Artifacts, ContainerTuning Container,
    CodesTuning Codes, OptInTuning OptIn, MlTuning Ml, AudioTuning? Audio = null)
{
    public static PaneTunings Default => new(PseTuning.Default, FramesTuning.Default, ArtifactTuning.Default,
        ContainerTuning.Default, CodesTuning.Default, OptInTuning.Default, MlTuning.Default, AudioTuning.Default);

    /// <summary>The Audio group, defaulted when absent. Never assigns: the record stays null until it is written,
    /// so an untouched config re-serializes unchanged.</summary>
    public AudioTuning AudioOrDefault => Audio ?? AudioTuning.Default;

    /// <summary>Clamps every clampable group, so a hand-edited or future-version file can't hand back arbitrary
    /// counts/percentages.</summary>
    public PaneTunings Clamped() => new(Pse.Clamped(), Frames.Clamped(), Artifacts.Clamped(), Container, Codes.Clamped(), OptIn, Ml.Clamped(), AudioOrDefault.Clamped());

    /// <summary>Layers every group onto a base options record.</summary>
    public AnalysisOptions Apply(AnalysisOptions o) => AudioOrDefault.Apply(Ml.Apply(OptIn.Apply(Codes.Apply(Container.Apply(
        Artifacts.Apply(Frames.Apply(Pse.Apply(o))))))));

    /// <summary>Which tunable groups differ between two sets.</summary>
    public IEnumerable<string> GroupsChanged(PaneTunings other)
    {
        if (Pse != other.Pse) yield return "pse";
        if (Frames != other.Frames) yield return "frames";
        // This reports "picture" as well as "frames" when only the edit MAD values change, so one
        // edit can yield two group names.
        if (Frames.EditLumaMad != other.Frames.EditLumaMad || Frames.EditChromaMad != other.Frames.EditChromaMad) yield return "picture";
        if (Artifacts != other.Artifacts) yield return "artifact";
        if (Container != other.Container) yield return "container";
        if (Codes != other.Codes) yield return "codes";
        if (OptIn.Hdr != other.OptIn.Hdr) yield return "hdr";
        if (OptIn.Captions != other.OptIn.Captions) yield return "caption";
        if (Ml != other.Ml) yield return "ml";
        // Comparing through AudioOrDefault means a null Audio and an explicit default group count
        // as unchanged.
        if (AudioOrDefault != other.AudioOrDefault) yield return "audio";
    }

    public string Serialize() => JsonSerializer.Serialize(this, Json);

    /// <summary>Tolerant recall: a key missing from an older build's blob keeps this build's default. Merges the blob's
    /// present leaves over the default tree by path, so a whole missing group (e.g. Ml) doesn't derail the parse.
    /// Returns null for malformed JSON (the caller falls back).</summary>
    public static PaneTunings? TryParse(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        try
        {
            // A top-level array or scalar returns null here rather than throwing.
            if (JsonNode.Parse(s) is not JsonObject saved) return null;
            // The default tree sets the shape of the result: only groups and keys it already holds
            // are copied from the saved blob, so unknown keys and groups are dropped.
            var merged = JsonNode.Parse(Default.Serialize())!.AsObject();
            foreach (var (group, node) in saved)
                if (node is JsonObject groupObj && merged[group] is JsonObject mergedGroup)
                    foreach (var (k, v) in groupObj)
                        if (mergedGroup.ContainsKey(k)) mergedGroup[k] = v?.DeepClone();
            // Clamping after the merge keeps out-of-range leaves from the saved blob out of the
            // result; a missing leaf keeps the default value and is clamped the same way.
            return JsonSerializer.Deserialize<PaneTunings>(merged, Json)?.Clamped();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { return null; }
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
}

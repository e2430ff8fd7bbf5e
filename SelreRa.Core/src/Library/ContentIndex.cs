
/*
 * Holds the run rules parsed from a ruleset json, plus the per-file slot signature records used by
 * the content index. FromJson reads the rule values from the root's "params" object and the
 * version from "ruleset_version". Default feeds it the json text embedded in the assembly, read
 * again on every access. SigFile carries a file's metadata, four byte arrays and a slot dictionary
 * of SigSample values keyed by int, and Long compares its duration with LongClipSeconds.
 */
namespace SelreRa.Core.Library;

/// <summary>the run rules read out of the library's ruleset json: thresholds, retrieval radius,
/// hub cap and the gates</summary>
public sealed record RuleParams
{
    public int TauTight { get; init; }

    public int TauReencode { get; init; }

    public int TauVeto { get; init; }

    public int NUsableMin { get; init; }

    public int MMin { get; init; }

    public int RetrievalRadius { get; init; }

    public int RetrievalMinSlots { get; init; }

    public int HubCap { get; init; }

    /// <summary>
    /// SigFile.Long turns DurationUs into seconds and tests it with &gt;=, so 90_000_000 µs is 90.0
    /// s and counts as long when this is 90 or less.
    /// </summary>
    public double LongClipSeconds { get; init; }

    public double ReencodeBitrateRatio { get; init; }

    public int WeakStdX10Max { get; init; }

    public int WeakLevelsMax { get; init; }

    public int DurationToleranceFrames { get; init; }

    /// <summary>
    /// stays 1 only when built through the constructor; FromJson replaces it with the json's
    /// ruleset_version, and neither the constructor nor Deconstruct carries it.
    /// </summary>
    public int Version { get; init; } = 1;

    /// <summary>
    /// parameters are positional and share Deconstruct's order, so adding a rule means changing
    /// both lists, FromJson's call and the json keys together.
    /// </summary>
    public RuleParams(
        int TauTight,
        int TauReencode,
        int TauVeto,
        int NUsableMin,
        int MMin,
        int RetrievalRadius,
        int RetrievalMinSlots,
        int HubCap,
        double LongClipSeconds,
        double ReencodeBitrateRatio,
        int WeakStdX10Max,
        int WeakLevelsMax,
        int DurationToleranceFrames)
    {
        this.TauTight = TauTight;
        this.TauReencode = TauReencode;
        this.TauVeto = TauVeto;
        this.NUsableMin = NUsableMin;
        this.MMin = MMin;
        this.RetrievalRadius = RetrievalRadius;
        this.RetrievalMinSlots = RetrievalMinSlots;
        this.HubCap = HubCap;
        this.LongClipSeconds = LongClipSeconds;
        this.ReencodeBitrateRatio = ReencodeBitrateRatio;
        this.WeakStdX10Max = WeakStdX10Max;
        this.WeakLevelsMax = WeakLevelsMax;
        this.DurationToleranceFrames = DurationToleranceFrames;
    }

    public void Deconstruct(
        out int TauTight,
        out int TauReencode,
        out int TauVeto,
        out int NUsableMin,
        out int MMin,
        out int RetrievalRadius,
        out int RetrievalMinSlots,
        out int HubCap,
        out double LongClipSeconds,
        out double ReencodeBitrateRatio,
        out int WeakStdX10Max,
        out int WeakLevelsMax,
        out int DurationToleranceFrames)
    {
        TauTight = this.TauTight;
        TauReencode = this.TauReencode;
        TauVeto = this.TauVeto;
        NUsableMin = this.NUsableMin;
        MMin = this.MMin;
        RetrievalRadius = this.RetrievalRadius;
        RetrievalMinSlots = this.RetrievalMinSlots;
        HubCap = this.HubCap;
        LongClipSeconds = this.LongClipSeconds;
        ReencodeBitrateRatio = this.ReencodeBitrateRatio;
        WeakStdX10Max = this.WeakStdX10Max;
        WeakLevelsMax = this.WeakLevelsMax;
        DurationToleranceFrames = this.DurationToleranceFrames;
    }

    /// <summary>the rules from the ruleset json shipped inside the library assembly</summary>
    public static RuleParams Default => FromJson(EmbeddedJson);

    /// <summary>the ruleset json text</summary>
    public static string EmbeddedJson => ReadEmbedded();

    /// <summary>
    /// each call opens the resource stream and reads it to the end; Default and EmbeddedJson are
    /// expression-bodied, so both repeat this work on every get.
    /// </summary>
    private static string ReadEmbedded()
    {
        // the name must equal the embedded resource's manifest name; a missing resource yields a
        // null stream, turned here into InvalidOperationException.
        using var s = typeof(RuleParams).Assembly.GetManifestResourceStream("SelreRa.Core.Library.ruleset-1.json") ??
                      throw new System.InvalidOperationException("the default ruleset is not embedded");
        using var r = new System.IO.StreamReader(s);
        return r.ReadToEnd();
    }

    /// <summary>reads a ruleset json; takes the params block and the ruleset version</summary>
    public static RuleParams FromJson(string json)
    {
        // Parse throws JsonException on malformed text; the using frees the document's pooled
        // buffers, so no element from it may outlive this method.
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var root = doc.RootElement;
        var p = root.GetProperty("params");
        // GetProperty throws KeyNotFoundException for a missing key, and GetInt32 throws when the
        // value is not a number or does not fit an int, so every listed key must be present with a
        // matching value; extra keys are ignored.
        int I(string k) => p.GetProperty(k).GetInt32();
        double D(string k) => p.GetProperty(k).GetDouble();
        // the initializer runs after the constructor, so Version is set once the eleven ints and
        // two doubles are in place.
        var r = new RuleParams(
            I("tau_tight"),
            I("tau_reencode"),
            I("tau_veto"),
            I("n_usable_min"),
            I("m_min"),
            I("retrieval_radius"),
            I("retrieval_min_slots"),
            I("hub_cap"),
            D("long_clip_seconds"),
            D("reencode_bitrate_ratio"),
            I("weak_std_x10_max"),
            I("weak_levels_max"),
            I("duration_tolerance_frames"))
        {
            Version = root.GetProperty("ruleset_version").GetInt32()
        };
        return r;
    }
}

/// <summary>one slot grid cell: a hash plus the degenerate measures per slot</summary>
public readonly record struct SigSample(
    ulong Hash,
    int Degenerate,
    int LumaStdX10,
    int DistinctLevels,
    SlotKind Kind);

/// <summary>one file's slot signature for the content index, with the duration and the slot grid</summary>
public sealed record SigFile(
    long FileId,
    string NameKey,
    long SizeBytes,
    long DurationUs,
    double Fps,
    string Codec,
    int Width,
    int Height,
    long BitrateBps,
    byte[] Head,
    byte[] Mid,
    byte[] Tail,
    byte[] Sampled,
    System.Collections.Generic.IReadOnlyDictionary<int, SigSample> Slots)
{
    /// <summary>long clip by the params</summary>
    public bool Long(RuleParams p) => DurationUs / 1_000_000.0 >= p.LongClipSeconds;
}

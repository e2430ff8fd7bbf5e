using System.Globalization;

namespace SelreRa.Core.QC;

// Photosensitive-flash tuning, kept in its own object apart from AnalysisOptions. It maps 1:1 onto the
// AnalysisOptions.Pse* knobs; Apply() lifts them into a resolved options record, Clamped() bounds each value.
public sealed record PseTuning(
    bool Flash, bool SaturatedRed,
    double FlashPct, long WindowMs, int Cap,
    double Michelson, double Area, int Grid,
    int RedMinR, double RedRatio, double RedFrac,
    string PresetId)
{
    // Defaults = the first preset with both sub-checks on.
    public static PseTuning Default => From(PsePresets.All[0]) with { Flash = true, SaturatedRed = true };

    // Builds a tuning from a preset with both sub-checks on.
    public static PseTuning From(PsePreset p) => new(
        Flash: true, SaturatedRed: true,
        p.FlashPct, p.WindowMs, p.Cap, p.Michelson, p.Area, p.Grid, p.RedMinR, p.RedRatio, p.RedFrac, p.Id);

    /// <summary>
    /// Replaces only the tuned values and the preset id; the Flash and SaturatedRed switches keep
    /// their current state, so picking a preset never re-enables a sub-check the operator turned
    /// off.
    /// </summary>
    public PseTuning WithPreset(PsePreset p) => this with
    {
        FlashPct = p.FlashPct,
        WindowMs = p.WindowMs,
        Cap = p.Cap,
        Michelson = p.Michelson,
        Area = p.Area,
        Grid = p.Grid,
        RedMinR = p.RedMinR,
        RedRatio = p.RedRatio,
        RedFrac = p.RedFrac,
        PresetId = p.Id,
    };

    /// <summary>
    /// Bounds every knob and rounds the fractional ones, e.g. a FlashPct of 0.123456 becomes 0.1235
    /// and 1.7 becomes 1.0. PresetId and the two switches pass through unchanged, so a clamped
    /// value may stop matching its preset.
    /// </summary>
    public PseTuning Clamped() => this with
    {
        FlashPct = Math.Round(Math.Clamp(FlashPct, 0.01, 1.0), 4),
        WindowMs = Math.Clamp(WindowMs, 100, 5000),
        Cap = Math.Clamp(Cap, 1, 10),
        Michelson = Math.Round(Math.Clamp(Michelson, 0.01, 1.0), 6),
        Area = Math.Round(Math.Clamp(Area, 0.01, 1.0), 4),
        Grid = Math.Clamp(Grid, 4, 64),
        RedMinR = Math.Clamp(RedMinR, 0, 255),
        RedRatio = Math.Round(Math.Clamp(RedRatio, 1.0, 5.0), 2),
        RedFrac = Math.Round(Math.Clamp(RedFrac, 0.01, 1.0), 4),
    };

    // A preset matches only when every tuned value equals it.
    private bool Matches(PsePreset p) =>
        Math.Abs(FlashPct - p.FlashPct) < 1e-6
        && WindowMs == p.WindowMs
        && Cap == p.Cap
        && Math.Abs(Michelson - p.Michelson) < 1e-6
        && Math.Abs(Area - p.Area) < 1e-6
        && Grid == p.Grid
        && RedMinR == p.RedMinR
        && Math.Abs(RedRatio - p.RedRatio) < 1e-6
        && Math.Abs(RedFrac - p.RedFrac) < 1e-6;

    // Prefer the row last picked via WithPreset(), else the first equal-valued row.
    public PsePreset? MatchingPreset() =>
        PsePresets.ById(PresetId) is { } active && Matches(active) ? active
            : PsePresets.All.FirstOrDefault(Matches);

    /// <summary>
    /// True when no preset row equals the current values, including when the stored PresetId names
    /// a row that the values no longer match.
    /// </summary>
    public bool IsCustom => MatchingPreset() is null;

    /// <summary>
    /// Overwrites every Pse* field unconditionally; unlike FramesTuning.Apply the enable flags here
    /// are not ANDed with the incoming options, so this tuning decides them alone.
    /// </summary>
    public AnalysisOptions Apply(AnalysisOptions o) => o with
    {
        PseFlashEnabled = Flash,
        PseSaturatedRedEnabled = SaturatedRed,
        PseFlashThresholdPct = FlashPct,
        PseSlidingWindowMs = WindowMs,
        PseFlashesPerSecondCap = Cap,
        PseMichelsonThreshold = Michelson,
        PseSpatialMinFraction = Area,
        PseSpatialGridDim = Grid,
        PseSaturatedRedMinR = RedMinR,
        PseSaturatedRedRatio = RedRatio,
        PseRedPixelFractionMin = RedFrac,
    };

    /// <summary>
    /// Formats with the invariant culture so the summary reads the same on every machine, e.g.
    /// FlashPct 0.1, Cap 3, WindowMs 1000 gives "Flash at a 10% brightness jump, more than 3 in 1
    /// s."
    /// </summary>
    public string Hint =>
        (Flash || SaturatedRed ? "" : "Both sub-checks off: the analyzer meters but reports nothing. ")
        + $"Flash at a {(FlashPct * 100).ToString("0.#", CultureInfo.InvariantCulture)}% brightness jump, more than {Cap.ToString()} "
        + $"in {(WindowMs / 1000.0).ToString("0.##", CultureInfo.InvariantCulture)} s.";
}

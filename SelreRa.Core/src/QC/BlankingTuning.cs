using System.Globalization;

namespace SelreRa.Core.QC;

/// <summary>
/// Only the seven integer thresholds identify a preset, so ContentMinPct and the edge enables can
/// change without turning a preset into custom.
/// </summary>
public sealed record BlankingTuning(
    // Pass 2 — main detection
    int TolerancePx,            // +/- band around the detected edge
    int FringeMaxPx,            // legitimate fine-fringe magnitude cap
    int ErrorTolerancePx,       // pixels past the tolerance = an error / slip
    int ErrorDurationFrames,    // consecutive error frames before we alert
    int InwardPersistenceFrames,// inward-error persistence before opening failure
    int BlackLuma,              // what counts as lights-out
    int ShotCutPx,              // profile-change jump that resets state
    double ContentMinPct,       // content-side floor, fraction of the frame span

    // Per-edge enables (Top, Bottom, Left, Right)
    bool CheckTop,
    bool CheckBottom,
    bool CheckLeft,
    bool CheckRight)
{
    // Valid input ranges, used when clamping.
    public const int ToleranceMax = 64;
    /// <summary>
    /// Every upper bound pairs with a lower bound of 0, except the two frame counts, which never
    /// drop below 1.
    /// </summary>
    public const int FringeMax = 16;
    public const int ErrorToleranceMax = 128;
    public const int ErrorDurationMin = 1;
    public const int ErrorDurationMax = 120;
    public const int InwardMin = 1;
    public const int InwardMax = 600;
    public const int BlackLumaMax = 64;
    public const int ShotCutMax = 64;
    public const double ContentMin = 0.01;
    public const double ContentMax = 0.95;

    /// <summary>Materialize a preset as an editable tuning set.</summary>
    public static BlankingTuning From(BlankingProgramPreset p) => new(
        p.TolerancePx, p.FringeMaxPx, p.ErrorTolerancePx, p.ErrorDurationFrames,
        p.InwardPersistenceFrames, p.BlackLuma, p.ShotCutPx, ContentMinPct: 0.1,
        CheckTop: true, CheckBottom: true, CheckLeft: true, CheckRight: true);

    /// <summary>Force every value into its valid range.</summary>
    public BlankingTuning Clamped() => this with
    {
        TolerancePx = Math.Clamp(TolerancePx, 0, ToleranceMax),
        FringeMaxPx = Math.Clamp(FringeMaxPx, 0, FringeMax),
        ErrorTolerancePx = Math.Clamp(ErrorTolerancePx, 0, ErrorToleranceMax),
        ErrorDurationFrames = Math.Clamp(ErrorDurationFrames, ErrorDurationMin, ErrorDurationMax),
        InwardPersistenceFrames = Math.Clamp(InwardPersistenceFrames, InwardMin, InwardMax),
        BlackLuma = Math.Clamp(BlackLuma, 0, BlackLumaMax),
        ShotCutPx = Math.Clamp(ShotCutPx, 0, ShotCutMax),
        ContentMinPct = Math.Round(Math.Clamp(ContentMinPct, ContentMin, ContentMax), 2),
    };

    /// <summary>Reset to the defaults and enable every edge (fringe and inward persistence stay as-is).</summary>
    public BlankingTuning ResetToDefaults() => this with
    {
        TolerancePx = 1, ErrorTolerancePx = 2, ErrorDurationFrames = 1,
        BlackLuma = 16, ShotCutPx = 4, ContentMinPct = 0.1,
        CheckTop = true, CheckBottom = true, CheckLeft = true, CheckRight = true,
    };

    /// <summary>True when these values exactly match the built-in preset.</summary>
    public bool Matches(BlankingProgramPreset p) =>
        TolerancePx == p.TolerancePx &&
        FringeMaxPx == p.FringeMaxPx &&
        ErrorTolerancePx == p.ErrorTolerancePx &&
        ErrorDurationFrames == p.ErrorDurationFrames &&
        InwardPersistenceFrames == p.InwardPersistenceFrames &&
        BlackLuma == p.BlackLuma &&
        ShotCutPx == p.ShotCutPx;

    /// <summary>The built-in preset these values match, else null (custom).</summary>
    public BlankingProgramPreset? MatchingPreset()
    {
        // The first preset in BlankingProgramTypes.All order wins when several share the same
        // seven values.
        foreach (var p in BlankingProgramTypes.All)
            if (Matches(p)) return p;
        return null;
    }

    /// <summary>
    /// This rescans every preset on each read.
    /// </summary>
    public bool IsCustom => MatchingPreset() is null;

    /// <summary>Overlay this tuning (plus edge enables) onto detection options.</summary>
    public AnalysisOptions Apply(AnalysisOptions o) => o with
    {
        BlankingTolerancePx = TolerancePx,
        BlankingFringeMaxPx = FringeMaxPx,
        BlankingErrorTolerancePx = ErrorTolerancePx,
        BlankingErrorDurationFrames = ErrorDurationFrames,
        BlankingInwardErrorPersistenceFrames = InwardPersistenceFrames,
        BlankingBlackLuma = BlackLuma,
        BlankingShotCutPx = ShotCutPx,
        BlankingContentMinPct = ContentMinPct,
        BlankingCheckTop = CheckTop,
        BlankingCheckBottom = CheckBottom,
        BlankingCheckLeft = CheckLeft,
        BlankingCheckRight = CheckRight,
    };

    // ---- Serialization: one comma-delimited string (12 fields) -------------
    // tol,fringe,err,dur,inward,black,shot,content,cTop,cBottom,cLeft,cRight

    public string Serialize() => string.Join(",",
        TolerancePx, FringeMaxPx, ErrorTolerancePx, ErrorDurationFrames,
        InwardPersistenceFrames, BlackLuma, ShotCutPx,
        ContentMinPct.ToString("0.00", CultureInfo.InvariantCulture),
        CheckTop ? 1 : 0, CheckBottom ? 1 : 0, CheckLeft ? 1 : 0, CheckRight ? 1 : 0);

    /// <summary>Parse a comma-delimited tuning string; null if unparsable.
    /// Validation/clamping is applied (so a hand-edited file can't poison it).</summary>
    public static BlankingTuning? TryParse(string? s)
    {
        // The twelve fields must match the Serialize order.
        if (string.IsNullOrWhiteSpace(s)) return null;
        // For example, "1,2,2,1,30,16,4,0.10,1,1,1,1" splits into exactly 12 fields.
        var p = s.Split(',');
        // A field count other than 12 rejects the whole line, so a short or extended line is never
        // partly applied.
        if (p.Length != 12) return null;
        // Only the content field is read with the invariant culture, so "0.10" parses the same
        // whatever the current locale.
        var inv = CultureInfo.InvariantCulture;
        if (!int.TryParse(p[0], out var tol) || !int.TryParse(p[1], out var fringe) ||
            !int.TryParse(p[2], out var err) || !int.TryParse(p[3], out var dur) ||
            !int.TryParse(p[4], out var inward) || !int.TryParse(p[5], out var black) ||
            !int.TryParse(p[6], out var shot) || !double.TryParse(p[7], System.Globalization.NumberStyles.Float, inv, out var content))
            return null;
        // Clamping pulls stored values into range; tol 100 becomes 64 and content 0.004 becomes
        // 0.01. Only the exact text "1" enables an edge; "true" or " 1" disables it. Serialize
        // writes content with two decimals, matching Clamped's rounding, so a save and reload
        // gives back the same values.
        return new BlankingTuning(tol, fringe, err, dur, inward, black, shot, content,
            p[8] == "1", p[9] == "1", p[10] == "1", p[11] == "1").Clamped();
    }
}

/// <summary>Per-frame dark-signal distance from each edge.</summary>
public readonly record struct EdgeMargins(int Left, int Top, int Right, int Bottom);

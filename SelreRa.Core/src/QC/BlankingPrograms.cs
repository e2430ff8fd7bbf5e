using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.QC;

/// <summary>
/// A named blanking-program preset: the tolerance set the blanking checks
/// use for one kind of program, including the shape gate and the
/// unexpected-bar deviation.
/// </summary>
public sealed record BlankingProgramPreset(
    BlankingProgramType Type,
    string Id,
    string Label,
    string Meaning,
    int TolerancePx,
    int ErrorTolerancePx,
    int ErrorDurationFrames,
    int BlackLuma,
    int ShotCutPx,
    int FringeMaxPx,
    int InwardPersistenceFrames,
    bool FlagUnexpectedBars,
    int UnexpectedBarMinPx,
    int UnexpectedBarMaxJitterPx,
    int UnexpectedBarMinFrames,
    bool ShapeGateEnabled,
    QcSeverity UnexpectedBarSeverity)
{
    /// <summary>
    /// Stamp this preset's tolerance set onto the existing per-check
    /// options, leaving the rest (thresholds, disabled checks, conformance
    /// profile) untouched.
    /// </summary>
    public AnalysisOptions Apply(AnalysisOptions o) => o with
    {
        BlankingTolerancePx = TolerancePx,
        BlankingErrorTolerancePx = ErrorTolerancePx,
        BlankingErrorDurationFrames = ErrorDurationFrames,
        BlankingBlackLuma = BlackLuma,
        BlankingShotCutPx = ShotCutPx,
        BlankingFringeMaxPx = FringeMaxPx,
        BlankingInwardErrorPersistenceFrames = InwardPersistenceFrames,
        BlankingFlagUnexpectedBars = FlagUnexpectedBars,
        BlankingUnexpectedBarMinPx = UnexpectedBarMinPx,
        BlankingUnexpectedBarMaxJitterPx = UnexpectedBarMaxJitterPx,
        BlankingUnexpectedBarMinFrames = UnexpectedBarMinFrames,
        BlankingShapeGateEnabled = ShapeGateEnabled,
        BlankingUnexpectedBarSeverity = UnexpectedBarSeverity,
    };
}

/// <summary>
/// Lookup helpers over the built-in presets. Ids are matched ordinally, so case and spelling must
/// match exactly; changing an id orphans any selection saved under the old one.
/// </summary>
public static class BlankingProgramTypes
{
    /// <summary>
    /// The built-in presets, one per blanking-program type. Every preset
    /// flags unexpected bars and enables the shape gate; they differ in
    /// tolerance, fringe allowance, steadiness rule and severity.
    /// </summary>
    public static readonly IReadOnlyList<BlankingProgramPreset> All = new BlankingProgramPreset[]
    {
        new(BlankingProgramType.BroadcastBalanced, "broadcast-balanced", "Broadcast",
            "General broadcast and streaming programs: a 2 px tolerance, a 2 px fringe "
            + "allowance, bars must be 8 px and steady to be reported.",
            TolerancePx: 2, ErrorTolerancePx: 8, ErrorDurationFrames: 2, BlackLuma: 16,
            ShotCutPx: 4, FringeMaxPx: 2, InwardPersistenceFrames: 12,
            FlagUnexpectedBars: true, UnexpectedBarMinPx: 8, UnexpectedBarMaxJitterPx: 4,
            UnexpectedBarMinFrames: 3, ShapeGateEnabled: true,
            UnexpectedBarSeverity: QcSeverity.Warning),

        new(BlankingProgramType.MasterStrict, "master-strict", "Master (strict)",
            "A finished master: no tolerance, a 1 px fringe, any steady bar of 4 px is an Error.",
            TolerancePx: 0, ErrorTolerancePx: 2, ErrorDurationFrames: 1, BlackLuma: 16,
            ShotCutPx: 4, FringeMaxPx: 1, InwardPersistenceFrames: 5,
            FlagUnexpectedBars: true, UnexpectedBarMinPx: 4, UnexpectedBarMaxJitterPx: 2,
            UnexpectedBarMinFrames: 2, ShapeGateEnabled: true,
            UnexpectedBarSeverity: QcSeverity.Error),

        new(BlankingProgramType.Upscale, "upscale", "Upscale",
            "Material scaled up from a lower raster: a soft 1 px tolerance and a wider fringe.",
            TolerancePx: 1, ErrorTolerancePx: 4, ErrorDurationFrames: 2, BlackLuma: 16,
            ShotCutPx: 4, FringeMaxPx: 3, InwardPersistenceFrames: 8,
            FlagUnexpectedBars: true, UnexpectedBarMinPx: 8, UnexpectedBarMaxJitterPx: 3,
            UnexpectedBarMinFrames: 3, ShapeGateEnabled: true,
            UnexpectedBarSeverity: QcSeverity.Warning),

        new(BlankingProgramType.Archival, "archival", "Archival",
            "Film and tape transfers: ragged edges are expected, so a 2 px tolerance, a "
            + "3 px fringe and a looser steadiness rule.",
            TolerancePx: 2, ErrorTolerancePx: 8, ErrorDurationFrames: 2, BlackLuma: 16,
            ShotCutPx: 4, FringeMaxPx: 3, InwardPersistenceFrames: 12,
            FlagUnexpectedBars: true, UnexpectedBarMinPx: 8, UnexpectedBarMaxJitterPx: 6,
            UnexpectedBarMinFrames: 3, ShapeGateEnabled: true,
            UnexpectedBarSeverity: QcSeverity.Warning),
    };

    /// <summary>Preset for a blanking-program type, without a UI needing to hard-code it.</summary>
    public static BlankingProgramPreset For(BlankingProgramType t)
        => All.FirstOrDefault(p => p.Type == t) ?? All[0];

    /// <summary>Preset by its stable id, so a saved selection can be restored.</summary>
    public static BlankingProgramPreset? ById(string id)
        => All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.Ordinal));
}

namespace SelreRa.Core.QC;

/// <summary>
/// QC-Tf.3 consolidated settings record. Folds the three frame-content sub-flag knobs
/// (Freeze + Black + Edit) plus their thresholds into one editable object. Sibling of
/// <see cref="PseTuning"/> + <see cref="FreezePreset"/>; it is kept OUT of
/// <see cref="AnalysisOptions"/> and lifted into it by <see cref="Apply"/>.
///
/// <para>
/// Defaults (Freeze=true/2/0.002, Black=true/16/1/0.98, Edit=true/30/6); this record keeps
/// the operator's last consolidated edit for the next run.
/// </para>
/// </summary>
public sealed record FramesTuning(
    bool Freeze, int FreezeMinFrames, double FreezeYdif,
    bool Black, int BlackLuma, int BlackMinFrames, double BlackRatio,
    bool Edit, double EditLumaMad, double EditChromaMad)
{
    /// <summary>
    /// Uses the same freeze values as the "default" FreezePreset row, so a fresh tuning reports
    /// that preset rather than custom.
    /// </summary>
    public static FramesTuning Default => new(
        Freeze: true, FreezeMinFrames: 2, FreezeYdif: 0.002,
        Black: true, BlackLuma: 16, BlackMinFrames: 1, BlackRatio: 0.98,
        Edit: true, EditLumaMad: 30.0, EditChromaMad: 6.0);

    /// <summary>
    /// The MAD thresholds are rounded to whole numbers before clamping, e.g. 4.6 becomes 5 and 60.4
    /// stays 60. FreezeMinFrames has a floor of 2, so a run is never one frame.
    /// </summary>
    public FramesTuning Clamped() => this with
    {
        FreezeMinFrames = Math.Clamp(FreezeMinFrames, 2, 600),
        FreezeYdif = Math.Round(Math.Clamp(FreezeYdif, 0.0, 1.0), 5),
        BlackLuma = Math.Clamp(BlackLuma, 0, 255),
        BlackMinFrames = Math.Clamp(BlackMinFrames, 1, 600),
        BlackRatio = Math.Round(Math.Clamp(BlackRatio, 0.0, 1.0), 3),
        EditLumaMad = Math.Clamp(Math.Round(EditLumaMad), 5.0, 60.0),
        EditChromaMad = Math.Clamp(Math.Round(EditChromaMad), 2.0, 40.0),
    };

    /// <summary>
    /// Matches on values only, first row wins; the tight tolerance works because Clamped keeps five
    /// decimals and the preset epsilons have fewer.
    /// </summary>
    public FreezePreset? MatchingFreezePreset() =>
        FreezePresets.All.FirstOrDefault(p =>
            FreezeMinFrames == p.MinFrames && Math.Abs(FreezeYdif - p.YdifEpsilon) < 1e-9);

    public bool IsFreezeCustom => MatchingFreezePreset() is null;

    /// <summary>
    /// Each enable flag is ANDed with the incoming options, so this tuning can switch a check off
    /// but never turn on one the options already disabled.
    /// </summary>
    public AnalysisOptions Apply(AnalysisOptions o) => o with
    {
        TemporalFreezeEnabled = o.TemporalFreezeEnabled && Freeze,
        TemporalFreezeMinFrames = FreezeMinFrames,
        TemporalFreezeYdifEpsilon = FreezeYdif,
        BlackFrameEnabled = o.BlackFrameEnabled && Black,
        BlackFrameLumaThreshold = BlackLuma,
        BlackFrameMinFrames = BlackMinFrames,
        BlackFramePictureRatio = BlackRatio,
        EditDetectionEnabled = o.EditDetectionEnabled && Edit,
        EditMadThreshold = EditLumaMad,
        EditChromaMadThreshold = EditChromaMad,
    };
}

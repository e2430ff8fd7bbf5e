namespace SelreRa.Core.QC;

/// <summary>
/// QC-Tf.2 benchmark preset for the temporal-freeze sub-flag. Tightens / loosens
/// <see cref="AnalysisOptions.TemporalFreezeMinFrames"/> + <see cref="AnalysisOptions.TemporalFreezeYdifEpsilon"/> in concert
/// (they trip off the same near-identical-run evidence); the operator picks based on the source's noise profile.
///
/// <para>
/// <b>Engineering-judgment:</b> the default (MinFrames=2, YdifEpsilon=0.002) was calibrated against the
/// LetterboxViolation_AA100.mov fixture (motion 0.020-0.031, freeze 0.000080). The <c>Strict</c> preset
/// lowers YdifEpsilon to a quarter (catches subtler near-identical pairs); the <c>Permissive</c> preset raises
/// MinFrames to 5 + relaxes YdifEpsilon for archive-derived sources where short near-identical
/// runs are common (telecine repeats, restoration artifacts, low-bitrate sources).
/// </para>
/// </summary>
public sealed record FreezePreset(
    string Id,
    string Label,
    string Tip,
    int MinFrames,
    double YdifEpsilon);

/// <summary>
/// Order matters: ById and MatchingFreezePreset both return the first hit, so if two rows ever
/// share values the earlier one wins.
/// </summary>
public static class FreezePresets
{
    /// <summary>Default, Strict and Permissive.</summary>
    public static readonly IReadOnlyList<FreezePreset> All = new[]
    {
        new FreezePreset("default", "Default",
            Tip: "MinFrames=2, YdifEpsilon=0.002. Calibrated against the LetterboxViolation_AA100.mov fixture "
                + "(motion 0.020-0.031, freeze 0.000080). QC-Tf.1 default.",
            MinFrames: 2, YdifEpsilon: 0.002),
        new FreezePreset("strict-no-stutter", "Strict (no stutter)",
            Tip: "MinFrames=2, YdifEpsilon=0.0005. Engineering judgment: catches subtler freezes "
                + "including single-frame near-identical pairs.",
            MinFrames: 2, YdifEpsilon: 0.0005),
        new FreezePreset("permissive-archive", "Permissive (archive)",
            Tip: "MinFrames=5, YdifEpsilon=0.005. Engineering judgment: tolerates the noise floor of older sources "
                + "(telecine, restoration, low-bitrate masters).",
            MinFrames: 5, YdifEpsilon: 0.005),
    };

    /// <summary>
    /// Exact, case-sensitive id comparison; a null or unknown id yields null rather than a fallback
    /// row.
    /// </summary>
    public static FreezePreset? ById(string? id) => All.FirstOrDefault(p => p.Id == id);
}

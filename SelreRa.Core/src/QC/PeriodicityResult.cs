namespace SelreRa.Core.QC;

/// <summary>Verdict of a periodicity evaluation.</summary>
/// <param name="IsPeriodic">True once a recurring state cycle is confirmed.</param>
/// <param name="Period">The confirmed cycle's period.</param>
/// <param name="Cycles">Cycles the judgment covers.</param>
/// <param name="PeakStrength">Mean recurrence strength at the period (0–1).</param>
/// <param name="LightNits">Mean luminance of the light state, cd/m².</param>
/// <param name="DarkNits">Mean luminance of the dark state, cd/m².</param>
public readonly record struct PeriodicityResult(
    bool IsPeriodic,
    int Period,
    double Cycles,
    double PeakStrength,
    double LightNits,
    double DarkNits);

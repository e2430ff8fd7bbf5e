namespace SelreRa.Core.Audio;

/// <summary>
/// A Leq(m) loudness reading's verdict.
/// </summary>
public enum LeqMVerdictState
{
    /// <summary>
    /// NotAvailable means no reading was taken; Informative means a reading without a verdict.
    /// </summary>
    NotAvailable,
    Informative,
    Pass,
    Fail,
}

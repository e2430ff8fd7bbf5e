namespace SelreRa.Core.QC;

/// <summary>
/// Settling rules for the language detector's raw output: the minimum probability and the
/// minimum span in milliseconds.
/// </summary>
public sealed record AudioLanguageThresholds(double MinProbability = 0.5, long MinSpanMs = 0)
{
    /// <summary>
    /// A new instance on each read, with probability 0.5 and no minimum span.
    /// </summary>
    public static AudioLanguageThresholds Default => new();
}

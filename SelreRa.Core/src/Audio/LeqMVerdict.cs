namespace SelreRa.Core.Audio;

/// <summary>A verdict on a measured program Leq(m).</summary>
/// <param name="State">NotAvailable, Informative, Met or Below.</param>
/// <param name="Text">The verdict text, with the measured value.</param>
/// <param name="Tip">The citation the verdict rests on.</param>
/// <param name="Limit">The limit judged against, or null when there is none.</param>
public sealed record LeqMVerdict(
    LeqMVerdictState State,
    string Text,
    string Tip,
    LeqMLimit? Limit);

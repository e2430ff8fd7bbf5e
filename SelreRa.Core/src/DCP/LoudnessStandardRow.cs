namespace SelreRa.Core.DCP;

/// <summary>
/// One loudness standard a report judges: the content kind and the standard's name as words, the judged state and
/// its words, and a detail.
/// </summary>
public sealed record LoudnessStandardRow(string ContentKind, string Standard, AccessState State, string StateWords, string Detail);

namespace SelreRa.Core.DCP;

/// <summary>
/// One track's accessibility evidence as a report states it: the track, its judged state and the state's words,
/// the carried value (null when absent), and the track's label and content.
/// </summary>
public sealed record AccessibilityRow(string Track, AccessState State, string StateWords, string? Carried,
    string Label, string Content);

/*
 * Immutable record for one lane block: its span, fill source, label, tooltip, and optional
 * pattern, outline and ink keys.
 */
namespace SelreRa.Avalonia.Common.Shell;

public sealed record LaneBlock(
    int Id, double Start, double End, string? TokenKey, uint? Argb,
    string Label, string Tip,
    LanePattern Pattern = LanePattern.Solid, LaneOutline Outline = LaneOutline.None,
    string? OnTokenKey = null, string? EdgeTokenKey = null);

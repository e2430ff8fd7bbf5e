namespace SelreRa.Core.Decut;

/// <summary>
/// The context line shown for a viewer's seek target, built from the same glyph and
/// label the stretch list shows, and the lookup that finds the stretch containing a frame.
/// </summary>
public static class DecutSurround
{
    /// <summary>
    /// <paramref name="otherStart"/> is the corresponding stretch's start in the OTHER
    /// clip, rendered in that clip's own coordinates, or "" when it isn't known. The line
    /// names the other clip beside it.
    /// </summary>
    public static string Line(DecutStretch? stretch, bool isA, string otherStart)
    {
        // No stretch at the seek target gives an empty line, not a glyph alone.
        if (stretch is null) return "";
        string glyph = DecutStretchText.Glyph(stretch.Kind) + " " + DecutStretchText.Label(stretch.Kind);
        string other = isA ? "B" : "A";
        return stretch.Kind switch
        {
            DecutStretchKind.Moved       => otherStart.Length > 0 ? $"{glyph} → {other} {otherStart}" : glyph,
            DecutStretchKind.Match when otherStart.Length > 0 &&
                DecutStretchText.ShiftText(stretch.ShiftSeconds) is { Length: > 0 } shift
                => $"{glyph} · {other} {otherStart} ({shift})",
            DecutStretchKind.Match when otherStart.Length > 0 => $"{glyph} · {other} {otherStart}",
            DecutStretchKind.Replaced when otherStart.Length > 0 => $"{glyph} · {other} {otherStart}",
            _ => glyph,
        };
    }

    /// <summary>
    /// Returns the first stretch in list order whose range on the chosen side holds the frame; Out
    /// is exclusive. A frame in no range gives null.
    /// </summary>
    public static DecutStretch? At(IReadOnlyList<DecutStretch> stretches, bool isA, long frame)
    {
        foreach (var s in stretches)
        {
            if ((isA ? s.A : s.B) is not { } r) continue;
            if (frame >= r.In && frame < r.Out) return s;
        }
        return null;
    }
}

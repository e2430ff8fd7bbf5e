namespace SelreRa.Core.DCP;

/// <summary>
/// Overlay legibility auto-fix: the overlay styles to render with, plus the
/// list of changes made to them.
/// </summary>
public sealed record OverlayFix(OverlayStyles Styles, IReadOnlyList<string> Changes)
{
    /// <summary>Human-readable summary shown when the fix applies.</summary>
    public string Description => string.Join("; ", Changes);
}

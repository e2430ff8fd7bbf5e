namespace SelreRa.Core.DCP;

/// <summary>
/// The values substituted into burn-in text.
/// </summary>
public sealed record ExportFields(string Recipient, string Version, string DateText);

/// <summary>
/// Expands the <c>{recipient}</c>, <c>{version}</c> and <c>{date}</c> tokens in burn-in text, in any
/// letter case, and collapses the runs of spaces that empty values leave behind.
/// </summary>
public static class ExportOverlayText
{
    private static readonly System.Text.RegularExpressions.Regex Token =
        new(@"\{(recipient|version|date)\}",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
            | System.Text.RegularExpressions.RegexOptions.Compiled);

    public static string Expand(string text, ExportFields fields)
    {
        // Null or empty text yields an empty string, never null.
        if (string.IsNullOrEmpty(text)) return "";
        // Matching ignores case, so the group is lowered before the switch; anything other than
        // recipient or version can only be date. A null field becomes empty text.
        string s = Token.Replace(text, m => m.Groups[1].Value.ToLowerInvariant() switch
        {
            "recipient" => fields.Recipient ?? "",
            "version" => fields.Version ?? "",
            _ => fields.DateText ?? "",
        });
        // An empty value leaves two spaces where it stood, so "For {recipient} v2" with no
        // recipient becomes "For v2" rather than "For  v2".
        return System.Text.RegularExpressions.Regex.Replace(s, " {2,}", " ").Trim();
    }
}

/// <summary>
/// The burn-in styles for all four overlays.
/// <see cref="Default"/> is the placement used when no style has been chosen.
/// </summary>
public sealed record OverlayStyles(OverlayStyle Identity, OverlayStyle Timecode, OverlayStyle Watermark,
                                   OverlayStyle Provenance)
{
    /// <summary>
    /// Identity and timecode sit in automatic bars; watermark and provenance sit in bottom corners
    /// at reduced opacity.
    /// </summary>
    public static readonly OverlayStyles Default = new(
        new(BurnInAnchor.AutoBarTop, 38, 100),
        new(BurnInAnchor.AutoBarBottom, 49, 100),
        new(BurnInAnchor.BottomRight, 49, 85),
        new(BurnInAnchor.BottomLeft, 30, 80));
}

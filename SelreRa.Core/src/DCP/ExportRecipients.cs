namespace SelreRa.Core.DCP;

/// <summary>
/// Parses the per-recipient list into watermark names:
/// one name per line, trimmed, de-duplicated, order kept. The GUI text box
/// and any config/batch caller share this so what the user sees is exactly
/// what gets watermarked into each copy.
/// </summary>
public static class ExportRecipients
{
    public static IReadOnlyList<string> Parse(string? text)
    {
        var list = new List<string>();
        if (string.IsNullOrWhiteSpace(text)) return list;
        foreach (var raw in text.Split('\n'))
        {
            // Trimming again after removing '\r' also strips spaces that sat before a CRLF line
            // ending, so "Smith \r" becomes "Smith".
            var n = raw.Trim().Trim('\r').Trim();
            if (n.Length == 0) continue;
            // Names differing only in case count as duplicates; the first spelling seen is the one
            // kept.
            if (list.Exists(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase))) continue;
            list.Add(n);
        }
        return list;
    }
}

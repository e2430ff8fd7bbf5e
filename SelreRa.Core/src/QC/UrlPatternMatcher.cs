using System.Text.RegularExpressions;

namespace SelreRa.Core.QC;

/// <summary>
/// Match OCR-recognised text against a configurable set of URL patterns, given
/// as comma-separated regular expressions (case-insensitive). Patterns that do
/// not compile are skipped.
/// </summary>
public sealed class UrlPatternMatcher
{
    private readonly List<Regex> _patterns;

    public UrlPatternMatcher(string commaSeparatedPatterns)
    {
        // Null becomes no patterns. Blank entries are dropped and each entry is trimmed before
        // compiling.
        _patterns = (commaSeparatedPatterns ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p =>
            {
                // A pattern that does not compile becomes null here and is filtered out below, so
                // one bad entry doesn't disable the rest.
                try { return new Regex(p, RegexOptions.Compiled | RegexOptions.IgnoreCase); }
                catch { return null; }
            })
            .Where(r => r != null)
            .Cast<Regex>()
            .ToList();
    }

    /// <summary>Return distinct matched URLs in the supplied text. Dedups
    /// case-insensitively but preserves the original casing of the first match
    /// encountered.</summary>
    public IEnumerable<string> FindMatches(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) yield break;
        // The dedup spans all patterns, so the same text matched by two patterns is returned once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in _patterns)
        {
            foreach (Match m in r.Matches(text))
            {
                if (!m.Success) continue;
                var v = m.Value;
                if (string.IsNullOrEmpty(v)) continue;
                // The method is lazy, so matching happens only as the caller enumerates.
                if (seen.Add(v)) yield return v;
            }
        }
    }
}

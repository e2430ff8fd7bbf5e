using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.DCP;

public static partial class RunStatusSummary
{
    /// <summary>The reason without its "Not applicable:" / "Disabled by
    /// operator:" prefix, so a group of them reads as the reason and not as
    /// the category of it, and sentence-cased.</summary>
    private static string StripPrefix(string? reason)
    {
        var s = (reason ?? "").Trim();
        // Longer prefixes come before their shorter forms, since the first match wins and the loop
        // breaks.
        foreach (var p in new[] { "Not applicable:", "Not applicable", "Turned off for this run", "Disabled by operator", "Skipped by validator:", "Skipped by validator" })
        {
            if (s.StartsWith(p, StringComparison.OrdinalIgnoreCase))
            {
                // For example, "Not applicable: (no audio)" becomes "no audio", which line 279
                // then capitalises.
                s = s.Substring(p.Length).TrimStart(' ', ':', '-', '—', '(').TrimEnd(')');
                break;
            }
        }
        // A reason that is empty or is only a prefix still gets a group label.
        if (s.Length == 0)
            return "no reason given";
        return char.ToUpperInvariant(s[0]) + s.Substring(1);
    }

    // ── Helpers ─────────────────────────────────────────────────────────

    private static List<SummaryTipLine> Lines<T>(IReadOnlyList<T> items,
        Func<T, SummaryTipLine> line)
        => items.Take(MaxLines).Select(line).ToList();

    private static string? MoreText(int count)
        => count <= MaxLines ? null : $"+ {count - MaxLines} more";

    /// <summary>
    /// The result is at most max characters including the ellipsis; for example, 200 characters cut
    /// at 110 gives 109 characters plus "…".
    /// </summary>
    private static string Cut(string? s, int max = MaxLineText)
    {
        var t = (s ?? "").Replace('\n', ' ').Trim();
        return t.Length <= max ? t : t.Substring(0, max - 1).TrimEnd() + "…";
    }

    /// <summary>Up to and including the first full stop that is followed by
    /// a space.</summary>
    private static string FirstSentence(string s)
    {
        // If the text starts with ". " or has none, the whole string is returned.
        var i = s.IndexOf(". ", StringComparison.Ordinal);
        return i <= 0 ? s : s.Substring(0, i + 1);
    }

    private static bool Is(DcpCheckResult r, string severity)
        => string.Equals(r.Severity, severity, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Plural only by adding "s"; for example, 0 gives "0 errors" and 1 gives "1 error".
    /// </summary>
    private static string N(int n, string one)
        => n + " " + one + (n == 1 ? "" : "s");

    /// <summary>Which count's tooltip is being asked for, so one method can
    /// serve all four.</summary>
    public enum Severity { Error, Warning, Info, Note }
}

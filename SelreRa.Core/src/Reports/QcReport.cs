using System.Globalization;
using SelreRa.Core.DCP;

namespace SelreRa.Core.Reports;

/// <summary>
/// One logged event's fingerprint: its check, its class, and its exact span — the join
/// key that matches a review entry back to the event it was about.
/// </summary>
public static class FindingFingerprint
{
    /// <summary>
    /// Check "C1", class "X", 100 to 250 ms gives "C1|X|100|250".
    /// </summary>
    public static string Of(QcEvent e)
    {
        // Invariant culture keeps the millisecond fields formatted alike on every machine, so keys
        // match; a null event yields an empty key.
        return e is null ? "" : string.Create(CultureInfo.InvariantCulture, $"{e.CheckId}|{e.ClassName}|{e.StartMs}|{e.EndMs}");
    }
}

/// <summary>
/// One line of the review note log: number, timecode, severity, category, status, text
/// and author.
/// </summary>
public sealed record QcReviewNoteLine(string Number, string Timecode, string Severity,
    string Category, string Status, string Text, string Author);

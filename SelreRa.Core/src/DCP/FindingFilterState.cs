using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.DCP;

/// <summary>The severity filter in the QC pane's review scope (Slice D: "any real filter needs a state
/// saying 'showing 2 of 14 findings - 12 hidden by the filter'").
///
/// Four sources tell that story, and they drift: the four toggle Content lines, the per-severity
/// counts, the group badge, and the list itself. Keeping them consistent by hand is how
/// "All findings are hidden" ends up fifteen lines above a group that says 14 (it happened).
/// So the filter exists as one immutable value, built in one function from one set of toggles, and
/// every one of those four sources reads from it - the numbers are computed FROM the visible list,
/// they are not maintained alongside it.</summary>
public sealed record FindingFilterState(bool ErrorsOn, bool WarningsOn, bool InfoOn, bool NotesOn,
                                        int Errors, int Warnings, int Info, int Notes)
{
    /// <summary>Nothing to report on yet: all on, every count zero.</summary>
    public static FindingFilterState None { get; } = new(true, true, true, true, 0, 0, 0, 0);

    /// <summary>
    /// Total counts every finding whatever the toggles say; Shown and Hidden split it, so Shown +
    /// Hidden always equals Total.
    /// </summary>
    public int Total => Errors + Warnings + Info + Notes;

    /// <summary>
    /// A toggle only adds its own count; with counts 2/5/0/7 and only errors and warnings on, Shown
    /// is 7.
    /// </summary>
    public int Shown => (ErrorsOn ? Errors : 0) + (WarningsOn ? Warnings : 0) + (InfoOn ? Info : 0) + (NotesOn ? Notes : 0);

    /// <summary>
    /// Never negative, because Shown sums a subset of the same four non-negative counts.
    /// </summary>
    public int Hidden => Total - Shown;

    /// <summary>Some findings exist and the filter is hiding at least one of them.</summary>
    public bool IsFiltered => Hidden > 0;

    /// <summary>The findings are there but the filter shows none of them - the state that, shown
    /// without explanation, reads as "zero results" (the original finding's exact failure).</summary>
    public bool AllHidden => Total > 0 && Shown == 0;

    /// <summary>What is being SHOWN: the toggles that are on, named. "Showing errors only" /
    /// "Showing errors and warnings" / "Showing nothing" - one phrase derived from the four booleans,
    /// so the chips and the Content line cannot disagree about what the filter is showing.</summary>
    public string Showing
    {
        get
        {
            var on = new List<string>(4);
            var off = new List<string>(4);
            (ErrorsOn ? on : off).Add("errors");
            (WarningsOn ? on : off).Add("warnings");
            (InfoOn ? on : off).Add("info");
            (NotesOn ? on : off).Add("notes");
            // The four branches are checked in this order, so three on gives "Hiding notes"
            // instead of a list of three names.
            if (on.Count == 0) return "Showing nothing";
            if (on.Count == 1) return "Showing " + on[0] + " only";
            // With exactly one off, naming the off one is shorter; Sentence relies on this
            // "Hiding" prefix to skip a duplicate hidden clause.
            if (off.Count == 1) return "Hiding " + off[0];
            return "Showing " + string.Join(" and ", on);
        }
    }

    /// <summary>The hidden remainder, named per severity: "2 errors and 5 warnings hidden".</summary>
    public string HiddenText
    {
        get
        {
            var parts = new List<string>(4);
            if (!ErrorsOn   && Errors   > 0) parts.Add(N(Errors, "error"));
            if (!WarningsOn && Warnings > 0) parts.Add(N(Warnings, "warning"));
            // "info" is a mass noun, so it gets no plural: "3 info", not "3 infos".
            if (!InfoOn     && Info     > 0) parts.Add(Info + " info");
            if (!NotesOn    && Notes    > 0) parts.Add(N(Notes, "note"));
            // Empty when nothing is hidden, so callers can test for an empty string.
            return parts.Count == 0 ? "" : JoinAnd(parts) + " hidden";
        }
    }

    /// <summary>The one sentence every source should say, when the filter is hiding anything:
    /// "Showing errors and warnings  ·  12 of 14 findings shown  ·  2 notes hidden".</summary>
    public string Sentence
        => Showing + "  ·  " + Shown + " of " + N(Total, "finding") + " shown" +
           (Showing.StartsWith("Hiding", StringComparison.Ordinal) ? "" : "  ·  " + HiddenText);

    /// <summary>Everything-hidden copy. The old "All findings are hidden" read as "no results" -
    /// it isn't: they are "hidden by the filter", so it names where they went.</summary>
    public string AllHiddenText
        => Total == 1 ? "The only finding is hidden by the filter."
                      : "All " + Total + " findings are hidden by the filter.";

    /// <summary>The compact badge: the bare number when nothing is hidden, "shown / total" when the
    /// filter is hiding some - so a zero there can only mean the job was clean, never mean "hidden".</summary>
    public string Badge => IsFiltered ? Shown + " / " + Total : Total.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Plural adds "s" to anything but exactly one, so zero reads "0 findings".
    /// </summary>
    private static string N(int n, string one) => n + " " + one + (n == 1 ? "" : "s");

    /// <summary>
    /// Oxford-less list: ["a","b","c"] becomes "a, b and c"; one item stands alone. An empty list
    /// would throw here, and HiddenText never passes one.
    /// </summary>
    private static string JoinAnd(List<string> p) => p.Count == 1 ? p[0] : string.Join(", ", p.GetRange(0, p.Count - 1)) + " and " + p[^1];
}

using System.Globalization;
using System.Text.Json.Serialization;

namespace SelreRa.Core.Decut;

/// <summary>
/// The wording of the time map's stretches, written once so every place that shows a
/// stretch names its kind, length and place the same way.
/// </summary>
public static class DecutStretchText
{
    /// <summary>
    /// Below half a second a Match counts as in place: ShiftText returns "" and IsShifted is false,
    /// so the sentence, the context line and the In place / Shifted split all agree on which
    /// stretches moved in time.
    /// </summary>
    public const double ShiftFloorSeconds = 0.5;
    public const string InPlaceLabel = "In place";
    public const string ShiftedLabel = "Shifted";
    public const string ShiftedGlyph = "↔";
    public const string ShiftedTip = "The same picture in both clips and in the same order relative to its neighbors, but at a different time in B, because something before it moved, was cut or was added.";

    /// <summary>
    /// Any kind not listed, Replaced included, falls to "Replaced", so a new enum member is
    /// labelled Replaced until a case is added here and in Glyph and Tip.
    /// </summary>
    public static string Label(DecutStretchKind k)
    {
        switch (k)
        {
            case DecutStretchKind.Match: return "Match";
            case DecutStretchKind.Moved: return "Moved";
            case DecutStretchKind.AOnly: return "A only";
            case DecutStretchKind.BOnly: return "B only";
            default: return "Replaced";
        }
    }

    public static string Glyph(DecutStretchKind k)
    {
        switch (k)
        {
            case DecutStretchKind.Match: return "=";
            case DecutStretchKind.Moved: return "↷";
            case DecutStretchKind.AOnly: return "−";
            case DecutStretchKind.BOnly: return "+";
            default: return "≠";
        }
    }

    public static string Tip(DecutStretchKind k)
    {
        switch (k)
        {
            case DecutStretchKind.Match:
                return "The same picture in both clips, in the same order relative to its neighbors. It can still sit earlier or later in B when something before it changed; the note says by how much.";
            case DecutStretchKind.Moved:
                return "The same picture in both clips, but at a different place in the running order: one stretch, from its place in A to its place in B.";
            case DecutStretchKind.AOnly:
                return "Footage that is in clip A and not in clip B.";
            case DecutStretchKind.BOnly:
                return "Footage that is in clip B and not in clip A.";
            default:
                return "A different picture occupies the same slot in B: the two may differ in length.";
        }
    }

    /// <summary>The plain word for a verdict.</summary>
    public static string SurenessWord(Sureness s) =>
        s == Sureness.Sure ? "Sure" : (s == Sureness.Likely ? "Likely" : "Doubtful");

    /// <summary>
    /// Negative input shows as zero. Under 10 s one decimal ("7.4 s"), under a minute whole seconds
    /// ("42 s"), then m:ss ("185" gives "3:05") and from an hour h:mm:ss ("3725" gives "1:02:05").
    /// </summary>
    public static string Duration(double seconds)
    {
        double s = Math.Max(0.0, seconds);
        if (s < 10.0) return s.ToString("0.0", CultureInfo.InvariantCulture) + " s";
        if (s < 60.0) return Math.Round(s).ToString("0", CultureInfo.InvariantCulture) + " s";
        long t = (long)Math.Round(s);
        return t < 3600 ? $"{t / 60}:{t % 60:00}" : $"{t / 3600}:{t / 60 % 60:00}:{t % 60:00}";
    }

    /// <summary>
    /// "3 s later in B", "12 s earlier in B", or "" when nothing moved by at least half a
    /// second. The tolerance keeps rounding near zero from producing "0 s later in B".
    /// </summary>
    public static string ShiftText(double? shiftSeconds)
    {
        if (shiftSeconds is not double s || Math.Abs(s) < ShiftFloorSeconds) return "";
        double outSec = Math.Abs(s);
        // Minutes truncate but seconds under a minute round, so 59.6 shows "60 s later in B" while
        // 60.4 shows "1:00".
        string d = (outSec >= 60.0 ? $"{(int)(outSec / 60)}:{(int)(outSec % 60):00}" : $"{Math.Round(outSec):0} s")
                 + (s < 0.0 ? " earlier" : " later") + " in B";
        return d;
    }

    public static bool IsShifted(DecutStretch s) =>
        s.Kind == DecutStretchKind.Match && s.ShiftSeconds is double sec && Math.Abs(sec) >= ShiftFloorSeconds;

    public static string ShiftNote(DecutStretch s)
    {
        string d = ShiftText(s.ShiftSeconds);
        // Only a Match stretch gets the "Shifted " prefix; other kinds carrying a shift show the
        // bare distance.
        return d.Length == 0 ? "" : (s.Kind == DecutStretchKind.Match ? "Shifted " + d : d);
    }

    /// <summary>
    /// The plain-English sentence for one stretch: what it is, where it is in each clip, and
    /// (for a Moved stretch) what it moved past. <paramref name="number"/> is the stretch's
    /// number; <paramref name="numberOf"/> gives the number of another stretch by its id.
    /// <paramref name="aText"/> / <paramref name="bText"/> format a range in clip A / clip B.
    /// </summary>
    public static string Sentence(DecutStretch s, int number, Func<string, int> numberOf,
                                  Func<FrameRange, string> aText, Func<FrameRange, string> bText)
    {
        string? aWhere = s.A is { } ar ? "A " + aText(ar) : null;
        string? bWhere = s.B is { } br ? "B " + bText(br) : null;
        string shift = ShiftText(s.ShiftSeconds);

        switch (s.Kind)
        {
            case DecutStretchKind.Match:
                return $"#{number} Match: {aWhere} are the same picture as {bWhere}."
                       + (shift.Length > 0 ? " It sits " + shift + " because of what changed before it." : "");

            case DecutStretchKind.Moved:
            {
                // PassedOver holds stretch ids, and numberOf turns each into its displayed number,
                // so the sentence follows the list's numbering rather than the ids.
                string passed = s.PassedOver.Count == 0
                    ? "" : " It moved past " + string.Join(" and ", s.PassedOver.Select(id => "#" + numberOf(id).ToString())) + ".";
                return $"#{number} Moved: {aWhere} (the old place) are the same picture as {bWhere} (the new place)." + passed;
            }

            case DecutStretchKind.AOnly:
                return $"#{number} A only: {aWhere} are in clip A and not in clip B."
                       + (s.Tags.HasFlag(StretchTags.Trim) ? " It is a trimmed edge." : "");

            case DecutStretchKind.BOnly:
                return $"#{number} B only: {bWhere} are in clip B and not in clip A."
                       + (s.Tags.HasFlag(StretchTags.Repeat) ? " It repeats footage already used elsewhere in B." : "")
                       + (s.Tags.HasFlag(StretchTags.Trim) ? " It is an extra edge." : "");

            default:
                return $"#{number} Replaced: {aWhere} and {bWhere} are in the same slot but show different pictures.";
        }
    }

    // ------------------------------------------------------------------ share-card text

    /// <summary>
    /// The accounting line, one entry per kind with a nonzero share.
    /// </summary>
    public static string ShareLine(DecutClipAccounting c)
    {
        // Kinds are listed in enum declaration order; a kind with no entry counts as zero.
        var parts = Enum.GetValues<DecutStretchKind>()
            .Where(k => c.PercentByKind.GetValueOrDefault(k) > 0)
            .Select(k => c.PercentByKind[k].ToString("0.0", CultureInfo.InvariantCulture) + "% " + Label(k))
            .ToList();
        return parts.Count == 0 ? "nothing to compare" : string.Join(", ", parts);
    }

    /// <summary>
    /// The accounting line with the Match kind split by whether the stretch sits at the same
    /// time in both clips: "51.3% In place, 31.7% Shifted, 6.7% B only". When nothing is
    /// shifted the Match share is shown as a single entry.
    /// </summary>
    public static string ShareLine(DecutClipAccounting c, IReadOnlyList<DecutStretch> stretches, bool isA)
    {
        var (splitPct, shiftedPct, _, _) = MatchSplit(c, stretches, isA);
        double matchPct = c.PercentByKind.GetValueOrDefault(DecutStretchKind.Match);

        var parts = new List<string>();
        // With no shifted frames, the whole Match share shows under "Match" instead of "In place",
        // so a run without shifts reads the same as the plain ShareLine.
        if (shiftedPct <= 0)
        {
            Add(matchPct, Label(DecutStretchKind.Match));
        }
        else
        {
            Add(splitPct, InPlaceLabel);
            Add(shiftedPct, ShiftedLabel);
        }
        foreach (var k in Enum.GetValues<DecutStretchKind>())
        {
            if (k == DecutStretchKind.Match) continue;
            Add(c.PercentByKind.GetValueOrDefault(k), Label(k));
        }
        return parts.Count == 0 ? "nothing to compare" : string.Join(", ", parts);

        void Add(double pct, string label)
        {
            if (pct > 0) parts.Add(pct.ToString("0.0", CultureInfo.InvariantCulture) + "% " + label);
        }
    }

    /// <summary>
    /// The Match percentage split by whether the match sits at the same time in both clips,
    /// in proportion to the frames of the shifted Match stretches on the chosen side.
    /// </summary>
    public static (double SplitPct, double ShiftedPct, long FramesA, long FramesShifted) MatchSplit(
        DecutClipAccounting c, IReadOnlyList<DecutStretch> stretches, bool isA)
    {
        long framesA = 0, framesShifted = 0;
        foreach (var s in stretches)
        {
            if (s.Kind != DecutStretchKind.Match) continue;
            // Only stretches with a range on the chosen side count, so a Match with no range there
            // adds nothing to either total.
            if ((isA ? s.A : s.B) is not { } r) continue;
            framesA += r.Length;
            if (IsShifted(s)) framesShifted += r.Length;
        }
        double pct = c.PercentByKind.GetValueOrDefault(DecutStretchKind.Match);
        // The shifted share is rounded first and the in-place share taken as the rest, so both
        // parts add back to the Match percentage: 83.0% with 38 of 100 frames shifted gives 31.5%
        // and 51.5%. No Match frames means no shifted share and no division by zero.
        double shiftedPct = framesA <= 0 ? 0 : Math.Round(pct * framesShifted / framesA, 1);
        return (Math.Round(pct - shiftedPct, 1), shiftedPct, framesA - framesShifted, framesShifted);
    }

    /// <summary>
    /// The running-time statement: "B is 3:12 shorter than A", "B is 50 s longer than A",
    /// "B is the same length as A".
    /// </summary>
    public static string NetText(double netSeconds)
    {
        double a = Math.Abs(netSeconds);
        // Uses the same half-second floor as ShiftText, so tiny differences read as the same
        // length.
        if (a < 0.5) return "B is the same length as A";
        string d = a >= 60.0 ? $"{(int)(a / 60)}:{(int)(a % 60):00}" : $"{Math.Round(a):0} s";
        return "B is " + d + (netSeconds > 0.0 ? " longer" : " shorter") + " than A";
    }

    /// <summary>
    /// True for a run whose only differences are order: at least one stretch Moved, and no
    /// stretch Replaced, A only or B only.
    /// </summary>
    public static bool IsReorderOnly(IReadOnlyList<DecutStretch> s)
        => s.Any(x => x.Kind == DecutStretchKind.Moved)
           && !s.Any(x => x.Kind is DecutStretchKind.Replaced or DecutStretchKind.AOnly or DecutStretchKind.BOnly);

    /// <summary>
    /// The card's reorder headline and body for a run with moved stretches and no replaced
    /// ones, or null otherwise. When exactly one stretch moved past exactly one Match
    /// stretch, the body names the two swapped stretches by length; <paramref name="fpsA"/>
    /// converts their frame counts to readable times.
    /// </summary>
    public static (string Headline, string Body)? ReorderHeadline(IReadOnlyList<DecutStretch> s, double fpsA = 0)
    {
        int moves = s.Count(x => x.Kind == DecutStretchKind.Moved);
        // A only and B only stretches do not block the headline; they only change the lead from
        // "Every frame" to "Nearly every frame".
        if (moves == 0 || s.Any(x => x.Kind == DecutStretchKind.Replaced)) return null;
        bool only = IsReorderOnly(s);
        string lead = only ? "Every frame is in both clips" : "Nearly every frame is in both clips";

        if (only && moves == 1)
        {
            var intact = s.First(x => x.Kind == DecutStretchKind.Moved);
            if (intact.PassedOver.Count == 1)
            {
                var svRef = s.FirstOrDefault(x => x.Id == intact.PassedOver[0]);
                if (svRef != null && svRef.Kind == DecutStretchKind.Match && svRef.A is { } p && intact.A is { } m)
                {
                    // Order is decided by where the two stretches start in A, the moved one
                    // against the one it passed.
                    bool movedFirst = m.In < p.In;
                    // Without a frame rate the lengths cannot be turned into times, so the body
                    // leaves them out.
                    if (fpsA <= 0)
                        return ("SAME FOOTAGE, REORDERED",
                                lead + ", but two neighboring stretches have swapped places.");
                    string a = Duration(m.Length / fpsA), b = Duration(p.Length / fpsA);
                    return ("SAME FOOTAGE, REORDERED", movedFirst
                        ? $"{lead}, but two stretches have swapped places: {a} that comes before {b} in A comes after it in B."
                        : $"{lead}, but two stretches have swapped places: {a} that comes after {b} in A comes before it in B.");
                }
            }
        }

        int shifted = s.Count(IsShifted);

        string moveWord = moves == 1 ? "one stretch moved" : $"{moves} stretches moved";
        // Shifted counts only Match stretches shifted by at least half a second, the same test as
        // the share split.
        string shiftPart = shifted switch { 0 => "", 1 => only ? ", and one other shifted as a result" : ", and one other sits at a different time", _ => only ? $", and {shifted} others shifted as a result" : $", and {shifted} others sit at a different time" };
        return ("SAME FOOTAGE, REORDERED",
                $"{lead}, but the running order differs: {moveWord}{shiftPart}.");
    }
}

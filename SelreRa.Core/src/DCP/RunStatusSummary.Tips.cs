/*
 * Builds the tooltips behind each status-bar segment that Build assembles: one for each severity
 * count, the run itself, the verdict, the check runs, each kind of skipped check and the
 * turned-off categories. Each tooltip is a SummaryTip made of a tag, a short reading sentence, a
 * list of lines and, where there are more, a "+ N more" text. The list uses the shared Lines,
 * MoreText and Cut helpers, so it is capped at MaxLines rows and each text is cut to fit. CountTip
 * is public so the four severity segments can share it; the rest are private to the class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SelreRa.Core.DCP;

public static partial class RunStatusSummary
{
    // ── The explanations ────────────────────────────────────────────────
    //
    // One sentence under every coloured phrase, of what it counts, what is
    // in that count, and what to do about it.

    /// <summary>What each count means: what is in it, whether that matters,
    /// and what to do about it.</summary>
    public static SummaryTip CountTip(Severity sev, int count,
        IReadOnlyList<DcpCheckResult> findings, string? hint = null)
    {
        // Note, and any other value past Info, falls to the notes wording in all three switches.
        var tag = sev switch
        {
            Severity.Error => "ERRORS",
            Severity.Warning => "WARNINGS",
            Severity.Info => "INFO",
            _ => "NOTES",
        };

        // The sentence uses the caller's count, which may come from the engine's summary, while
        // the lines come from the findings list. N pluralises, so count 1 gives "1 error" and 3
        // gives "3 errors"; Info keeps the bare count, as in "3 info".
        var read = sev switch
        {
            Severity.Error when count == 0 =>
                "No errors: nothing found that stops the package playing or ingesting.",
            Severity.Error =>
                $"{N(count, "error")}: problems that can stop the package playing or ingesting. Fix before delivery.",
            Severity.Warning when count == 0 => "No warnings.",
            Severity.Warning =>
                $"{N(count, "warning")}: worth checking before delivery; the package may still play.",
            Severity.Info when count == 0 => "No info findings.",
            Severity.Info =>
                $"{count} info: minor points worth knowing. None of them stops playback.",
            _ when count == 0 => "No notes.",
            _ =>
                $"{N(count, "note")}: facts about the package. They report nothing wrong.",
        };

        var show = sev switch
        {
            Severity.Error => "errors",
            Severity.Warning => "warnings",
            Severity.Info => "info findings",
            _ => "notes",
        };

        // With 8 findings, five lines are shown and MoreText gives "+ 3 more". A caller's hint
        // always wins; otherwise the click hint appears only when count is above zero.
        return new SummaryTip(tag, read,
            Lines(findings, f => new SummaryTipLine(
                f.CheckName, Cut(f.Description, MaxLineText), Code: true)),
            MoreText(findings.Count),
            Hint: hint ?? (count > 0 ? $"Click to show only {show} on RESULTS." : null));
    }

    /// <summary>What the run was: the package, when it finished, how long it
    /// took, what it checked and with which engine.</summary>
    private static SummaryTip RunTip(DcpCheckReport report, RunSummaryContext ctx)
    {
        var lines = new List<SummaryTipLine>();

        // Trailing separators are trimmed first, because GetFileName of a path that ends in a
        // slash returns an empty string; "/dcp/Feature/" becomes "Feature". An empty or null path
        // adds no Package line.
        var folder = Path.GetFileName((report.FolderPath ?? "").TrimEnd('/', '\\'));
        if (folder.Length > 0)
            lines.Add(new SummaryTipLine("Package", folder));

        // A default CompletedAt is treated as unset, and the line is left out.
        if (report.CompletedAt != default)
            lines.Add(new SummaryTipLine("Finished",
                report.CompletedAt.ToLocalTime().ToString("d MMM yyyy, HH:mm", CultureInfo.InvariantCulture)));

        if (ctx.Duration is { } took)
            lines.Add(new SummaryTipLine("Took", RunProgressModel.FormatDuration(took.TotalSeconds)));

        var off = ctx.CategoriesOff ?? Array.Empty<string>();
        // With no category turned off, this reads "every category" whatever the total; with 12 in
        // total and 2 off, it reads "10 of 12 categories".
        lines.Add(new SummaryTipLine("Checks",
            off.Count == 0
                ? "every category"
                : $"{ctx.CategoriesTotal - off.Count} of {ctx.CategoriesTotal} categories"));

        if (!string.IsNullOrEmpty(ctx.EngineVersion))
            lines.Add(new SummaryTipLine("Engine", "ClairMeta " + ctx.EngineVersion));

        return new SummaryTip("RUN",
            "The validation finished and its results are on RESULTS.", lines);
    }

    private static SummaryTip VerdictTip(RunVerdict v)
    {
        // The row for the current verdict is dropped, so the list shows only the other verdicts.
        var rows = new[]
        {
            (RunVerdictKind.Pass, "PASS", "no errors, and everything that applied was checked"),
            (RunVerdictKind.Errors, "ERRORS", "at least one error; fix before delivery"),
            (RunVerdictKind.Incomplete, "INCOMPLETE", "something that applied could not be checked; not a pass"),
            (RunVerdictKind.NotValidated, "NOT VALIDATED", "nothing was checked"),
            (RunVerdictKind.RunFailed, "RUN FAILED", "the run itself failed; results are incomplete"),
        }.Where(a => a.Item1 != v.Kind).Select(a => new SummaryTipLine(a.Item2, a.Item3)).ToList();

        // The partial pass is listed unless it is the verdict itself.
        if (v.Kind != RunVerdictKind.Pass || !v.IsPartial)
            rows.Insert(1, new SummaryTipLine("PARTIAL PASS", "no errors, but some checks were turned off"));

        // The Insert above puts PARTIAL PASS after PASS, or after ERRORS when a plain pass has
        // removed the PASS row; there are always four or five rows, so index 1 exists.
        return new SummaryTip("VERDICT", v.HeadlineFor(VerdictSurface.App), rows,
            Hint: "Click to show every finding on RESULTS.");
    }

    /// <summary>
    /// The failing check names are sorted ordinally, so the tooltip lists them in the same order on
    /// every run.
    /// </summary>
    private static SummaryTip RunsTip(DcpCheckReport report)
    {
        // Checks whose runs reported something, by name.
        var failing = (report.PerCheck ?? new Dictionary<string, DcpPerCheckRecord>())
            .Where(kv => string.Equals(kv.Value.Status, "fail", StringComparison.OrdinalIgnoreCase))
            .Select(kv => kv.Key)
            .OrderBy(k => k, StringComparer.Ordinal)
            .ToList();

        // The failed count comes from the totals and is floored at zero, so it can differ from the
        // number of names in failing.
        var failed = Math.Max(0, report.TotalChecks - report.PassedChecks);
        var what = failed == 0 ? "Every run passed." : $"{N(failed, "run")} reported findings.";

        return new SummaryTip("CHECK RUNS",
            "A check run is one check on one file, reel or composition, so one check can run several times. " +
            what,
            Lines(failing, k => new SummaryTipLine(k, "reported findings", Code: true)),
            MoreText(failing.Count),
            Hint: "Click to show every finding on RESULTS.");
    }

    /// <summary>The skipped checks of one kind, grouped by reason, the most
    /// common reason first.</summary>
    private static SummaryTip SkipTip(SkipClass cls, int count,
        IReadOnlyList<DcpSkippedCheck> skipped)
    {
        // Grouping on the stripped reason merges "Not applicable: no subtitles" with "no
        // subtitles". Three skips with reason A and one with B give "3 checks" for A first; equal
        // counts are ordered by their text.
        var groups = skipped
            .Where(s => SkipClassifier.Classify(s.Reason) == cls)
            .GroupBy(s => StripPrefix(s.Reason))
            .Select(g => (line: g.Key, n: g.Count()))
            .OrderByDescending(g => g.n)
            .ThenBy(g => g.line, StringComparer.Ordinal)
            .ToList();

        var (tag, read) = cls switch
        {
            SkipClass.NotApplicable => ("NOT APPLICABLE",
                $"{N(count, "check")} did not apply: the package has nothing for them to check. Not a gap in the validation."),
            SkipClass.DisabledByOperator => ("DISABLED",
                $"{N(count, "check")} turned off for this run. They were not checked."),
            _ => ("COULD NOT RUN",
                $"{N(count, "check")} applied but could not run. What they cover was not checked."),
        };

        // MoreText counts reason groups, not checks. Each reason is cut to its first sentence,
        // then to MaxReasonText characters.
        return new SummaryTip(tag, read,
            Lines(groups, g => new SummaryTipLine(N(g.n, "check"), Cut(FirstSentence(g.line), MaxReasonText))),
            MoreText(groups.Count),
            Hint: "Click to see each check and its reason on VALIDATION.");
    }

    /// <summary>
    /// The lines have empty labels; Build calls this only when CategoriesTotal is above zero.
    /// </summary>
    private static SummaryTip CategoriesTip(int run, int total, IReadOnlyList<string> off)
        => new("CATEGORIES",
            $"{run} of {total} check categories ran. Turned off:",
            Lines(off, c => new SummaryTipLine("", c)),
            MoreText(off.Count),
            Hint: "Click to change the categories on VALIDATION.");
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.DCP;

public static partial class RunStatusSummary
{
    /// <summary>
    /// Sits between segments when they are joined into one line of text, and Join is the only user.
    /// </summary>
    public const string Separator = "  ·  ";
    public const int MaxLines = 5;
    public const int MaxLineText = 110;
    public const int MaxReasonText = 170;

    public static string Join(IEnumerable<StatusSegment> segments)
        => string.Join(Separator, segments.Select(s => s.Text));

    /// <summary>
    /// Builds the status line segments in display order. isNote is called twice per non-error,
    /// non-warning result, so it has to give the same answer each time.
    /// </summary>
    public static IReadOnlyList<StatusSegment> Build(DcpCheckReport report,
        RunVerdict verdict, RunSummaryContext ctx,
        Func<DcpCheckResult, bool> isNote)
    {
        var results = report.Results ?? new List<DcpCheckResult>();
        var errorList = results.Where(r => Is(r, "error")).ToList();
        var warningList = results.Where(r => Is(r, "warning")).ToList();
        // Any severity other than error or warning, including a missing one, lands here, so every
        // result counts once.
        var info = results.Where(r => !Is(r, "error") && !Is(r, "warning")).ToList();
        var noteList = info.Where(isNote).ToList();
        var infoList = info.Where(r => !isNote(r)).ToList();

        // The counts come from the engine's summary when there is one; the
        // lists are a fallback for a run that did not reach its summary.
        var errors = report.Counts?.Error ?? errorList.Count;
        // The counts and the lists can disagree; the tooltip shows the count but lists only what
        // the lists hold.
        var warnings = report.Counts?.Warning ?? warningList.Count;

        var segments = new List<StatusSegment>
        {
            new("Validation complete", RunTip(report, ctx), StatusSegmentAction.None),
            new(verdict.Badge, VerdictTip(verdict), StatusSegmentAction.ShowResults),

            // These open RESULTS filtered to their own severity, and
            // their tooltips say that.
            new(N(errors, "error"), CountTip(Severity.Error, errors, errorList), StatusSegmentAction.ShowErrors),
            new(N(warnings, "warning"), CountTip(Severity.Warning, warnings, warningList), StatusSegmentAction.ShowWarnings),
            new($"{infoList.Count} info", CountTip(Severity.Info, infoList.Count, infoList), StatusSegmentAction.ShowInfo),
        };
        // The notes segment appears only when there are notes, while the info segment always
        // appears, even at zero.
        if (noteList.Count > 0)
            segments.Add(new(N(noteList.Count, "note"), CountTip(Severity.Note, noteList.Count, noteList), StatusSegmentAction.ShowNotes));

        // A check run is one check on one file, reel or composition, so one
        // check can run as many times as the package has files of the kinds
        // it covers: "check runs", with what they are counted against named in full.
        segments.Add(new($"{report.PassedChecks} of {report.TotalChecks} check runs passed",
            RunsTip(report), StatusSegmentAction.ShowResults));

        // Each skip says why, and the reasons are sorted so an operator
        // can tell "you turned this off" from "this does not apply to your
        // package" from "it could not run".
        var disabled = report.SkippedChecks ?? new List<DcpSkippedCheck>();
        // Tally and SkipTip both classify the same reasons, so each count matches the groups
        // listed under it.
        var tally = SkipClassifier.Tally(disabled, s => s.Reason);
        if (tally.Disabled > 0)
            segments.Add(new($"{tally.Disabled} disabled",
                SkipTip(SkipClass.DisabledByOperator, tally.Disabled, disabled),
                StatusSegmentAction.ShowReasons));
        if (tally.NotApplicable > 0)
            segments.Add(new($"{tally.NotApplicable} not applicable",
                SkipTip(SkipClass.NotApplicable, tally.NotApplicable, disabled),
                StatusSegmentAction.ShowReasons));
        if (tally.DidNotRun > 0)
            segments.Add(new($"{tally.DidNotRun} could not run",
                SkipTip(SkipClass.DidNotRun, tally.DidNotRun, disabled),
                StatusSegmentAction.ShowReasons));

        var off = ctx.CategoriesOff ?? Array.Empty<string>();
        // With no category total known the segment is left out, rather than showing "0 of 0".
        if (ctx.CategoriesTotal > 0)
        {
            // For example, 12 categories with 3 turned off gives "9 of 12 categories run".
            var run = ctx.CategoriesTotal - off.Count;
            segments.Add(new($"{run} of {ctx.CategoriesTotal} categories run",
                CategoriesTip(run, ctx.CategoriesTotal, off),
                StatusSegmentAction.ShowChecks));
        }
        return segments;
    }
}

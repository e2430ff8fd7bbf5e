/*
 * Turns a checker report into one run verdict and one row of facts per check, and words that
 * verdict for badges, reports and headlines. ComputeVerdict picks the kind in a fixed order: a
 * missing report or failed dependencies means RunFailed, no checks and no results means
 * NotValidated, any error means Errors, any skip classed as DidNotRun means Incomplete, and
 * otherwise Pass. Operator-disabled skips and the caller's disabled counts make a Pass partial.
 * ClassifyChecks walks the skipped list, then the per-check ledger, then the results, and keeps
 * the first row per check name.
 */
namespace SelreRa.Core.DCP;

/// <summary>
/// One run's verdict: its kind, the counts it rests on, what was turned off, and what applied
/// but could not be checked. A pass with anything turned off is a partial pass.
/// </summary>
public sealed record RunVerdict(
    RunVerdictKind Kind,
    int Errors = 0,
    int Warnings = 0,
    int Info = 0,
    int GapCount = 0,
    IReadOnlyList<string>? GapNotes = null,
    int DisabledCategories = 0,
    int DisabledChecks = 0,
    bool HashCheckOff = false,
    string? Reason = null)
{
    /// <summary>
    /// NotRun falls through every Badge and Headline case, so it reads as an empty badge and "No
    /// verdict yet.".
    /// </summary>
    public static RunVerdict NotRun { get; } = new(RunVerdictKind.NotRun);
    /// <summary>
    /// Carries no Reason; ComputeVerdict copies it with the dependency error when it has one.
    /// </summary>
    public static RunVerdict Failed { get; } = new(RunVerdictKind.RunFailed);

    /// <summary>
    /// Only a Pass can be partial; a run with errors stays Errors whatever was turned off.
    /// </summary>
    public bool IsPartial => Kind == RunVerdictKind.Pass && (DisabledCategories > 0 || DisabledChecks > 0 || HashCheckOff);

    /// <summary>The app's short word for the verdict; empty before any run.</summary>
    public string Badge => Kind switch
    {
        RunVerdictKind.Pass => IsPartial ? "PARTIAL PASS" : "PASS",
        RunVerdictKind.Errors => "ERRORS",
        RunVerdictKind.Incomplete => "INCOMPLETE",
        RunVerdictKind.NotValidated => "NOT VALIDATED",
        RunVerdictKind.RunFailed => "RUN FAILED",
        _ => "",
    };

    /// <summary>The report's word for the verdict; empty before any run.</summary>
    public string ReportWord => Kind == RunVerdictKind.Errors ? "FAIL" : Badge;

    /// <summary>What was turned off, when anything was.</summary>
    public string? PartialNote
    {
        get
        {
            // Null rather than empty when nothing was turned off.
            if (!IsPartial) return null;
            var parts = new List<string>(3);
            if (DisabledCategories > 0) parts.Add(Count(DisabledCategories, "category", "categories") + " turned off");
            if (DisabledChecks > 0) parts.Add(Count(DisabledChecks, "check", "checks") + " turned off");
            if (HashCheckOff) parts.Add("asset hashes not verified");
            // With one category off and the hash check off this gives "1 category turned off,
            // asset hashes not verified".
            return string.Join(", ", parts);
        }
    }

    /// <summary>The verdict in a sentence, with the counts it rests on.</summary>
    public string Headline => Kind switch
    {
        RunVerdictKind.Pass or RunVerdictKind.Errors => Tally(),
        RunVerdictKind.Incomplete => Count(GapCount, "applicable check", "applicable checks") + " could not run · " + Tally(),
        RunVerdictKind.NotValidated => "Nothing was validated.",
        RunVerdictKind.RunFailed => Reason is { Length: > 0 } r ? "The validation did not complete: " + r : "The validation did not complete.",
        _ => "No verdict yet.",
    };

    public string HeadlineFor(VerdictSurface surface)
    {
        // Only the report surface swaps ERRORS for FAIL; every other kind uses the same word on
        // both surfaces.
        var word = surface == VerdictSurface.Report ? ReportWord : Badge;
        // An empty word leaves the headline alone; an Errors verdict with 2 errors, 1 warning and
        // 0 info gives "FAIL — 2 errors · 1 warning · 0 info" on the report.
        return word.Length == 0 ? Headline : word + " — " + Headline;
    }

    /// <summary>
    /// Info takes no plural, so 3 reads "3 info".
    /// </summary>
    private string Tally() =>
        Count(Errors, "error", "errors") + " · " + Count(Warnings, "warning", "warnings") + " · " + Info + " info";

    /// <summary>
    /// Only exactly one takes the singular, so zero reads "0 errors".
    /// </summary>
    private static string Count(int n, string one, string many) => n + " " + (n == 1 ? one : many);
}

/// <summary>The facts behind one check's row: how it ran, its findings, its time and coverage.</summary>
public sealed record CheckRowFacts(
    string Name,
    string CategoryKey,
    CheckRowStatus Status,
    string? SkipReason,
    double Elapsed,
    int FindingCount,
    string? Coverage,
    string? EngineWorst);

/// <summary>Projects a checker report onto the verdict and the per-check rows.</summary>
public static class DcpRunProjection
{
    public static RunVerdict ComputeVerdict(DcpCheckReport? report, int disabledCategories, int disabledChecks)
    {
        // A missing report counts as a failed run, not as one that never ran.
        if (report is null) return RunVerdict.Failed;
        // Compared with false so that a report that leaves the dependency flag unset is not failed
        // for it.
        if (report.DependenciesOk == false)
            return RunVerdict.Failed with { Reason = report.DependencyError };

        var skipped = report.SkippedChecks ?? new List<DcpSkippedCheck>();
        var gaps = skipped.Where(s => SkipClassifier.Classify(s.Reason) == SkipClass.DidNotRun)
            .Select(s => s.CheckName + ": " + s.Reason).ToList();
        var operatorOff = skipped.Count(s => SkipClassifier.Classify(s.Reason) == SkipClass.DisabledByOperator);
        // The hash check counts as off only when the operator disabled it, not when it could not
        // run.
        var hashOff = skipped.Any(s => s.CheckName == ReportAssets.HashCheck
                                       && SkipClassifier.Classify(s.Reason) == SkipClass.DisabledByOperator);

        // The engine's own counts win; they are rebuilt from the results only when the report has
        // none.
        var c = report.Counts ?? DcpCheckerProcess.DeriveCounts(report.Results ?? new List<DcpCheckResult>());
        // Errors outrank gaps, so a run with both errors and checks that could not run is Errors,
        // not Incomplete.
        var kind = report.TotalChecks == 0 && (report.Results?.Count ?? 0) == 0 ? RunVerdictKind.NotValidated
            : c.Error > 0 ? RunVerdictKind.Errors
            : gaps.Count > 0 ? RunVerdictKind.Incomplete
            : RunVerdictKind.Pass;

        // Takes the larger of the caller's count and the operator skips in the report, not their
        // sum.
        return new RunVerdict(kind, c.Error, c.Warning, c.Info, gaps.Count, gaps,
            disabledCategories, Math.Max(disabledChecks, operatorOff), hashOff);
    }

    /// <summary>
    /// One fact per check the engine reported, run or withheld. A finding under a name the
    /// ledger does not list reads as an orphan.
    /// </summary>
    public static IReadOnlyList<CheckRowFacts> ClassifyChecks(DcpCheckReport report, Func<string, string> categoryKeyOf)
    {
        var results = report.Results ?? new List<DcpCheckResult>();
        var facts = new List<CheckRowFacts>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // A category key given in the data wins over the lookup by name.
        string Key(string name, string? given) => !string.IsNullOrEmpty(given) ? given : categoryKeyOf(name);

        // Skipped entries go first, so a check both skipped and in the ledger shows as skipped.
        foreach (var s in report.SkippedChecks ?? new List<DcpSkippedCheck>())
        {
            if (!seen.Add(s.CheckName)) continue;
            // RanFor "3" with AppliesTo "5 reels" gives "ran for 3 of 5 reels"; no RanFor gives no
            // coverage.
            var coverage = s.RanFor is { Length: > 0 } ran ? "ran for " + ran + (s.AppliesTo.Length > 0 ? " of " + s.AppliesTo : "") : null;
            facts.Add(new CheckRowFacts(s.CheckName, Key(s.CheckName, s.CategoryKey), CheckRowStatus.Skipped,
                s.Reason, report.PerCheck?.GetValueOrDefault(s.CheckName)?.Elapsed ?? 0, 0, coverage, null));
        }
        foreach (var (name, rec) in report.PerCheck ?? new Dictionary<string, DcpPerCheckRecord>())
        {
            if (!seen.Add(name)) continue;
            var mine = results.Where(r => r.CheckName == name).ToList();
            // Any ledger status other than pass or fail becomes a skipped row, with the raw status
            // as its reason.
            var status = string.Equals(rec.Status, "pass", StringComparison.OrdinalIgnoreCase) ? CheckRowStatus.Pass
                : string.Equals(rec.Status, "fail", StringComparison.OrdinalIgnoreCase) ? CheckRowStatus.Fail
                : CheckRowStatus.Skipped;
            facts.Add(new CheckRowFacts(name, Key(name, mine.FirstOrDefault()?.CategoryKey), status,
                status == CheckRowStatus.Skipped ? rec.Status : null, rec.Elapsed, mine.Count, null, rec.Worst));
        }
        // Results whose name neither list held become orphan rows with no elapsed time.
        foreach (var g in results.GroupBy(r => r.CheckName))
        {
            if (!seen.Add(g.Key)) continue;
            facts.Add(new CheckRowFacts(g.Key, Key(g.Key, g.First().CategoryKey), CheckRowStatus.Orphan,
                null, 0, g.Count(), null, null));
        }
        return facts;
    }
}

namespace SelreRa.Core.QC;

/// <summary>
/// One group's state, all readings in one thing so the dot rail, the page and the hover
/// cannot disagree about it.
/// </summary>
/// <param name="Health">Ran-and-held, ran-and-found, stopped early, or contributed nothing at all.</param>
/// <param name="Run">Which layer was off, to say why a skipped group skipped.</param>
/// <param name="Count">Findings in the sidecar; 0 unless <see cref="Health"/> is Findings or Failed.</param>
/// <param name="Worst">The worst finding's severity; null unless <see cref="Health"/> is Findings or Failed.</param>
/// <param name="Stale">True after a settings change the loaded report has not been re-scanned
/// against. A property of a reading, not of the source, so it lives here.</param>
public sealed record GroupStatus(
    GroupHealth Health, GroupRunInfo Run, int Count, QcSeverity? Worst, bool Stale)
{
    /// <summary>The resource token key of the group's dot.</summary>
    /// <remarks>Strings rather than View types, so Core keeps no UI dependency and the one mapping
    /// is both the rail's and the summary's.</remarks>
    public string DotTokenKey => Health switch
    {
        GroupHealth.Findings => Worst is { } s ? QcSeverityMap.ColorKey(s) + "Brush" : "Raldenix.TextMutedBrush",
        GroupHealth.Clean => "Raldenix.OkBrush",
        GroupHealth.Failed => "Raldenix.ErrorBrush",
        _ => "Raldenix.TextMutedBrush",
    };

    /// <summary>The dot's status word, where colour is redundant (chips, badges).
    /// <c>Failed</c> gets its own wording: a stopped check is neither clean nor a finding.</summary>
    public string Word => Health switch
    {
        GroupHealth.Skipped => Run.Label,
        GroupHealth.NotRun => "Not run",
        GroupHealth.Clean => "Clean",
        GroupHealth.Failed => "Stopped early",
        _ => "",
    };

    /// <summary>The page's state sentence and a chip's full tooltip — one place to say what a
    /// count is a count of. <c>Failed</c> leads with the fact that the check stopped and
    /// only then with any partial count: a non-zero count alongside a failure is findings up to
    /// the point of failure, not the headline that says whether this session is safe.</summary>
    public string Sentence => Health switch
    {
        GroupHealth.Skipped => Run.Sentence,
        GroupHealth.NotRun => "Not run yet.",
        GroupHealth.Clean => "These checks ran and found nothing." +
            (Stale ? " The settings changed after this run, so run again to be sure." : ""),
        GroupHealth.Failed =>
            "A check in this group stopped before it finished, so its result is incomplete and is " +
            "not a clean result." +
            (Count > 0 ? " What it found before stopping: " + Count + (Count == 1 ? " finding" : " findings") + "." : ""),
        _ => Count + (Count == 1 ? " finding" : " findings") + ", worst " + Worst + "." +
            (Stale ? " The settings changed after this run." : ""),
    };

    /// <param name="failed">A check stopped — <see cref="GroupHealth.Failed"/>. Defaults
    /// to false.</param>
    public static GroupStatus Compute(GroupRunInfo run, bool hasRun, int count, QcSeverity? worst, bool stale, bool failed = false)
    {
        // A notable run state overrides everything else, so count, worst and stale are dropped and
        // a skipped group never shows stale findings.
        if (run.IsNotable) return new(GroupHealth.Skipped, run, 0, null, false);
        // No report yet, so there is nothing to count or mark stale.
        if (!hasRun) return new(GroupHealth.NotRun, run, 0, null, false);
        // Precedence: Failed beats a partial finding count rather than being presented alongside
        // it; the count still rides along for the tooltip sentence above.
        if (failed) return new(GroupHealth.Failed, run, count, worst, stale);
        // A zero or negative count is Clean and its worst severity is discarded, so Worst is
        // non-null only for Findings or Failed.
        if (count <= 0) return new(GroupHealth.Clean, run, 0, null, stale);
        // Only here do count and worst both describe completed findings.
        return new(GroupHealth.Findings, run, count, worst, stale);
    }
}

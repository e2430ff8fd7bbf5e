namespace SelreRa.Core.QC;

/// <summary>
/// One capability's lozenge on the run card, already put into words a producer can read
/// without opening another window. <paramref name="Findings"/> is the count THIS run has
/// found so far (0 while the capability is still waiting, running or not selected);
/// <paramref name="Worst"/> is the most serious of those findings, or <c>null</c> when
/// there are none. <paramref name="Tip"/> is the long form, spoken once; the
/// lozenge itself carries only the count.
/// </summary>
public sealed record QcRunCardPip(
    string Key,
    string Label,
    GroupPhase Phase,
    int Findings,
    QcSeverity? Worst,
    string Tip);

/// <summary>
/// Everything the live Report screen needs to draw one moment of a check's life: the
/// eyebrow over the pass bar, the file name, the fraction done, the two duration
/// lines, and the lozenges under them.
/// </summary>
public sealed record QcRunCardState(
    bool Running,
    string Eyebrow,
    string Headline,
    double Fraction,
    string? Remaining,
    string Detail,
    string Counts,
    IReadOnlyList<QcRunCardPip> Pips,
    double? Current = null,
    (double From, double To)? Span = null);

/// <summary>
/// Builds what the user reads on the screen their work is on. <see cref="QcRunCard"/> puts
/// one check's life into one material: the progress while it runs, and its verdict, the
/// lozenges and the one line that says how long it took, once it has finished.
/// <para>
/// Returns a plain immutable record so the shape of this can be read and asserted on by
/// the tests.
/// </para>
/// </summary>
public static class QcRunCard
{
    /// <summary>
    /// The run card's state while a check is being made. <paramref name="found"/> is what
    /// THIS run has found per group so far.
    /// </summary>
    public static QcRunCardState Running(
        string fileName,
        CheckProgress p,
        TimeSpan elapsed,
        IReadOnlyDictionary<string, (int Findings, QcSeverity? Worst)>? found = null)
    {
        // During the Qc1 and Artifacts phases the frame count no longer moves, so the bar is
        // pinned full and no time-left or speed figure is shown.
        bool phased = p.Phase is AnalysisPhase.Qc1 or AnalysisPhase.Artifacts;
        double fraction = phased ? 1d : p.Total > 0 ? p.Fraction : 0d;

        // An estimate of zero or less is treated as unknown and leaves Remaining null rather than
        // showing "about 0:00 left".
        string? remaining = !phased && p.Estimated is { } e && e > TimeSpan.Zero
            ? $"about {Clock(e)} left" : null;

        // The phase message wins only when frames can't describe the work (finishing phases, or
        // Total still 0); otherwise the frame line shows, e.g. "Frame 1,200 of 48,000
        // (00:00:50:00)".
        string headline = !string.IsNullOrEmpty(p.Message) && (phased || p.Total == 0)
            ? p.Message.TrimEnd('.')
            : p.Total > 0
                ? $"Frame {p.Current:N0} of {p.Total:N0} ({p.CurrentTimecode})"
                : "Opening the file";

        string eyebrow = phased ? "FINISHING" : "CHECKING";

        // Speed waits for half a second of elapsed time so an early tick can't show a huge rate;
        // 1,200 frames over 40 s gives "0:40  30 fps". Invariant culture keeps the figure free of
        // local separators.
        string counts = Clock(elapsed)
            + (!phased && p.Total > 0 && p.Current > 0 && elapsed.TotalSeconds >= 0.5
                ? "  " + (p.Current / elapsed.TotalSeconds).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " fps"
                : "");

        return new QcRunCardState(
            Running: true,
            Eyebrow: eyebrow,
            Headline: fileName,
            Fraction: fraction,
            Remaining: remaining,
            Detail: headline,
            Counts: counts,
            Pips: Pips(p.Groups, found));
    }

    /// <summary>The run card once a check has produced its Report.</summary>
    public static QcRunCardState Finished(
        string fileName,
        string verdictBadge,
        string verdictSentence,
        int findings,
        TimeSpan elapsed,
        IReadOnlyList<GroupProgress> groups,
        IReadOnlyDictionary<string, (int Findings, QcSeverity? Worst)> found)
        => new(
            Running: false,
            Eyebrow: verdictBadge.Length > 0 ? verdictBadge : "DONE",
            Headline: fileName,
            Fraction: 1d,
            Remaining: null,
            Detail: verdictSentence,
            Counts: ((findings == 0 ? "nothing found" : findings + (findings == 1 ? " finding" : " findings"))) + "  ·  Ran " + Clock(elapsed),
            Pips: Pips(groups, found));

    /// <summary>One lozenge per group, with what this run has found in it so far.</summary>
    public static IReadOnlyList<QcRunCardPip> Pips(
        IReadOnlyList<GroupProgress>? groups,
        IReadOnlyDictionary<string, (int Findings, QcSeverity? Worst)>? found)
    {
        if (groups is null)
        {
            return Array.Empty<QcRunCardPip>();
        }
        var pips = new List<QcRunCardPip>(groups.Count);
        foreach (var g in groups)
        {
            // First throws when a group key has no entry in AnalyzerGroups.All, so every key in
            // groups must be registered there.
            var def = AnalyzerGroups.All.First(x => x.Key == g.Key);
            int findings = 0;
            QcSeverity? worst = null;
            // A group absent from found, or a null found, reads as 0 findings and no worst
            // severity.
            if (found is not null && found.TryGetValue(g.Key, out var f))
            {
                (findings, worst) = f;
            }
            // Any phase not listed, including ones added later, reads as not switched on.
            string state = g.Phase switch
            {
                GroupPhase.Pending => "waiting for its turn",
                GroupPhase.Running => "running now",
                GroupPhase.Done => findings > 0 ? findings + (findings == 1 ? " finding" : " findings") : "finished, nothing found",
                GroupPhase.Failed => "stopped early; its result is incomplete",
                _ => "not switched on in this run",
            };
            string tip = def.Title + ": " + state;
            pips.Add(new QcRunCardPip(g.Key, def.Title, g.Phase, findings, worst, tip));
        }
        return pips;
    }

    /// <summary>The duration form every line on the run card uses (h:mm:ss once 1 h, m:ss before).</summary>
    public static string Clock(TimeSpan t) =>
        t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{(int)t.TotalMinutes}:{t.Seconds:00}";
}

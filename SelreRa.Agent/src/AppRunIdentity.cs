using SelreRa.Core.DCP;

namespace SelreRa.Agent;

/// <summary>
/// The two decisions that turn an app's report back into an answer about this
/// caller's request. Both are pure and are tested without a window.
/// </summary>
public static class AppRunIdentity
{
    public const string NotStartedText =
        "SelreRa DCP did not start a validation; nothing was run.";

    public const string UnsavedResultsText =
        "SelreRa DCP is showing validation results for another package that the person has not saved. "
        + "Opening this package would discard them, so nothing was opened. "
        + "Ask the person to export the report (or close that package), then try again.";

    /// <summary>
    /// The <c>not_started</c> refusal for a run whose serial did not move past
    /// the baseline taken before it was asked for, or null when it did.
    ///
    /// <paramref name="appStatus"/> exists so the refusal says why nothing moved
    /// when the tool can read it (a run already going); it is an echo of the
    /// app's own status line, not an excuse found here.
    /// </summary>
    public static AgentRefusal? NotStarted(long serialBefore, long serialAfter, string? appStatus)
    {
        // Only a serial strictly greater than the baseline counts as a new run. An equal serial
        // means nothing was started, so with a baseline of 7, an after-value of 7 refuses and 8
        // passes.
        return serialAfter > serialBefore ? null : new AgentRefusal("not_started", NotStartedText, appStatus);
    }

    /// <summary>
    /// What a completed app run means to this caller, from the identity and
    /// verdict of the report it left behind.
    ///
    /// A report labelled with a different run than this caller's is not "the
    /// run saying its answer": it is a package someone else has on screen
    /// (DesktopApp raising RequestSuperseded, or surfacing the other package's
    /// run as-is). It is never written as if it were this caller's run.
    /// </summary>
    public static ValidationOutcomeKind Classify(
        long runSerial,
        long completedSerial,
        bool hasReport,
        RunVerdictKind verdict,
        bool cancelled)
    {
        // Zero or a negative serial never identifies a run, even when the completed serial equals
        // it. A report must also exist, so a matching serial with no report is not this caller's
        // run.
        var identified = runSerial > 0 && completedSerial == runSerial && hasReport;
        // A report that could not validate, or whose verdict is unknown, is treated like someone
        // else's run rather than as a finished validation.
        if (identified && verdict is not (RunVerdictKind.RunFailed or RunVerdictKind.NotRun))
        {
            return ValidationOutcomeKind.Completed;
        }

        // Cancellation is checked only after identification fails. An identified run with a usable
        // verdict is reported as validated even when the cancel flag is set.
        return cancelled ? ValidationOutcomeKind.Cancelled : ValidationOutcomeKind.RequestSuperseded;
    }

    /// <summary>
    /// The <c>unsaved_results</c> refusal, or null when this request may
    /// replace what is on screen.
    ///
    /// <paramref name="exported"/> is app-owned
    /// (<c>validation-run.json</c> under the app data root plus a finished run
    /// for that very package); this class only reads it. It is false when the
    /// package matches, when the request is package-only — there is no
    /// content to overwrite — or when <paramref name="fromAgentRun"/> says
    /// the results on screen already belong to this tool.
    /// </summary>
    public static AgentRefusal? ReplacesUnsavedResults(
        bool otherPackage,
        bool resultsOnScreen,
        bool exported,
        bool fromAgentRun)
    {
        // All four conditions must hold to refuse. If any one of them fails, this returns null and
        // the request may replace what is on screen.
        return otherPackage && resultsOnScreen && !exported && !fromAgentRun
            ? new AgentRefusal("unsaved_results", UnsavedResultsText, null)
            : null;
    }
}

using SelreRa.Core.DCP;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// Turns a validation result into what the history and the queue panel show.
/// Incomplete means some tests could not run and carries a caution.
/// </summary>
public static class RunOutcomeStyle
{
    /// <summary>The theme brush for an outcome's colour.</summary>
    public static string Tone(RunOutcome o)
    {
        // Incomplete shares the warning colour with Findings; Failed, meaning the file couldn't be
        // checked, shares the error colour with Errors.
        return o switch
        {
            RunOutcome.Pass => "Raldenix.Ok",
            RunOutcome.Findings or RunOutcome.Incomplete => "Raldenix.Warn",
            RunOutcome.Errors or RunOutcome.Failed => "Raldenix.Error",
            RunOutcome.Cancelled => "Raldenix.TextDim",
            _ => "Raldenix.Accent",
        };
    }

    /// <summary>The small mark shown beside the label.</summary>
    public static RunMark Mark(RunOutcome o)
    {
        // Findings still get a check, since the package passed; every outcome not listed,
        // Cancelled included, gets a cross.
        return o switch
        {
            RunOutcome.None => RunMark.None,
            RunOutcome.Pass or RunOutcome.Findings => RunMark.Check,
            RunOutcome.Incomplete => RunMark.Caution,
            _ => RunMark.Cross,
        };
    }

    /// <summary>
    /// Which outcome a validated file gets, from its verdict kind and its
    /// standing warnings and whether a run came back complete.
    /// </summary>
    public static RunOutcome FromVerdict(RunVerdictKind kind, int warnings, bool partial)
    {
        // A passing verdict becomes Findings when there are warnings or the run was partial, e.g.
        // warnings 0 and partial true gives Findings, not Pass.
        return kind switch
        {
            RunVerdictKind.Errors => RunOutcome.Errors,
            RunVerdictKind.RunFailed or RunVerdictKind.NotValidated => RunOutcome.Failed,
            RunVerdictKind.Incomplete => RunOutcome.Incomplete,
            RunVerdictKind.Pass => warnings > 0 || partial ? RunOutcome.Findings : RunOutcome.Pass,
            _ => RunOutcome.None,
        };
    }
}

/// <summary>One segment of the queue panel's progress bar, and what it stands for.</summary>
public sealed record RunPip(string Label, RunPipState State, string Tip);

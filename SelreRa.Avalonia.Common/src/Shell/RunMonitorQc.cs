using System.Linq;
using SelreRa.Core.QC;
namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// The Qualify app's run panel reads off the same card state the "Current
/// error" summary reads off -- a monitor subscribed to one feed cannot
/// disagree with the other.
/// </summary>
public static class RunMonitorQc
{
    /// <summary>
    /// Only a finished group reaches the default arm. No findings reads as clean, and a worst
    /// finding at Error severity or above reads as errors, anything milder as problems. A failed
    /// group counts as errors whatever its findings say.
    /// </summary>
    public static RunPipState PipState(QcRunCardPip p) => p.Phase switch
    {
        GroupPhase.Pending => RunPipState.Pending,
        GroupPhase.Running => RunPipState.Running,
        GroupPhase.Skipped => RunPipState.Skipped,
        GroupPhase.Failed => RunPipState.Errors,
        _ => p.Findings == 0 ? RunPipState.Clean
            : p.Worst >= QcSeverity.Error ? RunPipState.Errors : RunPipState.Problems,
    };

    public static void Apply(this RunMonitor card, QcRunCardState c, RunOutcome outcome)
    {
        // The pips are materialised before the update, so the monitor gets a fixed list rather
        // than a query over the card's pips.
        var pips = c.Pips.Select(p => new RunPip(p.Label, PipState(p), p.Tip)).ToList();
        // While the run is going the outcome passed in is ignored and None is shown, so a stale
        // outcome cannot sit beside a live bar.
        card.Update(c.Running, c.Running ? RunOutcome.None : outcome,
            c.Eyebrow, c.Headline, c.Fraction, c.Remaining, c.Detail, c.Counts,
            pips, c.Current, c.Span);
    }
}

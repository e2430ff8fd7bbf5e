namespace SelreRa.Core.QC;

/// <summary>
/// What one check decided about one frame (CONSTITUTION §3.3, §13.3) — the
/// shared shape BOTH the current frame (BlankingGate) and every frame of a run
/// sweep (BlankingRunSweep) fold their verdicts to. Folding them once, here,
/// keeps the two folds from disagreeing about what "violating" and "worse"
/// mean: a run that failed the gate must look exactly as bad in the listing.
/// </summary>
public sealed record BlankingFrameOutcome(
    bool Violating,
    int WorstDeviationPx,
    bool ShotCutSplit);

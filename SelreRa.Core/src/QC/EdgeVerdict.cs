/*
 * One edge's dominant extent, expected margin, frame share, range, and state.
 */
namespace SelreRa.Core.QC;

public sealed record EdgeVerdict(
    string Edge,
    int Measured,
    int Expected,
    int Delta,
    double Share,
    int Min,
    int Max,
    BlankingVerdictState State);

using System.Collections.Generic;

namespace SelreRa.Core.QC;

/// The editorial verdict on a measured blanking area.
public sealed record BlankingVerdict(
    BlankingVerdictState State,
    IReadOnlyList<EdgeVerdict> Edges,
    EdgeMargins? Measured,
    EdgeMargins Expected,
    long Frames,
    string Rule,
    string Sentence);

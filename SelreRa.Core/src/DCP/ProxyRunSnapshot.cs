namespace SelreRa.Core.DCP;

/// <summary>
/// One complete snapshot of everything the run panel shows.  Built deterministically from a
/// <see cref="ProxyRunModel"/> at a point in time, so the whole progress and failure surface is
/// testable without a window.
/// </summary>
public sealed record ProxyRunSnapshot(
    ProxyRunState State,
    string Eyebrow,
    string Headline,
    double Fraction,
    string Remaining,
    string Detail,
    string Counts,
    IReadOnlyList<(ProxyItemState State, string Tip)> Items,
    double? CurrentStart,
    double? CurrentWidth,
    ProxyThumb? Thumb);

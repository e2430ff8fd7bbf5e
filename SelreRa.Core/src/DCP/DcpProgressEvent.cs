namespace SelreRa.Core.DCP;

/// <summary>
/// A typed progress event streamed from the in-proc DCP scan backend, reported
/// straight to the consumer with no serialize/deserialize hop.
/// </summary>
/// <param name="Kind">The event shape: a banner, a per-category start/end pair,
/// or a heartbeat.</param>
/// <param name="Text">The human-readable line.</param>
/// <param name="CategoryKey">The enabled-category key this event belongs to (null
/// for banner/heartbeat events).</param>
/// <param name="Step">The 1-based ordinal of <paramref name="CategoryKey"/> among
/// the enabled categories (0 for banner/heartbeat events).</param>
/// <param name="TotalSteps">The total enabled-category count, so a consumer can
/// render "step Step of TotalSteps" (0 for banner/heartbeat events).</param>
/// <param name="ElapsedS">Seconds the just-finished category took.</param>
/// <param name="DiscoveredChecks">Every check the scan actually dispatched.</param>
/// <param name="Bytes">Bytes this category actually read. 0 when nothing was read.</param>
/// <param name="BytesTotal">The folder's total DCP size. 0 when the folder could
/// not be sized.</param>
public sealed record DcpProgressEvent(
    DcpProgressKind Kind,
    string Text,
    string? CategoryKey,
    int Step,
    int TotalSteps,
    double ElapsedS,
    IReadOnlyList<string> DiscoveredChecks,
    long Bytes = 0,
    long BytesTotal = 0,
    long BytesCumulative = 0);

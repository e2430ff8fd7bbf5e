namespace SelreRa.Core.Updates;

/// <summary>
/// Answer from the update server: the feed when one was published, or the short
/// reason there is none. A never-published product is not an error and not a
/// reason to call for help.
/// </summary>
public sealed record UpdateFeedResult(
    UpdateFeed? Feed, UpdateFeedOutcome Outcome, string Detail,
    string? RefusedVersion = null)
{
    /// <summary>True only when the feed is both present and trusted.</summary>
    public bool Ok => Outcome == UpdateFeedOutcome.Ok && Feed is not null;
}

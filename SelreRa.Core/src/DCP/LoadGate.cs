namespace SelreRa.Core.DCP;

/// <summary>Where a staged DCP stands.</summary>
public enum DcpReadiness { Loading, Ready, Failed }

/// <summary>
/// One step of a DCP load: still working, playable, or permanently failed.
/// </summary>
public readonly record struct DcpReadyState(DcpReadiness State, string? Reason = null)
{
    /// <summary>
    /// Loading and Ready carry no reason. Only Failed sets one, and callers supply a fallback when
    /// it is null.
    /// </summary>
    public static DcpReadyState Loading => new(DcpReadiness.Loading);
    public static DcpReadyState Ready => new(DcpReadiness.Ready);

    /// <summary>
    /// A failure is final. The playout skips the item rather than asking again.
    /// </summary>
    public static DcpReadyState Failed(string reason) => new(DcpReadiness.Failed, reason);
}

namespace SelreRa.Core.DCP;

/// <summary>
/// Reduces the facts about one playlist item's proxies to a single
/// user-visible <see cref="PlaylistItemProxyStatus"/>. Pure.
/// </summary>
public static class PlaylistProxyState
{
    /// <summary>
    /// Generating wins; no proxy → None; stale → Stale; loaded → Active;
    /// otherwise Ready.
    /// </summary>
    public static PlaylistItemProxyStatus Reduce(
        bool generating, bool hasCurrentProxy, bool isActive, bool isStale)
    {
        // Each check depends on the one before it; isStale and isActive only matter after a proxy
        // is known to exist.
        if (generating) return PlaylistItemProxyStatus.Generating;
        if (!hasCurrentProxy) return PlaylistItemProxyStatus.None;
        // Stale is checked before Active, so a loaded proxy that has gone stale is reported as
        // Stale.
        if (isStale) return PlaylistItemProxyStatus.Stale;
        if (isActive) return PlaylistItemProxyStatus.Active;
        return PlaylistItemProxyStatus.Ready;
    }
}

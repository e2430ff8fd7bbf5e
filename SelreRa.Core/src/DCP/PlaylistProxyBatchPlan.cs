namespace SelreRa.Core.DCP;

/// <summary>
/// Which playlist items an Encode-All pass will encode, and which it skips.
/// Pure so it is tested without driving a window.
/// </summary>
public readonly record struct BatchWorkList(
    IReadOnlyList<int> ToEncode,
    IReadOnlyList<(int Index, BatchSkipReason Reason)> Skipped);

/// <summary>Outcome counts for the encode-all result summary.</summary>
public readonly record struct BatchOutcome(
    int Created, int AlreadyCurrent, int NotDcp, int Failed)
{
    /// <summary>
    /// Not-DCP items are left out, so the summary denominator counts only DCPs that were planned,
    /// skipped as current, or failed.
    /// </summary>
    public int TotalDcp => Created + AlreadyCurrent + Failed;
}

/// <summary>
/// Encode-all batch planning and result summarising.
/// </summary>
public static class PlaylistProxyBatchPlan
{
    /// <summary>
    /// Every DCP item needs a pass by default. A DCP that already has an
    /// activatable proxy is skipped ("already current") unless
    /// <paramref name="force"/>. Non-DCPs are never encoded. Order preserved.
    /// </summary>
    public static BatchWorkList BuildWorkList(IReadOnlyList<BatchItem> items, bool force)
    {
        // Indices refer to positions in items, so callers must map results back against the same
        // list they passed in.
        var encode = new List<int>();
        var skipped = new List<(int Index, BatchSkipReason Reason)>();
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            // The non-DCP check comes first, so a non-DCP is reported as NotDcp even when force is
            // set.
            if (!it.IsDcp) { skipped.Add((i, BatchSkipReason.NotDcp)); continue; }
            // With force set, a DCP whose proxy is already current is encoded again rather than
            // skipped.
            if (it.HasCurrentActivatableProxy && !force)
            { skipped.Add((i, BatchSkipReason.AlreadyCurrent)); continue; }
            encode.Add(i);
        }
        return new BatchWorkList(encode, skipped);
    }

    /// <summary>Single user-visible summary string.</summary>
    public static string Summarize(BatchOutcome o)
    {
        // Zero DCPs gives a fixed message instead of "0 of 0 created.".
        if (o.TotalDcp == 0) return "No DCP items to encode.";
        var sb = new System.Text.StringBuilder();
        // Example: Created 3, AlreadyCurrent 2, Failed 1 gives "3 of 6 created, 2 already current,
        // 1 failed.".
        sb.Append($"{o.Created} of {o.TotalDcp} created");
        if (o.AlreadyCurrent > 0) sb.Append($", {o.AlreadyCurrent} already current");
        if (o.Failed > 0) sb.Append($", {o.Failed} failed");
        sb.Append('.');
        return sb.ToString();
    }
}

/// <summary>What to play for one playlist item when "Use Proxies" is on.</summary>
public readonly record struct ProxyPlayDecision(
    ProxyPlaySource Source, ProxyPlayReason Reason)
{
    /// <summary>
    /// Only the Source field decides this; Reason is there for display.
    /// </summary>
    public bool UsesProxy => Source == ProxyPlaySource.Proxy;
}

/// <summary>
/// Pure policy: given the per-show preference, whether the item opted in, and
/// its proxy status, choose the file to play. The decision is transient (never stored).
/// </summary>
public static class PlaylistProxyPlayback
{
    /// <summary>"Use Proxies" → proxy only when Ready/Active; everything else
    /// (opt-out, None, stale, generating) → source.</summary>
    public static ProxyPlayDecision Resolve(
        bool showUsesProxies, bool itemUseProxy, PlaylistItemProxyStatus status)
    {
        // The show-level switch is checked before the item opt-in, so ShowChoseSource takes
        // precedence over ItemOptedOut.
        if (!showUsesProxies)
            return new ProxyPlayDecision(ProxyPlaySource.Source, ProxyPlayReason.ShowChoseSource);
        if (!itemUseProxy)
            return new ProxyPlayDecision(ProxyPlaySource.Source, ProxyPlayReason.ItemOptedOut);
        // None and any unlisted status fall through to NoProxy and play from source.
        return status switch
        {
            PlaylistItemProxyStatus.Ready => new ProxyPlayDecision(ProxyPlaySource.Proxy, ProxyPlayReason.ProxyUsed),
            PlaylistItemProxyStatus.Active => new ProxyPlayDecision(ProxyPlaySource.Proxy, ProxyPlayReason.ProxyUsed),
            PlaylistItemProxyStatus.Stale => new ProxyPlayDecision(ProxyPlaySource.Source, ProxyPlayReason.ProxyStale),
            PlaylistItemProxyStatus.Generating => new ProxyPlayDecision(ProxyPlaySource.Source, ProxyPlayReason.ProxyGenerating),
            _ => new ProxyPlayDecision(ProxyPlaySource.Source, ProxyPlayReason.NoProxy),
        };
    }

    /// <summary>
    /// True when any opted-in item has a Ready or Active proxy.
    /// </summary>
    public static bool AnyUsableProxy(IEnumerable<(bool UseProxy, PlaylistItemProxyStatus Status)> items)
    {
        // Returns as soon as one usable item is found; an empty sequence gives false.
        foreach (var it in items)
            if (it.UseProxy && (it.Status == PlaylistItemProxyStatus.Ready
                || it.Status == PlaylistItemProxyStatus.Active))
                return true;
        return false;
    }

    /// <summary>
    /// Counts items that opted in and are stale → they fall back to source.
    /// </summary>
    public static int CountStaleFallbacks(IEnumerable<(bool UseProxy, PlaylistItemProxyStatus Status)> items)
    {
        int n = 0;
        foreach (var it in items)
            if (it.UseProxy && it.Status == PlaylistItemProxyStatus.Stale) n++;
        return n;
    }

    /// <summary>
    /// Non-null summary only when some items fell back due to stale.
    /// </summary>
    public static string? StaleSummary(IEnumerable<(bool UseProxy, PlaylistItemProxyStatus Status)> items)
    {
        // Items that have not opted in are not counted, because they would play from source
        // whatever the status.
        int n = CountStaleFallbacks(items);
        if (n == 0) return null;
        return n == 1
            ? "1 item has a stale proxy; it will play from source."
            : $"{n} items have stale proxies; they will play from source.";
    }
}

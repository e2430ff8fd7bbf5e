/*
 * Holds one proxy file's facts for the library list and derives whether it may become the preview
 * source. A stale proxy is blocked, and one bound to anything but Matches is locked. The tooltip
 * explains whichever applies, staleness first.
 */
using SelreRa.Core.DCP;

namespace SelreRa.DCP.Host.Avalonia;

public sealed class ProxyLibraryRow
{
    public string FilePath { get; init; } = "";
    public string FileName => Path.GetFileName(FilePath);
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public long SizeBytes { get; init; }
    public bool IsActive { get; init; }
    public bool IsStale { get; init; }
    public bool IsOrphaned { get; init; }
    public bool IsOffline { get; init; }
    public string OfflineReason { get; init; } = "";
    public string StaleReason { get; init; } = "";
    public ProxySourceState SourceState { get; init; }
    public bool HasSidecar { get; init; }
    public string CplUuid { get; init; } = "";
    public ProxyBinding? Binding { get; init; }
    public string BindReason { get; init; } = "";

    public bool IsBoundToOpen => Binding == ProxyBinding.Matches;

    /// <summary>
    /// Staleness wins, so a stale mismatched row shows only as stale; a null Binding is never
    /// locked.
    /// </summary>
    public bool IsLocked => !IsStale && Binding is { } binding && binding != ProxyBinding.Matches;

    public string LockText => IsLocked ? BindReason : "";

    /// <summary>
    /// True for a fresh row with no binding or a matching one; for example, IsStale false with
    /// Binding null allows activation.
    /// </summary>
    public bool CanActivate => !IsStale && (Binding is null || Binding == ProxyBinding.Matches);

    public string ActivateTip
    {
        get
        {
            if (IsStale)
            {
                return "Blocked: " + StaleReason + " Regenerate the proxy from the package as it is now.";
            }
            if (Binding is { } binding && binding != ProxyBinding.Matches)
            {
                return "Locked to its own composition: " + BindReason;
            }
            return "Make this proxy the preview source (VIEWER tab, PROXY mode).";
        }
    }
}

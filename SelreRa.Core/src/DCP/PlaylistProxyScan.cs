using System.IO;

namespace SelreRa.Core.DCP;

/// <summary>One proxy file on disk plus its parsed sidecar.</summary>
public sealed record ProxyLibraryEntry(
    string FilePath,
    ProxySidecar Sidecar,
    string SourceDirNorm,
    bool IsStale);

/// <summary>Inputs a playlist item needs to be checked against the library.</summary>
public sealed record PlaylistProxyQuery(
    bool IsDcp,
    string? SourcePath,
    string? CplUuid,
    IReadOnlyList<string> PicturePaths);

/// <summary>
/// Scans the proxy directory and computes each playlist item's live
/// <see cref="PlaylistItemProxyStatus"/>. Everything is recomputed on demand —
/// nothing is stored per item.
/// </summary>
public static class PlaylistProxyScan
{
    /// <summary>
    /// A missing, blank or unreadable directory gives an empty library rather than an exception.
    /// </summary>
    public static IReadOnlyList<ProxyLibraryEntry> ReadLibrary(string? proxyDir)
    {
        var list = new List<ProxyLibraryEntry>();
        var candidates = new List<string>();
        try
        {
            if (string.IsNullOrWhiteSpace(proxyDir) || !Directory.Exists(proxyDir))
                return list;
            // Both extensions are collected, and mp4 files come before mov files in the list.
            candidates.AddRange(Directory.GetFiles(proxyDir, "*.mp4"));
            candidates.AddRange(Directory.GetFiles(proxyDir, "*.mov"));
        }
        catch
        {
            return list;                       // unreadable directory
        }

        foreach (var mp4 in candidates)
        {
            // Partially written outputs are excluded so an encode that is still running is never
            // listed.
            if (DcpProxyGenerator.IsPartialPath(mp4)) continue;
            try
            {
                var sc = ProxySidecar.Load(mp4);
                // A file with no loadable sidecar cannot be matched to a source folder, so it is
                // left out.
                if (sc is null) continue;
                // Staleness is fixed when the library is read; a later change to the source shows
                // up only after the library is read again.
                bool stale = sc.CheckSource(out _) is ProxySourceState.Stale;
                list.Add(new ProxyLibraryEntry(
                    mp4, sc, NormalizeDir(sc.SourceDcpFolder), stale));
            }
            catch { /* one unreadable sidecar must not abort the scan */ }
        }
        return list;
    }

    /// <summary>
    /// One item's status. Non-DCP or empty path = None (no scan). Any current
    /// sidecar for the folder (Ready) → Active if it is also the loaded proxy;
    /// Stale if only non-current ones exist; else None. Pure.
    /// </summary>
    public static PlaylistItemProxyStatus StatusFor(
        IReadOnlyList<ProxyLibraryEntry> library,
        PlaylistProxyQuery item,
        string? activeProxyPath)
    {
        if (!item.IsDcp || string.IsNullOrWhiteSpace(item.SourcePath))
            return PlaylistItemProxyStatus.None;

        string dirNorm = NormalizeDir(item.SourcePath!);
        // If normalising gives an empty string, it could match entries that have an empty
        // SourceDirNorm, so this is treated as no proxy.
        if (dirNorm.Length == 0) return PlaylistItemProxyStatus.None;

        string wantCpl = item.CplUuid ?? "";
        string? actFull = null;
        if (activeProxyPath is not null)
        {
            // If the active path cannot be resolved, actFull stays null and no entry can count as
            // Active.
            try { actFull = Path.GetFullPath(activeProxyPath); }
            catch { /* unusable path */ }
        }

        bool anySameDir = false, anyCurrent = false, anyActive = false;
        foreach (var e in library)
        {
            try
            {
                if (!string.Equals(
                        e.SourceDirNorm, dirNorm, StringComparison.OrdinalIgnoreCase))
                    continue;
                string sidecCpl = e.Sidecar.CplUuid ?? "";
                // The CPL filter applies only when both sides name a CPL; if either is blank, any
                // proxy from the same folder is considered.
                if (wantCpl.Trim().Length > 0 && sidecCpl.Length > 0
                    && !string.Equals(sidecCpl, wantCpl, StringComparison.OrdinalIgnoreCase))
                    continue;
                bool isCurrent = !e.IsStale
                    && e.Sidecar.BindTo(wantCpl, item.PicturePaths, out _)
                       == ProxyBinding.Matches;
                bool isActive = actFull is not null
                    && string.Equals(Path.GetFullPath(e.FilePath), actFull, StringComparison.OrdinalIgnoreCase);
                // This is set before the current check, so a non-current match in the same folder
                // still counts toward Stale.
                anySameDir = true;
                if (!isCurrent) continue;
                anyCurrent = true;
                if (isActive) anyActive = true;
            }
            catch { /* skip one unreadable entry */ }
        }

        // hasCurrentProxy receives anySameDir so that stale-only folders reach the Stale branch
        // rather than returning None.
        return PlaylistProxyState.Reduce(
            generating: false,
            hasCurrentProxy: anySameDir,
            isActive: anyActive,
            isStale: anySameDir && !anyCurrent);
    }

    /// <summary>Statuses aligned 1:1 with <paramref name="items"/>.</summary>
    public static PlaylistItemProxyStatus[] StatusesFor(
        string? proxyDir,
        IReadOnlyList<PlaylistProxyQuery> items,
        string? activeProxyPath)
    {
        var result = new PlaylistItemProxyStatus[items.Count];
        bool any = false;
        foreach (var it in items)
            if (it.IsDcp && !string.IsNullOrWhiteSpace(it.SourcePath)) { any = true; break; }
        // When no item could match, the directory is not read and every entry keeps the default
        // value.
        if (!any) return result;

        var library = ReadLibrary(proxyDir);
        for (int i = 0; i < items.Count; i++)
            result[i] = StatusFor(library, items[i], activeProxyPath);
        return result;
    }

    /// <summary>Full resolved path, trailing separators trimmed. Pure.</summary>
    public static string NormalizeDir(string? d)
    {
        if (string.IsNullOrWhiteSpace(d)) return "";
        try
        {
            // Trimming trailing separators lets "X/" and "X" compare equal; case is ignored later,
            // when the paths are compared.
            return Path.GetFullPath(d!).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch { return d!.Trim(); }
    }
}

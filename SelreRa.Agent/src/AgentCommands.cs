/*
 * Immutable records carrying a playlist snapshot with its version and save status, requests to add
 * or update playlist items, and a preflight result that pairs show problems with an item count.
 */
namespace SelreRa.Agent;

public sealed record AppPlaylistState(
    IReadOnlyList<AppPlaylistItem> Items,
    long Version,
    bool Unsaved,
    bool LoopShow,
    bool HoldEachItem,
    double RuntimeMs,
    string? SavedPath);

public sealed record PlaylistAddRequest(
    PlaylistAddKind Kind,
    string? Path,
    int CplIndex,
    int? Seconds,
    string? Pattern,
    int? At);

public sealed record PlaylistUpdateRequest(
    int Index,
    int? Seconds,
    string? Pattern,
    bool? UseProxy,
    int? CplIndex);

public sealed record AppPreflight(
    long Version,
    bool UseProxies,
    IReadOnlyList<SelreRa.Core.DCP.ShowPreflightProblem> Problems,
    int ItemCount);

/*
 * Immutable records carrying a playlist snapshot with its nested item records, plus a show
 * preflight result; both top-level records pair an int DtoVersion with a long Version.
 */
using System.Collections.Generic;

namespace SelreRa.Core.Agent.Dto;

public sealed record PlaylistDto(
    int DtoVersion,
    long Version,
    int Count,
    string Runtime,
    bool Unsaved,
    bool LoopShow,
    bool HoldEachItem,
    UntrustedText SavedPath,
    IReadOnlyList<PlaylistItemDto> Items,
    string Next);

/// <summary>
/// CplIndex and Seconds are nullable, so an item may leave them unset.
/// </summary>
public sealed record PlaylistItemDto(
    int Index,
    string Kind,
    string KindLabel,
    UntrustedText Title,
    UntrustedText Path,
    int? CplIndex,
    int? Seconds,
    string Duration,
    string Pattern,
    bool UseProxy,
    bool HasProxy,
    string ProxyStatus,
    bool Encrypted,
    string Preflight,
    UntrustedText PreflightNote,
    bool OnAir);

/// <summary>
/// Problems holds the per-problem entries, next to the AllPlay flag.
/// </summary>
public sealed record ShowPreflightDto(
    int DtoVersion,
    long Version,
    bool UseProxies,
    int ItemCount,
    bool AllPlay,
    IReadOnlyList<ShowPreflightProblemDto> Problems,
    string Meaning);

/*
 * Declares immutable record shapes for show preflight problems, live show status and playlist save
 * results, with displayed strings typed as UntrustedText rather than string.
 */
using System.Text.Json;

namespace SelreRa.Core.Agent.Dto;

public sealed record ShowPreflightProblemDto(
    int Index, UntrustedText Title, UntrustedText Problem, bool WillNotPlay);

public sealed record ShowStatusDto(
    int DtoVersion, string State, int? Item, int ItemCount, UntrustedText Title, string Phase,
    double? ElapsedSeconds, double? RemainingSeconds, bool Locked, bool Preparing,
    UntrustedText Line, UntrustedText Notice, long PlaylistVersion);

/// <summary>
/// Version is a long, like PlaylistVersion in ShowStatusDto.
/// </summary>
public sealed record PlaylistSaveDto(
    int DtoVersion, UntrustedText Path, int Count, bool Renamed, long Version);

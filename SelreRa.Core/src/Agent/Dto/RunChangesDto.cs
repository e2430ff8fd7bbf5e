/*
 * Reports how a job's findings differ from an earlier run: itemised new, resolved and changed
 * findings, plus bare tallies.
 */
namespace SelreRa.Core.Agent.Dto;

/// <summary>
/// The earlier run's time and both verdicts are nullable strings, and Counts is a string rather
/// than a number.
/// </summary>
public sealed record RunChangesDto(
    int DtoVersion,
    string JobId,
    bool Available,
    string? PreviousUtc,
    string? PreviousVerdict,
    string? CurrentVerdict,
    string Counts,
    IReadOnlyList<ChangedFindingDto> New,
    IReadOnlyList<ChangedFindingDto> Resolved,
    IReadOnlyList<FindingChangeDto> Changed,
    int Unchanged,
    int NotesAdded,
    int NotesRemoved);

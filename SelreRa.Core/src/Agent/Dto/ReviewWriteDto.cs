// The params bag for adding or editing a finding.

namespace SelreRa.Core.Agent.Dto;

/// <summary>
/// NoteId and Review are both nullable, so Action decides which must be present.
/// </summary>
public sealed record ReviewWriteDto(
    int DtoVersion,
    string Action,
    string? NoteId,
    ReviewDto? Review);

// Review roster — a lightweight contact book for attributing who raised a
// finding. Reviewer names arrive from file metadata and free text, so every
// name is an UntrustedText envelope.

namespace SelreRa.Core.Agent.Dto;

/// <summary>
/// Every field is optional, so an entry may carry only initials or only a name; all four stay
/// untrusted text.
/// </summary>
public sealed record RosterEntryDto(
    UntrustedText? Name,
    UntrustedText? Role,
    UntrustedText? Company,
    UntrustedText? Initials);

public sealed record RosterDto(
    int DtoVersion,
    IReadOnlyList<RosterEntryDto> Reviewers);

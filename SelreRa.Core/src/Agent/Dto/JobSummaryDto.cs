namespace SelreRa.Core.Agent.Dto;

/// <summary>One running/queued job row: its id, kind, state, progress and
/// the backend-supplied message.</summary>
public sealed record JobSummaryDto(
    string JobId,
    string Kind,
    string State,
    double Progress,
    UntrustedText Message);

namespace SelreRa.Core.Agent.Dto;

/// <summary>One raised/resolved finding for the change lines.</summary>
public sealed record ChangedFindingDto(
    string Number,
    string Severity,
    string Check,
    UntrustedText Asset,
    UntrustedText Message);

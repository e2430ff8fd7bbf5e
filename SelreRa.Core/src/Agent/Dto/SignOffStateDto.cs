namespace SelreRa.Core.Agent.Dto;

/// <summary>The signer's attestation as the agent shows it. `by`/`role` are
/// UntrustedText; `whenUtc` is the signed run's timestamp.</summary>
public sealed record SignOffStateDto(
    string Meaning,
    string Status,
    UntrustedText By,
    UntrustedText Role,
    string WhenUtc);

namespace SelreRa.Core.Agent.Dto;

/// <summary>One finding whose severity changed between the prior run and this
/// one, rendered on the same change line the raised / resolved tallies use.</summary>
public sealed record FindingChangeDto(
    string Number,
    string Check,
    UntrustedText Asset,
    UntrustedText Was,
    UntrustedText Now);

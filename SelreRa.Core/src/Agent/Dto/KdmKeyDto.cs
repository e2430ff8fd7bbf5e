/*
 * Immutable record for one key entry: type, optional id, open-package match flag and optional
 * validity strings.
 */
namespace SelreRa.Core.Agent.Dto;

public sealed record KdmKeyDto(
    string KeyType,
    string? KeyId,
    bool MatchesOpenPackage,
    string?Validity,
    string? ValidityPhrase);

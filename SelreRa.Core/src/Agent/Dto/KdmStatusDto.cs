/*
 * Versioned record of KDM status: optional untrusted title and status texts, key entries, optional
 * missing key ids and device certificate details.
 */
using System.Collections.Generic;

namespace SelreRa.Core.Agent.Dto;

public sealed record KdmStatusDto(
    int DtoVersion,
    UntrustedText? LoadedKdmTitle,
    UntrustedText? Status,
    UntrustedText? PackageStatus,
    IReadOnlyList<KdmKeyDto> Keys,
    IReadOnlyList<string>? MissingKeyIds,
    string? DeviceCertThumbprint,
    string? DeviceCertValidity,
    UntrustedText? DeviceCertError)
{
    /// <summary>
    /// Settable only through an object initializer, outside the positional constructor, so it stays
    /// null unless a creator assigns it.
    /// </summary>
    public UntrustedText? SignerLink { get; init; }

    public string? SignerLinkKind { get; init; }
}

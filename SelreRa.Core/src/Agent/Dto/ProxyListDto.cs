using System.Collections.Generic;

namespace SelreRa.Core.Agent.Dto;

/// <summary>
/// The proxy list: proxies grouped for the open package and for every other
/// folder, so the two are not conflated.
/// </summary>
public sealed record ProxyListDto(
    int DtoVersion,
    UntrustedText OpenPackage,
    UntrustedText Folder,
    UntrustedText Summary,
    bool Generating,
    IReadOnlyList<ProxyRowDto> ForOpenPackage,
    IReadOnlyList<ProxyRowDto> Others);

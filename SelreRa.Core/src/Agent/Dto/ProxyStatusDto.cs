using System.Collections.Generic;

namespace SelreRa.Core.Agent.Dto;

/// <summary>
/// The proxy queue's state: are proxies making or waiting, how far along,
/// and out of what.
/// </summary>
public sealed record ProxyStatusDto(
    int DtoVersion,
    string State,
    UntrustedText Headline,
    UntrustedText Detail,
    string Counts,
    double Percent,
    string Remaining,
    bool FromPlaylist,
    IReadOnlyList<UntrustedText> Items);

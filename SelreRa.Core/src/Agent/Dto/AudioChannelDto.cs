/*
 * Immutable record, compared by value, for one channel: name, two flags and three optional levels.
 */
namespace SelreRa.Core.Agent.Dto;

public sealed record AudioChannelDto(
    UntrustedText Name,
    bool InLoudness,
    bool InLeqM,
    double? PeakDbfs,
    double? RmsDbfs,
    double? TruePeakDbtp);

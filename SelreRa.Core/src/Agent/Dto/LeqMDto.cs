/*
 * Immutable record pairing optional decibel values with verdict, badge, text, limit and method
 * fields.
 */
namespace SelreRa.Core.Agent.Dto;

public sealed record LeqMDto(
    double? ValueDb,
    double? LoudestTenMinutesDb,
    string Verdict,
    string Badge,
    UntrustedText Text,
    double? LimitDb,
    string LimitBody,
    string LimitAppliesTo,
    string Method);

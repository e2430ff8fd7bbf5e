/*
 * Immutable record holding verdict and reason strings, UntrustedText text and By values, and a
 * string timestamp.
 */
namespace SelreRa.Core.Agent.Dto;

public sealed record ReviewerVerdictDto
    (string Verdict, string Reason, UntrustedText Text, UntrustedText By, string AtUtc);

/*
 * Pairs a severity with a code and message for one encoding problem.
 */
namespace SelreRa.Core.Encoding;

public sealed record EncodingIssue(EncodingIssueSeverity Severity, string Code, string Message);

/*
 * Immutable record reporting an export's state string, integer percent, and UntrustedText status
 * and output.
 */
namespace SelreRa.Core.Agent.Dto;

public sealed record ExportStatusDto
    (int DtoVersion, string State, int Percent, UntrustedText Status, UntrustedText Output);

/*
 * Immutable record reporting a certificate export: path as untrusted text, byte count, certificate
 * count and a rename flag.
 */
namespace SelreRa.Core.Agent.Dto;

public sealed record DeviceCertExportDto(
    int DtoVersion,
    UntrustedText Path,
    long Bytes,
    int Certificates,
    bool Renamed);

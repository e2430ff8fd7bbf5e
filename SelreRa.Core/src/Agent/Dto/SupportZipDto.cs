/*
 * Immutable record giving a path as UntrustedText and a long Bytes count.
 */
namespace SelreRa.Core.Agent.Dto;

public sealed record SupportZipDto(int DtoVersion, UntrustedText Path, long Bytes);

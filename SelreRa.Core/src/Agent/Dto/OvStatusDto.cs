/*
 * Immutable record carrying two flags, UntrustedText chip and message, a NeedsConfirm and Missing
 * flag, and a read-only UntrustedText folder list.
 */
using System.Collections.Generic;

namespace SelreRa.Core.Agent.Dto;

public sealed record OvStatusDto
    (int DtoVersion,
     bool IsVf,
     UntrustedText Chip,
     UntrustedText Message,
     bool NeedsConfirm,
     bool Missing,
     IReadOnlyList<UntrustedText> OvFolders);

// Named report templates — a template is a set of omission keys plus a cover
// flag.

namespace SelreRa.Core.Agent.Dto;

/// <summary>
/// Omit lists section keys left out of the report; only the name is untrusted.
/// </summary>
public sealed record ReportTemplateDto(
    UntrustedText? Name,
    IReadOnlyList<string> Omit,
    bool Cover);

public sealed record ReportTemplatesDto(
    int DtoVersion,
    IReadOnlyList<ReportTemplateDto> Templates);

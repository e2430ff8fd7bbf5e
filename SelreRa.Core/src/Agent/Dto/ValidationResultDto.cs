using System.Collections.Generic;

namespace SelreRa.Core.Agent.Dto;

/// <summary>Result read model. Elapsed time is not included.</summary>
public sealed record ValidationResultDto(
    int DtoVersion, string JobId, string Outcome, UntrustedText? Message, VerdictDto? Verdict,
    UntrustedText? Package, UntrustedText? PackageName, int CplIndex, int TotalChecks, int PassedChecks,
    int FindingCount, IReadOnlyList<FindingBriefDto> TopFindings, int MoreFindings,
    IReadOnlyList<CheckNotRunDto> ChecksNotRun, IReadOnlyList<string> DisabledChecks,
    string EngineVersion, string CompletedAtUtc);

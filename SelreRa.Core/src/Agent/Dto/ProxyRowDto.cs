namespace SelreRa.Core.Agent.Dto;

/// <summary>
/// One proxy as the agent sees it: what it is, how big, and whether — and why
/// not — it could be activated.
/// </summary>
public sealed record ProxyRowDto(
    UntrustedText FileName,
    UntrustedText Title,
    UntrustedText Detail,
    long SizeBytes,
    string State,
    bool CanActivate,
    UntrustedText Reason);

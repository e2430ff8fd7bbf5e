namespace SelreRa.Core.Agent.Dto;

/// <summary>One CPL row of the opened package's compositions.</summary>
public sealed record CompositionDto(
    int Index,
    UntrustedText FileName,
    UntrustedText CplId,
    UntrustedText Title,
    UntrustedText ContentKind,
    bool Encrypted,
    int ReelCount,
    string DurationDisplay,    // backend-formatted
    UntrustedText EditRate);

namespace SelreRa.Core.Agent.Dto;

/// <summary>One finding with coded fields and projected review state.</summary>
public sealed record FindingDto(int Index, string Severity, string Category, string Check, UntrustedText Description,
    UntrustedText Asset, string Impact, string ImpactLabel, string Meaning, string Action,
    bool LikelyFalsePositive, bool IsNote, string? ReviewStatus = null, UntrustedText? ReviewNote = null);

using System.Collections.Generic;

namespace SelreRa.Core.Agent.Dto;

/// <summary>Result of agent.export_report.</summary>
public sealed record ReportExportDto(
    int DtoVersion,
    string JobId,
    string Format,
    VerdictDto Verdict,
    UntrustedText Path,
    long Bytes,
    bool Renamed = false);

/// <summary>Result of packages.find.</summary>
public sealed record PackagesFindDto(
    int DtoVersion,
    UntrustedText Folder,
    int Depth,
    int Found,
    IReadOnlyList<UntrustedText> Packages,
    bool Partial,
    IReadOnlyList<string> Notes);

/// <summary>Result of audio.levels.</summary>
public sealed record AudioLevelsDto(
    int DtoVersion,
    string State,
    UntrustedText Package,
    UntrustedText PackageName,
    int CplIndex,
    bool MatchesOpenComposition,
    int Progress,
    UntrustedText Status,
    LeqMDto? LeqM,
    LoudnessDto? Bs1770,
    AudioLayoutDto Layout,
    double? DurationSeconds,
    int? SampleRate,
    IReadOnlyList<AudioChannelDto> Channels,
    string? Next,
    string Meaning);

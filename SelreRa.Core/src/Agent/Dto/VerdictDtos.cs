using System.Collections.Generic;

namespace SelreRa.Core.Agent.Dto;

/// <summary>A run's verdict, as the app shows it, with the counts and gaps it rests on and its plain meaning.</summary>
public sealed record VerdictDto(
    string Kind, string Badge, string ReportWord, string Headline, string? PartialNote,
    int Errors, int Warnings, int Info,
    int GapCount, IReadOnlyList<string> GapNotes,
    int DisabledCategories, int DisabledChecks, bool HashCheckOff,
    string Meaning);

/// <summary>A check the run did not carry out, with its skip class and the checker's reason.</summary>
public sealed record CheckNotRunDto(string Check, string Category, string SkipClass, UntrustedText Reason);

/// <summary>One of the first findings of a run, in a line.</summary>
public sealed record FindingBriefDto(string Severity, string Check, string ImpactLabel, UntrustedText Text);

/// <summary>One page of a run's findings. NextOffset is null on the last page.</summary>
public sealed record FindingsPageDto(
    int DtoVersion, string JobId, int Total, int Offset, int Limit, int? NextOffset,
    IReadOnlyList<FindingDto> Findings);

/// <summary>A request the app refused, with its code and the reason in the app's words.</summary>
public sealed record RefusalDto(string Code, string Reason);

/// <summary>A report rendered inline.</summary>
public sealed record ReportRenderDto(int DtoVersion, string JobId, string Format, VerdictDto Verdict, UntrustedText Text);

/// <summary>Where a saved frame went and what it shows.</summary>
public sealed record FrameSavedDto(
    int DtoVersion, string Viewer, UntrustedText Path, int Width, int Height, string Format,
    bool Full, bool BurnIn, long Frame, string Timecode, UntrustedText Name);

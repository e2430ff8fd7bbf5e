using System.Collections.Generic;

namespace SelreRa.Core.Agent.Dto;

/// <summary>One reply in a review note's discussion thread.
/// `text`/`by` are agent-readable project content; `atUtc` is metadata.</summary>
public sealed record NoteReplyDto(
    UntrustedText Text,
    UntrustedText By,
    bool          ByAgent,
    string        AtUtc);

/// <summary>One timeline comment / annotation, including its structured
/// discussion thread. `text`/`by` are agent-readable project content;
/// identity and timing fields are structured metadata.</summary>
public sealed record ReviewNoteDto(
    string                     Id,
    string                     Timecode,
    long                       Frame,
    string                     Severity,
    string                     Category,
    string                     Status,
    UntrustedText              Text,
    UntrustedText              By,
    string                     CreatedUtc,
    IReadOnlyList<NoteReplyDto> Replies     = null,
    UntrustedText              Assignee     = null,
    bool                       Verified     = false,
    UntrustedText              VerifiedBy   = null,
    UntrustedText              StatusReason = null);

/// <summary>
/// One review-module release-checklist item. `item`/`by` are
/// agent-readable project content; review state is structured metadata.
/// </summary>
public sealed record ChecklistItemDto(
    UntrustedText Item,
    bool          Reviewed,
    UntrustedText By,
    string        AtUtc);

/// <summary>
/// Typo-check verdict snapshot: counts by disposition, open-note counts
/// by severity, the unticked release checklist total, and an availability
/// flag. <c>word</c>/<c>line</c> are agent-readable source content.</summary>
public sealed record ReviewedVerdictDto(
    string      Word,
    UntrustedText Line,
    int         Waived,
    int         FalsePositives,
    int         Confirmed,
    int         Unreviewed,
    int         OpenMajorNotes,
    int         OpenCriticalNotes,
    int         ChecklistOpen,
    bool        Available);

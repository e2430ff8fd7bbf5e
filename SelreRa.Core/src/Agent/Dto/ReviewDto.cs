using System.Collections.Generic;

namespace SelreRa.Core.Agent.Dto;

/// <summary>
/// The roll-up the Dashboard's "Review" tab reads: the agent's own verdict, how
/// the human reviewed it, whether the checklist was required, the checklist items,
/// the review notes, the confirmed / waived / false-positive counts, the signer's
/// attestation and the number of kept runs.
/// </summary>
public sealed record ReviewDto(
    int DtoVersion,
    string JobId,
    bool HasReview,
    ReviewerVerdictDto? ReviewerVerdict,
    ReviewedVerdictDto? Reviewed,
    bool ChecklistRequired,
    IReadOnlyList<ChecklistItemDto> Checklist,
    IReadOnlyList<ReviewNoteDto> Notes,
    int Confirmed,
    int Waived,
    int FalsePositives,
    SignOffStateDto SignOff,
    int RunsKept);

using System.Globalization;

using SelreRa.Core.Review;

namespace SelreRa.Core.Agent.Dto;

/// <summary>
/// The one mapping from a library review to its agent shape.
/// </summary>
public static class ReviewDtoMap
{
    /// <summary>
    /// Free text from notes, verdicts and replies is capped at this many characters on the wire.
    /// </summary>
    private const int TextLimit = 2000;
    /// <summary>
    /// Names of reviewers, authors, assignees and checklist items are capped at this shorter
    /// length.
    /// </summary>
    private const int NameLimit = 200;

    // Dates leave the host as UTC, canonical and lexically sortable.
    public static string Iso(DateTime t) => t.ToUniversalTime()
        .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    // Every closed set on the wire is the lower-case name of its enum; the
    // compound names carry their separator.
    public static string VerdictWord(ReviewerDisposition d) => d switch
    {
        ReviewerDisposition.Pass => "pass",
        ReviewerDisposition.PassWithExceptions => "pass_with_exceptions",
        ReviewerDisposition.Fail => "fail",
        ReviewerDisposition.NeedsRework => "needs_rework",
        _ => "none",
    };

    /// <summary>
    /// Only these two members need special words; every other reason goes out as its lower-cased
    /// enum name, so renaming a member changes the wire.
    /// </summary>
    public static string ReasonWord(VerdictReason r) =>
        r == VerdictReason.None ? "none" :
        r == VerdictReason.WrongVersion ? "wrong_version" : r.ToString().ToLowerInvariant();

    // The wire names this status without a mark.
    public static string StatusWord(NoteStatus s) =>
        s == NoteStatus.WontFix ? "wont_fix" : s.ToString().ToLowerInvariant();

    /// <summary>
    /// An operator's in-flight review as its wire shape, plus the sign-off.
    /// </summary>
    public static ReviewDto Of(string jobId, PackageReview rv,
        ReviewedVerdict reviewed, SignOffStateDto signOff)
    {
        // Null when no verdict is in force, which sends a null verdict block rather than a
        // placeholder.
        var v = ReviewerVerdicts.InForce(rv);
        // True once the operator has recorded anything (a reviewed finding, a
        // note, verdict, sign-off or ticked item), and for any review holding runs.
        bool started = !(!rv.Findings.Any(f => f.Status != FindingStatus.Unreviewed)
            && rv.Notes.Count == 0 && rv.Verdicts.Count == 0 && rv.SignOffs.Count == 0
            && !rv.Checklist.Any(static c => c.Done))
            || rv.Runs.Count > 0;

        // Counts only notes still open, so resolved or waived notes of that severity never add to
        // the open totals.
        int Open(NoteSeverity s) => rv.Notes.Count(n => n.Severity == s && n.Status == NoteStatus.Open);

        // Positional record: argument order must match the ReviewDto constructor exactly, and
        // several reviewed counts appear twice on purpose.
        return new ReviewDto(
            DtoVersion.Current, jobId, started,
            v is null ? null : new ReviewerVerdictDto(VerdictWord(v.Disposition),
                ReasonWord(v.Reason), UntrustedText.Of(v.Text, TextLimit), UntrustedText.Of(v.Reviewer, NameLimit), Iso(v.AtUtc)),
            new ReviewedVerdictDto(reviewed.Word, UntrustedText.Of(reviewed.Line, TextLimit), reviewed.Waived,
                reviewed.FalsePositives, reviewed.Confirmed, reviewed.Unreviewed,
                Open(NoteSeverity.Major), Open(NoteSeverity.Critical),
                reviewed.ChecklistOpen, reviewed.Available),
            rv.ChecklistRequired,
            rv.Checklist.Select(c => new ChecklistItemDto(UntrustedText.Of(c.Item, NameLimit), c.Done,
                c.Done ? UntrustedText.Of(c.Reviewer, NameLimit) : null, c.Done ? Iso(c.AtUtc) : null)).ToList(),
            ReviewNotes.InOrder(rv.Notes).Select(n => new ReviewNoteDto(n.Id, n.Timecode, n.Frame,
                n.Severity.ToString().ToLowerInvariant(), n.Category.ToString().ToLowerInvariant(),
                StatusWord(n.Status), UntrustedText.Of(n.Text, TextLimit), UntrustedText.Of(n.Author, NameLimit), Iso(n.CreatedUtc),
                n.Replies.Select(x => new NoteReplyDto(UntrustedText.Of(x.Text, TextLimit), UntrustedText.Of(x.Author, NameLimit),
                    x.ByAgent, Iso(x.AtUtc))).ToList(),
                n.AssigneeName.Length > 0 ? UntrustedText.Of(n.AssigneeName, NameLimit) : null,
                n.IsVerified, n.IsVerified ? UntrustedText.Of(n.VerifiedBy, NameLimit) : null,
                n.StatusReason.Length > 0 ? UntrustedText.Of(n.StatusReason, TextLimit) : null)).ToList(),
            reviewed.Confirmed, reviewed.Waived, reviewed.FalsePositives,
            signOff, rv.Runs.Count);
    }
}

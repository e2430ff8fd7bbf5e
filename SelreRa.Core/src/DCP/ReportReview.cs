using SelreRa.Core.Review;

namespace SelreRa.Core.DCP;

/// <summary>
/// The review block of the report: the reviewer's judgements, notes, sign-offs and run history,
/// the findings the review describes that this report no longer knows, and the
/// <see cref="ReviewedVerdict"/> that a reviewer's own judgements can override the machine's to.
///
/// Two shapes:
///
/// <list type="bullet">
/// <item><see cref="For"/> is the feature's own on/off. The report embeds NO review section at all
/// when the review holds no judgements, notes, sign-offs, stored verdicts or history worth
/// showing.</item>
/// <item>The constructor takes the data as it is. <see cref="NotesDirectory"/> defaults to null,
/// so a note's thumbnail is carried as a filename and not read.</item>
/// </list>
/// </summary>
public sealed record ReportReview(
    PackageReview             Review,
    ReviewedVerdict           Verdict,
    IReadOnlyList<FindingReview> Orphans,
    string?                   NotesDirectory = null)
{
    /// <summary>
    /// True when the reviewer has acted on the package: a finding is no longer pending, a
    /// reviewer verdict is in force, or a major note is still open.
    /// </summary>
    public bool HasJudgements
    {
        get
        {
            // Any finding moved off Pending counts, whatever the outcome.
            bool any = Review.Findings.Any(f => f.Status != FindingStatus.Unreviewed)
                    || ReviewerVerdicts.InForce(Review) is not null;
            // Notes, where there is no triage outcome at all.
            if (!any && Review.Notes.Any(n => n.Severity >= NoteSeverity.Major
                                           && n.Status == NoteStatus.Open)) any = true;
            return any;
        }
    }

    public PackageReview Review { get; init; } = Review;

    /// <summary>
    /// The report's verdict reconciled with the reviewer's judgements.
    /// </summary>
    public ReviewedVerdict Verdict { get; init; } = Verdict;

    /// <summary>
    /// Findings the review describes that this report no longer knows: documented, still rendered.
    /// Computed once here, so the renderers agree on it.
    /// </summary>
    public IReadOnlyList<FindingReview> Orphans { get; init; } = Orphans;

    /// <summary>
    /// Where the review's note images live, so the block can read them. Null means no image
    /// gets read. A path is assembled only from the note's own filename, and the size is capped
    /// because this goes into the report.
    /// </summary>
    public string? NotesDirectory { get; init; } = NotesDirectory;

    /// <summary>
    /// Null when the review is an empty document: no section at all, on purpose, because the
    /// feature's own on/off is all-or-nothing. "Empty" means no judgements, no notes and no
    /// multi-run history: one run with every check passing is an empty review document the
    /// same as a review that was never started.
    /// </summary>
    public static ReportReview? For(DcpCheckReport report, PackageReview? review,
                                    string? notesDirectory = null)
    {
        // Notes and sign-offs count even when nothing is open. A single run is not history, so
        // Runs needs at least 2 before it alone earns a section.
        bool any = review is not null
                && (review.Findings.Any(f => f.Status != FindingStatus.Unreviewed)
                 || review.Notes.Count > 0 || review.SignOffs.Count > 0
                 || review.Verdicts.Count > 0
                 || review.Checklist.Any(c => c.Done) || review.Runs.Count >= 2);
        if (!any) return null;

        // A report without results is treated as an empty result list, so every finding the review
        // describes becomes an orphan.
        var results = report.Results ?? new List<DcpCheckResult>();
        // The sign-off is resolved once here so both renderers show the same status.
        var (signOff, soStatus) = SignOffs.StatusOf(review!, report);

        return new ReportReview(review!,
                                ReviewedVerdict.Compute(DcpReportExport.ReportVerdict(report),
                                                        results, review!),
                                review!.Orphans(results),
                                notesDirectory)
        {
            // These are set only through For. A record built with the constructor leaves
            // Comparison null despite the non-null type.
            SignOff = signOff,
            SignOffStatus = soStatus,
            Comparison = RunHistory.Compare(review, report),
        };
    }

    /// <summary>
    /// How this report's run compares with the runs the review has recorded.
    /// </summary>
    public RunComparison Comparison { get; init; } = null!;

    /// <summary>The current sign-off and how it stands, resolved once for both renderers' parity.</summary>
    public SignOff? SignOff { get; init; }
    public SignOffStatus SignOffStatus { get; init; }

    /// <summary>
    /// Every sign-off but the last, newest first. Math.Max keeps Take from going negative when
    /// there are no sign-offs, which then yields an empty list.
    /// </summary>
    public IReadOnlyList<SignOff> EarlierSignOffs => Review.SignOffs
        .Take(Math.Max(0, Review.SignOffs.Count - 1)).Reverse().ToList();

    public IReadOnlyList<ReviewNote> Notes => ReviewNotes.InOrder(Review.Notes);

    /// <summary>
    /// A note's thumbnail bytes, read here so the renderers stay free of file I/O.
    /// </summary>
    public byte[]? ThumbnailOf(ReviewNote n)
    {
        // Only a bare filename is accepted: no separators, no "..", no rooted path. The read
        // therefore stays inside NotesDirectory. A missing directory or name gives null, not an
        // error.
        if (NotesDirectory is null || string.IsNullOrEmpty(n.Thumbnail)
            || n.Thumbnail.Contains('/') || n.Thumbnail.Contains('\\') || n.Thumbnail.Contains("..")
            || System.IO.Path.IsPathRooted(n.Thumbnail))
            return null;
        // Any I/O failure, including the file vanishing between the check and the read, falls back
        // to no thumbnail.
        try
        {
            string p = System.IO.Path.Combine(NotesDirectory, n.Thumbnail!);
            // The cap is 512 × 1024 = 524,288 bytes. A larger file yields no thumbnail rather than
            // a truncated one.
            return System.IO.File.Exists(p) && new System.IO.FileInfo(p).Length <= 512 * 1024
                ? System.IO.File.ReadAllBytes(p) : null;
        }
        catch { return null; }
    }
}

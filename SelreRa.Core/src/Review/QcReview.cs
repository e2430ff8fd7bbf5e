using SelreRa.Core.DCP;
using SelreRa.Core.QC;
using SelreRa.Core.Reports;

namespace SelreRa.Core.Review;

/// <summary>The review of a media file's QC findings, kept in the same review store as a package's.</summary>
public static class QcReview
{
    /// <summary>The judgement of a finding; an empty, unreviewed one when none has been given.</summary>
    public static FindingReview For(PackageReview review, QcEvent e)
    {
        var fp = QcFindingFingerprint.Of(e);
        return review.Findings.FirstOrDefault(f => f.Fingerprint == fp)
               ?? new FindingReview { Fingerprint = fp, CheckName = e.CheckName, Severity = e.Severity.ToString(), Message = e.Description };
    }

    public static bool Set(PackageReview review, QcEvent e, FindingStatus status, string reason, string reviewer,
        DateTime atUtc, bool agentByFlag = false, string reviewerId = "")
        => review.SetFinding(QcFindingFingerprint.Of(e), e.CheckName, e.StartTimecode, e.Severity.ToString(), e.Description,
            status, reason, reviewer, atUtc, agentByFlag, reviewerId);

    private static bool IsError(QcEvent e) => e.Severity is QcSeverity.Error or QcSeverity.Critical;

    public static ReviewedVerdict ReviewedVerdictFor(RunVerdict automated, IReadOnlyList<QcEvent> events, PackageReview review)
        => ReviewedVerdict.Fold(automated, (events ?? []).Where(IsError).Select(e => For(review, e).Status), review);

    /// <summary>The review as the QC report's disposition set: each decided finding, the reviewed word and the sign-off.</summary>
    public static QcDispositionSet ToDispositions(PackageReview review, IReadOnlyList<QcEvent> events, RunVerdict automated)
    {
        var set = new QcDispositionSet();
        foreach (var e in events ?? [])
        {
            var j = For(review, e);
            var state = j.Status switch
            {
                FindingStatus.Confirmed => FindingDisposition.Confirmed,
                FindingStatus.Waived => FindingDisposition.Waived,
                FindingStatus.FalsePositive => FindingDisposition.FalsePositive,
                _ => FindingDisposition.New,
            };
            if (state != FindingDisposition.New) set.Disposition(e, state, j.Reason, j.Reviewer);
        }
        var reviewed = ReviewedVerdictFor(automated, events ?? [], review);
        set.ReviewedWord = reviewed.Word;
        set.ReviewedHeadline = reviewed.Headline;
        set.ReviewedDetail = reviewed.Line;
        set.AutomatedBadge = automated.Badge;
        if (review.SignOffs.LastOrDefault() is { } s)
        {
            set.SignedOffBy = s.Name;
            set.SignedOffAtUtc = s.SignedUtc;
        }
        return set;
    }
}

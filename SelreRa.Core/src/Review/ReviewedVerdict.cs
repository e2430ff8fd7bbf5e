using SelreRa.Core.DCP;

namespace SelreRa.Core.Review;

/// <summary>
/// The automated verdict with the reviewers' decisions folded in. The automated verdict itself
/// never changes; this says what stands once every error has been confirmed, waived or found false.
/// </summary>
public sealed class ReviewedVerdict
{
    /// <summary>The reviewed word: the run's own word, REVIEWED PASS, REVIEW INCOMPLETE or FAIL.</summary>
    public string Word { get; private init; } = "";
    public string Line { get; private init; } = "";
    public string Headline => "Reviewed: " + Word;

    public int Confirmed { get; private init; }
    public int Waived { get; private init; }
    public int FalsePositives { get; private init; }
    public int Unreviewed { get; private init; }

    /// <summary>Open Major and Critical notes.</summary>
    public int MajorNotes { get; private init; }
    public int CriticalNotes { get; private init; }

    /// <summary>Checklist items not yet ticked, when the checklist is required.</summary>
    public int ChecklistOpen { get; private init; }

    /// <summary>False when the run did not check everything, so no review can turn it into a pass.</summary>
    public bool Available { get; private init; }

    /// <summary>The reviewers' verdict in force, or null.</summary>
    public ReviewerVerdict? Reviewer { get; private init; }
    public bool ReviewerStops => Reviewer?.Stops == true;

    public static ReviewedVerdict Compute(RunVerdict automated, IEnumerable<DcpCheckResult> results, PackageReview review)
    {
        var errors = (results ?? []).Where(r => string.Equals(r.Severity, "error", StringComparison.OrdinalIgnoreCase));
        return Fold(automated, errors.Select(r => review?.For(r)?.Status ?? FindingStatus.Unreviewed), review);
    }

    internal static ReviewedVerdict Fold(RunVerdict automated, IEnumerable<FindingStatus> errorStatuses, PackageReview? review)
    {
        var list = errorStatuses.ToList();
        int confirmed = list.Count(s => s == FindingStatus.Confirmed);
        int waived = list.Count(s => s == FindingStatus.Waived);
        int falsePos = list.Count(s => s == FindingStatus.FalsePositive);
        int open = list.Count - confirmed - waived - falsePos;
        bool available = automated.Kind is RunVerdictKind.Pass or RunVerdictKind.Errors;

        string word = !available || list.Count == 0 ? automated.ReportWord
            : confirmed > 0 ? "FAIL"
            : open > 0 ? "REVIEW INCOMPLETE"
            : "REVIEWED PASS";
        string line = list.Count == 0
            ? "No errors to review."
            : $"{list.Count} {(list.Count == 1 ? "error" : "errors")}: {confirmed} confirmed, {waived} waived, "
              + $"{falsePos} false {(falsePos == 1 ? "positive" : "positives")}, {open} not reviewed.";

        var (major, critical) = ReviewerVerdicts.SeriousNotes(review!);
        return new ReviewedVerdict
        {
            MajorNotes = major,
            CriticalNotes = critical,
            Word = word,
            Line = line,
            Confirmed = confirmed,
            Waived = waived,
            FalsePositives = falsePos,
            Unreviewed = open,
            ChecklistOpen = review is { ChecklistRequired: true } ? review.Checklist.Count(c => !c.Done) : 0,
            Available = available,
            Reviewer = review is null ? null : ReviewerVerdicts.InForce(review),
        };
    }
}

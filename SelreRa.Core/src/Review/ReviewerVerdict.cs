using System.Linq;
using System.Text.Json.Serialization;

namespace SelreRa.Core.Review;

// ---- 2. Last verdict in force ----
//
// ReviewerVerdict is a timestamped act: one is recorded each time a reviewer saves the verdict, and
// the newest is the verdict in force.

public sealed class ReviewerVerdict
{
    public string Text { get; set; } = "";                 // the reviewer's own reasoning
    public string Reviewer { get; set; } = "";
    public string ReviewerId { get; set; } = "";
    public DateTime AtUtc { get; set; }
    public bool ByAgent { get; set; }

    public ReviewerDisposition Disposition { get; set; }
    public VerdictReason Reason { get; set; }

    /// <summary>
    /// Not stored; derived from the disposition each time, so it cannot drift from it.
    /// </summary>
    [JsonIgnore]
    public bool Stops => Disposition is ReviewerDisposition.Fail or ReviewerDisposition.NeedsRework;
}

public static class ReviewerVerdicts
{
    public static readonly IReadOnlyList<ReviewerDisposition> Choices =
    [
        ReviewerDisposition.Pass, ReviewerDisposition.PassWithExceptions,
        ReviewerDisposition.Fail, ReviewerDisposition.NeedsRework,
    ];

    public static readonly IReadOnlyList<VerdictReason> Reasons =
    [
        VerdictReason.Picture, VerdictReason.Sound, VerdictReason.Subtitles, VerdictReason.Sync,
        VerdictReason.WrongVersion, VerdictReason.Content, VerdictReason.Other,
    ];

    public static string Label(ReviewerDisposition d) => d switch
    {
        ReviewerDisposition.Pass => "Pass",
        ReviewerDisposition.PassWithExceptions => "Pass with exceptions",
        ReviewerDisposition.Fail => "Fail",
        ReviewerDisposition.NeedsRework => "Needs rework",
        _ => "No verdict",
    };

    public static string Label(VerdictReason r) => r switch
    {
        VerdictReason.None => "",
        VerdictReason.WrongVersion => "Wrong version",
        _ => r.ToString(),
    };

    /// <summary>
    /// Unknown text maps to None, which InForce treats as no verdict, never to Pass.
    /// </summary>
    public static ReviewerDisposition ParseDisposition(string s) =>
        Choices.FirstOrDefault(c => string.Equals(Label(c), s, StringComparison.OrdinalIgnoreCase),
            ReviewerDisposition.None);

    /// <summary>
    /// Unknown or empty text becomes Other; None is not in Reasons, so it is never parsed back.
    /// </summary>
    public static VerdictReason ParseReason(string s) =>
        Reasons.FirstOrDefault(r => string.Equals(Label(r), s, StringComparison.OrdinalIgnoreCase),
            VerdictReason.Other);

    /// <summary>The reviewer's verdict in force — the latest recorded — or null when there is none or it was cleared.</summary>
    public static ReviewerVerdict InForce(PackageReview review) =>
        review?.Verdicts.LastOrDefault() is { Disposition: not ReviewerDisposition.None } v ? v : null;

    /// <summary>Open serious notes (Major, Critical) — what keeps a Pass honest.</summary>
    public static (int Major, int Critical) SeriousNotes(PackageReview review)
    {
        if (review == null) return (0, 0);
        // Resolved and other non-open notes do not count, however severe.
        return (review.Notes.Count(n => n.Severity == NoteSeverity.Major && n.Status == NoteStatus.Open),
                review.Notes.Count(n => n.Severity == NoteSeverity.Critical && n.Status == NoteStatus.Open));
    }

    /// <summary>Label with its reason, e.g. "Fail (Content)".</summary>
    public static string Describe(ReviewerVerdict v) =>
        Label(v.Disposition) + (Label(v.Reason) is { Length: > 0 } r ? " (" + r + ")" : "")
        + (v.Text.Length > 0 ? ": " + v.Text : "");
}

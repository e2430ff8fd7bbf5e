using SelreRa.Core.Reports;

namespace SelreRa.Core.Review;

/// <summary>A review decision on one finding, with who and when.</summary>
public record ReviewEvent(FindingStatus Status, string Reason, string Reviewer, DateTime AtUtc,
                          // True for a pass taken from a stored agent rather than from a person.
                          bool ByAgent = false,
                          // Who, as an ID, when the name is not enough to say which person it is.
                          string ReviewerId = "");

/// <summary>
/// The current state of one finding in a review, plus the decision history for package pages.
/// </summary>
public sealed class FindingReview
{
    public string Fingerprint { get; set; } = "";
    public string CheckName { get; set; } = "";
    public string Asset { get; set; } = "";
    public string Severity { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>
    /// Status, reason, reviewer and time hold the latest decision; earlier ones are kept in
    /// History.
    /// </summary>
    public FindingStatus Status { get; set; }
    public string Reason { get; set; } = "";
    public string Reviewer { get; set; } = "";

    /// <summary>
    /// Who the reviewer is when their name alone cannot say which person it is. Empty on marks taken before
    /// identities were used for marks, which are simply found on the roster by name.
    /// </summary>
    public string ReviewerId { get; set; } = "";
    /// <summary>Marked as a result of a stored agent.</summary>
    public bool ByAgent { get; set; }
    public DateTime AtUtc { get; set; }
    public List<ReviewEvent> History { get; set; } = new();
}

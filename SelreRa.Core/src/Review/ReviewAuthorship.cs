using System.Linq;
using System.Text.Json.Serialization;
using SelreRa.Core.DCP;
using SelreRa.Core.Reports;

namespace SelreRa.Core.Review;

// ---- 1. Agents cannot act on a person's review ----
//
// Attributed QC records carry a hard ByAgent flag. When the caller is an agent and the record was
// made by a person, the act is refused and the refusal tells the agent what to do instead — add its
// own note against it.
//
//   What is refused: changing or withdrawing a check, a finding judgement, a verdict, or a note's
//   status, where the addressed record is person-made.
//   What is NOT refused: anything an agent made itself, and adding a new observation or reply.
//   Who counts as an agent: the flag, nothing else — no name-pattern guessing.

/// <summary>Whether an attributed QC record was made by an agent, from its hard flag.</summary>
public static class ReviewAuthorship
{
    /// <summary>The record's own flag.</summary>
    public static bool IsAgent(bool flag, string name = null) => flag;

    /// <summary>
    /// The name and date are added only when a name was recorded; with no name the sentence still
    /// reads whole.
    /// </summary>
    private static string Refusal(string what, string who, DateTime at) =>
        "A person made this " + what + (who.Length > 0 ? " (" + who + ", " + at.ToString("yyyy-MM-dd") + ")" : "")
        + ", so only a person can change or withdraw it. Add your own note, or ask the reviewer to change it.";

    /// <summary>Refuses an agent's revision of the QC verdict a person recorded.</summary>
    public static string RefuseVerdict(PackageReview review)
    {
        var v = ReviewerVerdicts.InForce(review);
        // No verdict in force, or an agent's own verdict, leaves the agent free to record another.
        if (v == null || IsAgent(v.ByAgent, v.Reviewer)) return null;
        return Refusal("verdict", v.Reviewer, v.AtUtc);
    }

    /// <summary>Refuses an agent's judgement of a finding a person has already judged.</summary>
    public static string RefuseJudgement(PackageReview review, DcpCheckResult finding)
    {
        var j = review?.For(finding);
        // A pending finding has no judgement to overturn, so any agent may judge it.
        if (j == null || j.Status == FindingStatus.Unreviewed) return null;
        if (!IsAgent(j.ByAgent, j.Reviewer)) return Refusal("judgement", j.Reviewer, j.AtUtc);
        return null;
    }

    /// <summary>
    /// Same rule as the overload above, for a finding looked up as a QC event.
    /// </summary>
    public static string RefuseJudgement(PackageReview review, QcEvent finding)
    {
        var j = review != null ? QcReview.For(review, finding) : null;
        if (j == null || j.Status == FindingStatus.Unreviewed) return null;
        if (!IsAgent(j.ByAgent, j.Reviewer)) return Refusal("judgement", j.Reviewer, j.AtUtc);
        return null;
    }

    /// <summary>Refuses an agent unticking a checklist item a person ticked off.</summary>
    public static string RefuseChecklistUntick(PackageReview review, string item)
    {
        // Items are matched without regard to case; an item not on the list, or not ticked, leaves
        // nothing to refuse.
        var e = review?.Checklist.FirstOrDefault(x => string.Equals(x.Item, item, StringComparison.OrdinalIgnoreCase));
        if (e == null || !e.Done) return null;
        if (!e.ByAgent)
            return "A person ticked this item" + (e.Reviewer.Length > 0 ? " (" + e.Reviewer + ", "
                + e.AtUtc.ToString("yyyy-MM-dd") + ")" : "") + ", so only a person can untick it."
                + " Add your own note, or ask the reviewer.";
        return null;
    }

    /// <summary>Refuses an agent closing or changing the status of a note a person made.</summary>
    public static string RefuseNoteStatus(PackageReview review, string noteId)
    {
        var n = review?.Notes.FirstOrDefault(x => x.Id == noteId);
        if (n == null) return null;
        // A person's verification stands, so an agent may not erase it either.
        if (n.IsVerified && !n.VerifiedByAgent)
            return Refusal("verification", n.VerifiedBy, n.VerifiedAtUtc ?? n.CreatedUtc);
        // Any recorded status setter, status time or non-open status counts as touched; only then
        // does the status setter own the note instead of its author.
        bool statusTouched = n.StatusBy.Length > 0 || n.StatusAtUtc != null || n.Status != NoteStatus.Open;
        string who = statusTouched ? n.StatusBy : n.Author;
        bool agent = statusTouched ? IsAgent(n.StatusByAgent, n.StatusBy) : IsAgent(n.AuthorIsAgent, n.Author);
        if (agent) return null;
        if (!statusTouched)
            return "This note was taken by a person" + (who.Length > 0 ? " (" + who + ", "
                + n.CreatedUtc.ToString("yyyy-MM-dd") + ")" : "") + ", so only a person can close or change its status."
                + " Add your own note, or ask the reviewer.";
        // With no status time, the note's creation date is shown instead.
        return Refusal("status", who, n.StatusAtUtc ?? n.CreatedUtc);
    }
}

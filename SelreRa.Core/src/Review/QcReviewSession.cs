using SelreRa.Core.DCP;
using SelreRa.Core.Reports;

namespace SelreRa.Core.Review;

/// <summary>
/// One person's review of one rendered package, opened for its media and written back at once
/// whenever a judgement, note or verdict is recorded.
/// </summary>
public sealed class QcReviewSession
{
    private readonly ReviewStore _store;
    private readonly RosterStore _rosterStore;

    public string MediaPath { get; }
    public PackageReview Review { get; private set; }
    public ReviewerRoster Roster { get; }

    /// <summary>Why the stored review could not be read, if it could not.</summary>
    public string Problem { get; private set; }

    /// <summary>The name printed on the reviewer's verdict.</summary>
    public string ReviewerName { get; set; } = "";

    /// <summary>The ID remembered against <see cref="ReviewerName"/>.</summary>
    public string RememberedReviewerId { get; set; } = "";

    private QcReviewSession(string mediaPath, ReviewStore store, RosterStore rosterStore,
        PackageReview review, ReviewerRoster roster)
    {
        MediaPath = mediaPath;
        _store = store;
        _rosterStore = rosterStore;
        Review = review;
        Roster = roster;
    }

    /// <summary>
    /// The session for <paramref name="mediaPath"/>, or null when no review is found for it in
    /// <paramref name="directory"/>.
    /// </summary>
    public static QcReviewSession Open(string mediaPath, string directory) =>
        Open(mediaPath, directory, null);

    public static QcReviewSession Open(string mediaPath, string directory, ReviewerRoster roster)
    {
        var store = new ReviewStore(directory);
        var review = store.LookupMedia(mediaPath);
        if (review is null) return null;

        var rosterStore = new RosterStore(directory);
        var session = new QcReviewSession(mediaPath, store, rosterStore, review,
            roster ?? rosterStore.Load());
        // A review was found but its file would not parse, so a blank one stands in; that message
        // outranks a roster problem.
        var unreadable = store.UnreadableFor(review.PackageKey);
        if (unreadable is not null)
            session.Problem = "The saved review (" + unreadable
                + ") could not be read, so a blank one is in use; the unreadable file is kept beside it.";
        else if (roster is null && rosterStore.Problem is { Length: > 0 } rosterProblem)
            session.Problem = rosterProblem;
        return session;
    }

    /// <summary>The ID judgements are filed under: sticky from this reviewer's last entry.</summary>
    public string ReviewerId => Roster.IdFor(ReviewerName, RememberedReviewerId);

    /// <summary>True when a name has been entered; judgements require it.</summary>
    public bool CanJudge => ReviewerName.Trim().Length > 0;

    /// <summary>The reviewer's judgement of <paramref name="e"/>, empty when none has been given.</summary>
    public FindingReview Judgement(QcEvent e) => QcReview.For(Review, e);

    /// <summary>
    /// Writes the reviewer's judgement of <paramref name="e"/>, dated <paramref name="atUtc"/>; an
    /// empty status is returned to automatic. Returns false when no name has been entered, so the
    /// review is never attributed to nobody.
    /// </summary>
    public bool Judge(QcEvent e, FindingStatus status, string reason, DateTime atUtc, string agentBy = null)
    {
        bool agent = !string.IsNullOrWhiteSpace(agentBy);
        // An agent names itself through agentBy, so it may act without a reviewer name; a person
        // may not, or the act would be filed under nobody.
        if (!agent && !CanJudge) return false;
        if (!QcReview.Set(Review, e, status, reason,
                agent ? agentBy.Trim() : ReviewerName.Trim(), atUtc,
                agentByFlag: agent, reviewerId: agent ? "" : ReviewerId))
            return false;
        // Only a write that QcReview.Set accepted reaches the store; a refused judgement leaves
        // the file untouched.
        Save();
        return true;
    }

    /// <summary>
    /// Writes a reviewer's note at the playhead and saves it. Returns false when no name has been
    /// entered and no agent is named, or when the note could not be added.
    /// </summary>
    public bool AddNote(long frame, double fps, string text, NoteCategory category,
        NoteSeverity severity, DateTime atUtc, string agentBy = null)
    {
        bool agent = !string.IsNullOrWhiteSpace(agentBy);
        if (!agent && !CanJudge) return false;
        // The on-screen timecode and the exported notes tally use the whole frame rate.
        int rate = (int)Math.Max(1, Math.Round(fps));
        var note = new ReviewNote
        {
            Frame = Math.Max(0, frame),
            ReelFrame = Math.Max(0, frame),
            Reel = 1,
            Fps = rate,
            Category = category,
            Severity = severity,
            Text = text,
            Author = agent ? agentBy.Trim() : ReviewerName.Trim(),
            AuthorId = agent ? "" : ReviewerId,
            AuthorIsAgent = agent,
        };
        if (!Review.AddNote(note, atUtc)) return false;
        Save();
        return true;
    }

    /// <summary>
    /// Records a new verdict by the named reviewer or agent and saves it; returns false without a
    /// name or when the review refuses it.
    /// </summary>
    public bool SetVerdict(ReviewerDisposition d, VerdictReason reason, string text, DateTime atUtc,
        string agentBy = null)
    {
        bool agent = !string.IsNullOrWhiteSpace(agentBy);
        if (!agent && !CanJudge) return false;
        if (!Review.SetVerdict(d, reason, text,
                agent ? agentBy.Trim() : ReviewerName.Trim(), atUtc,
                byAgent: agent, reviewerId: agent ? "" : ReviewerId))
            return false;
        Save();
        return true;
    }

    /// <summary>
    /// Only IO and access failures are caught; any other exception reaches the caller.
    /// </summary>
    public void Save()
    {
        try
        {
            _store.Save(Review);
            // A successful save clears any earlier problem, including an unreadable-file notice
            // from Open.
            Problem = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The judgement stays on this session; the next savable action writes it.
            Problem = "The review could not be saved: " + ex.Message;
        }
    }

    /// <summary>The rule-based verdict with the reviewer's acts folded in.</summary>
    public ReviewedVerdict Reviewed(RunVerdict automated, IReadOnlyList<QcEvent> events) =>
        QcReview.ReviewedVerdictFor(automated, events, Review);

    /// <summary>
    /// The dispositions for the report: <c>null</c> when no one has reviewed this package, which is
    /// how a report made without a review is told apart from one with nothing left open.
    /// </summary>
    public QcDispositionSet ForReport(RunVerdict automated, IReadOnlyList<QcEvent> events) =>
        Review.HasPersonRecords || Review.SignOffs.Count > 0 || Review.Notes.Count > 0
            ? QcReview.ToDispositions(Review, events, automated)
            : null;
}

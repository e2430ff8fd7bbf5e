namespace SelreRa.Core.Review;

using SelreRa.Core.DCP;
using System.Security.Cryptography;
using System.Text;

public sealed class PackageReview
{
    public int Version { get; set; } = 1;
    /// <summary>The key this review is associated with, stored so a file can be inspected without re-parsing the package.</summary>
    public string PackageKey { get; set; } = "";
    /// <summary>The composition's UUID.</summary>
    public string CplId { get; set; } = "";
    /// <summary>The packing lists carrying the composition.</summary>
    public List<string> PklIds { get; set; } = [];
    /// <summary>The package's title.</summary>
    public string Title { get; set; } = "";
    /// <summary>Every normalised title this composition has been filed under.</summary>
    public List<string> KnownTitles { get; set; } = [];
    /// <summary>
    /// SeparateChosen is settable here but is not read anywhere in this class.
    /// </summary>
    public bool SeparateChosen { get; set; }

    /// <summary>Is this title one this composition has carried before? Compares normalised titles.</summary>
    public bool KnowsTitle(string normalisedTitle)
        => KnownTitles.Contains(normalisedTitle)
        // A review with no title table is judged by its own title.
        || (KnownTitles.Count == 0 && ReviewPackageKey.NormaliseTitle(Title) == normalisedTitle);

    /// <summary>Remember a further normalised title for this composition.</summary>
    public void AddKnownTitle(string normalisedTitle)
    {
        // An empty normalised title is never stored, so a blank title can never match.
        if (normalisedTitle.Length == 0) return;
        // An empty table starts with the review's own title.
        if (KnownTitles.Count == 0)
        {
            // The review's own title is added first so that an empty table, which line 30 treats
            // as holding that title, keeps matching it after the first addition.
            var own = ReviewPackageKey.NormaliseTitle(Title);
            if (own is { Length: > 0 }) KnownTitles.Add(own);
        }
        if (!KnownTitles.Contains(normalisedTitle)) KnownTitles.Add(normalisedTitle);
    }
    public List<FindingReview> Findings { get; set; } = [];
    public List<ReviewNote> Notes { get; set; } = [];
    /// <summary>The number the next note made from scratch takes. A note keeps its number however it moves afterwards.</summary>
    public int NextNoteNumber { get; set; } = 1;
    /// <summary>Deleted notes are kept beside the live list, so their numbers are never handed out again.</summary>
    public List<ReviewNote> RemovedNotes { get; set; } = [];
    /// <summary>Sign-offs on the package. No signature means awaiting review.</summary>
    public List<SignOff> SignOffs { get; set; } = [];
    /// <summary>Named snapshots of the review state.</summary>
    public List<RunSnapshot> Runs { get; set; } = [];
    /// <summary>
    /// Maps a string to a finding number, and NextFindingNumber holds the number to hand out next.
    /// Neither is read or written in this class.
    /// </summary>
    public Dictionary<string, int> FindingNumbers { get; set; } = [];
    public int NextFindingNumber { get; set; } = 1;
    /// <summary>Navigation aids, not decisions.</summary>
    public List<ChecklistEntry> Checklist { get; set; } = [];
    public bool ChecklistRequired { get; set; }

    /// <summary>The team's recorded positions; the one in force is given by `ReviewerVerdicts.InForce`.</summary>
    public List<ReviewerVerdict> Verdicts { get; set; } = [];

    /// <summary>True when the review holds any record: a decision on a finding, a note (live or removed), a verdict, a sign-off or a completed checklist item.</summary>
    public bool HasPersonRecords =>
        Findings.Any(f => f.Status != FindingStatus.Unreviewed) || Notes.Count > 0
        || RemovedNotes.Count > 0 || Verdicts.Count > 0 || SignOffs.Count > 0 || Checklist.Any(c => c.Done);

    /// <summary>True when a person, not an agent, left a record here.</summary>
    public bool HasPersonMadeRecords =>
        Findings.Any(f => f.Status != FindingStatus.Unreviewed && !f.ByAgent)
        || Notes.Any(n => !n.AuthorIsAgent) || RemovedNotes.Any(n => !n.AuthorIsAgent)
        || Verdicts.Any(v => !v.ByAgent) || SignOffs.Count > 0
        || Checklist.Any(c => c.Done && !c.ByAgent);

    /// <summary>Record the team's position. Clearing returns to no position; any other stated position needs a reason. Returns false when a reason is missing.</summary>
    public bool SetVerdict(ReviewerDisposition d, VerdictReason reason, string text, string reviewer,
        DateTime atUtc, bool byAgent = false, string reviewerId = "")
    {
        text = (text ?? "").Trim();
        var given = d is ReviewerDisposition.PassWithExceptions or ReviewerDisposition.Fail or ReviewerDisposition.NeedsRework;
        // PassWithExceptions, Fail and NeedsRework each require text. Any other non-None
        // disposition is recorded even when its text is empty.
        if (given && text.Length == 0) return false;
        // Clearing when nothing is in force records nothing.
        if (d == ReviewerDisposition.None)
        {
            // Returning true with nothing recorded makes a repeated clear a no-op instead of
            // piling up clearing entries.
            if (ReviewerVerdicts.InForce(this) is null) return true;
            reason = VerdictReason.None;
            text = "";
        }
        // Verdicts are only ever appended, so earlier positions stay in the record and the one in
        // force is worked out from the list.
        Verdicts.Add(new ReviewerVerdict { Disposition = d, Reason = reason, Text = text,
            Reviewer = (reviewer ?? "").Trim(), ReviewerId = (reviewerId ?? "").Trim(), AtUtc = atUtc, ByAgent = byAgent });
        return true;
    }

    /// <summary>Record a newly-made note. Returns false for one with no text — a note that says nothing is not a record.</summary>
    public bool AddNote(ReviewNote n, DateTime atUtc)
    {
        n.Text = (n.Text ?? "").Trim();
        if (n.Text.Length == 0) return false;
        // The generated id is the first 12 hex characters of a GUID with no dashes.
        if (string.IsNullOrEmpty(n.Id)) n.Id = Guid.NewGuid().ToString("N")[..12];
        n.CreatedUtc = atUtc;
        // Number it from this package's own counter; a note that already carries a number keeps it and moves the counter past it.
        if (n.Number <= 0) n.Number = NextNoteNumber++;
        else if (n.Number >= NextNoteNumber) NextNoteNumber = n.Number + 1;
        // Normalise the pin: a pin outside the frame, or one without the other half, is no pin at all.
        if (n.X is not null || n.Y is not null)
        {
            // A pin with only one coordinate is cleared completely, and so is a pin that
            // NormalisePin rejects.
            var pin = n.X is { } nx && n.Y is { } ny ? ReviewNotes.NormalisePin(nx, ny) : null;
            n.X = pin?.Item1; n.Y = pin?.Item2;
        }
        // A span whose end is at or behind its start is a note about a frame, not a range.
        if (n.OutFrame is { } o && o <= n.Frame) n.OutFrame = null;
        Notes.Add(n);
        return true;
    }

    /// <summary>Fill a number for every note that has none. Existing numbers are kept, and gaps where a deleted note was are kept as well.</summary>
    public void EnsureNoteNumbers()
    {
        // Past every number still displayed, removed notes included, so a deleted note's number is never taken by a different note a second time.
        var highest = Notes.Concat(RemovedNotes).Select(n => n.Number).DefaultIfEmpty(0).Max();
        // The counter only ever moves forward. If it is already past the highest number in use,
        // the gap is left as it is.
        if (NextNoteNumber <= highest) NextNoteNumber = highest + 1;
        // Unnumbered notes get their numbers in creation order, with ties broken by an ordinal
        // compare of their ids. This makes numbering repeatable from one load to the next, and
        // removed notes are numbered too.
        foreach (var n in Notes.Concat(RemovedNotes).Where(n => n.Number <= 0).OrderBy(n => n.CreatedUtc).ThenBy(n => n.Id, StringComparer.Ordinal))
            n.Number = NextNoteNumber++;
    }

    /// <summary>Pin a note to a point in the frame, or unpin it when either half is missing. Returns false when the note is not here or the point is not one. Pinning to where it already is changes nothing.</summary>
    public bool SetNotePin(string id, double? x, double? y, DateTime atUtc)
    {
        var n = Notes.FirstOrDefault(v => v.Id == id);
        if (n is null) return false;
        if (x is null || y is null)
        {
            if (n.HasPin) { n.X = null; n.Y = null; n.EditedUtc = atUtc; }
            return true;
        }
        if (ReviewNotes.NormalisePin(x.Value, y.Value) is not { } pin) return false;
        // Pinning a note to the point it already has leaves EditedUtc as it is.
        if (n.X == pin.Item1 && n.Y == pin.Item2) return true;
        n.X = pin.Item1; n.Y = pin.Item2; n.EditedUtc = atUtc;
        return true;
    }

    /// <summary>Move a note's anchor — its frame and (for a range) its end. The previous placement is kept as a revision. Returns false when there is nothing there or the placement is not one. Moving to exactly where it is moves nothing.</summary>
    public bool MoveNote(string id, long frame, long? outFrame, int reel, long reelFrame, long totalFrames, DateTime atUtc, string? editedBy = null, string? editedById = null)
    {
        var n = Notes.FirstOrDefault(x => x.Id == id);
        // The position is checked against the total frame count before the note is looked at any
        // further. The reel and reel frame are taken from the caller as they are.
        if (n is null || !ReviewNotes.CheckPosition(frame, outFrame, totalFrames, out _)) return false;
        // The end is compared only for a range note, so a stored end that is not a range is
        // treated as no end at all.
        var curOut = n.IsRange ? n.OutFrame : null;
        // Returning here means the placement is unchanged, which avoids adding a revision that
        // records no change.
        if (n.Frame == frame && curOut == outFrame) return true;
        n.Revisions.Add(new NoteRevision { Category = n.Category, Severity = n.Severity, Text = n.Text,
            By = (editedBy ?? "").Trim(), ById = (editedById ?? "").Trim(), AtUtc = atUtc,
            Moved = true, PrevFrame = n.Frame, PrevOutFrame = curOut });
        n.Frame = frame; n.OutFrame = outFrame; n.Reel = reel; n.ReelFrame = reelFrame;
        n.EditedUtc = atUtc;
        return true;
    }

    /// <summary>Add a reply to a note's thread. Returns false when the note is not here or the text is empty.</summary>
    public bool AddReply(string noteId, string text, string author, string authorId, bool byAgent, DateTime atUtc)
    {
        var n = Notes.FirstOrDefault(x => x.Id == noteId);
        text = (text ?? "").Trim();
        if (n is null || text.Length == 0) return false;
        n.Replies.Add(new NoteReply
        {
            Id = Guid.NewGuid().ToString("N")[..10],
            Author = (author ?? "").Trim(), AuthorId = (authorId ?? "").Trim(), ByAgent = byAgent, Text = text, AtUtc = atUtc,
        });
        return true;
    }

    /// <summary>Mark a fixed note confirmed. Returns false when it is not fixed or already confirmed.</summary>
    public bool VerifyNote(string noteId, string by, string byId, bool byAgent, DateTime atUtc)
    {
        var n = Notes.FirstOrDefault(x => x.Id == noteId);
        if (n is null || n.Status != NoteStatus.Fixed || n.IsVerified) return false;
        n.VerifiedBy = (by ?? "").Trim(); n.VerifiedById = (byId ?? "").Trim(); n.VerifiedByAgent = byAgent; n.VerifiedAtUtc = atUtc;
        return true;
    }

    /// <summary>Assign a note to a person, or clear the assignment. The id identifies them; the name is kept for display. Empty both ways clears it.</summary>
    public bool SetNoteAssignee(string noteId, string assigneeId, string assigneeName)
    {
        var n = Notes.FirstOrDefault(x => x.Id == noteId);
        if (n is null) return false;
        n.AssigneeId = (assigneeId ?? "").Trim();
        // The name is kept even when the id is empty. It is cleared only when both the id and the
        // name are blank.
        n.AssigneeName = n.AssigneeId.Length == 0 && (assigneeName ?? "").Trim().Length == 0 ? "" : (assigneeName ?? "").Trim();
        return true;
    }

    /// <summary>Edit a note's category, severity, text and — independently — its status, keeping what it said before on its revision history and each status change on its status history. Changing none of them saves nothing. Leaving the Fixed state clears any verification. Returns false when the note isn't there, the text is empty, or a change to Won't Fix gives no reason.</summary>
    public bool EditNote(string id, NoteCategory category, NoteSeverity severity, string text, DateTime atUtc, NoteStatus? status = null, string? statusBy = null, bool statusByAgent = false, string? statusById = null, string? statusReason = null, string? editedBy = null, string? editedById = null)
    {
        text = (text ?? "").Trim();
        var n = Notes.FirstOrDefault(x => x.Id == id);
        if (n is null || text.Length == 0) return false;
        var newStatus = status ?? n.Status;
        var wording = n.Category != category || n.Severity != severity || n.Text != text;
        var moved = n.Status != newStatus;
        // A new reason is only required when the state actually changes; otherwise the current one stands unless replaced.
        var newReason = (moved ? statusReason ?? "" : statusReason ?? n.StatusReason).Trim();
        if (newStatus == NoteStatus.Open) newReason = "";
        if (newStatus == NoteStatus.WontFix && moved && newReason.Length == 0) return false;
        // Returning early here means a call that changes nothing adds no revision and no history
        // entry, and does not touch EditedUtc.
        if (!wording && !moved && n.StatusReason == newReason) return true;
        if (wording)
            n.Revisions.Add(new NoteRevision { Category = n.Category, Severity = n.Severity, Text = n.Text,
                By = (editedBy ?? "").Trim(), ById = (editedById ?? "").Trim(), AtUtc = atUtc });
        if (moved)
        {
            // The lifecycle keeps its own record apart from the wording revisions.
            n.StatusHistory.Add(new NoteStatusChange { From = n.Status, Reason = n.StatusReason, VerifiedBy = n.VerifiedBy, VerifiedAtUtc = n.VerifiedAtUtc,
                By = (statusBy ?? "").Trim(), ById = (statusById ?? "").Trim(), ByAgent = statusByAgent, AtUtc = atUtc });
            n.StatusBy = (statusBy ?? "").Trim(); n.StatusById = (statusById ?? "").Trim(); n.StatusByAgent = statusByAgent; n.StatusAtUtc = atUtc;
            // Verification only has meaning on a Fixed note, so it is cleared on any move to
            // another status. A later return to Fixed needs a new verification.
            if (newStatus != NoteStatus.Fixed) { n.VerifiedBy = ""; n.VerifiedById = ""; n.VerifiedByAgent = false; n.VerifiedAtUtc = null; }
        }
        n.Category = category; n.Severity = severity; n.Text = text; n.Status = newStatus; n.StatusReason = newReason; n.EditedUtc = atUtc;
        return true;
    }
    /// <summary>Remove a note from the timeline. It is kept apart rather than purged, so the removal and what the note said remain in the review file; no other note is re-numbered.</summary>
    public bool RemoveNote(string id, DateTime atUtc)
    {
        var n = Notes.FirstOrDefault(x => x.Id == id);
        if (n is null) return false;
        // The note keeps its number and its id in RemovedNotes, which EnsureNoteNumbers counts so
        // the number is not reused.
        Notes.Remove(n); n.EditedUtc = atUtc; RemovedNotes.Add(n);
        return true;
    }

    public static string Label(FindingStatus s) => s switch
    {
        FindingStatus.Confirmed => "Confirmed",
        FindingStatus.Waived => "Waived",
        FindingStatus.FalsePositive => "False positive",
        _ => "Unreviewed",
    };

    public FindingReview? For(DcpCheckResult r)
    {
        var fp = ReviewFingerprint.Of(r);
        // An Unreviewed record carries no decision, so it is never returned.
        return Findings.FirstOrDefault(f => f.Fingerprint == fp && f.Status != FindingStatus.Unreviewed);
    }

    public bool Set(DcpCheckResult r, FindingStatus status, string? reason, string? reviewer, DateTime atUtc, bool byAgent = false, string reviewerId = "") =>
        SetFinding(ReviewFingerprint.Of(r), r.CheckName, r.Asset ?? "", r.Severity, r.Description, status, reason, reviewer, atUtc, byAgent, reviewerId);

    public bool SetFinding(string fp, string checkName, string asset, string severity, string message,
        FindingStatus status, string? reason, string? reviewer, DateTime atUtc, bool byAgent = false, string reviewerId = "")
    {
        reason = (reason ?? "").Trim();
        // A decision that says nothing about why is unreviewable on the next run.
        if (status != FindingStatus.Unreviewed && reason.Length == 0) return false;
        var r = Findings.FirstOrDefault(x => x.Fingerprint == fp);
        if (r is null)
        {
            // The check, asset, severity and message are written only when the record is first
            // made. Later decisions leave them as they were first recorded.
            r = new FindingReview { Fingerprint = fp, CheckName = checkName, Asset = asset ?? "", Severity = severity, Message = message };
            Findings.Add(r);
        }
        r.Status = status; r.Reason = reason; r.Reviewer = (reviewer ?? "").Trim(); r.ReviewerId = (reviewerId ?? "").Trim(); r.AtUtc = atUtc; r.ByAgent = byAgent;
        // Every call adds a history entry, even one that repeats the current decision.
        r.History.Add(new ReviewEvent(status, reason, r.Reviewer, atUtc, byAgent, r.ReviewerId));
        return true;
    }

    /// <summary>Recorded decisions that no longer correspond to any finding produced this run. They are reported rather than deleted, so a later run cannot erase decisions made under an earlier one.</summary>
    public IReadOnlyList<FindingReview> Orphans(IEnumerable<DcpCheckResult> results)
    {
        var live = new HashSet<string>(results.Select(ReviewFingerprint.Of));
        // Unreviewed records are left out of the result, because they carry no decision that could
        // be lost.
        return Findings.Where(f => f.Status != FindingStatus.Unreviewed && !live.Contains(f.Fingerprint)).ToList();
    }
}

public static class ReviewFingerprint
{
    /// <summary>A stable key for a finding across runs, built from its check, asset and message.</summary>
    public static string Of(DcpCheckResult r) => Of(r.CheckName, r.Asset, r.Description);

    public static string Of(string check, string? asset, string? message)
    {
        var raw = $"{Squash(check)}\u001F{Squash(asset)}\u001F{Squash(message)}";
        // Hex-encodes only the first 12 bytes of the SHA-256, so the fingerprint is 24 lowercase
        // hex characters. The 0x1F unit separator between the parts keeps "a b"+"c" from hashing
        // the same as "a"+"b c".
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)), 0, 12).ToLowerInvariant();
    }

    /// <summary>Whitespace and case variations in parser output must not read as a different finding.</summary>
    internal static string Squash(string? s) => string.Join(' ', (s ?? "").ToLowerInvariant()
        .Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
}

/// <summary>
/// Keys that identify a package across runs: a hash of the composition's UUID and the sorted UUIDs of the packing lists in its AssetMap, falling back to the folder's full path when neither is known.
/// </summary>
public static class ReviewPackageKey
{
    /// <summary>Case and internal whitespace only.</summary>
    public static string NormaliseTitle(string? title) =>
        string.Join(' ', (title ?? "").ToLowerInvariant().Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>A key derived from another key plus a normalised title.</summary>
    public static string Variant(string key, string normalisedTitle) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key + "|title:" + normalisedTitle)), 0, 16).ToLowerInvariant();
    public static (string Key, string CplId, List<string> PklIds) Of(string folder, string cplId)
    {
        var pklIds = new List<string>();
        try
        {
            // Each packing-list id is normalised before sorting, and ids that come out empty are
            // dropped. Any failure while reading the AssetMap or a packing list leaves the list
            // empty rather than partly filled.
            pklIds = [.. DcpXmlParser.ParseAssetMap(folder).Item2.Select(p => NormaliseId(DcpXmlParser.ReadSignedDocument(p).Id)).Where(x => x.Length > 0).OrderBy(x => x)];
        }
        catch { /* a loose CPL with no AssetMap still has an id to be judged by */ }
        var cpl = NormaliseId(cplId ?? "");
        // The key covers the composition and the packing lists carrying it.
        var payload = $"cpl:{cpl}|pkl:" + string.Join(",", pklIds);
        if (cpl.Length == 0 && pklIds.Count == 0)
            payload = "folder:" + System.IO.Path.GetFullPath(folder).TrimEnd('/');
        // The key is 32 hex characters, taken from the first 16 bytes of the hash. Because the
        // packing-list ids are sorted first, the order they appear in the AssetMap does not change
        // the key.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)), 0, 16).ToLowerInvariant();
        return (key, cpl, pklIds);
    }

    /// <summary>Matching ignores the urn: prefix and case, which vary between writers of the same id.</summary>
    internal static string NormaliseId(string id) =>
        (id.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase) ? id[9..] : id).Trim().ToLowerInvariant();
}

public sealed record ReviewLookup(ReviewLookupKind Kind, PackageReview? Review, PackageReview? Existing);

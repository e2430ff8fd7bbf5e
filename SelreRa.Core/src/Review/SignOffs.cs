using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using SelreRa.Core.DCP;

namespace SelreRa.Core.Review;

/// <summary>
/// Signing a reviewed package off, and proving afterwards that nothing changed.
///
/// SHA-256, never anything shorter: the fingerprint is evidence that a decision was
/// made from this exact state.
/// </summary>
public static class SignOffs
{
    /// <summary>What the fingerprint does and does not prove, in words.</summary>
    public const string Evidence = "The fingerprint is a SHA-256 of the signed record (the package's identity, the run's verdict and findings, every judgment and note, and this sign-off). It shows whether the record changed after signing: it is tamper-evident, not tamper-proof, and not a cryptographic signature.";

    /// <summary>Every sign-off meaning, in declaration order.</summary>
    public static readonly IReadOnlyList<SignOffMeaning> Meanings =
        (SignOffMeaning[])Enum.GetValues(typeof(SignOffMeaning));

    /// <summary>The label of a sign-off meaning.</summary>
    public static string Label(SignOffMeaning m)
    {
        return m switch
        {
            SignOffMeaning.ApprovedForDelivery => "Approved for delivery",
            SignOffMeaning.ApprovedWithExceptions => "Approved with exceptions",
            SignOffMeaning.Rejected => "Rejected",
            _ => "Reviewed",
        };
    }

    /// <summary>The meaning a label names, else <see cref="SignOffMeaning.Reviewed"/>.</summary>
    public static SignOffMeaning Parse(string s)
    {
        return Meanings.FirstOrDefault(m => string.Equals(Label(m), s, StringComparison.OrdinalIgnoreCase),
            SignOffMeaning.Reviewed);
    }

    /// <summary>
    /// Why a sign-off cannot be recorded as the meaning asked for, or null when it can.
    /// Approval is refused outright whenever the reviewed verdict is not a PASS — there is
    /// no override, because each refusal names a state no justification can talk past
    /// (a run that left checks unchecked or failed, an open REJECT, a checklist item
    /// nobody reviewed).
    /// </summary>
    public static string Refusal(SignOffMeaning meaning, ReviewedVerdict reviewed)
    {
        if (meaning is not (SignOffMeaning.ApprovedForDelivery or SignOffMeaning.ApprovedWithExceptions))
        {
            return null;
        }
        if (!reviewed.Available)
        {
            return "A run that did not check everything (INCOMPLETE, NOT VALIDATED or a failed run) "
                + "cannot be approved. Run the validation again, or sign it as Reviewed or Rejected.";
        }
        if (reviewed.ReviewerStops)
        {
            return "The reviewer's verdict is "
                + ReviewerVerdicts.Label(reviewed.Reviewer.Disposition)
                + ", so the package cannot be approved. Change the verdict first, or sign it as "
                + "Reviewed or Rejected.";
        }
        if (reviewed.ChecklistOpen > 0)
        {
            return "The manual-review checklist has " + reviewed.ChecklistOpen
                + (reviewed.ChecklistOpen == 1 ? " item" : " items")
                + " not yet reviewed. Finish it, or sign as Reviewed or Rejected.";
        }
        if (meaning == SignOffMeaning.ApprovedForDelivery && !reviewed.Word.EndsWith("PASS", StringComparison.Ordinal))
        {
            return reviewed.Word == "REVIEW INCOMPLETE"
                ? "Every error must be reviewed before the package can be approved for delivery ("
                    + reviewed.Unreviewed + " left)."
                : "A confirmed error stands, so the package cannot be approved for delivery. "
                    + "Approve it with exceptions, or reject it.";
        }
        return null;
    }

    /// <summary>The newest record version.</summary>
    public const int CurrentRecordVersion = 4;

    /// <summary>
    /// Records a sign-off against the state as it stands: stamps the fingerprint and both
    /// verdicts, adds it to the review, and returns null — or the reason it was refused.
    /// </summary>
    /// <param name="nowUtc">The clock, injected so the fingerprint is reproducible.</param>
    public static string Sign(PackageReview review, DcpCheckReport run, RunVerdict automated,
        SignOff s, DateTime nowUtc, TimeSpan localOffset)
    {
        // Trimmed first: what is refused on is what is displayed and written down, and
        // the fingerprint covers trimmed text.
        s.Name = (s.Name ?? "").Trim();
        s.Role = (s.Role ?? "").Trim();
        s.Company = (s.Company ?? "").Trim();
        s.Email = (s.Email ?? "").Trim();
        s.Comment = (s.Comment ?? "").Trim();

        if (s.Name.Length == 0 || s.Role.Length == 0 || s.Company.Length == 0)
        {
            return "A sign-off needs a name, a role and a company.";
        }

        var results = run.Results ?? new List<DcpCheckResult>();
        var reviewed = ReviewedVerdict.Compute(automated, results, review);
        var why = Refusal(s.Meaning, reviewed);
        if (why != null)
        {
            return why;
        }

        // Truncated to whole seconds before anything reads it, so the stamp hashes the
        // same after it has been written down and read back.
        s.SignedUtc = new DateTime(nowUtc.Ticks - (nowUtc.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc);
        s.LocalOffset = (localOffset < TimeSpan.Zero ? "-" : "+") + localOffset.Duration().ToString(@"hh\:mm", Inv);
        s.App = $"{DcpReportExport.ProductName}{(DcpReportExport.AppVersion.Length > 0 ? " " + DcpReportExport.AppVersion : "")}";
        s.Engine = DcpReportExport.EngineName;
        s.CplId = review.CplId;
        s.PklIds = review.PklIds.ToList();
        s.RecordVersion = CurrentRecordVersion;
        s.AutomatedVerdict = automated.Badge;
        s.ReviewedVerdict = reviewed.Headline;
        s.Fingerprint = Fingerprint(review, run, s);
        review.SignOffs.Add(s);
        return null;
    }

    /// <summary>
    /// Whether the review's signed-off state still matches its current state: Intact when
    /// the fingerprint recomputes unchanged, Changed when it does not. NotSigned with no
    /// sign-off at all, Signed when there is no run to check against; of several
    /// sign-offs, the newest one decides.
    /// </summary>
    public static (SignOff SignOff, SignOffStatus Status) StatusOf(PackageReview review, DcpCheckReport run)
    {
        var last = review?.SignOffs.LastOrDefault();
        if (review == null || last == null)
        {
            return (null, SignOffStatus.NotSigned);
        }
        if (run == null)
        {
            return (last, SignOffStatus.Signed);
        }
        var changed = Fingerprint(review, run, last) != last.Fingerprint;
        return (last, changed ? SignOffStatus.Changed : SignOffStatus.Intact);
    }

    /// <summary>
    /// The sign-off's fingerprint: a SHA-256 over the package's identity, the run's verdict
    /// and findings, every judgment and note, and the sign-off itself, one line per item,
    /// with findings, judgments and notes sorted so the order they were stored in does not
    /// matter. What is covered grows with <see cref="SignOff.RecordVersion"/>, so an older
    /// record's digest is reproduced as it was made: version 2 adds the reviewer verdicts,
    /// the checklist and the note statuses; version 3 a note's number, position and out
    /// frame; version 4 each note's status reason, verification, assignment, replies,
    /// revisions and status history.
    /// </summary>
    public static string Fingerprint(PackageReview review, DcpCheckReport run, SignOff s)
    {
        var sb = new StringBuilder();
        void L(params object[] parts)
        {
            sb.Append(string.Join("\x1F", parts.Select(p => Convert.ToString(p, Inv) ?? ""))).Append('\n');
        }

        L("selrera-review-record", s.RecordVersion);
        L("package", review.PackageKey, review.CplId,
            string.Join(",", review.PklIds.OrderBy(x => x, StringComparer.Ordinal)));

        var results = run.Results ?? new List<DcpCheckResult>();
        L("verdict", DcpReportExport.ReportVerdict(run).Badge, results.Count);
        foreach (var r in results.Select(r => string.Join("\x1E", r.Severity, r.CheckName, r.Asset ?? "", r.Description))
            .OrderBy(x => x, StringComparer.Ordinal))
        {
            L("finding", r);
        }

        foreach (var f in review.Findings.Where(f => f.Status != FindingStatus.Unreviewed)
            .OrderBy(f => f.Fingerprint, StringComparer.Ordinal))
        {
            L("judgement", f.Fingerprint, f.Status, f.Reason, f.Reviewer, f.AtUtc.ToString("O", Inv));
        }
        foreach (var n in review.Notes.OrderBy(n => n.Id, StringComparer.Ordinal))
        {
            if (s.RecordVersion >= 3)
            {
                L("note", n.Id, n.Frame, n.Fps, n.Reel, n.ReelFrame, n.Category, n.Severity, n.Text,
                    n.Author, n.CreatedUtc.ToString("O", Inv), n.EditedUtc?.ToString("O", Inv), n.Thumbnail,
                    n.Number, n.X?.ToString("R", Inv), n.Y?.ToString("R", Inv), n.OutFrame);
            }
            else
            {
                L("note", n.Id, n.Frame, n.Fps, n.Reel, n.ReelFrame, n.Category, n.Severity, n.Text,
                    n.Author, n.CreatedUtc.ToString("O", Inv), n.EditedUtc?.ToString("O", Inv), n.Thumbnail);
            }
        }
        if (s.RecordVersion >= 2)
        {
            // Every reviewer verdict, in the order it was recorded.
            foreach (var v in review.Verdicts)
            {
                L("reviewer-verdict", v.Disposition, v.Reason, v.Text, v.Reviewer,
                    v.AtUtc.ToString("O", Inv));
            }
            foreach (var c in review.Checklist.Where(c => c.Done).OrderBy(c => c.Item, StringComparer.Ordinal))
            {
                L("checklist", c.Item, c.Reviewer, c.AtUtc.ToString("O", Inv));
            }
            // Only the notes that are no longer open.
            foreach (var n in review.Notes.Where(n => n.Status != NoteStatus.Open)
                .OrderBy(n => n.Id, StringComparer.Ordinal))
            {
                L("note-status", n.Id, n.Status);
            }
        }
        if (s.RecordVersion >= 4)
        {
            // Version 4 only: each note's extra state, then its replies, revisions and
            // status history in the order they were recorded.
            foreach (var n in review.Notes.OrderBy(n => n.Id, StringComparer.Ordinal))
            {
                if (n.StatusReason.Length > 0 || n.IsVerified || n.AssigneeId.Length > 0 || n.AssigneeName.Length > 0)
                {
                    L("note-extra", n.Id, n.StatusReason, n.VerifiedBy,
                        n.VerifiedAtUtc?.ToString("O", Inv), n.AssigneeId, n.AssigneeName);
                }
                foreach (var r in n.Replies)
                {
                    L("reply", n.Id, r.Id, r.Author, r.Text, r.AtUtc.ToString("O", Inv));
                }
                foreach (var r in n.Revisions)
                {
                    L("revision", n.Id, r.Category, r.Severity, r.Text, r.By, r.AtUtc.ToString("O", Inv));
                }
                foreach (var h in n.StatusHistory)
                {
                    L("status-change", n.Id, h.From, h.Reason, h.VerifiedBy,
                        h.VerifiedAtUtc?.ToString("O", Inv), h.By, h.AtUtc.ToString("O", Inv));
                }
            }
        }
        L("signoff", s.Name, s.Role, s.Company, s.Email, s.Meaning, s.Comment,
            s.SignedUtc.ToString("O", Inv), s.LocalOffset, s.App, s.Engine, s.CplId,
            string.Join(",", s.PklIds), s.AutomatedVerdict, s.ReviewedVerdict);

        // Lower-case hex.
        return Convert.ToHexString(SHA256.HashData(global::System.Text.Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
    }

    /// <summary>A fingerprint in groups of eight, to be copied aloud or from a screenshot.</summary>
    public static string Grouped(string hex)
    {
        return string.Join(" ", Enumerable.Range(0, (hex.Length + 7) / 8)
            .Select(i => hex.Substring(i * 8, Math.Min(8, hex.Length - i * 8))));
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}

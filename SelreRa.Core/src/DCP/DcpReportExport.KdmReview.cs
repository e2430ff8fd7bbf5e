/*
 * Writes parts of an HTML DCP validation report into a shared StringBuilder: the encryption and
 * KDM section, the cover, a reviewed-verdict notice, the sign-off record, the manual checklist and
 * the review tables. Each Append method emits one complete section from report objects prepared
 * elsewhere, and passes user text through Esc or BreakableHtml before it enters markup. KdmDate
 * and RecipientName are display helpers for a KDM's validity window and certificate subject.
 * Status colouring comes from mapping verdict words and enum values onto CSS class names such as
 * pass, warn, fail, verified and advisory.
 */
using System.Linq;
using System.Text;
using SelreRa.Core.Review;

namespace SelreRa.Core.DCP;

public static partial class DcpReportExport
{
    private static void AppendKdm(StringBuilder sb, ReportKdm k)
    {
        sb.AppendLine("<section><h2>Encryption and KDM</h2>");
        // An unencrypted package gets no class, so its summary prints as plain text. An encrypted
        // one is advisory when no KDM is loaded or any key ID is missing, and verified otherwise.
        // For example, an encrypted package with two KDMs and one missing key is advisory.
        var sectionClass = !k.Encrypted ? ""
            : k.Kdms.Count == 0 || k.MissingKeyIds.Count > 0 ? "advisory" : "verified";
        sb.AppendLine($"<p class='small'>{(sectionClass.Length > 0
            ? $"<span class='st {sectionClass}'>{Esc(k.Summary)}</span>" : Esc(k.Summary))}</p>");
        if (k.Kdms.Count > 0)
        {
            sb.AppendLine("<table class='grid kdm'><thead><tr><th>KDM</th><th class='c-valid'>Window (UTC)</th><th class='c-hstat'>At validation</th><th>Recipient</th><th class='c-keys'>Keys</th></tr></thead><tbody>");
            foreach (var row in k.Kdms)
            {
                var kdm = row.Kdm;
                // An empty content title falls back to the KDM's file name, so the first cell is
                // never blank for lack of a title.
                var title = kdm.ContentTitle.Length > 0 ? kdm.ContentTitle : kdm.FileName;
                var note = row.ForThisComposition ? "" : "issued for another composition; gives keys this one shares";
                // Empty parts are filtered out before joining with a middle dot. A KDM for this
                // composition with no message ID therefore shows only its file name, with no stray
                // separators.
                var detail = string.Join(" · ", new[]
                {
                    kdm.FileName,
                    kdm.MessageId.Length > 0 ? "message " + kdm.MessageId : "",
                    note,
                }.Where(x => x.Length > 0));
                // Any KdmValidity value not listed here falls through to the mismatch class.
                var validityClass = row.AtValidation switch
                {
                    KdmValidity.Valid => "verified",
                    KdmValidity.ExpiringSoon => "advisory",
                    KdmValidity.Unknown => "missing",
                    _ => "mismatch",
                };
                // Keys are grouped by key ID, and each group prints as its count followed by the
                // ID, so two keys sharing one ID give a single line starting with 2. Each line is
                // escaped separately and then joined with a literal <br>, so the break stays
                // markup rather than escaped text.
                var keysByKid = string.Join("<br>", kdm.Keys.GroupBy(x => x.KeyId)
                    .Select(g => Esc(g.Count().ToString() + " " + g.Key)));
                // The signer note appears only when a SignerLink is present, and it is wrapped in
                // a status span only when that link carries a non-empty ReportClass.
                var signer = row.SignerLink is { } sl
                    ? "<span class='corr-detail'>" + (sl.ReportClass.Length > 0
                        ? $"<span class='st {sl.ReportClass}'>{Esc(sl.Text)}</span>" : Esc(sl.Text)) + "</span>"
                    : "";
                // The keys cell compares the keys this package uses with the KDM's total key
                // count, for example 3 of 5, and lists the per-ID breakdown underneath.
                sb.AppendLine(
                    $"<tr><td>{Esc(title)}<span class='corr-detail mono'>{BreakableHtml(detail)}</span>{signer}</td>" +
                    $"<td class='nw'>{Esc(KdmDate(kdm.NotValidBefore))} to {Esc(KdmDate(kdm.NotValidAfter))}</td>" +
                    $"<td><span class='st {validityClass}'>{Esc(row.ValidityPhrase)}</span></td>" +
                    $"<td class='small'>{Esc(RecipientName(kdm.Recipient))}</td>" +
                    $"<td>{row.KeysForPackage} of {kdm.Keys.Count}" +
                    $"<span class='corr-detail'>{keysByKid}</span></td></tr>");
            }
            sb.AppendLine("</tbody></table>");
        }

        // This line is written whether or not any KDM rows were shown, so key IDs the composition
        // needs are still listed when no KDM was loaded at all.
        if (k.MissingKeyIds.Count > 0)
            sb.AppendLine("<p class='small'>Content keys the composition needs that no loaded KDM gives: " +
                          $"<span class='mono'>{string.Join(", ", k.MissingKeyIds.Select(BreakableHtml))}</span></p>");
        sb.AppendLine("</section>");
    }

    internal static string KdmDate(string iso)
    {
        // With AssumeUniversal, a time with no offset is read as UTC, and AdjustToUniversal
        // converts a time that has an offset to UTC. A value at 10:00 with a +02:00 offset
        // therefore prints as 08:00. Text that does not parse is returned unchanged.
        return DateTimeOffset.TryParse(iso, Inv,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var dto)
            ? dto.ToString("yyyy-MM-dd HH:mm", Inv)
            : iso;
    }

    internal static string RecipientName(string subject)
    {
        // Returns the first comma-separated part that starts with CN=, in any case, with the
        // prefix removed, so O=Org, CN=Server.Name gives Server.Name. A subject with no CN part is
        // returned whole.
        foreach (var part in subject.Split(','))
        {
            var p = part.Trim();
            if (p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)) return p[3..];
        }

        return subject;
    }

    private static void AppendReviewedVerdict(StringBuilder sb, ReportReview rv)
    {
        var verdict = rv.Verdict;
        // FAIL and NEEDS REWORK are tested first and give fail, and an unavailable verdict gives
        // warn. A word ending in PASS is pass only when nothing was waived or marked a false
        // positive, so PASS with one waiver shows as warn. Any other word gives warn.
        var vs = verdict.Word is "FAIL" or "NEEDS REWORK" ? "fail"
            : !verdict.Available ? "warn"
            : verdict.Word.EndsWith("PASS", StringComparison.Ordinal)
                ? (verdict.Waived + verdict.FalsePositives > 0 ? "warn" : "pass")
                : verdict.Word == "FAIL" ? "fail" : "warn";
        sb.AppendLine($"<div class='notice {vs}'><b>{Esc(verdict.Headline)}.</b> {Esc(verdict.Line)} " +
                      "The automated verdict above is the engine's and is not changed by a review; " +
                      "reviewed findings are listed under Review.</div>");
    }

    private static void AppendCover(StringBuilder sb, DcpCheckReport report, DcpMetadata? meta,
        DcpReportContext ctx, ReportCover c, string packageTitle)
    {
        sb.AppendLine("<section class='cover'>");
        sb.Append("<div class='cover-from'>");
        // The logo is embedded inline as a base64 data URI, and only when its byte array is
        // non-empty. The company name serves as its alt text.
        if (c.Logo is { Length: > 0 } bytes)
            sb.Append($"<img class='cover-logo' alt='{Esc(c.FromCompany)}' " +
                      $"src='data:{Esc(c.LogoMime)};base64,{Convert.ToBase64String(bytes)}'/>");
        if (c.FromCompany.Length > 0) sb.Append($"<div class='cover-company'>{Esc(c.FromCompany)}</div>");
        sb.AppendLine("</div>");
        // The date is the local time at which the report is generated, formatted with invariant
        // culture so the month name does not depend on the machine's locale.
        sb.AppendLine($"<div class='cover-date'>{Esc(DateTime.Now.ToString("d MMMM yyyy", Inv))}</div>");
        sb.AppendLine("<table class='kv cover-addr'><tbody>");
        var to = string.Join(", ", new[] { c.ToName, c.ToCompany }.Where(x => x.Length > 0));
        // Empty name, role and company fields are skipped. The email is appended in angle
        // brackets, which Esc escapes when the row is written, and the row is left out entirely
        // when every field is empty.
        var from = string.Join(", ",
                       new[] { c.FromName, c.FromRole, c.FromCompany }.Where(x => x.Length > 0)) +
                   (c.FromEmail.Length > 0 ? " <" + c.FromEmail + ">" : "");
        if (to.Length > 0) sb.AppendLine($"<tr><th>To</th><td>{Esc(to)}</td></tr>");
        if (from.Length > 0) sb.AppendLine($"<tr><th>From</th><td>{Esc(from)}</td></tr>");
        sb.AppendLine($"<tr><th>Re</th><td><b>{BreakableHtml(packageTitle)}</b>, DCP validation</td></tr>");
        sb.AppendLine("</tbody></table>");
        var v = ReportVerdict(report);
        var f = report.Counts;
        // Pass is shown only for a complete run. A partial Pass falls to warn, as does any kind
        // other than Errors or RunFailed. The counts that follow use singular or plural wording,
        // so 1 error but 2 warnings.
        var vs = v.Kind == RunVerdictKind.Pass && !v.IsPartial ? "pass"
            : v.Kind is RunVerdictKind.Errors or RunVerdictKind.RunFailed ? "fail" : "warn";
        sb.AppendLine($"<div class='notice {vs}'><b>Verdict: {Esc(v.ReportWord)}</b> " +
                      $"({f.Error} {(f.Error == 1 ? "error" : "errors")}, {f.Warning} {(f.Warning == 1 ? "warning" : "warnings")}).</div>");
        // Appears only when the review holds judgements. Unlike AppendReviewedVerdict, this
        // mapping gives NEEDS REWORK warn, and it does not downgrade a PASS that has waivers.
        if (ctx.Review is { HasJudgements: true } rv)
            sb.AppendLine($"<div class='notice {(rv.Verdict.Word.EndsWith("PASS", StringComparison.Ordinal) ? "pass" : rv.Verdict.Word == "FAIL" ? "fail" : "warn")}'>" +
                          $"<b>{Esc(rv.Verdict.Headline)}.</b> {Esc(rv.Verdict.Line)}</div>");
        // The re-sign marker is added only when the sign-off status is Changed, the same test
        // AppendSignOff uses for its failure notice.
        if (ctx.Review is { SignOff: { } sign } rr)
        {
            sb.AppendLine($"<p><b>Signed off:</b> {Esc(SignOffs.Label(sign.Meaning))} by {Esc(sign.Name)}, " +
                          $"{Esc(sign.Role)}, {Esc(sign.Company)}, {Esc(sign.WhenText)}" +
                          $"{(rr.SignOffStatus == SignOffStatus.Changed ? " <b>(edited after sign-off, re-sign required)</b>" : "")}.</p>");
        }

        if (ctx.Review is { } rw && rw.Notes is { Count: > 0 })
            sb.AppendLine($"<p>{Esc(ReviewNotes.Summary(rw.Notes))}</p>");
        // The trimmed message becomes one paragraph per line. Each trailing \r is removed, so text
        // with CRLF line endings does not leave carriage returns inside paragraphs.
        if (c.Message.Trim().Length > 0)
            sb.AppendLine("<div class='cover-msg'>" +
                          string.Join("", c.Message.Trim().Split('\n').Select(l => "<p>" + Esc(l.TrimEnd('\r')) + "</p>")) +
                          "</div>");
        if (ctx.Options.IsTrimmed) sb.AppendLine($"<p class='small'>{Esc(ctx.Options.OmittedSentence)}</p>");
        // CoverEndMarker is inserted without escaping. The composition ID is added only when
        // metadata exists and its CplId is non-empty.
        sb.AppendLine($"<p class='small cover-foot'>{CoverEndMarker}" +
                      $"{(meta?.CplId is { Length: > 0 } cpl ? " (composition " + Esc(cpl) + ")" : "")}.</p>");
        sb.AppendLine("</section>");
    }

    private static void AppendSignOff(StringBuilder sb, ReportReview rv)
    {
        // The null-forgiving operator means callers must call this only when the review has a
        // sign-off.
        var sign = rv.SignOff!;
        // Any status other than Changed counts as matching. That status drives the
        // failure notice, the fingerprint note and the cover's re-sign marker.
        var ok = rv.SignOffStatus != SignOffStatus.Changed;
        var cls = sign.Meaning switch
        {
            SignOffMeaning.ApprovedForDelivery => "pass",
            SignOffMeaning.Rejected => "fail",
            _ => "warn",
        };
        sb.AppendLine("<section class='signoff'><h2>Sign-off</h2>");
        if (!ok)
            sb.AppendLine("<div class='notice fail'><b>Edited after sign-off, re-sign required.</b> " +
                          "The findings, judgments or notes changed after this sign-off: the record no longer " +
                          "matches its fingerprint.</div>");
        sb.AppendLine($"<div class='notice {cls}'><b>{Esc(SignOffs.Label(sign.Meaning))}</b> by {Esc(sign.Name)}, " +
                      $"{Esc(sign.Role)}, {Esc(sign.Company)}.</div>");
        sb.AppendLine("<table class='kv'><tbody>");
        // Kv drops any row whose value is empty, so optional fields such as Email, Comment or Note
        // simply do not appear.
        Kv("Signed", sign.WhenText);
        Kv("Email", sign.Email);
        Kv("Comment", sign.Comment);
        Kv("Note", sign.Warned
            ? "Signed with a warning: the signer was not marked as able to approve." : "");
        Kv("Signed against", sign.AutomatedVerdict + (sign.ReviewedVerdict.Length > 0
            ? " · " + sign.ReviewedVerdict : ""));
        Kv("With", sign.App + (sign.Engine.Length > 0 ? " · " + sign.Engine : ""));
        Kv("Composition (CPL)", sign.CplId, mono: true);
        Kv("Packing lists (PKL)", string.Join(", ", sign.PklIds), mono: true);
        // The fingerprint row is written directly rather than through Kv, so it always appears and
        // can carry the matches or does-not-match note.
        sb.AppendLine("<tr><th>Fingerprint (SHA-256)</th><td class='mono'>" +
                      $"{Esc(SignOffs.Grouped(sign.Fingerprint))}<span class='corr-detail'>" +
                      $"{(ok ? "Matches the record in this report." : "Does not match the record now.")}</span></td></tr>");
        sb.AppendLine("</tbody></table>");
        var earlier = rv.EarlierSignOffs;
        if (earlier.Count > 0)
        {
            sb.AppendLine("<h3>Earlier sign-offs</h3><table class='grid review'><thead><tr><th>Meaning</th>" +
                          "<th>By</th><th class='c-valid'>When</th><th>Fingerprint</th></tr></thead><tbody>");
            // Only the first 16 characters of each earlier fingerprint are shown, followed by an
            // ellipsis. Math.Min prevents a range error when a fingerprint is shorter than that.
            foreach (var s in earlier)
                sb.AppendLine($"<tr><td>{Esc(SignOffs.Label(s.Meaning))}</td><td>{Esc(s.Name)}, {Esc(s.Role)}, {Esc(s.Company)}</td>" +
                              $"<td class='small'>{Esc(s.WhenText)}</td><td class='mono small'>{Esc(s.Fingerprint[..Math.Min(16, s.Fingerprint.Length)])}…</td></tr>");
            sb.AppendLine("</tbody></table>");
        }

        sb.AppendLine($"<p class='small'>{Esc("The fingerprint is a SHA-256 of the signed record (the package's identity, the run's verdict and findings, every judgment and note, and this sign-off). It shows whether the record changed after signing: it is tamper-evident, not tamper-proof, and not a cryptographic signature.")}</p></section>");

        // This local function captures sb, so its rows land inside the table opened above.
        void Kv(string label, string value, bool mono = false)
        {
            if (value.Length == 0) return;
            sb.AppendLine($"<tr><th>{Esc(label)}</th><td{(mono ? " class='mono'" : "")}>{Esc(value)}</td></tr>");
        }
    }

    private static void AppendChecklist(StringBuilder sb, ReportReview rv)
    {
        var entries = rv.Review.Checklist;
        sb.AppendLine("<section><h2>Manual Review Checklist</h2>");
        // The sentence ends with the approval requirement only when the checklist is marked
        // required.
        sb.AppendLine($"<p class='small'>{Esc(SelreRa.Core.Review.Checklists.Summary(rv.Review))}" +
                      $"{(rv.Review.ChecklistRequired ? "; approval needs every item reviewed." : ".")}</p>");
        sb.AppendLine("<table class='grid review'><thead><tr><th class='c-hstat'>Item</th>" +
                      "<th>Reviewed</th><th class='c-valid'>By, when (UTC)</th></tr></thead><tbody>");
        // Completed items show the reviewer and the UTC time, and pending items leave that cell
        // empty.
        foreach (var e in entries)
            sb.AppendLine($"<tr><td>{Esc(e.Item)}</td><td><span class='rvtag'>{(e.Done ? "REVIEWED" : "NOT YET")}</span></td>" +
                          $"<td class='small'>{(e.Done ? Esc(e.Reviewer + ", " + e.AtUtc.ToString("yyyy-MM-dd HH:mm", Inv)) : "")}</td></tr>");
        sb.AppendLine("</tbody></table></section>");
    }

    private static void AppendReview(StringBuilder sb, ReportReview rv)
    {
        // Findings that are also orphans are excluded here, so each finding appears in only one of
        // the two tables below.
        var judged = rv.Review.Findings.Where(f => !rv.Orphans.Contains(f)).ToList();
        sb.AppendLine("<section><h2>Review</h2>");
        sb.AppendLine($"<p class='small'>{Esc(ReviewSummary(rv))}</p>");
        if (rv.Review.Verdicts.Count > 0)
        {
            sb.AppendLine("<h3>Reviewer verdict</h3><table class='grid review'><thead><tr><th class='c-hstat'>Verdict</th>" +
                          "<th>Reason</th><th class='c-valid'>By, when (UTC)</th></tr></thead><tbody>");
            // The LINQ Reverse returns a reversed sequence without reordering the stored verdicts,
            // so the last stored verdict is listed first.
            foreach (var v in Enumerable.Reverse(rv.Review.Verdicts))
                sb.AppendLine($"<tr><td><span class='rvtag'>{Esc(ReviewerVerdicts.Label(v.Disposition).ToUpperInvariant())}</span></td>" +
                              $"<td>{Esc(ReviewerVerdicts.Label(v.Reason) + (v.Text.Length > 0 ? (v.Reason == VerdictReason.None ? "" : ": ") + v.Text : ""))}</td>" +
                              $"<td class='small'>{Esc(v.Reviewer)}, {v.AtUtc.ToString("yyyy-MM-dd HH:mm", Inv)}</td></tr>");
            sb.AppendLine("</tbody></table>");
        }
        // The judged-findings table is written only when at least one finding remains after
        // orphans are removed.
        if (judged.Count > 0)
            GroupTable(sb, judged);
        if (rv.Orphans.Count > 0)
        {
            sb.AppendLine("<h3>Reviews that match no finding of this run</h3><p class='small'>Kept from an " +
                          "earlier run: the finding they were made on is not reported now (it was fixed, or its message changed).</p>");
            GroupTable(sb, rv.Orphans);
        }

        sb.AppendLine("</section>");
    }
}

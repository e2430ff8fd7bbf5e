/*
 * Flattens a DCP report context into nested anonymous objects, one per report section, whose
 * member names become the keys of the serialized output. Build is the only public entry point: it
 * falls back to an empty context when given null, then hands each section to a private mapper that
 * returns null when its section is absent. A missing part therefore shows up as a null section
 * rather than an exception. Every timestamp goes through Iso so all of them share one UTC text
 * format, and enums are written as their names. The review mapper also uses the orphan list and
 * the run history to mark each finding and number it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SelreRa.Core.Audio;
using SelreRa.Core.Review;

namespace SelreRa.Core.DCP;

/// <summary>
/// The report context as a JSON-ready object for the PDF renderer: the loudness figures, the asset
/// hashes, the signature chain, the KDM list, the accessibility rows and the review.
/// </summary>
public static class ReportContextJson
{
    /// <summary>
    /// The invariant culture keeps digits and separators the same whatever locale the process runs
    /// under.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Converts to UTC before formatting and appends a literal Z, dropping fractions of a second;
    /// for example, 14:30:05 local at +02:00 comes out as "…T12:30:05Z". A DateTime whose Kind is
    /// Unspecified is treated as local by ToUniversalTime.
    /// </summary>
    private static string Iso(DateTime t) => t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", Inv);

    /// <summary>
    /// The metadata is optional and is used only to derive the accessibility rows and the loudness
    /// part.
    /// </summary>
    public static object Build(DcpReportContext? ctx, DcpMetadata? meta = null)
    {
        // Reassigning to the None instance lets every section below read its members without
        // guarding ctx itself.
        ctx ??= DcpReportContext.None;

        // Computed once because it feeds both accessibility and loudnessPart, and both of those
        // come out null when For returns null.
        var accessibility = ReportAccessibility.For(meta, ctx.Loudness, ctx.TimedText);

        // Renaming any member here changes the key the consumer of this object receives.
        return new
        {
            loudness = Loudness(ctx.Loudness),
            assets = Assets(ctx.Assets),
            signatures = Signatures(ctx.Signatures),
            kdm = Kdm(ctx.Kdm),
            review = Review(ctx.Review),
            accessibility = accessibility?.Rows
                .Select(r => new { track = r.Track, state = r.StateWords, carried = r.Carried, label = r.Label, content = r.Content })
                .ToArray(),
            // The loudness part, unflattened, so the report can set this section's words apart from the
            // cited track's: how its programme level was measured, and in which terms that counts as met.
            loudnessPart = accessibility == null ? null : new
            {
                kind = accessibility.Loudness.ContentKind,
                standard = accessibility.Loudness.Standard,
                state = accessibility.Loudness.StateWords,
                detail = accessibility.Loudness.Detail,
            },
        };
    }

    private static object? Loudness(ReportLoudness? l)
    {
        // An absent loudness section yields null, not an object with empty figures.
        if (l == null) return null;
        var a = l.Analysis;
        var v = l.Verdict;
        // Each figure is rounded to one decimal only when its Has flag is set, otherwise it is
        // null, so an unmeasured value never reads as 0; for example, an integrated level of
        // -23.04 becomes -23.0. A verdict that is empty or only whitespace is also turned into
        // null.
        return new
        {
            measured = a.HasLeqM ? Math.Round(a.LeqM, 1) : (double?)null,
            verdict = v != null && !string.IsNullOrWhiteSpace(v.Text) ? v.Text : null,
            integrated = a.HasLoudness ? Math.Round(a.IntegratedLufs, 1) : (double?)null,
            truePeak = a.HasTruePeak ? Math.Round(a.TruePeakDbtp, 1) : (double?)null,
        };
    }

    /// <summary>
    /// Each row puts the PKL entry's declared size and hash beside the hash computed this run, the
    /// latter as both its ToString form and its text.
    /// </summary>
    private static object? Assets(ReportAssets? a) => a == null ? null : new
    {
        hashCheckRan = a.HashCheckRan,
        // What came back from reading the parts this run, beside the digest the PKL said each
        // should have.
        rows = a.Rows.Select(r => new
        {
            name = r.Name,
            id = r.Entry.Id,
            type = r.Entry.Type,
            size = r.Entry.Size,
            hash = r.Entry.Hash,
            pklFile = r.Entry.PklFile,
            exists = r.Entry.Exists,
            computedHash = r.Hash.ToString(),
            computedHashText = r.HashText,
            finding = r.Finding,
        }).ToList(),
    };

    /// <summary>
    /// A document's state is asked of the signature set through StateOf rather than read from the
    /// row itself, and each certificate's validity dates go through Iso.
    /// </summary>
    private static object? Signatures(ReportSignatures? s) => s == null ? null : new
    {
        signatures = s.Signatures.Text,
        certificates = s.Certificates.Text,
        oneChain = s.OneChain,
        // The document rows carry the signature each one is checked against: which signer, which
        // issuer and serial, and which signature method.
        documents = s.Documents.Select(d => new
        {
            file = d.FileName,
            kind = d.Kind,
            id = d.Id,
            signed = d.Signed,
            readable = d.Readable,
            state = s.StateOf(d),
            signer = d.SignerSubject,
            signerIssuer = d.SignerIssuer,
            signerSerial = d.SignerSerial,
            signatureMethod = d.SignatureMethod,
        }).ToList(),
        // The chain's own certificates, each with its subject, issuer, validity window, serial,
        // thumbprint, key and signature algorithm.
        chain = s.Chain.Select(c => new
        {
            role = c.Role,
            commonName = c.CommonName,
            organization = c.Organization,
            unit = c.Unit,
            dnQualifier = c.DnQualifier,
            issuer = c.IssuerCommonName,
            notBefore = Iso(c.NotBeforeUtc),
            notAfter = Iso(c.NotAfterUtc),
            serial = c.Serial,
            sha1 = c.Sha1Thumbprint,
            key = c.Key,
            algorithm = c.SignatureAlgorithm,
        }).ToList(),
    };

    /// <summary>
    /// The KDM window dates are passed through as they are rather than formatted with Iso. Each
    /// key's type is emitted under the name value.
    /// </summary>
    private static object? Kdm(ReportKdm? k) => k == null ? null : new
    {
        encrypted = k.Encrypted,
        keysNeeded = k.KeysNeeded,
        missing = k.MissingKeyIds.ToList(),
        kdms = k.Kdms.Select(r => new
        {
            file = r.Kdm.FileName,
            messageId = r.Kdm.MessageId,
            content = r.Kdm.ContentTitle,
            cpl = r.Kdm.CplId,
            from = r.Kdm.NotValidBefore,
            to = r.Kdm.NotValidAfter,
            recipient = r.Kdm.Recipient,
            forComposition = r.ForThisComposition,
            keysForPackage = r.KeysForPackage,
            atValidation = r.AtValidation.ToString(),
            window = r.ValidityPhrase,
            keys = r.Kdm.Keys.Select(x => new { id = x.KeyId, value = x.KeyType }).ToList(),
        }).ToList(),
    };

    /// <summary>
    /// Returns null when there is no review; otherwise it builds one object from the verdict, the
    /// run comparison, the checklist, the verdict log, the decided findings, the notes and the
    /// sign-offs.
    /// </summary>
    private static object? Review(ReportReview? r)
    {
        if (r == null) return null;

        // A set makes the per-finding seen test a single lookup: a finding counts as seen when it
        // is not among the orphans, as decided by FindingReview's own equality.
        var orphans = new HashSet<FindingReview>(r.Orphans);

        // Present only when the record holds judgements.
        object? verdict = r.HasJudgements
            ? new
            {
                word = r.Verdict.Word,
                line = r.Verdict.Line,
                waived = r.Verdict.Waived,
                falsePositives = r.Verdict.FalsePositives,
                confirmed = r.Verdict.Confirmed,
                unreviewed = r.Verdict.Unreviewed,
                majorNotes = r.Verdict.MajorNotes,
                criticalNotes = r.Verdict.CriticalNotes,
            }
            : null;

        // With no comparison to an earlier run, the comparison section is null. Finding numbers
        // are looked up in the current review, and a changed pair takes its number, check and
        // asset from its To side.
        var comparison = r.Comparison;

        // Checklist items carry a time only once done. Findings still Unreviewed are left out. A
        // note's end timecode is produced only for ranges, and relies on IsRange meaning OutFrame
        // has a value. Earlier sign-offs are written with a null status, so only the current one
        // carries it.
        return new
        {
            verdict,
            comparison = comparison == null ? null : new
            {
                previous = Iso(comparison.PreviousUtc),
                previousVerdict = comparison.PreviousVerdict,
                verdict = comparison.CurrentVerdict,
                @new = comparison.New.Select(f => new { number = RunHistory.NumberOf(r.Review, f), check = f.CheckName, asset = f.Asset, severity = f.Severity, message = f.Message }).ToList(),
                resolved = comparison.Resolved.Select(f => new { number = RunHistory.NumberOf(r.Review, f), check = f.CheckName, asset = f.Asset, severity = f.Severity, message = f.Message }).ToList(),
                changed = comparison.Changed.Select(p => new { number = RunHistory.NumberOf(r.Review, p.To), check = p.To.CheckName, asset = p.To.Asset, fromMessage = p.From.Message, toMessage = p.To.Message }).ToList(),
                unchanged = comparison.Unchanged,
                notesAdded = comparison.NotesAdded,
                notesRemoved = comparison.NotesRemoved,
            },
            checklist = r.Review.Checklist.Select(c => new { item = c.Item, done = c.Done, reviewer = c.Reviewer, at = c.Done ? Iso(c.AtUtc) : null }).ToList(),
            checklistRequired = r.Review.ChecklistRequired,
            // Every verdict on record, in order.
            verdicts = r.Review.Verdicts.Select(v => new { disposition = v.Disposition.ToString(), reason = v.Reason.ToString(), text = v.Text, reviewer = v.Reviewer, at = Iso(v.AtUtc) }).ToList(),
            // Decided findings only, each with its judgement and its history.
            findings = r.Review.Findings
                .Where(f => f.Status != FindingStatus.Unreviewed)
                .Select(f => new
                {
                    fingerprint = f.Fingerprint,
                    check = f.CheckName,
                    asset = f.Asset,
                    severity = f.Severity,
                    message = f.Message,
                    status = f.Status.ToString(),
                    reason = f.Reason,
                    reviewer = f.Reviewer,
                    at = Iso(f.AtUtc),
                    seen = !orphans.Contains(f),
                    history = f.History.Select(h => new { status = h.Status.ToString(), reason = h.Reason, reviewer = h.Reviewer, at = Iso(h.AtUtc) }).ToList(),
                })
                .ToList(),
            notes = r.Notes.Select(n => new
            {
                id = n.Id,
                timecode = n.Timecode,
                frame = n.Frame,
                fps = n.Fps,
                reel = n.Reel,
                reelFrame = n.ReelFrame,
                reelTimecode = n.ReelTimecode,
                category = n.Category.ToString(),
                number = n.NumberLabel,
                x = n.X,
                y = n.Y,
                outFrame = n.OutFrame,
                timecodeEnd = n.IsRange ? ReviewNotes.Tc(n.OutFrame!.Value, n.Fps) : null,
                severity = n.Severity.ToString(),
                status = n.Status.ToString(),
                text = n.Text,
                author = n.Author,
                at = Iso(n.CreatedUtc),
                editedAt = n.EditedUtc is { } e ? Iso(e) : null,
                hasThumbnail = !string.IsNullOrEmpty(n.Thumbnail),
            }).ToList(),
            signOff = r.SignOff == null ? null : SignOffJson(r.SignOff, r.SignOffStatus),
            earlierSignOffs = r.EarlierSignOffs.Select(x => SignOffJson(x, null)).ToList(),
        };
    }

    /// <summary>
    /// Shared by the current and the earlier sign-offs. A null status is written as null, and the
    /// meaning appears both as its enum name and as its display label.
    /// </summary>
    private static object SignOffJson(SignOff s, SignOffStatus? status) => new
    {
        meaning = s.Meaning.ToString(),
        meaningLabel = SignOffs.Label(s.Meaning),
        name = s.Name,
        role = s.Role,
        company = s.Company,
        email = s.Email,
        comment = s.Comment,
        signedAt = Iso(s.SignedUtc),
        localOffset = s.LocalOffset,
        app = s.App,
        engine = s.Engine,
        cplId = s.CplId,
        pklIds = s.PklIds.ToList(),
        automatedVerdict = s.AutomatedVerdict,
        reviewedVerdict = s.ReviewedVerdict,
        fingerprint = s.Fingerprint,
        status = status?.ToString(),
    };
}

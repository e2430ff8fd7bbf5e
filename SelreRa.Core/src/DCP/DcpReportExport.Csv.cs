/*
 * Builds a full CSV export of a DCP check report as Key,Value rows, followed by a blank line and
 * the findings table from BuildCsvReport. Rows for package facts, verdict, counts and conformance
 * come first, then optional sections for accessibility, further versions, loudness, assets,
 * signatures, review, sign-off, review notes and KDMs. Each optional section is written only when
 * its data is present in meta or ctx. Every key and value passes through CsvQuote, so commas
 * inside the text stay within one field.
 */
using System.Text;
using System.Text.Json;
using SelreRa.Core.Audio;
using SelreRa.Core.Review;

namespace SelreRa.Core.DCP;

public static partial class DcpReportExport
{
    /// <summary>
    /// Report must not be null, since its members are read directly. Meta is checked for null
    /// despite its non-nullable type, and ctx defaults to null, which leaves out every section that
    /// depends on it except the "Not measured" loudness row.
    /// </summary>
    public static string BuildCsvReportFull(DcpCheckReport report, DcpMetadata meta, DcpReportContext? ctx = null)
    {
        // Runs before anything is built, so whatever it enforces covers the whole export.
        RequireCoreSecret();
        var sb = new StringBuilder();
        // Most rows below have two fields to match this header. Review note rows carry a third
        // field, the note's reference.
        sb.AppendLine("Key,Value");
        if (meta is not null)
        {
            sb.AppendLine(string.Join(",", CsvQuote("Title"), CsvQuote(meta.Title ?? "")));
            sb.AppendLine(string.Join(",", CsvQuote("Content Kind"), CsvQuote(meta.ContentKind ?? "")));
            sb.AppendLine(string.Join(",", CsvQuote("Duration"), CsvQuote(meta.DurationDisplay ?? "")));
            // Fps is shown to three decimals with Inv, so 24 becomes "24.000 fps" however the
            // machine formats numbers.
            sb.AppendLine(string.Join(",", CsvQuote("Frame Rate"), CsvQuote(meta.Fps.ToString("F3", Inv) + " fps")));
            sb.AppendLine(string.Join(",", CsvQuote("Picture"), CsvQuote(meta.PictureFormat ?? "")));
            sb.AppendLine(string.Join(",", CsvQuote("Audio"), CsvQuote(meta.AudioFormat ?? "")));
            sb.AppendLine(string.Join(",", CsvQuote("Timed Text"), CsvQuote(meta.TimedTextSummary ?? "")));
            sb.AppendLine(string.Join(",", CsvQuote("Reels"), CsvQuote(meta.ReelCount.ToString())));
            sb.AppendLine(string.Join(",", CsvQuote("Package Type"), CsvQuote(meta.PackageType ?? "")));
            sb.AppendLine(string.Join(",", CsvQuote("Encrypted"), CsvQuote(meta.Encrypted ? "Yes" : "No")));
            sb.AppendLine(string.Join(",", CsvQuote("Issuer"), CsvQuote(meta.Issuer ?? "")));
            sb.AppendLine(string.Join(",", CsvQuote("Package Size"), CsvQuote(FormatBytes(meta.PackageSizeBytes))));
            sb.AppendLine(string.Join(",", CsvQuote("File Count"), CsvQuote(meta.FileCount.ToString())));
            sb.AppendLine(string.Join(",", CsvQuote("Folder"), CsvQuote(meta.FolderPath ?? "")));
        }
        // Missing Counts read as zero, so a report without tallies still yields a Result row.
        var errs = report.Counts?.Error ?? 0;
        var warns = report.Counts?.Warning ?? 0;
        var infosRaw = report.Counts?.Info ?? 0;
        // Item2 of SplitInfo is taken as the number of notes among the results. A null Results
        // list is treated as empty.
        var noteCount = GuidanceService.SplitInfo(report.Results ?? new List<DcpCheckResult>()).Item2;
        // Notes are counted separately from info, so they are removed from it and the result is
        // clamped at zero. For example, 7 info with 3 notes gives 4 info and 3 notes; 2 info with
        // 3 notes gives 0.
        var infos = Math.Max(0, infosRaw - noteCount);
        // The verdict is one standard everywhere. Its plain reading first, then what it rests on.
        var metricVerdict = ReportVerdict(report);
        sb.AppendLine(string.Join(",", CsvQuote("Verdict"), CsvQuote(metricVerdict.ReportWord)));
        // A dependency error replaces the headline entirely. Otherwise the headline is followed by
        // any partial note in parentheses.
        sb.AppendLine(string.Join(",", CsvQuote("Verdict Detail"), CsvQuote(string.IsNullOrEmpty(report.DependencyError)
            ? metricVerdict.Headline + (metricVerdict.PartialNote is { } vn ? " (" + vn + ")" : "")
            : "The validation could not run: " + report.DependencyError)));
        // CompletedAt is converted to UTC and cut to minutes, so the row is the same whatever the
        // local zone.
        sb.AppendLine(string.Join(",", CsvQuote("Validated"), CsvQuote(report.CompletedAt.ToUniversalTime().ToString("yyyy-MM-dd HH:mm", Inv) + " UTC")));
        // When AppVersion is empty, its space is dropped as well, leaving just the product name
        // before "; " and the engine name.
        sb.AppendLine(string.Join(",", CsvQuote("Validated With"), CsvQuote(ProductName + (AppVersion.Length > 0 ? " " + AppVersion : "") + "; " + EngineName)));
        // Written only when the CPL ID is non-null and non-empty.
        if (meta?.CplId is { Length: > 0 } cids)
            sb.AppendLine(string.Join(",", CsvQuote("CPL ID"), CsvQuote(cids)));
        // Skipped checks are grouped by reason and joined with ", ". With none skipped the text is
        // empty and the "not run" part of Result is left out.
        var csvRun = SkipClassifier.Tally(report.SkippedChecks ?? new(), s => s.Reason).Describe(", ");
        // For example, 40 of 42 passed, 1 error, 2 warnings, 5 info and 1 note reads "40 of 42
        // check runs passed; 1 error, 2 warnings, 4 info, 1 note", assuming Plural adds the count
        // before the word.
        sb.AppendLine(string.Join(",", CsvQuote("Result"), CsvQuote(
            $"{report.PassedChecks} of {report.TotalChecks} check runs passed; {Plural(errs, "error")}, {Plural(warns, "warning")}, {infos} info" +
            (noteCount > 0 ? ", " + Plural(noteCount, "note") : "") +
            (csvRun.Length > 0 ? "; not run: " + csvRun : ""))));

        // The standards the content was measured against, plainly, before the per file lines.
        foreach (var c in report.Conformance?.Checked ?? Array.Empty<DcpBv21Composition>())
            sb.AppendLine(string.Join(",", CsvQuote("Bv2.1 Conformance"), CsvQuote(ConformanceLine(c))));

        // The accessibility tracks, then the loudness standard. Naming a standard is not a result,
        // so none of these is a verdict.
        var access = ReportAccessibility.For(meta, ctx?.Loudness, ctx?.TimedText);
        if (access is not null)
        {
            foreach (var row in access.Rows)
                sb.AppendLine(string.Join(",", CsvQuote("Accessibility " + row.Track),
                    CsvQuote($"{row.StateWords}: {row.Carried}; {row.Label}; {row.Content}")));
            var std = access.Loudness;
            sb.AppendLine(string.Join(",", CsvQuote("Loudness Standard"),
                CsvQuote($"{std.StateWords}: {std.ContentKind}, {std.Standard}; {std.Detail}")));
        }

        // The same checks run against each further version, so a defect that exists only in a
        // localised version still reaches the report. Only when there is more than one package.
        if (report.Packages is { Count: > 1 } vpackages)
        {
            // The first package is skipped because the rows above already cover it. Each further
            // package gets a summary row, its findings, and then its skipped checks.
            foreach (var v in vpackages.Skip(1))
            {
                // A null skipped list counts as zero, so no "not run" suffix is written.
                var vskip = v.SkippedChecks?.Count ?? 0;
                sb.AppendLine(string.Join(",", CsvQuote("Original Version " + v.Name),
                    CsvQuote($"validated on its own: {v.PassedChecks} of {v.TotalChecks} check runs passed; " +
                        $"{Plural(v.Counts.Error, "error")}, {Plural(v.Counts.Warning, "warning")}, {v.Counts.Info} info" +
                        (vskip > 0 ? "; " + Plural(vskip, "check") + " not run" : ""))));
                // Findings are sorted errors first, then warnings, then everything else, ignoring
                // case. OrderBy is stable, so findings of the same severity keep their original
                // order.
                foreach (var f in v.Results
                    .OrderBy(f => string.Equals(f.Severity, "error", StringComparison.OrdinalIgnoreCase) ? 0 :
                        string.Equals(f.Severity, "warning", StringComparison.OrdinalIgnoreCase) ? 1 : 2))
                    sb.AppendLine(string.Join(",", CsvQuote($"OV Finding {v.Name}"),
                        CsvQuote($"{f.Severity} · {f.CheckName}{(string.IsNullOrEmpty(f.Asset) ? "" : " · " + f.Asset)}: {FindingText.Clean(f.Description)}")));
                // Each skipped check gets its own row with its reason, in addition to the count in
                // the summary row.
                if (v.SkippedChecks is { } vsk)
                    foreach (var s in vsk)
                        sb.AppendLine(string.Join(",", CsvQuote($"OV Not Run {v.Name}"), CsvQuote($"{s.CheckName}: {s.Reason}")));
            }
        }

        // The loudness and the assets, measured from the package. Each appears only when it was
        // measured, so an existing export is unchanged apart from what it gains.
        if (ctx?.Loudness is { } csvLoud)
        {
            // When loudness was measured, the Leq(m) and Integrated Loudness rows are always
            // written, reading "Not available" where no value exists. True Peak is written only
            // when it has a value.
            var aud = csvLoud.Analysis;
            sb.AppendLine(string.Join(",", CsvQuote("Leq(m)"),
                CsvQuote(aud.HasLeqM ? aud.LeqM.ToString("0.0", Inv) + " dB" : "Not available")));
            // The Leq(m) verdict, in its own key, and the integrated loudness on its own line beside it.
            if (csvLoud.Verdict is { } lv && !string.IsNullOrWhiteSpace(lv.Text))
                sb.AppendLine(string.Join(",", CsvQuote("Leq(m) Verdict"), CsvQuote(lv.Text)));
            sb.AppendLine(string.Join(",", CsvQuote("Integrated Loudness"),
                CsvQuote(aud.HasLoudness ? aud.IntegratedLufs.ToString("0.0", Inv) + " LUFS" : "Not available")));
            if (aud.HasTruePeak)
                sb.AppendLine(string.Join(",", CsvQuote("True Peak"), CsvQuote(aud.TruePeakDbtp.ToString("0.0", Inv) + " dBTP")));
        }
        else
        {
            // Without a loudness context this single row is written instead, so the export always
            // states something about loudness.
            sb.AppendLine(string.Join(",", CsvQuote("Loudness"), CsvQuote("Not measured")));
        }
        if (ctx?.Assets is { } csvAssets)
        {
            sb.AppendLine(string.Join(",", CsvQuote("Assets"), CsvQuote(AssetsSummary(csvAssets))));
            // Each asset row joins its hash text (with any finding in parentheses), its kind, its
            // size in bytes and its SHA-1, dropping empty parts. An asset with no size and no hash
            // therefore shows only its hash text and kind.
            foreach (var a in csvAssets.Rows)
                sb.AppendLine(string.Join(",", CsvQuote("Asset " + a.Name),
                    CsvQuote(string.Join("; ", new[] { (a.HashText + (a.Finding is { Length: > 0 } fi ? " (" + fi + ")" : "")),
                        AssetKind(a.Entry), a.Entry.Size is { } s ? s.ToString(Inv) + " bytes" : "",
                        a.Entry.Hash is { Length: > 0 } h ? "SHA-1 " + h : "" }.Where(x => x.Length > 0)))));
        }
        if (ctx?.Signatures is { } csvSig)
        {
            // What was read, per document, then the certificates: name, unit, organization, the
            // validity window and the thumbprint that pins each one. The KDM has its own section.
            sb.AppendLine(string.Join(",", CsvQuote("Signatures"), CsvQuote(csvSig.Signatures.Text)));
            sb.AppendLine(string.Join(",", CsvQuote("Certificates"), CsvQuote(csvSig.Certificates.Text)));
            // The signer is appended only for signed documents whose SignerName is non-null. An
            // unsigned document shows just its kind and state.
            foreach (var d in csvSig.Documents)
                sb.AppendLine(string.Join(",", CsvQuote("Document " + d.FileName),
                    CsvQuote(d.Kind + "; " + csvSig.StateOf(d) + (d.Signed ? SignerName(d) is { } csvBy ? "; by " + csvBy : "" : ""))));
            // Blank name, unit or organization parts are dropped before joining. Validity dates
            // are printed as days with Inv.
            foreach (var c in csvSig.Chain)
                sb.AppendLine(string.Join(",", CsvQuote("Certificate " + c.Role),
                    CsvQuote(string.Join(", ", new[] { c.CommonName, c.Unit, c.Organization }.Where(x => !string.IsNullOrWhiteSpace(x))) +
                        "; valid " + c.NotBeforeUtc.ToString("yyyy-MM-dd", Inv) + " to " + c.NotAfterUtc.ToString("yyyy-MM-dd", Inv) + " UTC; SHA-1 " + c.Sha1Thumbprint)));
            if (csvSig.ChainLengthNote is { } csvNote)
                sb.AppendLine(string.Join(",", CsvQuote("Signing Chain Note"), CsvQuote(csvNote)));
            // What these checks cover: no list of trusted signers is held, and the signer's
            // certificate can travel in the KDM.
            sb.AppendLine(string.Join(",", CsvQuote("Signatures Scope"), CsvQuote("What these checks cover: that each signature is intact and its certificates are well formed and chain to one another. SelreRa does not hold a list of trusted signers, so it does not say who the signer is or whether to trust them; a cinema's trust in a signer comes from the KDM, which can name the signer's certificate.")));
        }
        // Runs only when the review holds judgements. Unreviewed findings are left out, and
        // findings listed in Orphans are keyed "Earlier Review" rather than "Review".
        if (ctx?.Review is { HasJudgements: true } csvRev)
        {
            sb.AppendLine(string.Join(",", CsvQuote("Reviewed Verdict"), CsvQuote(csvRev.Verdict.Headline + ". " + csvRev.Verdict.Line)));
            sb.AppendLine(string.Join(",", CsvQuote("Review"), CsvQuote(ReviewSummary(csvRev))));
            foreach (var r in csvRev.Review.Findings.Where(f => f.Status != FindingStatus.Unreviewed))
                sb.AppendLine(string.Join(",", CsvQuote((csvRev.Orphans.Contains(r) ? "Earlier Review " : "Review ") + r.CheckName + (r.Asset.Length > 0 ? " " + r.Asset : "")),
                    CsvQuote(ReviewByLine(r) + ": " + r.Reason)));
        }
        // Independent of HasJudgements, so a sign-off is exported even without reviewed findings.
        // Email and comment are added only when non-empty.
        if (ctx?.Review is { } csvSignRev && csvSignRev.SignOff is { } csvSignOff)
        {
            sb.AppendLine(string.Join(",", CsvQuote("Sign-off"),
                CsvQuote(SignOffs.Label(csvSignOff.Meaning) + " by " + csvSignOff.Name + ", " + csvSignOff.Role + ", " +
                    csvSignOff.Company + (csvSignOff.Email.Length > 0 ? " <" + csvSignOff.Email + ">" : "") + ", " +
                    csvSignOff.WhenText + (csvSignOff.Comment.Length > 0 ? ": " + csvSignOff.Comment : ""))));
            // Only the Changed status adds the re-sign text; any other status is written as
            // "(matches)".
            sb.AppendLine(string.Join(",", CsvQuote("Sign-off Fingerprint"),
                CsvQuote(csvSignOff.Fingerprint + (csvSignRev.SignOffStatus == SignOffStatus.Changed
                    ? " (edited after sign-off, re-sign required)" : " (matches)"))));
        }
        // Requires at least one note. Each note's row is keyed by its timecode and adds its
        // reference as a third field.
        if (ctx?.Review is { } csvNoteRev && csvNoteRev.Notes is { Count: > 0 })
        {
            sb.AppendLine(string.Join(",", CsvQuote("Review Notes"), CsvQuote(ReviewNotes.Summary(csvNoteRev.Notes))));
            foreach (var n in csvNoteRev.Notes)
                sb.AppendLine(string.Join(",", CsvQuote("Review Note " + n.Timecode),
                    CsvQuote(ReviewNotes.Label(n.Severity) + " · " + ReviewNotes.Label(n.Category) + " · reel " + n.Reel + " " + n.ReelTimecode + ": " + n.Text +
                        (n.Author.Length > 0 ? " (" + n.Author + ")" : "")),
                    CsvQuote(ReviewNotes.Reference(n))));
        }
        // The KDM inspection judges nothing, so it follows the verdict lines and precedes the file
        // level detail. A package that carries no KDM has nothing here.
        if (ctx?.Kdm is { } csvKdm)
        {
            sb.AppendLine(string.Join(",", CsvQuote("Encryption"), CsvQuote(csvKdm.Summary)));
            // Each KDM row joins its title, validity window, state at validation, recipient, key
            // coverage and signer, dropping empty parts. "issued for another composition" appears
            // only when ForThisComposition is false.
            foreach (var k in csvKdm.Kdms)
                sb.AppendLine(string.Join(",", CsvQuote("KDM " + k.Kdm.FileName),
                    CsvQuote(string.Join("; ", new[] { k.Kdm.ContentTitle,
                        "window " + KdmDate(k.Kdm.NotValidBefore) + " to " + KdmDate(k.Kdm.NotValidAfter) + " UTC",
                        "at validation: " + k.ValidityPhrase,
                        "recipient " + RecipientName(k.Kdm.Recipient),
                        k.KeysForPackage + " of " + k.Kdm.Keys.Count + " keys for this composition",
                        k.ForThisComposition ? "" : "issued for another composition",
                        k.SignerLink is { } csvKdmSig ? "signer: " + csvKdmSig.Text : "" }
                        .Where(x => x.Length > 0)))));
            // Missing key IDs are joined with spaces inside a single quoted value.
            if (csvKdm.MissingKeyIds.Count > 0)
                sb.AppendLine(string.Join(",", CsvQuote("Missing Keys"), CsvQuote(string.Join(" ", csvKdm.MissingKeyIds))));
        }
        sb.AppendLine();             // blank line separates package header from findings table
        // The findings table is appended after the blank line, so the export holds two tables one
        // after the other.
        sb.Append(BuildCsvReport(report, meta));
        return sb.ToString();
    }

}

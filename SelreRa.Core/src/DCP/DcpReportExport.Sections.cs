/*
 * Builds the HTML sections of a package report by appending markup to one shared StringBuilder:
 * conformance, package facts, loudness, assets and signatures. Most section writers open and close
 * their own section element. AppendAccessibility does not: it writes only headings and tables, and
 * AppendConformance calls it just before closing the conformance section. Each state string is
 * mapped to a CSS class (verified, advisory, mismatch, descriptive or missing) that colours its
 * cell. Text is passed through Esc or BreakableHtml before it goes into the markup. AssetsSummary,
 * AssetKind and SignerName return strings rather than writing, so other code can reuse them.
 */
using System.Security.Cryptography;
using System.Text;

namespace SelreRa.Core.DCP;

public static partial class DcpReportExport
{
    /// <summary>
    /// Writes one section holding, in order, the Bv2.1 rule tables for each composition, the
    /// per-check SMPTE document table, the naming-convention summary and the accessibility tables.
    /// namingShown only changes whether the naming paragraph points to a separate Naming Convention
    /// section.
    /// </summary>
    private static void AppendConformance(StringBuilder sb, DcpConformance? conf, Dictionary<string, DcpPerCheckRecord>? perCheck,
        DcpMetadata? meta, bool namingShown, ReportAccessibility? access = null)
    {
        var bv21 = conf?.Bv21 ?? Array.Empty<DcpBv21Composition>();
        // With no Bv2.1 compositions and no accessibility data, nothing is written at all, so
        // per-check records and the naming summary are dropped as well.
        if (bv21.Count == 0 && access == null) return;
        // The heading cites RDD 52 only when there are compositions to report. With accessibility
        // data alone, the heading is a plain "Conformance".
        sb.AppendLine(bv21.Count > 0
            ? "<section><h2>Conformance (SMPTE RDD 52:2020, Bv2.1)</h2>"
            : "<section><h2>Conformance</h2>");
        if (bv21.Count > 0)
            sb.AppendLine("<p class='legend'>The rules of SMPTE RDD 52:2020 (the ISDCF Bv2.1 application profile) that SelreRa lists, and the state of each for this package. No body certifies Bv2.1: this is what was checked and what was not. A rule marked <b>Not checked</b> is one SelreRa does not test, or could not read here; its reason is given.</p>");
        foreach (var b in bv21)
        {
            // A composition that declares the profile gets the verified class on its state words;
            // otherwise it gets descriptive.
            sb.AppendLine($"<h3>{BreakableHtml(b.Cpl)} &middot; <span class='{(b.Declared ? "verified" : "descriptive")}'>{Esc(b.StateWords)}</span></h3>");
            // A composition with no rules gets only its heading, with no summary, flavor table or
            // rule table.
            if (b.Rules is { Count: > 0 } rules)
            {
                if (b.Summary is { } s)
                    sb.AppendLine($"<p class='small'>{s.Conforms} conform &middot; {s.DoesNotConform} do not conform &middot; {s.NotApplicable} do not apply &middot; {s.NotChecked} not checked</p>");
                // The ISDCF flavors (SMPTE RDD 52:2020, 8.3), each including the one before, stated above the
                // rule table.
                if (b.Flavors is { Count: > 0 } flavors)
                {
                    sb.AppendLine("<table class='grid'><thead><tr><th class='c-field'>ISDCF flavor</th><th class='c-status'>State</th><th>Why</th></tr></thead><tbody>");
                    foreach (var f in flavors)
                    {
                        // Only "met" is verified and "met_as_checked" is advisory. Any other state
                        // string, not only "not_met", is shown as a mismatch. The state words are
                        // shown as given.
                        var (cls, words) = f.State switch
                        {
                            "met" => ("verified", f.Words),
                            "met_as_checked" => ("advisory", f.Words),
                            _ => ("mismatch", f.Words),
                        };
                        // The Why cell lists the clauses behind the state. For example, Failed =
                        // ["8.6.4", "10.3.2"] gives "Does not conform: 8.6.4, 10.3.2". A null list
                        // joins to nothing and leaves just the prefix.
                        var why = f.State == "not_met" ? "Does not conform: " + string.Join(", ", f.Failed ?? Array.Empty<string>())
                            : f.State == "met_as_checked" ? "Not checked: " + string.Join(", ", f.NotChecked ?? Array.Empty<string>())
                            : "Every rule it needs conforms or does not apply";
                        sb.AppendLine($"<tr><td><b>{Esc(f.Flavor)}</b></td><td class='st {cls}'>{Esc(words)}</td><td class='small'>{Esc(why)}</td></tr>");
                    }
                    sb.AppendLine("</tbody></table>");
                    sb.AppendLine("<p class='small'>The ISDCF SMPTE flavors, each including the one before: A is SMPTE packaging, sound channel configuration 4 and a timed-text entry point of 0 (8.3.2); Bv2.0 adds the composition metadata (8.6.1); Bv2.1 adds the channel labels (8.6.4, 10.3.2) and is the whole of RDD 52, so it needs every \"shall\" rule, the CPL declaring the profile among them (8.6.3).</p>");
                }
                sb.AppendLine("<table class='grid'><thead><tr><th class='c-code'>Clause</th><th>Requirement</th><th class='c-status'>State</th></tr></thead><tbody>");
                foreach (var r in rules)
                {
                    // Any state other than the three named ones falls to advisory, the same as
                    // not_checked.
                    var cls = r.State switch
                    {
                        "conforms" => "verified",
                        "does_not_conform" => "mismatch",
                        "not_applicable" => "descriptive",
                        _ => "advisory" // not_checked: recorded, not claimed
                    };
                    // The detail span and the findings list are added to the state cell only when
                    // they have content, so a rule without them shows its state words alone.
                    var detail = r.Detail is { Length: > 0 } ? $"<span class='corr-detail'>{Esc(r.Detail)}</span>" : "";
                    var named = r.Findings is { Count: > 0 }
                        ? $"<div class='check'>{string.Join(", ", r.Findings.Select(CheckHtml))}</div>" : "";
                    // Rows that do not conform get the gap class, which marks them apart from the
                    // rest of the table.
                    sb.AppendLine($"<tr{(r.State == "does_not_conform" ? " class='gap'" : "")}>" +
                                  $"<td class='mono'>{Esc(r.Clause)}<div class='small'>{Esc(r.Keyword)}</div></td>" +
                                  $"<td>{Esc(r.Requirement)}</td>" +
                                  $"<td class='st {cls}'>{Esc(DcpBv21Rule.Words(r.State))}{detail}{named}</td></tr>");
                }
                sb.AppendLine("</tbody></table>");
            }
        }
        // The program's own checks of the probed records, next to the Bv2.1 rules.
        if (perCheck is { Count: > 0 })
        {
            // Keeps the order of SmpteDocumentChecks, dropping the entries that have no record. If
            // none are present, the heading and table are skipped.
            var present = SmpteDocumentChecks.Where(x => perCheck.ContainsKey(x.Item1)).ToList();
            if (present.Count > 0)
            {
                sb.AppendLine("<h3>SMPTE documents and channel labels</h3>");
                sb.AppendLine("<table class='grid'><thead><tr><th>Checked against</th><th class='c-status'>State</th></tr></thead><tbody>");
                foreach (var (id, label) in present)
                {
                    var rec = perCheck[id];
                    // A pass conforms. A fail is a mismatch only when its worst finding is
                    // "error"; otherwise it is advisory. For example, Worst "warning" reads
                    // "Conforms, with warning", and a null Worst reads "Conforms, with notes". Any
                    // other status is Not checked.
                    var (cls, words) = rec.Status switch
                    {
                        "pass" => ("verified", "Conforms"),
                        "fail" => (rec.Worst == "error" ? "mismatch" : "advisory",
                            rec.Worst == "error" ? "Does not conform" : "Conforms, with " + (rec.Worst ?? "notes")),
                        _ => ("descriptive", "Not checked")
                    };
                    sb.AppendLine($"<tr><td>{Esc(label)}<div class='check'>{CheckHtml(id)}</div></td>" +
                                  $"<td class='st {cls}'>{Esc(words)}</td></tr>");
                }
                sb.AppendLine("</tbody></table>");
            }
        }
        // The ISDCF naming convention's conformance summary.
        var isdcf = meta?.Isdcf;
        if (isdcf is not null)
        {
            sb.AppendLine("<h3>ISDCF naming convention</h3>");
            // The paragraph gets the extra "ok" class only when the name fully conforms.
            sb.AppendLine($"<p class='dcnc-conform{(isdcf.FullyConforms ? " ok" : "")}'>{Esc(isdcf.ConformanceSummary)}{(namingShown ? " Field by field under <b>Naming Convention</b>." : "")}</p>");
        }
        // Called before the closing tag, so the accessibility tables sit inside the conformance
        // section.
        if (access != null) AppendAccessibility(sb, access);
        sb.AppendLine("</section>");
    }

    /// <summary>
    /// Writes no section tags of its own and relies on the caller's open section. It writes a track
    /// table, then a key/value table for the loudness standard.
    /// </summary>
    private static void AppendAccessibility(StringBuilder sb, ReportAccessibility access)
    {
        sb.AppendLine("<h3>Accessibility tracks</h3>");
        sb.AppendLine("<p class='small'>Captions and the hearing-impaired (HI) and visually-impaired narration (VI-N) audio that cinemas, accessibility rules and distributors may require: whether the composition carries each, how it is labeled (the CPL, the name's ISDCF codes, the sound file's channel labels) and whether the label matches what is there.</p>");
        sb.AppendLine("<table class='grid'><thead><tr><th>Track</th><th class='c-status'>State</th><th>Carried</th><th>Labeled</th><th>Content</th></tr></thead><tbody>");
        foreach (var r in access.Rows)
        {
            // A track whose label disagrees with its content (AccessState.Mismatch) gets the gap
            // class on its row.
            sb.AppendLine($"<tr{(r.State == AccessState.Mismatch ? " class='gap'" : "")}>" +
                          $"<td><b>{Esc(r.Track)}</b></td>" +
                          $"<td class='st {ReportAccessibility.Css(r.State)}'>{Esc(r.StateWords)}</td>" +
                          $"<td>{Esc(r.Carried)}</td>" +
                          $"<td class='small'>{Esc(r.Label)}</td><td class='small'>{Esc(r.Content)}</td></tr>");
        }
        sb.AppendLine("</tbody></table>");
        // The loudness verdict uses the same ReportAccessibility.Css mapping as the track states.
        var l = access.Loudness;
        sb.AppendLine("<h3>Loudness standard</h3>");
        sb.AppendLine("<table class='kv'><tbody>");
        sb.AppendLine($"<tr><th>Content kind</th><td>{Esc(l.ContentKind)}</td></tr>");
        sb.AppendLine($"<tr><th>Standard</th><td>{Esc(l.Standard)}</td></tr>");
        sb.AppendLine($"<tr><th>Verdict</th><td><span class='st {ReportAccessibility.Css(l.State)}'>{Esc(l.StateWords)}</span></td></tr>");
        sb.AppendLine($"<tr><th>Detail</th><td>{Esc(l.Detail)}</td></tr>");
        sb.AppendLine("</tbody></table>");
    }

    /// <summary>
    /// Writes a key/value table of package facts. The local Row helper drops any row whose value is
    /// null or empty.
    /// </summary>
    private static void AppendPackage(StringBuilder sb, DcpMetadata meta)
    {
        sb.AppendLine("<section><h2>Package</h2><table class='kv'><tbody>");
        // Rows with no value are left out.
        void Row(string label, string? value, bool mono = false)
        {
            if (!string.IsNullOrEmpty(value))
                sb.AppendLine($"<tr><th>{Esc(label)}</th><td{(mono ? " class='mono'" : "")}>{Esc(value!)}</td></tr>");
        }
        Row("Title", meta.Title);
        // Upper-cases only the first character, so "feature" becomes "Feature". An empty or null
        // kind passes null, and the row is skipped.
        Row("Content kind", string.IsNullOrEmpty(meta.ContentKind) ? null
            : char.ToUpperInvariant(meta.ContentKind[0]) + meta.ContentKind[1..]);
        Row("Duration", meta.DurationDisplay, mono: true);
        // Format "0.###" trims trailing zeros: 24 gives "24 fps" and 23.976 gives "23.976 fps".
        // Because " fps" is appended, this row is never skipped.
        Row("Frame rate", meta.Fps.ToString("0.###", Inv) + " fps");
        Row("Picture", meta.PictureFormat);
        // The peak picture bit rate, when the picture probe measured one.
        if (meta.PictureProbe?.MaxBitRateMbs > 0)
            Row("Peak picture bitrate", meta.PictureProbe.MaxBitRateMbs.ToString("0.0", Inv) + " Mb/s");
        Row("Sound", meta.AudioFormat);
        Row("Timed text", meta.TimedTextSummary);
        Row("Reels", meta.ReelCount.ToString(Inv));
        Row("Standard", meta.PackageType);
        // Always written, since both branches are non-empty strings.
        Row("Encrypted", meta.Encrypted ? "Yes (a KDM is required to play it)" : "No");
        // The delivery: when the package was authored, who issued and who created it, and its size.
        Row("Authored", ReadableDate(meta.IssueDate));
        Row("Issuer", meta.Issuer);
        Row("Creator", meta.Creator);
        // Always written: the composed string is never empty, even for zero bytes or files.
        Row("Size", $"{FormatBytes(meta.PackageSizeBytes)} in {Plural(meta.FileCount, "file", null)}");
        Row("Composition (CPL) ID", meta.CplId, mono: true);
        sb.AppendLine("</tbody></table></section>");
    }

    /// <summary>
    /// Writes the Loudness section. A null l means no analysis was made, and the section is closed
    /// early with a note saying so.
    /// </summary>
    private static void AppendLoudness(StringBuilder sb, ReportLoudness? l)
    {
        sb.AppendLine("<section><h2>Loudness</h2>");
        if (l is null)
        {
            sb.AppendLine("<p class='small'>Not measured. The audio of this composition was not analyzed before the report was made (Metadata tab, Analyze audio).</p></section>");
            return;
        }
        // Each label/value pair from LoudnessReport.Cinema becomes one row, in the order it yields
        // them.
        sb.AppendLine("<table class='kv'><tbody>");
        // The bench's own lines, as label and value.
        foreach (var (label, value) in SelreRa.Core.Audio.LoudnessReport.Cinema(l.Analysis, l.Verdict?.Text))
            sb.AppendLine($"<tr><th>{Esc(label)}</th><td>{Esc(value)}</td></tr>");
        sb.AppendLine("</tbody></table></section>");
    }

    /// <summary>
    /// Writes a summary line, then one row per packing-list entry with its type, size, declared
    /// hash and hash outcome.
    /// </summary>
    private static void AppendAssets(StringBuilder sb, ReportAssets assets)
    {
        sb.AppendLine("<section><h2>Assets</h2>");
        sb.AppendLine($"<p class='small'>{Esc(AssetsSummary(assets))}</p>");
        sb.AppendLine("<table class='grid assets'><thead><tr><th>File</th><th class='c-kind'>Type</th><th class='c-size'>Size</th><th class='c-hash'>Declared SHA-1</th><th class='c-hstat'>Hash</th></tr></thead><tbody>");
        foreach (var a in assets.Rows)
        {
            // Both Mismatch and Missing count as a mismatch. Every other status, including
            // Unattributed, gets the missing class.
            var cls = a.Hash switch
            {
                AssetHashStatus.Verified => "verified",
                AssetHashStatus.Mismatch or AssetHashStatus.Missing => "mismatch",
                _ => "missing"
            };
            // A finding, when present, is shown under the hash state as a detail line.
            var why = a.Finding is { Length: > 0 } ? $"<span class='corr-detail'>{Esc(a.Finding!)}</span>" : "";
            // The size cell is blank when the entry has no size. A null declared hash shows as an
            // empty cell.
            sb.AppendLine($"<tr><td class='mono small'>{BreakableHtml(a.Name)}</td><td>{Esc(AssetKind(a.Entry))}</td>" +
                          $"<td class='nw'>{(a.Entry.Size is { } sz ? Esc(FormatBytes(sz)) : "")}</td>" +
                          $"<td class='mono small'>{BreakableHtml(a.Entry.Hash ?? "")}</td>" +
                          $"<td><span class='st {cls}'>{Esc(a.HashText)}</span>{why}</td></tr>");
        }
        sb.AppendLine("</tbody></table></section>");
    }

    /// <summary>
    /// Composes the one-line asset summary shown above the asset table.
    /// </summary>
    internal static string AssetsSummary(ReportAssets assets)
    {
        var base_ = Plural(assets.Rows.Count, "file", null) + " in the packing list.";
        // When the hash check did not run, the summary gives no per-status counts, whatever the
        // rows hold.
        if (!assets.HashCheckRan) return base_ + " The hash check did not run, so no file's hash was verified.";
        // Four hash outcomes and their own words: Verified, Mismatch, Missing, Unattributed (the check
        // failed without naming a file).
        var parts = new List<string>();
        var v = assets.Rows.Count(r => r.Hash == AssetHashStatus.Verified);
        if (v > 0) parts.Add(v + " verified");
        var m = assets.Rows.Count(r => r.Hash == AssetHashStatus.Mismatch);
        // The verb agrees with the count: 1 gives "1 does not match", 3 gives "3 do not match".
        if (m > 0) parts.Add(m + (m == 1 ? " does" : " do") + " not match the packing list");
        var mi = assets.Rows.Count(r => r.Hash == AssetHashStatus.Missing);
        if (mi > 0) parts.Add(mi + " missing");
        var un = assets.Rows.Count(r => r.Hash == AssetHashStatus.Unattributed);
        if (un > 0) parts.Add(un + " not verified (the hash check failed without naming a file)");
        // Only non-zero counts are listed, joined by semicolons. For example, 4 verified and 1
        // mismatch give "Hashes (SHA-1, as the packing list declares them): 4 verified; 1 does not
        // match the packing list."
        return base_ + " Hashes (SHA-1, as the packing list declares them): " + string.Join("; ", parts) + ".";
    }

    // ASDCP file type names: "application/MXF;asdcpKind=Picture", raw application/mxf, else the extension.
    internal static string AssetKind(PklAssetEntry e)
    {
        var t = e.Type ?? "";
        const string key = "asdcpKind=";
        // The search is case-insensitive, so "ASDCPKIND=" also matches. This test runs before the
        // mxf test, so an asdcpKind value wins over the plain "MXF".
        var k = t.IndexOf(key, StringComparison.OrdinalIgnoreCase);
        // Takes the text after "=" up to the next ';'. For example,
        // "application/mxf;asdcpKind=Sound;x=y" gives "Sound".
        if (k >= 0) return t[(k + key.Length)..].Split(';')[0].Trim();
        if (t.Contains("mxf", StringComparison.OrdinalIgnoreCase)) return "MXF";
        if (t.Contains("xml", StringComparison.OrdinalIgnoreCase)) return "XML";
        // Any other non-empty type is returned unchanged.
        if (t.Length > 0) return t;
        // With no type at all, uses the extension of the asset-map path, else the original file
        // name. For example, "reel1.mxf" gives "MXF", and no name at all gives an empty string.
        return Path.GetExtension(e.AssetMapPath ?? e.OriginalFileName ?? "").TrimStart('.').ToUpperInvariant();
    }

    /// <summary>
    /// Writes two status lines (signatures, then certificates), a per-document table, the signing
    /// chain when there is one, and a closing note on what the checks cover.
    /// </summary>
    private static void AppendSignatures(StringBuilder sb, ReportSignatures sig)
    {
        sb.AppendLine("<section><h2>Signatures and Certificates</h2>");
        foreach (var area in new[] { sig.Signatures, sig.Certificates })
        {
            // The tests run in order, so an area that did not run is missing even if it has
            // counts. Errors outrank warnings.
            var state = !area.Ran ? "missing" : area.Errors > 0 ? "mismatch" : area.Warnings > 0 ? "advisory" : "verified";
            sb.AppendLine($"<p class='small'><span class='st {state}'>{Esc(area.Text)}</span></p>");
        }
        sb.AppendLine("<table class='grid sigdocs'><thead><tr><th>Document</th><th class='c-kind'>Type</th><th class='c-hstat'>Signature</th><th>Signed by</th></tr></thead><tbody>");
        foreach (var d in sig.Documents)
        {
            var state = sig.StateOf(d);
            // Unsigned documents show no signer. A signed document whose signer cannot be named
            // shows an empty cell.
            var signer = d.Signed ? SignerName(d) ?? "" : "";
            // A document state beginning with "Signed;" is wrapped in a mismatch span; other
            // states are shown plain.
            sb.AppendLine($"<tr><td class='mono small'>{BreakableHtml(d.FileName)}</td><td>{Esc(d.Kind)}</td>" +
                          $"<td>{(state.StartsWith("Signed;") ? "<span class='mismatch'>" + Esc(state) + "</span>" : Esc(state))}</td>" +
                          $"<td class='small'>{Esc(signer)}</td></tr>");
        }
        sb.AppendLine("</tbody></table>");
        if (sig.Chain.Count > 0)
        {
            sb.AppendLine("<h3>Signing certificate chain</h3>");
            // When the documents use different certificates, only the first signed document's
            // chain is shown, and this paragraph says so.
            if (!sig.OneChain)
                sb.AppendLine("<p class='small'>The documents are not all signed with the same certificate; this is the chain of the first signed document.</p>");
            sb.AppendLine("<table class='grid chain'><thead><tr><th class='c-role'>Role</th><th>Subject</th><th class='c-valid'>Valid (UTC)</th><th class='c-thumb'>SHA-1 thumbprint</th></tr></thead><tbody>");
            foreach (var c in sig.Chain)
            {
                // Blank name parts are skipped. For example, a certificate with only CN and O set
                // reads "CN · O" with no empty separator.
                var subject = string.Join(" · ", new[] { c.CommonName, c.Unit, c.Organization }.Where(x => !string.IsNullOrWhiteSpace(x)));
                var facts = new List<string>();
                if (c.IssuerCommonName is { Length: > 0 } issuer) facts.Add("issued by " + issuer);
                if (c.Key.Length > 0) facts.Add(c.Key);
                if (c.SignatureAlgorithm.Length > 0) facts.Add(c.SignatureAlgorithm);
                // The serial is always listed. The other facts appear only when they are
                // non-empty.
                facts.Add("serial " + c.Serial);
                if (c.DnQualifier is { Length: > 0 } dnQualifier) facts.Add("dnQualifier " + dnQualifier);
                // Validity dates are shown as yyyy-MM-dd with the invariant culture, so they read
                // the same on every machine.
                sb.AppendLine($"<tr><td>{Esc(c.Role)}</td><td>{Esc(subject)}<span class='corr-detail'>{Esc(string.Join(", ", facts))}</span></td>" +
                              $"<td class='nw'>{Esc(c.NotBeforeUtc.ToString("yyyy-MM-dd", Inv))} to {Esc(c.NotAfterUtc.ToString("yyyy-MM-dd", Inv))}</td>" +
                              $"<td class='mono small'>{BreakableHtml(c.Sha1Thumbprint)}</td></tr>");
            }
            sb.AppendLine("</tbody></table>");
            // The chain-length note is shown only when ReportSignatures supplies one.
            if (sig.ChainLengthNote is { } note)
                sb.AppendLine($"<p class='small'>{Esc(note)}</p>");
        }
        sb.AppendLine($"<p class='small'>{Esc("What these checks cover: that each signature is intact and its certificates are well formed and chain to one another. SelreRa does not hold a list of trusted signers, so it does not say who the signer is or whether to trust them; a cinema's trust in a signer comes from the KDM, which can name the signer's certificate.")}</p>");
        sb.AppendLine("</section>");
    }

    /// <summary>
    /// Returns the signer's common name, taken from the subject when it has a CN part, otherwise
    /// from the document's first certificate. Returns null when neither gives one.
    /// </summary>
    internal static string? SignerName(SignedDocument d)
    {
        var subject = d.SignerSubject;
        if (!string.IsNullOrEmpty(subject))
            foreach (var part in subject.Split(',')) // CN= escapes a comma as "\,", which this split does not honor
            {
                var p = part.Trim();
                // The prefix test ignores case, so "cn=Name" also matches, and everything after
                // the three characters is returned. A subject with no CN part falls through to the
                // chain.
                if (p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                    return p[3..];
            }
        // Without a subject, the first certificate of the document's chain names the signer.
        return ReportSignatures.ReadChain(d.Certificates).FirstOrDefault()?.CommonName;
    }
}

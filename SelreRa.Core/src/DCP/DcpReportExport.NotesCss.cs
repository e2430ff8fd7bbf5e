/*
 * Renders the review and naming parts of the QC report as HTML fragments and holds the page's
 * screen stylesheet. The review notes table and the ISDCF naming table are appended straight into
 * the caller's StringBuilder. ReviewSummary and ReviewByLine return plain one-line strings
 * instead, and the GUI reuses the by-line through ReviewByLineFor. Free text is passed through Esc
 * before it lands in markup, and timestamps are formatted with Inv so the output does not depend
 * on the machine's culture. Most class names emitted here (st, mismatch, advisory, pinwrap, pin,
 * nthumb, c-tc and so on) are styled in ScreenCss, so renaming a class on one side means renaming
 * it on the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;

namespace SelreRa.Core.DCP;

/// <summary>
/// Exports the QC report as a self-contained HTML page.
/// </summary>
public static partial class DcpReportExport
{
    /// <summary>
    /// Writes the Review Notes section: a lead paragraph, then one table row per note in the order
    /// rv.Notes holds them, since nothing here sorts them. Each row has timecode, reel, severity,
    /// the note text with its body lines, the by/when cell and an optional frame thumbnail.
    /// </summary>
    static void AppendReviewNotes(StringBuilder sb, ReportReview rv)
    {
        // The null-forgiving operator only silences the compiler, so callers must invoke this only
        // when rv.Notes is set. Otherwise the first use below fails at run time.
        var notes = rv.Notes!;
        sb.AppendLine("<section><h2>Review Notes</h2>");
        // The summary comes from ReviewNotes.Summary and is escaped; the sentence after it is
        // fixed text that explains how the timecodes count.
        sb.AppendLine("<p class='small'>" + Esc(SelreRa.Core.Review.ReviewNotes.Summary(notes)) +
                      " Taken while watching the package, in timecode order; the timecode counts from the composition's first frame.</p>");

        // Screenshots column only when some note carries one (keeps the table
        // aligned with the header otherwise).
        bool anyThumb = notes.Any(n => rv.ThumbnailOf(n) != null);
        // The Frame header is added only when anyThumb is true. The per-row thumbCell follows the
        // same flag, so header and body always have the same number of columns.
        sb.AppendLine("<table class='grid notes'><thead><tr><th class='c-tc'>Timecode</th><th class='c-reel'>Reel</th>" +
                      "<th class='c-sev'>Severity</th><th>Note</th><th class='c-valid'>By, when (UTC)</th>" +
                      (anyThumb ? "<th class='c-pic'>Frame</th>" : "") + "</tr></thead><tbody>");
        foreach (var n in notes)
        {
            // Same classes as the report's Status column:
            // critical -> red, major -> yellow, anything else -> muted.
            string sevCls = n.Severity switch
            {
                SelreRa.Core.Review.NoteSeverity.Critical => "mismatch",
                SelreRa.Core.Review.NoteSeverity.Major => "advisory",
                _ => "missing"
            };
            // Builds the by/when cell as author, creation time and an optional edit time. An empty
            // author drops the "author, " prefix, and the "(edited …)" suffix appears only when
            // EditedUtc has a value. The whole string is escaped once when the row is written.
            string meta = (n.Author.Length > 0 ? n.Author + ", " : "")
                + n.CreatedUtc.ToString("yyyy-MM-dd HH:mm", Inv)
                + (n.EditedUtc is { } ed ? " (edited " + ed.ToString("yyyy-MM-dd HH:mm", Inv) + ")" : "");
            // Note body: lifecycle, verification and assignee lines when set,
            // then the replies.
            var body = new StringBuilder();
            // The lifecycle line appears only when a reason was recorded. WontFix is spelled out
            // as "Won't fix" here rather than using ReviewNotes.Label, and any other status uses
            // its label.
            if (n.StatusReason.Length > 0)
                body.Append($"<div class='small'>{Esc(n.Status == SelreRa.Core.Review.NoteStatus.WontFix ? "Won't fix" : SelreRa.Core.Review.ReviewNotes.Label(n.Status))}: {Esc(n.StatusReason)}</div>");
            // Relies on IsVerified implying VerifiedAtUtc has a value, because the ! dereference
            // throws if it does not. An empty VerifiedBy is shown as "someone" so the sentence
            // still reads.
            if (n.IsVerified)
                body.Append($"<div class='small'>Verified by {Esc(n.VerifiedBy.Length > 0 ? n.VerifiedBy : "someone")}, {n.VerifiedAtUtc!.Value.ToString("yyyy-MM-dd HH:mm", Inv)} UTC</div>");
            // Assignee line only when a name is set; replies follow below, each with optional
            // author, an "(agent)" tag for agent replies, and a UTC time.
            if (n.AssigneeName.Length > 0)
                body.Append($"<div class='small'>Assigned to {Esc(n.AssigneeName)}</div>");
            // The note's thread (replies) under the note.
            foreach (var r in n.Replies)
                body.Append($"<div class='small'>&mdash; {Esc((r.Author.Length > 0 ? r.Author + (r.ByAgent ? " (agent)" : "") + ", " : "") + r.AtUtc.ToString("yyyy-MM-dd HH:mm", Inv) + " UTC")}: {Esc(r.Text)}</div>");
            // Stays empty when no note has a thumbnail, so no cell is emitted at all and the row
            // matches the header without a Frame column.
            string thumbCell = "";
            if (anyThumb)
            {
                // The thumbnail bytes are inlined as a base64 JPEG data URI, which keeps the page
                // self-contained. X and Y are fractions of the frame turned into CSS percentages
                // with at most two decimals: X = 0.5 gives left:50%, and X = 0.12345 gives 12.35%.
                // The pin's negative margins in the stylesheet center it on that point.
                var thumb = rv.ThumbnailOf(n);
                // Annotation pin: a crosshair drawn over the thumbnail at the
                // note's clicked position (% of the frame), so the report shows
                // what the note points at, not just the frame. The small wrapper
                // keeps the pin glued to the image (it scales with it).
                thumbCell = thumb == null ? "<td></td>" :
                    $"<td><div class='pinwrap'><img class='nthumb' alt='Frame {Esc(n.Timecode)}' " +
                    $"src='data:image/jpeg;base64,{Convert.ToBase64String(thumb)}'>" +
                    (n.HasPin
                        ? $"<span class='pin' style='left:{(n.X!.Value * 100).ToString("0.##", Inv)}%;top:{(n.Y!.Value * 100).ToString("0.##", Inv)}%' title='Annotation: where the note points'></span>"
                        : "") + "</div></td>";
            }
            // Assembles the row's cells in header order: timecode with an optional number label,
            // reel with its own timecode, severity chip, category plus text plus a status tag plus
            // body, meta, then thumbCell. The sevCls classes reuse the report's status colours
            // defined in ScreenCss.
            sb.AppendLine($"<tr><td class='mono nw'>{Esc(n.TimecodeText)}{(n.NumberLabel.Length > 0 ? $"<span class='corr-detail mono'>{Esc(n.NumberLabel)}</span>" : "")}</td>" +
                          // Reel plus its own timecode: which reel this is, and
                          // the note's time in that reel alone (no join needed).
                          $"<td class='nw'>{n.Reel}<span class='corr-detail mono'>{Esc(n.ReelTimecode)}</span></td>" +
                          $"<td><span class='st {sevCls}'>{Esc(SelreRa.Core.Review.ReviewNotes.Label(n.Severity))}</span></td>" +
                          $"<td><b>{Esc(SelreRa.Core.Review.ReviewNotes.Label(n.Category))}.</b> {Esc(n.Text)}" +
                          // Show the note's status wherever it isn't the default Open.
                          (n.Status == SelreRa.Core.Review.NoteStatus.Open ? "" : $" <span class='rvtag'>{Esc(SelreRa.Core.Review.ReviewNotes.Label(n.Status).ToUpperInvariant())}</span>") +
                          $"{body}</td>" +
                          $"<td class='small'>{Esc(meta)}</td>{thumbCell}</tr>");
        }
        // Closes the table and section opened above; the output is only well formed if this runs
        // after the loop.
        sb.AppendLine("</tbody></table></section>");
    }

    /// <summary>One-line tally of reviewed findings by the reviewer's call.
    /// Findings whose saved review matches no finding of this run are excluded
    /// from the tally and counted once as earlier reviews (never silently dropped).</summary>
    internal static string ReviewSummary(ReportReview rv)
    {
        // Counts only findings whose status is not Unreviewed. The current count subtracts every
        // orphan, so it assumes each orphan is one of these reviewed findings.
        var reviewed = rv.Review.Findings.Where(f => f.Status != SelreRa.Core.Review.FindingStatus.Unreviewed).ToList();
        int current = reviewed.Count - rv.Orphans.Count;
        // Orphans are left out before grouping. Groups are ordered by the status enum value so the
        // tally reads in a stable order, and each entry becomes "count label" with the label in
        // lower case.
        var groups = reviewed.Where(f => !rv.Orphans.Contains(f)).GroupBy(f => f.Status).OrderBy(g => g.Key)
            .Select(g => g.Count() + " " + SelreRa.Core.Review.PackageReview.Label(g.Key).ToLowerInvariant()).ToList();
        // Example: 5 reviewed findings, 1 of them an orphan, and statuses A×3 and B×1 among the
        // rest give "4 findings reviewed: 3 a, 1 b. 1 earlier review matches no finding of this
        // run." With no groups the colon part is dropped, and with no orphans the last sentence is
        // dropped.
        return $"{current} finding{(current == 1 ? "" : "s")} reviewed" + (groups.Count > 0 ? ": " + string.Join(", ", groups) : "") + "." +
               (rv.Orphans.Count > 0 ? $" {rv.Orphans.Count} earlier review{(rv.Orphans.Count == 1 ? " matches" : "s match")} no finding of this run." : "");
    }

    // Public for the GUI's Review tab, which shows the same by-line as the report.
    public static string ReviewByLineFor(SelreRa.Core.Review.FindingReview f) => ReviewByLine(f);

    /// <summary>The "by / when" line of a finding's recorded review, same format
    /// the report's Status column uses, so the GUI and the report always agree.</summary>
    internal static string ReviewByLine(SelreRa.Core.Review.FindingReview f)
        => SelreRa.Core.Review.PackageReview.Label(f.Status) +
           (f.Reviewer.Length > 0 ? " by " + f.Reviewer : "") + ", " +
           f.AtUtc.ToString("yyyy-MM-dd HH:mm", Inv) + " UTC";

    /// <summary>
    /// Writes the Naming Convention section from two sources: the per-field rows come from fields,
    /// while the conformance summary and advisory notes come from meta.Isdcf. The fields list also
    /// supplies display names for those notes.
    /// </summary>
    static void AppendNaming(StringBuilder sb, DcpMetadata meta, List<IsdcfField> fields)
    {
        sb.AppendLine("<section><h2>Naming Convention (ISDCF DCNC)</h2>");
        // The legend repeats the chip classes and texts chosen in the switch below, so any change
        // to a chip's wording or colour must be made in both places.
        sb.AppendLine("<p class='legend'><span class='verified'>&#x2713; verified against the package</span> &middot; " +
                      "<span class='mismatch'>! contradicts the package</span> &middot; " +
                      "<span class='advisory'>! differs from the CPL (advisory)</span> &middot; " +
                      "<span class='advisory'>&#x25B2; not a recognized code</span> &middot; " +
                      "<span class='inferred'>? from the name only</span> &middot; " +
                      "<span class='descriptive'>&mdash; descriptive (not checked)</span> &middot; " +
                      "<span class='missing'>&#x25CB; not in the name</span></p>");
        // Four columns per row: field, code, meaning (plus advisory), and status (chip plus
        // detail).
        sb.AppendLine("<table class='grid dcnc'><thead><tr><th class='c-field'>Field</th>" +
                      "<th class='c-code'>Code</th><th>Meaning</th><th class='c-status'>Status</th></tr></thead><tbody>");
        foreach (var f in fields)
        {
            // CPL is authoritative. Mismatch uses the field's declared
            // severity (a description contradicted by the package's real
            // timing is an advisory mismatch, not a failing one). Inferred is
            // informational (no CPL to compare), not its own severity.
            // Unrecognized is its own color (advisory), not Missing.
            var (chipClass, chipText) = f.Correlation switch
            {
                IsdcfCorrelation.Verified => ("verified", "&#x2713; verified against the package"),
                IsdcfCorrelation.Mismatch => f.MismatchSeverity == IsdcfMismatchSeverity.Advisory
                    ? ("advisory", "! differs from the CPL (advisory)")
                    : ("mismatch", "! contradicts the package"),
                IsdcfCorrelation.Unrecognized => ("advisory", "&#x25B2; not a recognized code"),
                IsdcfCorrelation.Inferred => ("inferred", "? from the name only"),
                IsdcfCorrelation.NotApplicable => ("descriptive", "&mdash; descriptive (not checked)"),
                IsdcfCorrelation.Missing => ("missing", "&#x25CB; not in the name"),
                _ => ("descriptive", "")
            };
            // Correlation detail is run through FindingText.Clean before escaping. Advisory text
            // is escaped as given, and both become block spans under their cell's main content.
            var detail = string.IsNullOrEmpty(f.CorrelationDetail) ? "" :
                         $"<span class='corr-detail'>{Esc(FindingText.Clean(f.CorrelationDetail))}</span>";
            var adv = string.IsNullOrEmpty(f.Advisory) ? "" :
                      $"<span class='dcnc-advisory'>&#x25B2; {Esc(f.Advisory)}</span>";
            // A Missing field has no code in the name, so the code shows a dash and the meaning is
            // left blank instead of showing stale or empty values.
            var shownValue = f.Correlation == IsdcfCorrelation.Missing ? "&mdash;" : Esc(f.Value);
            var shownMeaning = f.Correlation == IsdcfCorrelation.Missing ? "" : Esc(f.Meaning);
            // chipText is inserted unescaped because it is one of the fixed strings from the
            // switch, which contain HTML entities that must render.
            sb.AppendLine($"<tr><td>{Esc(f.DisplayName)}</td><td class='mono'>{shownValue}</td>" +
                          $"<td>{shownMeaning}{adv}</td>" +
                          $"<td><span class='st {chipClass}'>{chipText}</span>{detail}</td></tr>");
        }
        sb.AppendLine("</tbody></table>");
        // Everything below the table reads from meta.Isdcf rather than from the fields list passed
        // in.
        var naming = meta.Isdcf;
        var notes = naming.AdvisoryNotes;
        // The extra ok class turns the conformance line green; otherwise it stays muted.
        var conformClass = naming.FullyConforms ? "dcnc-conform ok" : "dcnc-conform";
        sb.AppendLine($"<div class='dcnc-advisories'><p class='{conformClass}'>{Esc(naming.ConformanceSummary)}</p>");
        // The notes list is emitted only when there is at least one note, so a conforming package
        // shows just the summary line.
        if (notes.Count > 0)
        {
            sb.AppendLine("<ul>");
            foreach (var n in notes)
            {
                // Labels the note with the display name of the first field whose Name matches. If
                // no field matches, the raw field key is shown instead.
                var label = fields.FirstOrDefault(x => x.Name == n.Field)?.DisplayName ?? n.Field;
                sb.AppendLine($"<li><b>{Esc(label)}:</b> {Esc(n.Message)}</li>");
            }
            sb.AppendLine("</ul>");
        }
        // Closes the advisories wrapper opened with the conformance line, before the section
        // itself is closed.
        sb.AppendLine("</div>");

        sb.AppendLine("</section>");
    }

    /// <summary>
    /// Stylesheet embedded as a verbatim string; it uses only single quotes, so no escaping is
    /// needed inside it. Colours are custom properties on :root and are overridden under
    /// prefers-color-scheme: dark. Components such as verdict, notice and count pick their colour
    /// through --c and --t, which the modifier classes set. The two body rules merge, and the print
    /// block shrinks the font and removes the page width limit. thead as a table-header-group
    /// repeats table headers on each printed page.
    /// </summary>
    static string ScreenCss() => @"
:root{--bg:#ffffff;--ink:#16181d;--muted:#555b66;--faint:#8a909b;--rule:#d9dce1;--band:#f3f4f6;
--ok:#1a7f37;--ok-t:#eaf6ed;--warn:#9a6700;--warn-t:#fff6e0;--err:#c0262d;--err-t:#fdecec;--info:#1f5fbf;--info-t:#eaf1fc}
@media (prefers-color-scheme: dark){:root{--bg:#121316;--ink:#ececf1;--muted:#a3a7b2;--faint:#7d828d;--rule:#2c2e34;--band:#1b1d21;
--ok:#3ccf69;--ok-t:#14261a;--warn:#e9a23b;--warn-t:#2a2112;--err:#ff6b63;--err-t:#2c1615;--info:#6ea2ff;--info-t:#141f33}}
body{font-size:14px}
.doc{max-width:1040px;margin:0 auto;padding:32px 28px 40px 28px}
@media print{body{font-size:10pt}.doc{max-width:none;padding:0}}

*{box-sizing:border-box}
body{margin:0;background:var(--bg);color:var(--ink);font-family:-apple-system,'Helvetica Neue',Helvetica,Arial,sans-serif;line-height:1.45}
.mono{font-family:'SF Mono',Menlo,Consolas,'Courier New',monospace}
.small{font-size:.86em;color:var(--muted)}
.brandbar{display:flex;align-items:center;justify-content:space-between;gap:16px;padding-bottom:12px;border-bottom:2px solid var(--ink)}
.product{display:flex;align-items:center;gap:12px}
.iris{width:44px;height:44px}
.product-name{font-size:1.45em;font-weight:700;letter-spacing:-.01em;line-height:1.1}
.product-name.drawn{line-height:0} .name-art{height:22px;width:auto;display:block}
.doc-kind{font-size:.92em;color:var(--muted);margin-top:2px}
.company{display:flex;align-items:center;gap:6px;color:var(--muted);font-size:.8em}
.company img{height:14px;opacity:.9;display:block}
h1.package{font-size:1.35em;margin:18px 0 6px 0;word-break:break-word}
.facts{color:var(--muted);font-size:.9em}
.facts > div{display:grid;grid-template-columns:104px 1fr;gap:8px;margin:1px 0}
.facts > div > span:first-child{color:var(--faint)}
.facts .mono{color:var(--ink);font-size:.95em}
.verdict{display:flex;align-items:center;gap:16px;margin:18px 0 10px 0;padding:12px 16px;border-radius:6px;border:1px solid var(--rule);border-left:6px solid var(--c);background:var(--t)}
.verdict .word{font-size:1.5em;font-weight:800;letter-spacing:.04em;color:var(--c);min-width:84px}
.verdict .line{font-weight:600}
.verdict .sub{font-weight:400;color:var(--muted);font-size:.9em;margin-top:2px}
.verdict.pass{--c:var(--ok);--t:var(--ok-t)} .verdict.warn{--c:var(--warn);--t:var(--warn-t)} .verdict.fail{--c:var(--err);--t:var(--err-t)}
.notice{margin:8px 0;padding:8px 12px;border-radius:6px;font-size:.92em;border-left:4px solid var(--c);background:var(--t)}
.notice.warn{--c:var(--warn);--t:var(--warn-t)} .notice.info{--c:var(--info);--t:var(--info-t)} .notice.pass{--c:var(--ok);--t:var(--ok-t)} .notice.fail{--c:var(--err);--t:var(--err-t)}
.cover{margin-bottom:32px;padding-bottom:24px;border-bottom:1px solid var(--rule)} .cover-from{display:flex;align-items:center;gap:14px;margin-bottom:18px}
.cover-logo{max-height:56px;max-width:220px} .cover-company{font-size:1.4em;font-weight:700} .cover-date{color:var(--muted);margin-bottom:12px}
.kv.cover-addr th{width:64px} .cover-msg{margin:14px 0} .cover-msg p{margin:0 0 6px 0} .cover-foot{margin-top:18px}
.counts{display:flex;flex-wrap:wrap;border:1px solid var(--rule);border-radius:6px;margin:12px 0 4px 0}
.count{flex:1 1 0;min-width:84px;padding:8px 12px;border-right:1px solid var(--rule)}
.count:last-child{border-right:none}
.count .n{font-size:1.35em;font-weight:700;line-height:1.2}
.count .l{font-size:.78em;color:var(--muted);text-transform:uppercase;letter-spacing:.05em}
.count.ok .n{color:var(--ok)} .count.err .n{color:var(--err)} .count.warn .n{color:var(--warn)} .count.info .n{color:var(--info)} .count.muted .n{color:var(--muted)}
.counts-note{font-size:.86em;color:var(--muted);margin:4px 0 0 0}
section{margin-top:22px}
h2{font-size:1.05em;margin:0 0 8px 0;padding-bottom:4px;border-bottom:1px solid var(--rule)}
h3{font-size:.95em;margin:16px 0 6px 0}
table{width:100%;border-collapse:collapse;font-size:.9em}
thead{display:table-header-group}
th,td{text-align:left;vertical-align:top;padding:6px 8px;border-bottom:1px solid var(--rule)}
.grid thead th{font-size:.78em;text-transform:uppercase;letter-spacing:.05em;color:var(--muted);font-weight:600;border-bottom:1.5px solid var(--ink)}
.cat-header td{background:var(--band);font-weight:700;font-size:.82em;text-transform:uppercase;letter-spacing:.05em;color:var(--muted);padding:4px 8px}
.c-rvst{width:14%} .c-rvreason{width:30%} .c-sev{width:84px} .c-asset{width:26%} .c-kind{width:56px} .c-size{width:84px} .c-hash{width:26%} .c-hstat{width:28%} .nw{white-space:nowrap} .pinwrap{position:relative;display:inline-block;line-height:0} .pin{position:absolute;width:22px;height:22px;margin:-12px 0 0 -12px;border:2px dashed #fff;border-radius:50%;box-shadow:0 0 0 1px #000,inset 0 0 0 1px #000;box-sizing:border-box} .review{margin-top:4px;font-size:.88em} .rvtag{display:inline-block;padding:0 6px;border:1px solid var(--rule);border-radius:9px;font-size:.78em;font-weight:700;letter-spacing:.04em;color:var(--muted)} .c-role{width:90px} .c-keys{width:90px} .c-valid{width:170px} .c-thumb{width:28%} .c-why{width:150px} .c-field{width:120px} .c-code{width:110px} .c-status{width:34%} .c-tc{width:96px} .c-reel{width:84px} .c-pic{width:132px} .nthumb{display:block;width:120px;height:auto;border-radius:2px}
.chip{display:inline-block;padding:1px 7px;border-radius:9px;font-size:.8em;font-weight:700;border:1px solid var(--c);color:var(--c);white-space:nowrap}
.chip.error{--c:var(--err)} .chip.warning{--c:var(--warn)} .chip.info{--c:var(--info)} .chip.note{--c:var(--muted)}
.desc{white-space:pre-line;font-weight:500}
.check{font-size:.8em;color:var(--faint);margin-top:2px}
.guide{font-size:.86em;color:var(--muted);margin-top:4px}
.guide b{color:var(--ink);font-weight:600}
tr.gap td{background:var(--warn-t)}
.kv th{width:190px;font-weight:500;color:var(--muted);white-space:nowrap}
.kv td.mono{font-size:.92em}
.legend{font-size:.86em;color:var(--muted);margin:0 0 6px 0}
.st{font-weight:700}
.verified{color:var(--ok)} .mismatch{color:var(--err)} .advisory{color:var(--warn)} .inferred{color:var(--info)} .missing,.descriptive{color:var(--faint)}
.corr-detail{display:block;font-size:.84em;color:var(--muted);margin-top:2px;font-weight:400}
.dcnc-advisory{display:block;font-size:.84em;color:var(--warn);margin-top:2px}
.dcnc-advisories ul{margin:4px 0 0 18px;padding:0}
.dcnc-advisories li b{color:var(--warn)}
.dcnc-conform{font-size:.9em;color:var(--muted);margin:8px 0 0 0}
.dcnc-conform.ok{color:var(--ok)}
.empty{color:var(--muted);font-style:italic;margin:0}
footer{margin-top:28px;padding-top:8px;border-top:1px solid var(--rule);font-size:.78em;color:var(--faint);display:flex;justify-content:space-between;align-items:center;gap:12px}
";
}

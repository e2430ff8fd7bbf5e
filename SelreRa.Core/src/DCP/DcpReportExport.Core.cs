/*
 * Builds the DCP validation report in three forms: a screen HTML page, a print HTML page and a CSV
 * findings table, plus the small escaping and formatting helpers the partial class shares.
 * BuildHtmlReport and BuildPrintHtml differ only in the CSS they pass to Page, which writes the
 * brand bar, facts, verdict and counts. After those, Page adds sections according to
 * ctx.Options.Omits and which context parts are present. ProductName, AppVersion, EngineName and
 * PaperSize are shared static settings, read each time a report is built.
 */
using System.Globalization;
using System.Net;
using System.Text;
using SelreRa.Core.Review;

namespace SelreRa.Core.DCP;

/// <summary>
/// The report's frame: the HTML, print and CSV documents assembled from the sections the other
/// parts write, and the small text helpers they share.
/// </summary>
public static partial class DcpReportExport
{
    /// <summary>
    /// Numbers and dates go through the invariant culture so a report reads the same on any machine
    /// locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The product named in reports, sign-offs and the PDF footer; the app sets it at start.</summary>
    public static string ProductName { get; set; } = "SelreRa DCP";

    /// <summary>The app's version as reports print it; empty when unknown.</summary>
    public static string AppVersion { get; set; } = "";

    /// <summary>The validation engine as reports name it.</summary>
    public static string EngineName { get; set; } = "ClairMeta";

    /// <summary>The paper the printed report is laid out for.</summary>
    public static string PaperSize { get; set; } = "A4";

    /// <summary>The SMPTE document and channel-label checks, in the order the report lists them.</summary>
    private static readonly IReadOnlyList<(string, string)> SmpteDocumentChecks =
    [
        ("check_am_xml", "ASSETMAP (SMPTE ST 429-9)"),
        ("check_vol_xml", "VOLINDEX (SMPTE ST 429-9)"),
        ("check_pkl_xml", "Packing list (SMPTE ST 429-8)"),
        ("check_cpl_xml", "Composition playlist (SMPTE ST 429-7)"),
        ("check_subtitle_cpl_xml", "Timed text (SMPTE ST 428-7)"),
        ("check_assets_cpl_labels", "Channel labels (SMPTE ST 377-4)"),
        ("check_assets_cpl_labels_schema", "Channel label descriptors (SMPTE ST 429-2)"),
    ];

    /// <summary>The run's own verdict, as every report states it.</summary>
    public static RunVerdict ReportVerdict(DcpCheckReport report) =>
        DcpRunProjection.ComputeVerdict(report, 0, 0);

    /// <summary>
    /// Null becomes an empty string, so optional fields can be passed straight in.
    /// </summary>
    private static string Esc(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>Escaped text that may break after separators, for long ids and file names.</summary>
    private static string BreakableHtml(string? s)
    {
        // Each character is encoded on its own so a <wbr> can follow it; "a_b/c" becomes
        // "a_<wbr>b/<wbr>c". The break comes after the separator, which keeps the separator at the
        // end of the first line.
        var sb = new StringBuilder();
        foreach (var ch in s ?? "")
        {
            sb.Append(WebUtility.HtmlEncode(ch.ToString()));
            if (ch is '_' or '-' or '/' or '.' or ':' or '\\') sb.Append("<wbr>");
        }
        return sb.ToString();
    }

    private static string CheckHtml(string id) => $"<span class='mono'>{BreakableHtml(id)}</span>";

    /// <summary>
    /// Both CSV outputs quote through RecipientsSheet.Csv, so they escape fields the same way.
    /// </summary>
    private static string CsvQuote(string? s) => RecipientsSheet.Csv(s);

    /// <summary>
    /// Plural(1, "error") gives "1 error", Plural(0, "error") gives "0 errors", and Plural(2,
    /// "match", "matches") uses the irregular form.
    /// </summary>
    private static string Plural(int n, string one, string? many = null) =>
        n.ToString(Inv) + " " + (n == 1 ? one : many ?? one + "s");

    private static string FormatBytes(long bytes) => Common.ByteSize.Format(bytes);

    /// <summary>An ISO date as "12 March 2024"; anything that is not one is shown as given.</summary>
    private static string ReadableDate(string? iso) =>
        DateTimeOffset.TryParse(iso, Inv, DateTimeStyles.AssumeUniversal, out var d)
            ? d.ToString("d MMMM yyyy", Inv) : iso ?? "";

    /// <summary>Reviewed findings grouped by decision.</summary>
    private static void GroupTable(StringBuilder sb, IReadOnlyList<FindingReview> findings)
    {
        // The table has four columns: decision, finding, reason, and who decided when.
        sb.AppendLine("<table class='grid review'><thead><tr><th class='c-rvst'>Decision</th><th>Finding</th>" +
                      "<th class='c-rvreason'>Reason</th><th class='c-valid'>By, when (UTC)</th></tr></thead><tbody>");
        // Groups are ordered by the default ordering of Status. GroupBy keeps the input order
        // within each group.
        foreach (var g in findings.GroupBy(f => f.Status).OrderBy(g => g.Key))
        {
            // Each group opens with a header row spanning all four columns, showing its label and
            // count.
            sb.AppendLine($"<tr class='cat-header'><td colspan='4'>{Esc(PackageReview.Label(g.Key))} ({g.Count()})</td></tr>");
            // The asset follows a middle dot only when it is non-empty.
            foreach (var f in g)
                sb.AppendLine($"<tr><td><span class='rvtag'>{Esc(PackageReview.Label(f.Status).ToUpperInvariant())}</span></td>" +
                              $"<td><div class='desc'>{Esc(f.Message)}</div><div class='check'>{CheckHtml(f.CheckName)}" +
                              $"{(f.Asset.Length > 0 ? " &middot; " + BreakableHtml(f.Asset) : "")}</div></td>" +
                              $"<td>{Esc(f.Reason)}</td><td class='small'>{Esc(ReviewByLine(f))}</td></tr>");
        }
        sb.AppendLine("</tbody></table>");
    }

    /// <summary>The findings table: one row per finding with its guidance.</summary>
    public static string BuildCsvReport(DcpCheckReport report, DcpMetadata? meta)
    {
        var sb = new StringBuilder();
        // The header row uses the same seven columns, in the same order, as each row below.
        sb.AppendLine(string.Join(",", CsvQuote("Severity"), CsvQuote("Category"), CsvQuote("Check"),
            CsvQuote("Description"), CsvQuote("Asset"), CsvQuote("Impact"), CsvQuote("Action")));
        // Null Results gives a header-only CSV.
        foreach (var r in report.Results ?? new List<DcpCheckResult>())
        {
            // Impact and Action come from the guidance for the check name and description, not
            // from the result itself.
            var g = GuidanceService.GetCheckGuidance(r.CheckName, r.Description);
            sb.AppendLine(string.Join(",", CsvQuote(r.Severity), CsvQuote(r.Category), CsvQuote(r.CheckName),
                CsvQuote(r.Description), CsvQuote(r.Asset), CsvQuote(g.ImpactLabel), CsvQuote(g.Action)));
        }
        return sb.ToString();
    }

    /// <summary>The report as a self-contained HTML page for the screen.</summary>
    public static string BuildHtmlReport(DcpCheckReport report, DcpMetadata? meta, DcpReportContext? ctx = null)
    {
        RequireCoreSecret();
        return Page(report, meta, ctx ?? DcpReportContext.None, ScreenCss(), print: false);
    }

    /// <summary>The report laid out for printing to PDF, on <see cref="PaperSize"/>.</summary>
    public static string BuildPrintHtml(DcpCheckReport report, DcpMetadata? meta, DcpReportContext? ctx = null)
    {
        RequireCoreSecret();
        // Order matters: the light variables come first, then the @page size and margins, then the
        // 10pt body, then the common rules. Under CSS cascade rules, a later rule of equal
        // specificity overrides an earlier one.
        var css = LightVars + $"\n@page{{size:{PaperSize};margin:14mm 12mm}}\nbody{{font-size:10pt}}\n" + CommonCss;
        return Page(report, meta, ctx ?? DcpReportContext.None, css, print: true);
    }

    /// <summary>Where the printable HTML goes when no PDF could be made: beside the PDF asked for.</summary>
    public static string PrintableFallbackPath(string pdfPath) => Path.ChangeExtension(pdfPath, ".html");

    private static string Page(DcpCheckReport report, DcpMetadata? meta, DcpReportContext ctx, string css, bool print)
    {
        // The CPL title is used when non-empty, otherwise the folder's last name. Trailing slashes
        // are trimmed first, because GetFileName returns "" for "/media/FEATURE/"; after trimming
        // it gives "FEATURE".
        var title = meta?.Title is { Length: > 0 } t ? t : Path.GetFileName((report.FolderPath ?? "").TrimEnd('/', '\\'));
        var v = ReportVerdict(report);
        var opts = ctx.Options;
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html><html lang='en'><head><meta charset='utf-8'>");
        sb.AppendLine($"<title>{Esc(title)} — DCP validation report</title><style>{css}</style></head><body><div class='doc'>");
        // The cover, when the options ask for one, comes before the brand bar.
        if (opts.Cover is { } cover) AppendCover(sb, report, meta, ctx, cover, title);

        sb.AppendLine($"<div class='brandbar'><div class='product'><div><div class='product-name'>{Esc(ProductName)}</div>" +
                      "<div class='doc-kind'>DCP validation report</div></div></div></div>");
        sb.AppendLine($"<h1 class='package'>{BreakableHtml(title)}</h1><div class='facts'>");
        // Fact writes nothing for a null or empty value, so a missing CPL id leaves no row.
        void Fact(string label, string? value, bool mono = false)
        {
            if (!string.IsNullOrEmpty(value))
                sb.AppendLine($"<div><span>{Esc(label)}</span><span{(mono ? " class='mono'" : "")}>{BreakableHtml(value)}</span></div>");
        }
        Fact("Folder", report.FolderPath, true);
        Fact("Composition", meta?.CplId, true);
        // The completion time is converted to UTC before formatting, matching the "UTC" label.
        Fact("Validated", report.CompletedAt.ToUniversalTime().ToString("yyyy-MM-dd HH:mm", Inv) + " UTC");
        Fact("Validated with", ProductName + (AppVersion.Length > 0 ? " " + AppVersion : "") + "; " + EngineName);
        sb.AppendLine("</div>");

        // Only a non-partial Pass gets "pass", and Errors or RunFailed get "fail". Anything else,
        // including a partial pass, gets "warn".
        var vs = v.Kind == RunVerdictKind.Pass && !v.IsPartial ? "pass"
            : v.Kind is RunVerdictKind.Errors or RunVerdictKind.RunFailed ? "fail" : "warn";
        // A dependency error replaces the verdict headline, because the checks themselves did not
        // run.
        var headline = string.IsNullOrEmpty(report.DependencyError) ? v.Headline : "The validation could not run: " + report.DependencyError;
        // An empty report word shows as "NOT RUN".
        sb.AppendLine($"<div class='verdict {vs}'><div class='word'>{Esc(v.ReportWord.Length > 0 ? v.ReportWord : "NOT RUN")}</div>" +
                      $"<div><div class='line'>{Esc(headline)}</div>" +
                      $"{(v.PartialNote is { } pn ? $"<div class='sub'>{Esc(pn)}</div>" : "")}</div></div>");
        if (ctx.Review is { HasJudgements: true } reviewed) AppendReviewedVerdict(sb, reviewed);

        // Missing counts show as zeros rather than failing.
        var c = report.Counts ?? new DcpCounts(0, 0, 0);
        sb.AppendLine("<div class='counts'>" +
                      $"<div class='count ok'><div class='n'>{report.PassedChecks}/{report.TotalChecks}</div><div class='l'>Check runs passed</div></div>" +
                      $"<div class='count err'><div class='n'>{c.Error}</div><div class='l'>Errors</div></div>" +
                      $"<div class='count warn'><div class='n'>{c.Warning}</div><div class='l'>Warnings</div></div>" +
                      $"<div class='count info'><div class='n'>{c.Info}</div><div class='l'>Info</div></div></div>");
        // Skipped checks are tallied by reason, and the note is left out when the tally describes
        // nothing.
        var skipped = SkipClassifier.Tally(report.SkippedChecks ?? new(), s => s.Reason).Describe();
        if (skipped.Length > 0) sb.AppendLine($"<p class='counts-note'>Not run: {Esc(skipped)}.</p>");

        var fields = meta?.Isdcf?.AllFields;
        // This flag is computed once and used both by the conformance section and for the naming
        // section below, so the two agree.
        bool naming = fields is { Count: > 0 } && !opts.Omits(ReportSection.Naming);
        // Accessibility needs metadata and is null without it.
        var access = meta is null ? null : ReportAccessibility.For(meta, ctx.Loudness, ctx.TimedText);
        if (!opts.Omits(ReportSection.Conformance))
            AppendConformance(sb, report.Conformance, report.PerCheck, meta, naming, access);

        // The findings section is always written, whatever the options omit.
        AppendFindings(sb, report);

        if (meta is not null && !opts.Omits(ReportSection.Package)) AppendPackage(sb, meta);
        if (!opts.Omits(ReportSection.Loudness)) AppendLoudness(sb, ctx.Loudness);
        if (ctx.Assets is { } assets && !opts.Omits(ReportSection.Assets)) AppendAssets(sb, assets);
        if (ctx.Signatures is { } sig && !opts.Omits(ReportSection.Signatures)) AppendSignatures(sb, sig);
        if (ctx.Kdm is { } kdm && !opts.Omits(ReportSection.Kdm)) AppendKdm(sb, kdm);
        // naming can only be true when meta?.Isdcf?.AllFields had entries, so meta and fields are
        // non-null here.
        if (naming) AppendNaming(sb, meta!, fields!);
        // Each review subsection appears only when it has content: notes, judgements, checklist
        // items or a sign-off.
        if (ctx.Review is { } rv && !opts.Omits(ReportSection.ReviewNotes))
        {
            if (rv.Notes.Count > 0) AppendReviewNotes(sb, rv);
            if (rv.HasJudgements) AppendReview(sb, rv);
            if (rv.Review.Checklist.Count > 0) AppendChecklist(sb, rv);
            if (rv.SignOff is not null) AppendSignOff(sb, rv);
        }

        // The footer repeats product, version and title, so every printed page can be traced to
        // its package.
        sb.AppendLine($"<footer><span>{Esc(ProductName)}{(AppVersion.Length > 0 ? " " + Esc(AppVersion) : "")}</span>" +
                      $"<span>{Esc(title)}</span></footer>");
        sb.AppendLine("</div></body></html>");
        return sb.ToString();
    }

    /// <summary>The findings, errors first, grouped by category, each with what it means and what to do.</summary>
    private static void AppendFindings(StringBuilder sb, DcpCheckReport report)
    {
        // Null Results is treated as empty, which prints "No findings." and closes the section
        // early.
        var results = report.Results ?? new List<DcpCheckResult>();
        sb.AppendLine("<section><h2>Findings</h2>");
        if (results.Count == 0)
        {
            sb.AppendLine("<p class='empty'>No findings.</p></section>");
            return;
        }
        // Error ranks 0, warning 1, and anything else 2, case-insensitively. OrderBy is stable, so
        // equal ranks keep their input order.
        int Rank(string s) => s.ToLowerInvariant() switch { "error" => 0, "warning" => 1, _ => 2 };
        sb.AppendLine("<table class='grid'><thead><tr><th class='c-sev'>Severity</th><th>Finding</th><th class='c-asset'>Asset</th></tr></thead><tbody>");
        // An empty category is shown as "Other". Categories appear in the order they are first
        // met.
        foreach (var cat in results.GroupBy(r => string.IsNullOrEmpty(r.Category) ? "Other" : r.Category))
        {
            sb.AppendLine($"<tr class='cat-header'><td colspan='3'>{Esc(cat.Key)}</td></tr>");
            foreach (var r in cat.OrderBy(r => Rank(r.Severity)))
            {
                var g = GuidanceService.GetCheckGuidance(r.CheckName, r.Description);
                // When the guidance marks a finding as a note, the chip shows NOTE instead of its
                // severity.
                var sev = GuidanceService.IsNote(g, r.Severity) ? "note" : r.Severity.ToLowerInvariant();
                // The guide block appears only when meaning or action is non-empty, and each half
                // is written only if it has text.
                var guide = g.Meaning.Length > 0 || g.Action.Length > 0
                    ? $"<div class='guide'>{(g.Meaning.Length > 0 ? "<b>What it means:</b> " + Esc(g.Meaning) + " " : "")}" +
                      $"{(g.Action.Length > 0 ? "<b>What to do:</b> " + Esc(g.Action) : "")}</div>" : "";
                sb.AppendLine($"<tr><td><span class='chip {Esc(sev)}'>{Esc(sev.ToUpperInvariant())}</span></td>" +
                              $"<td><div class='desc'>{Esc(r.Description)}</div><div class='check'>{CheckHtml(r.CheckName)}</div>{guide}</td>" +
                              $"<td class='small'>{BreakableHtml(r.Asset)}</td></tr>");
            }
        }
        sb.AppendLine("</tbody></table></section>");
    }
}

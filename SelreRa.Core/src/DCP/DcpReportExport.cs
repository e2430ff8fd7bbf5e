/*
 * Builds the export outputs of a validation report: an indented JSON document that bundles the
 * check results with per-check guidance keys, context and a verdict summary; a one-line text
 * summary of a composition's conformance; and style sheet text held as constants. The JSON path
 * passes a license gate first, through LicenseSecret.Require. The secret provider is read and
 * written through a static member of LicenseSecret, so whatever CoreSecretProvider is set to holds
 * for the whole process, not for one call. ConformanceLine and the style constants carry no
 * license check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using SelreRa.Core.Licensing;

namespace SelreRa.Core.DCP
{
    public static partial class DcpReportExport
    {
        /// <summary>
        /// Being a const, its text is compiled into any caller that references it, so changing it
        /// needs those callers rebuilt.
        /// </summary>
        public const string CoverEndMarker = "The validation report follows";

        /// <summary>
        /// Holds no state of its own: both accessors go straight to the static
        /// LicenseSecret.Provider, so a value set here is the same one LicenseSecret sees.
        /// </summary>
        public static Func<byte[]> CoreSecretProvider
        {
            get => LicenseSecret.Provider;
            set => LicenseSecret.Provider = value;
        }

        /// <summary>
        /// Funnels the license check through one message string, so both entry points below report
        /// the same text.
        /// </summary>
        private static void RequireCoreSecret() =>
            LicenseSecret.Require("License invalid — cannot produce report.");

        /// <summary>
        /// Public wrapper so callers can run the same license check before doing work of their own,
        /// without building a report.
        /// </summary>
        public static void EnsureLicensed() => RequireCoreSecret();

        public static string BuildJsonReport(DcpCheckReport report, DcpMetadata meta,
            DcpReportContext? ctx = null)
        {
            // Runs before the report is read at all, so no JSON is built unless the license check
            // gets past this line.
            RequireCoreSecret();
            // A null Results list is treated as empty, which yields an empty guidance array rather
            // than an exception. Each entry pairs a check name with the key from
            // GuidanceService.ImpactKeyOrEmpty, in the same order as the results.
            var guidance = (report.Results ?? new List<DcpCheckResult>()).Select(r =>
                new
                {
                    checkName = r.CheckName,
                    impactKey = GuidanceService.ImpactKeyOrEmpty(r.CheckName, r.Description)
                }).ToList();
            var verdict = ReportVerdict(report);
            // A non-empty DependencyError replaces the verdict headline entirely. Otherwise a
            // partial note is appended in brackets: headline "2 errors" with note "1 check
            // skipped" becomes "2 errors (1 check skipped)". Kind goes through ToString, so the
            // JSON holds the enum name, not its number.
            var rv = new
            {
                reportWord = verdict.ReportWord, kind = verdict.Kind.ToString(),
                headline = string.IsNullOrEmpty(report.DependencyError)
                    ? verdict.Headline + (verdict.PartialNote != null ? " (" + verdict.PartialNote + ")" : "")
                    : "The validation could not run: " + report.DependencyError,
                partial = verdict.IsPartial, errors = verdict.Errors, warnings = verdict.Warnings,
                passed = report.PassedChecks, total = report.TotalChecks
            };
            // Anonymous types serialize with their property names as written, so these names
            // (meta, result, guidance, context, verdict) and the camelCase names above are the
            // JSON keys consumers see.
            var envelope = new { meta, result = report, guidance, context = ReportContextJson.Build(ctx, meta), verdict = rv };
            return JsonSerializer.Serialize(envelope, new JsonSerializerOptions { WriteIndented = true });
        }

        public static string ConformanceLine(DcpBv21Composition c)
        {
            // Summary counts are added only when Summary is non-null. The verb agrees with each
            // count: Conforms 4, DoesNotConform 1, NotApplicable 0, NotChecked 2 gives "; 4
            // conform, 1 does not conform, 0 do not apply, 2 not checked".
            string counts = c.Summary is { } s
                ? $"; {s.Conforms} conform, {s.DoesNotConform} {(s.DoesNotConform == 1 ? "does" : "do")} not conform, {s.NotApplicable} {(s.NotApplicable == 1 ? "does" : "do")} not apply, {s.NotChecked} not checked" : "";
            // A null or empty Flavors list adds nothing. Otherwise each flavor is written as its
            // name plus its words lowercased with the invariant culture, so output does not vary
            // by machine locale.
            string flavors = c.Flavors is { Count: > 0 } f
                ? "; " + string.Join(", ", f.Select(x => x.Flavor + " " + x.Words.ToLowerInvariant())) : "";
            // Result shape is "Cpl: StateWords" followed by the optional counts and flavor parts,
            // each of which brings its own leading "; ".
            return c.Cpl + ": " + c.StateWords + counts + flavors;
        }

        /// <summary>
        /// Defines the colour variables that CommonCss reads through var(). Each status colour (ok,
        /// warn, err, info) has a paired "-t" tint used as its background.
        /// </summary>
        private const string LightVars = @"
:root{--bg:#ffffff;--ink:#16181d;--muted:#555b66;--faint:#8a909b;--rule:#d9dce1;--band:#f3f4f6;
--ok:#1a7f37;--ok-t:#eaf6ed;--warn:#9a6700;--warn-t:#fff6e0;--err:#c0262d;--err-t:#fdecec;--info:#1f5fbf;--info-t:#eaf1fc}";

        /// <summary>
        /// Status styles set two local variables per class: .verdict, .notice and .chip variants
        /// assign --c and some also assign --t. The shared rules then draw border, text and
        /// background from those variables, so a new status class must define both where the base
        /// rule uses both. thead is set to table-header-group so long tables can repeat their
        /// header row on printed pages. .desc uses pre-line so line breaks inside description text
        /// are kept.
        /// </summary>
        private const string CommonCss = @"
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
}

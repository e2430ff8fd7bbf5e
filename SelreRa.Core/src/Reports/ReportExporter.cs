using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;
using SelreRa.Core.Audio;
using SelreRa.Core.Licensing;
using SelreRa.Core.QC;
using SelreRa.Core.Timecode;

namespace SelreRa.Core.Reports;

/// <summary>
/// Exports a <see cref="QcReport"/> to one of several formats:
/// CSV (event table + key-value summary),
/// HTML (styled, self-contained, no external deps),
/// JSON (schema-v1 metadata),
/// FCPXML (DaVinci Resolve / Final Cut Pro markers),
/// CMX 3600 EDL (time-of-day, non-drop-frame).
/// Also supports Cut List export (EditPoints) to CSV, CMX EDL, and OTIO.
///
/// FFmpeg is NOT invoked here (BDD-005 rule 37 — pure-helper exclusion).
/// No NDI dependency (BDD-005 rule 49 — build-then-wire).
/// </summary>
public static class ReportExporter
{
    /// <summary>
    /// QC-UI-UPGRADE-1 (2026-06-25): product name displayed in PDF / HTML /
    /// CSV / JSON / FCPXML report headers and outputs. Public + static so
    /// callers (Patch panel, settings) can override at runtime without
    /// rebuilding the DLL. Default: "SelreRa Deliver".
    /// Call <c>ReportExporter.ProductName = "Your Product"</c> before exporting.
    /// </summary>
    public static string ProductName { get; set; } = "SelreRa Deliver";

    /// <summary>
    /// The static ctor registers the portable font
    /// resolver with PDFsharp on non-Windows OSes. Runs once before any
    /// PDF render attempt. On Windows the GDI+ resolver is already wired
    /// by the existing UseWindowsFontsUnderWindows flag.
    ///
    /// Without this, <c>new MigraDoc.Rendering.PdfDocumentRenderer().RenderDocument()</c>
    /// throws <c>InvalidOperationException: cannot retrieve font info
    /// (file path = null)</c> on Linux/macOS builds of Selrera because
    /// PDFsharp doesn't ship a default OS-font resolver for those platforms
    /// (v5.3 ships GDI+/Windows, v6 ships Unix but defaults vary).
    /// </summary>
    static ReportExporter()
    {
        // Thumbnails reach the PDF as in-memory image data, which needs an image decoder.
        ImageSource.ImageSourceImpl ??= new PdfSharpCore.Utils.ImageSharpImageSource<SixLabors.ImageSharp.PixelFormats.Rgba32>();

        // Skip on Windows — the GDI+ resolver handles it correctly + we don't
        // want to override anything Windows builds depend on.
        if (!System.OperatingSystem.IsWindows())
        {
            // TryCreate can return null, and PDFsharp's existing resolver is then left in place.
            // Because this is a static constructor, it runs once, before any member of the class
            // is used.
            var resolver = PortableFontResolver.TryCreate();
            if (resolver != null)
            {
                // FontResolver is process-wide, so this affects every PDFsharp use in the process,
                // not only these reports.
                GlobalFontSettings.FontResolver = resolver;
            }
        }
    }

    /// <summary>Blanking sentence shared by every report format (ReportExporterBlankingTests).</summary>
    internal static string NoEventsText(QcReport report) => report.RunSummary switch
    {
        { NotRun.Count: > 0 } s => "No events detected by the checks that ran; these did not run: "
            + string.Join("; ", s.NotRun) + ".",
        not null => "No events detected by the checks that ran.",
        null => "No events detected. (This report does not record which checks ran.)",
    };

    // -----------------------------------------------------------------------
    // CSV
    // -----------------------------------------------------------------------

    /// <summary>
    /// Exports the event list + a key-value summary section to CSV.
    /// Uses InvariantCulture for all numeric/date formatting (BDD-005 rule 33).
    /// </summary>
    public static string ToCsv(
        QcReport report,
        QcDispositionSet? dispositions = null,
        QcOperatorContext? context = null,
        LoudnessReportSection? loudness = null)  // QC-UI-UPGRADE-1-LOUDNESS-EXPORT
    {
        LicenseSecret.Require("License invalid — cannot produce report.");

        var sb = new System.Text.StringBuilder();

        // QC-UI cleanup (2026-06-25): UTF-8 BOM so Excel auto-detects encoding.
        // Without BOM Excel sometimes opens em-dashes / non-ASCII chars as
        // mojibake depending on system locale. CSV readers (Excel, Numbers,
        // Sheets) tolerate the BOM and strip it on import.
        sb.Append('\uFEFF');  // BOM is U+FEFF

        // ---- Event table (SCHEMA-01) ----
        // The taste-drift count row was removed.
        sb.AppendLine("Event #,Class,Severity,Impact,Start TC,End TC,Duration (s),Peak Conf,Avg Conf,Scene Cut Before,Description,Disposition,Operator Note");

        int eventNum = 1;
        foreach (var evt in report.Events)
        {
            var durationS = evt.DurationMs / 1000.0;
            // QC-UI-UPGRADE-1-ACK (2026-06-25): Disposition column carries the
            // operator's acknowledged-state per finding (Confirmed/Accepted/
            // Waived/FalsePositive), used by QC sign-off reports for HD delivery
            // (DPP / Netflix / Amazon). The column makes the per-finding
            // meaning visible in the report itself.
            var dispState = dispositions?.StateOf(evt).ToString() ?? "";
            // With no disposition set, both columns are empty strings, so each row still has 13
            // fields.
            var dispNote = dispositions?.Get(evt)?.Note ?? "";
            sb.AppendLine(string.Join(",",
                eventNum++,
                CsvQuote(evt.ClassName),
                CsvQuote(evt.Severity.ToString()),
                // Impact class (Fails spec / Needs editorial
                // review / Usually acceptable) per the client's §4.1 request.
                CsvQuote(QcImpactInfo.Label(QcImpactMap.ForClass(evt.ClassName))),
                CsvQuote(evt.StartTimecode),
                CsvQuote(evt.EndTimecode),
                durationS.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                evt.PeakConfidence.ToString("F3", System.Globalization.CultureInfo.InvariantCulture),
                evt.AvgConfidence.ToString("F3", System.Globalization.CultureInfo.InvariantCulture),
                evt.PrecededByEdit ? "yes" : "no",
                CsvQuote(evt.Description),
                CsvQuote(dispState),
                CsvQuote(dispNote)
            ));
        }

        // Summary row
        var summary = report.RunSummary;
        if (summary is not null)
        {
            // Summary rows use a two-column "label,value" shape after the 13-column event table.
            // Readers must tell them apart by the first cell.
            sb.AppendLine(string.Join(",",
                CsvQuote("Run verdict"),
                CsvQuote((summary.Badge.Length > 0 ? summary.Badge + ". " : "") + summary.Sentence)));
            if (summary.NotRun.Count > 0)
                sb.AppendLine(string.Join(",", CsvQuote("Checks that did not run"),
                    CsvQuote(string.Join("; ", summary.NotRun))));
            if (!string.IsNullOrEmpty(summary.Blanking))
                sb.AppendLine(string.Join(",", CsvQuote("Active picture"), CsvQuote(summary.Blanking)));
            if (summary.Model is { } csvModel)
                sb.AppendLine(string.Join(",", CsvQuote("Classifier model"), CsvQuote(csvModel.Sentence)));
        }
        if (context is not null && !context.IsEmpty)
            foreach (var (label, value) in context.Lines())
                sb.AppendLine(string.Join(",", CsvQuote(label), CsvQuote(value)));
        // Review-outcome addendum (loudness refactor): machine-readable rows in the
        // same "label,value" shape as the Context rows above. Order: the report's
        // rows, then its notes.
        if (loudness is not null)
        {
            foreach (var (label, value) in loudness.Rows)
                sb.AppendLine(string.Join(",", CsvQuote("Loudness: " + label), CsvQuote(value)));
            foreach (var note in loudness.Notes)
                sb.AppendLine(string.Join(",", CsvQuote("Loudness note"), CsvQuote(note)));
        }
        // Added after the summary and context rows, so in an empty report the blanking sentence
        // follows the run-verdict lines.
        if (report.Events.Count == 0)
        {
            sb.AppendLine(CsvQuote(NoEventsText(report)));
        }

        // ---- Review outcome (only when there are operator dispositions, BDD-006 §8.6) ----
        // QC-UI-UPGRADE-1-ACK (2026-06-25): added Verdict + Signed-off-by + per-finding
        // disposition so the CSV carries the same delivery posture as the HTML/PDF/Editorial
        // reports. FCP/Resolve markers approach is unchanged; this adds a new
        // report-section row block with a clear "REVIEW OUTCOME" header.
        if (dispositions is not null)
        {
            sb.AppendLine();
            // The CSV verdict is computed from the events, while the HTML and PDF use
            // DisplayVerdict. The two can therefore differ.
            sb.AppendLine(string.Join(",", CsvQuote("Overall Verdict"),
                                            CsvQuote(dispositions.VerdictLine(VerdictText(dispositions.ComputeVerdict(report.Events))))));
            if (!string.IsNullOrEmpty(dispositions.ReviewedDetail))
                sb.AppendLine(string.Join(",", CsvQuote("Review Detail"), CsvQuote(dispositions.ReviewedDetail)));
            if (!string.IsNullOrEmpty(dispositions.SignedOffBy))
                sb.AppendLine(string.Join(",", CsvQuote("Signed Off"),
                                                CsvQuote($"{dispositions.SignedOffBy} · {dispositions.SignedOffAtUtc:yyyy-MM-dd HH:mm} UTC")));
            foreach (var n in dispositions.Notes)  // per-finding one-line summaries
                sb.AppendLine(string.Join(",",
                    CsvQuote("Reviewer Note " + n.Number), CsvQuote(n.Timecode),
                    CsvQuote(n.Severity), CsvQuote(n.Category), CsvQuote(n.Status),
                    CsvQuote(n.Text), CsvQuote(n.Author)));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Exports the per-frame on-screen-text track as CSV — one row per
    /// occurrence with Start/End timecode and Start/End frame, the recognized
    /// text (or "[unreadable region]" when OCR didn't run / produced no
    /// candidate above the recognition threshold), recognition confidence,
    /// and detection confidence. The companion to <see cref="ToCsv"/> (the QC
    /// event log): the engine's on-screen-text output was the chaptering/
    /// loc-plan spotting list but until this export it was never written out
    /// as its own machine-readable file.
    /// </summary>
    public static string ToTextTrackCsv(QcReport report)
    {
        LicenseSecret.Require("License invalid — cannot produce report.");

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("No.,Start TC,End TC,Start Frame,End Frame,Text,Recognized,Recognition Conf,Detection Conf");

        int num = 1;
        foreach (var occ in report.TextTrack)
        {
            // unreadable-region rows (OCR didn't run / nothing recognized)
            // carry Text == ""; surface a clear label rather than a blank cell
            // so the CSV still tells the operator WHERE there was text.
            var displayText = occ.Recognized ? occ.Text : "[unreadable region]";
            sb.AppendLine(string.Join(",",
                num++,
                CsvQuote(occ.StartTimecode),
                CsvQuote(occ.EndTimecode),
                occ.StartFrame,
                occ.EndFrame,
                CsvQuote(displayText),
                occ.Recognized ? "yes" : "no",
                occ.TextScore.ToString("F3", System.Globalization.CultureInfo.InvariantCulture),
                occ.BoxScore.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Exports the per-frame on-screen-text track as plain human-readable
    /// text, one line per occurrence — e.g.
    ///   00:12:34:15 - 00:12:39:08   "NO COMPLIANCE FILES"   (conf 0.93)
    /// The readable counterpart of <see cref="ToTextTrackCsv"/>.
    /// </summary>
    public static string ToTextTrackTxt(QcReport report)
    {
        LicenseSecret.Require("License invalid — cannot produce report.");

        var sb = new System.Text.StringBuilder();
        sb.AppendLine(ProductName + " -- on-screen text track");
        if (!string.IsNullOrEmpty(report.FilePath))
            sb.AppendLine($"Source: {report.FilePath}");
        sb.AppendLine($"{report.TextTrack.Count} occurrence(s)");
        sb.AppendLine();
        foreach (var occ in report.TextTrack)
        {
            // unreadable-region rows carry Text == ""; show a label, and the
            // detection confidence in place of the (absent) recognition conf.
            var display = occ.Recognized ? $"\"{occ.Text}\"" : "[unreadable region]";
            // For unreadable rows the box score is shown instead, since they have no recognition
            // score.
            var conf = occ.Recognized
                ? $"conf {occ.TextScore.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}"
                : $"box {occ.BoxScore.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}";
            sb.AppendLine($"{occ.StartTimecode} - {occ.EndTimecode}   {display}   ({conf})");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Any verdict other than the two named values, including future ones, prints as PASS.
    /// </summary>
    static string VerdictText(QcVerdict v) => v switch { QcVerdict.PassWithNotes => "PASS WITH NOTES", QcVerdict.Fail => "FAIL", _ => "PASS" };

    /// <summary>
    /// Every field is wrapped in double quotes and inner quotes are doubled, so commas, quotes and
    /// line breaks inside values stay within one CSV cell.
    /// </summary>
    private static string CsvQuote(string s) => $"\"{s.Replace("\"", "\"\"")}\"";

    // -----------------------------------------------------------------------
    // CMX 3600 EDL (non-drop-frame)
    // -----------------------------------------------------------------------

    /// <summary>
    /// Exports as a CMX 3600 EDL (non-drop-frame) with TITLE: from filename
    /// and Raldenix-styled comment entries (* CHECK_CLASS description).
    /// </summary>
    public static string ToCmx3600Edl(QcReport report)
    {
        var sb = new System.Text.StringBuilder();
        // A null or empty FilePath gives an empty title. This export has no license gate.
        var title = System.IO.Path.GetFileNameWithoutExtension(report.FilePath);
        sb.AppendLine($"TITLE: {title}");
        sb.AppendLine("FCM: NON-DROP FRAME");
        sb.AppendLine();

        int eventNum = 1;
        foreach (var evt in report.Events)
        {
            // Source and record timecodes are the same event range, so each entry marks a span of
            // the source at its own time.
            sb.AppendLine($"{eventNum:D3}  AX       V     C        {evt.StartTimecode} {evt.EndTimecode} {evt.StartTimecode} {evt.EndTimecode}");
            sb.AppendLine($"* {evt.CheckName.ToUpperInvariant()} {evt.Description}");
            sb.AppendLine();
            eventNum++;
        }

        return sb.ToString();
    }

    // -----------------------------------------------------------------------
    // OTIO (OpenTimelineIO) — video editors (Resolve, Avid, FCP, Premiere)
    // -----------------------------------------------------------------------

    /// <summary>
    /// Exports the QC event log as OpenTimelineIO (.otio) JSON — the universal
    /// interchange format for markers / clip lists in video editors. Every
    /// event becomes a Clip with name, metadata (schema v1 fields), and
    /// source_range with timecode-based start/duration at the file's fps.
    ///
    /// Target timebase = report.Video.Fps; the duration is the end frame minus
    /// the start frame.
    /// </summary>
    public static string ToOtio(QcReport report)
    {
        LicenseSecret.Require("License invalid — cannot produce report.");
        var fps = report.Video.Fps;

        JsonNode MsToRationalTime(long ms)
        {
            // OTIO RationalTime is { value: int, rate: f64 }. ms → frames at video fps.
            var frames = (long)Math.Round((ms / 1000.0) * fps);
            return new JsonObject
            {
                ["value"] = frames,
                ["rate"] = fps,
            };
        }

        var children = new JsonArray();
        foreach (var ev in report.Events)
        {
            var clip = new JsonObject
            {
                ["OTIO_SCHEMA"] = "Clip.2",
                ["name"] = ev.CheckName,
                ["metadata"] = new JsonObject
                {
                    ["raldenix_class"] = ev.ClassName,
                    ["raldenix_severity"] = ev.Severity.ToString(),
                    ["raldenix_impact"] = QcImpactInfo.Label(QcImpactMap.ForClass(ev.ClassName)),
                    ["raldenix_peak_conf"] = ev.PeakConfidence,
                    ["raldenix_description"] = ev.Description,
                },
                ["source_range"] = new JsonObject
                {
                    ["OTIO_SCHEMA"] = "TimeRange.1",
                    ["start_time"] = MsToRationalTime(ev.StartMs),
                    ["duration"] = new JsonObject
                    {
                        ["value"] = (long)Math.Round(ev.EndMs / 1000.0 * fps) - (long)Math.Round(ev.StartMs / 1000.0 * fps),
                        ["rate"] = fps,
                    },
                },
            };
            children.Add(clip);
        }

        var track = new JsonObject
        {
            ["OTIO_SCHEMA"] = "Track.1",
            ["name"] = "QC Events",
            ["kind"] = "Video",
            ["children"] = children,
        };

        var timeline = new JsonObject
        {
            ["OTIO_SCHEMA"] = "Timeline.1",
            ["name"] = System.IO.Path.GetFileNameWithoutExtension(report.FilePath),
            ["metadata"] = new JsonObject
            {
                ["raldenix_schema_version"] = report.SchemaVersion,
                ["raldenix_run_at"] = report.RunAt.ToString("O"),
                ["raldenix_file_path"] = report.FilePath,
            },
            ["tracks"] = new JsonObject
            {
                ["OTIO_SCHEMA"] = "Stack.1",
                ["children"] = new JsonArray { track },
            },
        };

        return timeline.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    // -----------------------------------------------------------------------
    // HTML
    // -----------------------------------------------------------------------

    /// <summary>
    /// Exports a rich, self-contained HTML report with embedded CSS:
    /// dark background (#0d0d0f), severity-grouped event table with severity
    /// colours and impact badges.
    /// No external CSS/JS. Valid HTML5. Produces a browser-viewable report.
    /// </summary>
    public static string ToHtml(
        QcReport report,
        QcDispositionSet? dispositions = null,
        QcOperatorContext? context = null,
        LoudnessReportSection? loudness = null)
    {
        // ---- Severity colour map ----
        static string SevColour(QcSeverity s) => s switch
        {
            QcSeverity.Critical => "#e63946",
            QcSeverity.Error => "#f4845f",
            QcSeverity.Warning => "#f9c74f",
            QcSeverity.Info => "#90e0ef",
            QcSeverity.Ok => "#4caf50",
            _ => "#aaaaaa",
        };

        // ---- Impact badge map (BlockDrop, §4.1) — background colour per impact class ----
        static string ImpactColour(QcImpact impact) => impact switch
        {
            QcImpact.BlocksDelivery     => "#d93025",   // mission-critical red
            QcImpact.FailsSpecs         => "#e07c00",   // amber
            QcImpact.VisibleDefect      => "#e8a000",   // gold-amber
            QcImpact.EditorialReview    => "#4a90d9",   // editorial blue
            QcImpact.Advisory           => "#888888",   // neutral grey
            _ => "#888888",
        };

        LicenseSecret.Require("License invalid — cannot produce report.");

        var filename = System.IO.Path.GetFileName(report.FilePath);
        var title = ProductName + " Report -- " + filename;

        // Count events per severity
        var sevOrder = new[] { QcSeverity.Critical, QcSeverity.Error, QcSeverity.Warning, QcSeverity.Info, QcSeverity.Ok };
        // Counts are built for every enum value, not just sevOrder, so counts[sev] never misses a
        // key.
        var counts = System.Enum.GetValues<QcSeverity>().ToDictionary(s => s, s => report.Events.Count(e => e.Severity == s));

        // Duration formatted
        var durationMs = report.Video?.DurationMs ?? 0;
        var durationS = durationMs / 1000.0;
        // Truncated, not rounded: 59.9 s shows as 00:00:59. A missing Video gives 00:00:00.
        var dH = (int)(durationS / 3600);
        var dM = (int)((durationS % 3600) / 60);
        var dS = (int)(durationS % 60);

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\">");
        sb.AppendLine("<head>");
        sb.AppendLine("<meta charset=\"UTF-8\">");
        sb.AppendLine($"<title>{HtmlEncode(title)}</title>");
        sb.AppendLine("<style>");
        sb.AppendLine(@"
*, *::before, *::after { box-sizing: border-box; margin: 0; padding: 0; }
body   { background: #0d0d0f; color: #c8ccd4; font-family: 'Segoe UI', system-ui, sans-serif; font-size: 13px; line-height: 1.5; }
h1     { font-size: 18px; font-weight: 600; color: #e2e4ea; margin-bottom: 4px; }
h2     { font-size: 13px; font-weight: 600; color: #9499a8; text-transform: uppercase; letter-spacing: .08em; margin: 24px 0 8px; }
/* QC-UI (2026-06-25): bumped from 1100px to 1400px so the Description column
   gets noticeably more horizontal room on wide browser windows. Long blanking-
   violation descriptions (~250 chars) wrapped to 6-7 lines at 1100px; at
   1400px they typically fit in 4-5 lines, shrinking row heights commensurately.
   On narrow viewports the table responds to viewport width as before. */
.wrap  { max-width: 1400px; margin: 0 auto; padding: 28px 24px; }
.meta  { color: #6b7280; font-size: 12px; margin-bottom: 20px; }
.meta span { margin-right: 18px; }
.summary-bar { display: flex; gap: 12px; flex-wrap: wrap; margin-bottom: 24px; }
.sev-chip    { display: inline-flex; align-items: center; gap: 6px; padding: 4px 12px;
               border-radius: 9999px; font-size: 12px; font-weight: 600;
               background: rgba(255,255,255,.06); }
.sev-dot     { width: 8px; height: 8px; border-radius: 50%; flex-shrink: 0; }
/* QC-UI cleanup (2026-06-25): reverted the aggressive table-layout: fixed +
   colgroup approach — on narrower viewports it caused content clipping because
   the fixed widths summed past the available table width. Keeping the lighter
   fix: .impact-pill nowrap class so the impact-badge labels stop wrapping to
   2 lines, which frees real horizontal estate for the Description column.
   Browser auto-layout then distributes width better. */
table  { width: 100%; border-collapse: collapse; margin-bottom: 32px; }
th     { background: #1a1b20; color: #6b7280; font-size: 11px; font-weight: 600;
         text-transform: uppercase; letter-spacing: .06em; padding: 8px 10px;
         text-align: left; border-bottom: 1px solid #2a2b30; }
td     { padding: 8px 10px; border-bottom: 1px solid #1e1f25; vertical-align: middle; }
tr:hover td { background: #141518; }
.ev-num   { color: #4b5263; font-size: 11px; font-variant-numeric: tabular-nums; }
.tc       { font-family: 'Consolas', monospace; font-size: 12px; white-space: nowrap; color: #9499a8; }
.conf     { font-family: 'Consolas', monospace; font-size: 12px; }
.thumb    { width: 80px; height: 45px; object-fit: cover; border-radius: 3px;
            border: 1px solid #2a2b30; background: #111; display: block; }
.sev-label { display: inline-flex; align-items: center; gap: 5px; font-weight: 600; font-size: 12px; }
.desc     { color: #8b909c; font-size: 12px; }
.impact-pill { display: inline-block; padding: 1px 7px; border-radius: 8px;
               color: #fff; font-size: 11px; font-weight: 700; white-space: nowrap; }
.group-hdr { background: #141518; }
.group-hdr td { padding: 10px; font-weight: 600; font-size: 12px; color: #c8ccd4;
                border-bottom: 1px solid #2a2b30; }
footer { color: #3b3f4a; font-size: 11px; text-align: center; margin-top: 32px; }
");
        sb.AppendLine("</style>");
        sb.AppendLine("</head><body><div class=\"wrap\">");

        // Header
        sb.AppendLine($"<h1>{HtmlEncode(title)}</h1>");
        sb.AppendLine("<p class=\"meta\">");
        sb.AppendLine($"  <span><strong>File:</strong> {HtmlEncode(report.FilePath)}</span>");
        sb.AppendLine($"  <span><strong>Duration:</strong> {dH:D2}:{dM:D2}:{dS:D2}</span>");
        sb.AppendLine($"  <span><strong>Analyzed:</strong> {report.RunAt:yyyy-MM-dd HH:mm} UTC</span>");
        sb.AppendLine($"  <span><strong>Events:</strong> {report.Events.Count}</span>");
        sb.AppendLine("</p>");
        if (report.FileIntegrity is { } fi)
        {
            sb.AppendLine("<p class=\"meta\"><span><strong>File details:</strong> " + HtmlEncode(FileDetailsLine(fi)) + "</span></p>");
        }

        if (report.RunSummary is { } blankingSummary)
        {
            var headline = (blankingSummary.Badge.Length > 0 ? blankingSummary.Badge + ". " : "") + blankingSummary.Sentence;
            var notRunCsv = string.Join("; ", blankingSummary.NotRun);
            sb.AppendLine("<p class=\"meta\"><span><strong>Run verdict:</strong> " + HtmlEncode(headline) + "</span></p>");
            if (blankingSummary.NotRun.Count > 0)
                sb.AppendLine("<p class=\"meta\"><span><strong>Checks that did not run:</strong> " + HtmlEncode(notRunCsv) + "</span></p>");
            if (!string.IsNullOrEmpty(blankingSummary.Blanking))
                sb.AppendLine("<p class=\"meta\"><span><strong>Active picture:</strong> " + HtmlEncode(blankingSummary.Blanking) + "</span></p>");

            if (blankingSummary.Model is { } htmlModel)
                sb.AppendLine("<p class=\"meta\"><span><strong>Classifier model:</strong> " + HtmlEncode(htmlModel.Sentence) + "</span></p>");
        }
        if (context is not null && !context.IsEmpty)
            foreach (var (label, value) in context.Lines())
                sb.AppendLine("<p class=\"meta\"><span><strong>" + HtmlEncode(label) + ":</strong> " + HtmlEncode(value) + "</span></p>");

        // Zero-event blanking sentence: when no events were found, surface the
        // exact run-summary phrasing operators already learned.
        if (report.Events.Count == 0)
        {
            sb.AppendLine($"<p class=\"meta\"><span>{HtmlEncode(NoEventsText(report))}</span></p>");
        }

        // ---- Review outcome banner (only when there are operator dispositions, BDD-006 §8.6) ----
        if (dispositions is not null)
        {
            // DisplayVerdict drives both the banner colour and its text, so they always agree.
            var verdict = dispositions.DisplayVerdict(report.Events);
            var vColour = verdict switch { QcVerdict.Fail => "#e63946", QcVerdict.PassWithNotes => "#f9c74f", _ => "#4caf50" };
            sb.AppendLine($"<div style=\"display:flex;align-items:center;gap:14px;margin:0 0 18px;padding:10px 14px;border-radius:6px;background:rgba(255,255,255,.04);border-left:4px solid {vColour}\">");
            sb.AppendLine($"  <span style=\"font-size:16px;font-weight:700;color:{vColour}\">{HtmlEncode(dispositions.VerdictLine(VerdictText(verdict)))}</span>");
            sb.AppendLine($"  <span style=\"color:#9499a8;font-size:12px\">{HtmlEncode(DispTallyText(dispositions.Tally(report.Events)))}</span>");
            if (!string.IsNullOrEmpty(dispositions.ReviewedDetail))
                sb.AppendLine($"  <span style=\"color:#9499a8;font-size:12px\">{HtmlEncode(dispositions.ReviewedDetail)}</span>");
            if (!string.IsNullOrEmpty(dispositions.SignedOffBy))
                sb.AppendLine($"  <span style=\"color:#6b7280;font-size:12px;margin-left:auto\">Signed off: {HtmlEncode(dispositions.SignedOffBy!)} &bull; {dispositions.SignedOffAtUtc:yyyy-MM-dd HH:mm} UTC</span>");
            sb.AppendLine("</div>");
            if (dispositions.Notes.Count > 0)
            {
                sb.AppendLine("<div style=\"margin:0 0 18px;padding:10px 14px;border-radius:6px;background:rgba(255,255,255,.04)\"><div style=\"font-weight:700;margin-bottom:6px\">Reviewer notes</div>");
                foreach (var n in dispositions.Notes)
                    sb.AppendLine($"<div style=\"font-size:12px;margin:3px 0\"><b>{HtmlEncode(n.Number)}</b> &bull; {HtmlEncode(n.Timecode)} &bull; {HtmlEncode(n.Severity)} {HtmlEncode(n.Category)} &bull; {HtmlEncode(n.Status)} &mdash; {HtmlEncode(n.Text)} <span style=\"color:#9499a8\">({HtmlEncode(n.Author)})</span></div>");
                sb.AppendLine("</div>");
            }
        }

        // ---- Loudness section (review-outcome addendum, loudness refactor) ----
        // Rendered after the reviewer-notes block, before the summary bar — the
        // same place every other report surfaces review-outcome content.
        if (loudness is not null)
        {
            sb.AppendLine("<h2>Loudness</h2><table><tbody>");
            // Rows are written in the section's own order, followed by its notes, as in the other
            // formats.
            foreach (var (label, value) in loudness.Rows)
                sb.AppendLine("<tr><th style=\"text-align:left;width:34%\">" + HtmlEncode(label)
                    + "</th><td>" + HtmlEncode(value) + "</td></tr>");
            sb.AppendLine("</tbody></table>");
            foreach (var note in loudness.Notes)
                sb.AppendLine("<p class=\"meta\"><span>" + HtmlEncode(note) + "</span></p>");
        }

        // Summary badge row
        sb.AppendLine("<div class=\"summary-bar\">");
        foreach (var sev in sevOrder)
        {
            // Severities with no events get no chip, so an empty report shows an empty bar.
            if (counts[sev] == 0) { continue; }
            sb.AppendLine($"<span class=\"sev-chip\">" +
                          $"<span class=\"sev-dot\" style=\"background:{SevColour(sev)}\"></span>" +
                          $"{sev}: {counts[sev]}</span>");
        }
        sb.AppendLine("</div>");

        // Event table grouped by severity
        sb.AppendLine("<h2>Events by Severity</h2>");
        // The taste-drift count and button were removed.

        // Event table — no <colgroup>: browser auto-layout gives the Description
        // column the width left after the narrow columns, and the .impact-pill
        // nowrap rule keeps the impact labels on one line.
        sb.AppendLine("<table>");
        sb.AppendLine("<thead><tr>");
        // Impact column between Severity and
        // Start TC — impact class (Fails spec / Needs editorial review / Usually
        // acceptable) for the export paths, per the client's §4.1 request.
        sb.AppendLine("  <th>#</th><th>Thumbnail</th><th>Class</th><th>Severity</th><th>Impact</th>");
        sb.AppendLine("  <th>Start TC</th><th>End TC</th><th>Dur (s)</th>");
        sb.AppendLine("  <th>Peak</th><th>Avg</th><th>Description</th><th>Disposition</th>");
        sb.AppendLine("</tr></thead><tbody>");

        int eventNum = 1;
        foreach (var sev in sevOrder)
        {
            // Each group is sorted by start time. The overall numbering therefore runs by severity
            // first, then by time, and differs from the CSV numbering, which keeps the report's
            // event order.
            var group = report.Events.Where(e => e.Severity == sev).OrderBy(e => e.StartMs).ToList();
            if (group.Count == 0) { continue; }

            // Group header row
            sb.AppendLine($"<tr class=\"group-hdr\"><td colspan=\"12\">" +
                          $"<span class=\"sev-dot\" style=\"background:{SevColour(sev)};display:inline-block;width:8px;height:8px;border-radius:50%;margin-right:6px\"></span>" +
                          $"<strong>{sev}</strong> &mdash; {group.Count} event{(group.Count == 1 ? "" : "s")}</td></tr>");

            foreach (var evt in group)
            {
                var durationEvS = evt.DurationMs / 1000.0;
                // Thumbnails are inlined as data URIs so the HTML stays a single file. The MIME
                // type is always declared as JPEG.
                var thumbHtml = !string.IsNullOrEmpty(evt.ThumbnailBase64)
                    ? $"<img class=\"thumb\" src=\"data:image/jpeg;base64,{evt.ThumbnailBase64}\" alt=\"\">"
                    : "<div class=\"thumb\" style=\"background:#1a1b20\"></div>";

                sb.AppendLine("<tr>");
                sb.AppendLine($"  <td class=\"ev-num\">{eventNum++}</td>");
                sb.AppendLine($"  <td>{thumbHtml}</td>");
                sb.AppendLine($"  <td><span class=\"sev-label\"><span class=\"sev-dot\" style=\"background:{SevColour(evt.Severity)}\"></span>{HtmlEncode(evt.ClassName)}</span></td>");
                sb.AppendLine($"  <td><span class=\"sev-label\">{HtmlEncode(evt.Severity.ToString())}</span></td>");
                // Impact pill (BlockDrop, §4.1) — empty cell for Advisory / flag-only classes.
                var impact = QcImpactMap.ForClass(evt.ClassName);
                // Advisory classes get an empty cell instead of a pill. The CSV and PDF still
                // write the Advisory label as text.
                sb.AppendLine(impact == QcImpact.Advisory
                    ? "  <td></td>"
                    : $"  <td><span class=\"impact-pill\" style=\"background:{ImpactColour(impact)}\">{HtmlEncode(QcImpactInfo.Label(impact))}</span></td>");
                sb.AppendLine($"  <td class=\"tc\">{HtmlEncode(evt.StartTimecode)}</td>");
                sb.AppendLine($"  <td class=\"tc\">{HtmlEncode(evt.EndTimecode)}</td>");
                sb.AppendLine($"  <td class=\"conf\">{durationEvS:F2}</td>");
                sb.AppendLine($"  <td class=\"conf\">{evt.PeakConfidence:F3}</td>");
                sb.AppendLine($"  <td class=\"conf\">{evt.AvgConfidence:F3}</td>");
                sb.AppendLine($"  <td class=\"desc\">{HtmlEncode(evt.Description)}</td>");
                // A disposition counted as resolved dims and strikes through its cell. With no
                // disposition set nothing is styled.
                var dispCellStyle = dispositions is not null && QcDispositionSet.IsResolved(dispositions.StateOf(evt))
                    ? " style=\"opacity:.6;text-decoration:line-through\""
                    : "";
                sb.AppendLine($"  <td class=\"desc\"{dispCellStyle}>{HtmlEncode(DispCell(dispositions, evt))}</td>");
                sb.AppendLine("</tr>");
            }
        }

        sb.AppendLine("</tbody></table>");

        // Footer
        sb.AppendLine($"<footer>Generated by {ProductName} &bull; Schema v{report.SchemaVersion}</footer>");
        sb.AppendLine("</div></body></html>");

        return sb.ToString();
    }

    public static string ToJson(
        QcReport report,
        QcDispositionSet? dispositions = null,
        QcOperatorContext? context = null,
        LoudnessReportSection? loudness = null) // QC-UI-UPGRADE-1-LOUDNESS-EXPORT
    {
        var baseJson = ToJsonCore(report, dispositions, context);
        if (loudness is null) return baseJson;
        // Loudness is added by parsing the finished core JSON and setting a top-level "loudness"
        // key. The base document stays identical whether or not loudness is passed.
        var node = JsonNode.Parse(baseJson)!;
        var rowsObj = new JsonObject();
        // A loudness row label becomes a JSON key, so a repeated label keeps only its last value.
        foreach (var (k, v) in loudness.Rows) rowsObj[k] = v;
        node["loudness"] = new JsonObject
        {
            ["rows"] = rowsObj,
            ["notes"] = new JsonArray(loudness.Notes.Select(n => (JsonNode)n).ToArray()),
        };
        return node.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    private static string ToJsonCore(
        QcReport report,
        QcDispositionSet? dispositions,
        QcOperatorContext? context)
    {
        LicenseSecret.Require("License invalid — cannot produce report.");

        var opts = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };

        // The disposition branch runs only when there is something to report: records, a sign-off,
        // notes or a reviewed headline. An empty disposition set produces the same JSON as passing
        // null.
        if (dispositions is not null && (dispositions.Records.Count > 0
            || dispositions.SignedOffBy is not null
            || dispositions.Notes.Count > 0
            || dispositions.ReviewedHeadline is not null))
        {
            // Parse the engine-serialized report into a node so we can append a sibling "disposition"
            // object without touching the (shared) report schema. Enums in the disposition records
            // and notes serialize as strings.
            var dispOpts = new JsonSerializerOptions(opts);
            dispOpts.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
            // The report is serialized and parsed back into a node so that the "context" and
            // "disposition" siblings can be added without changing the QcReport type.
            var node = JsonNode.Parse(JsonSerializer.Serialize(report, opts))!;
            if (context is not null && !context.IsEmpty)
                node["context"] = ReportExporter.ContextNode(context);
            node["disposition"] = new JsonObject
            {
                ["verdict"] = VerdictText(dispositions.ComputeVerdict(report.Events)),
                ["automatedVerdict"] = dispositions.AutomatedBadge,
                ["reviewedVerdict"] = dispositions.ReviewedHeadline,
                ["reviewedDetail"] = dispositions.ReviewedDetail,
                ["signedOffBy"] = dispositions.SignedOffBy,
                ["signedOffAtUtc"] = dispositions.SignedOffAtUtc?.ToString("o"),
                ["records"] = JsonNode.Parse(JsonSerializer.Serialize(dispositions.Records, dispOpts)),
                ["notes"] = JsonNode.Parse(JsonSerializer.Serialize(dispositions.Notes, dispOpts)),
            };
            return node.ToJsonString(opts);
        }

        if (context is not null && !context.IsEmpty)
        {
            var node = JsonNode.Parse(JsonSerializer.Serialize(report, opts))!;
            node["context"] = ContextNode(context);
            return node.ToJsonString(opts);
        }

        return JsonSerializer.Serialize(report, opts);
    }

    private static JsonObject ContextNode(QcOperatorContext c)
    {
        var obj = new JsonObject();
        foreach (var (label, value) in c.Lines())
            obj[label == "Spec profile" ? "specProfile" : label.ToLowerInvariant()] = value;
        return obj;
    }

    /// <summary>
    /// Ampersand is replaced first so the entities added by the later replacements are not encoded
    /// twice.
    /// </summary>
    private static string HtmlEncode(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    static string DispTallyText(IReadOnlyDictionary<FindingDisposition, int> t)
    {
        var parts = new List<string>();
        // The tally dictionary must hold a key for each of these five states, or the lookups
        // throw.
        if (t[FindingDisposition.New] > 0) parts.Add($"{t[FindingDisposition.New]} new");
        if (t[FindingDisposition.Confirmed] > 0) parts.Add($"{t[FindingDisposition.Confirmed]} confirmed");
        if (t[FindingDisposition.Accepted] > 0) parts.Add($"{t[FindingDisposition.Accepted]} accepted");
        if (t[FindingDisposition.Waived] > 0) parts.Add($"{t[FindingDisposition.Waived]} waived");
        if (t[FindingDisposition.FalsePositive] > 0) parts.Add($"{t[FindingDisposition.FalsePositive]} false-pos");
        // Zero counts are skipped, so with no findings the tally is empty. The PDF then leaves out
        // its line.
        return string.Join("  ·  ", parts);
    }

    static string DispCell(QcDispositionSet? d, QcEvent e)
    {
        if (d is null) return "";
        var st = d.StateOf(e);
        // New findings show an empty cell, so only reviewed findings show their state, note and
        // operator.
        if (st == FindingDisposition.New) return "";
        var rec = d.Get(e);
        var note = rec?.Note;
        var by = rec?.OperatorName;
        // The operator name is trimmed and shown in parentheses only when it is not blank.
        var who = string.IsNullOrWhiteSpace(by) ? "" : $" ({by.Trim()})";
        return string.IsNullOrEmpty(note) ? $"{st}{who}" : $"{st} — {note}{who}";
    }

    // -----------------------------------------------------------------------
    // FCPXML
    // -----------------------------------------------------------------------

    /// <summary>
    /// Exports as FCPXML 1.10 with one marker per QcEvent in a gap/spine.
    /// Compatible with DaVinci Resolve, Final Cut Pro, and Adobe Premiere
    /// (via plugin) marker import. Frame-true rational time values throughout —
    /// never float drift.
    /// </summary>
    public static string ToFcpXml(QcReport report)
    {
        LicenseSecret.Require("License invalid — cannot produce report.");
        // A zero or negative fps from the probe falls back to 24 so the frameDuration denominator
        // is never zero.
        var fps = report.Video.Fps > 0 ? report.Video.Fps : 24.0;
        var fpsInt = (int)Math.Round(fps);
        // FCPXML times are rational strings of frames over the integer rate. At 29.97 fps the rate
        // becomes 30, so 1500 ms is written as "45/30s".
        string FT(long ms) { var f = (long)Math.Round((ms / 1000.0) * fpsInt); return $"{f}/{fpsInt}s"; }
        if (fpsInt < 1) fpsInt = 24;

        var filename = System.IO.Path.GetFileNameWithoutExtension(report.FilePath);

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine("<!DOCTYPE fcpxml>");
        sb.AppendLine("<fcpxml version=\"1.10\">");
        sb.AppendLine("  <resources>");
        sb.AppendLine($"    <format id=\"r1\" frameDuration=\"1/{fpsInt}s\" name=\"FFVideoFormat\"/>");
        sb.AppendLine("  </resources>");
        sb.AppendLine("  <library>");
        // SecurityElement.Escape is used for the product name; other attributes go through
        // XmlEscape.
        sb.AppendLine($"    <event name=\"{System.Security.SecurityElement.Escape(ProductName)}\">");
        sb.AppendLine($"      <project name=\"{XmlEscape(filename)}\">");
        sb.AppendLine($"        <sequence format=\"r1\" duration=\"{FT(report.Video.DurationMs)}\" tcStart=\"0s\" tcFormat=\"NDF\">");
        sb.AppendLine("          <spine>");
        sb.AppendLine($"            <gap name=\"Gap\" offset=\"0s\" duration=\"{FT(report.Video.DurationMs)}\" start=\"0s\">");

        // Markers are written in start-time order.
        foreach (var evt in report.Events.OrderBy(e => e.StartMs))
        {
            var startT = FT(evt.StartMs);
            // The marker duration is at least 1 ms, so a zero-length event still gives a marker
            // with a duration.
            var durT = FT(Math.Max(1, evt.DurationMs));
            var valueStr = evt.CheckName;
            // Only Description is escaped here because noteStr is placed straight into the
            // attribute below.
            var noteStr = $"{evt.CheckName} [{evt.Severity}] conf={evt.PeakConfidence:F2} -- {XmlEscape(evt.Description)}";
            sb.AppendLine($"              <marker start=\"{startT}\" duration=\"{durT}\" value=\"{XmlEscape(valueStr)}\" note=\"{noteStr}\"/>");
        }

        sb.AppendLine("            </gap>");
        sb.AppendLine("          </spine>");
        sb.AppendLine("        </sequence>");
        sb.AppendLine("      </project>");
        sb.AppendLine("    </event>");
        sb.AppendLine("  </library>");
        sb.AppendLine("</fcpxml>");

        return sb.ToString();
    }

    /// <summary>
    /// As in HtmlEncode, ampersand must go first. Apostrophes are also escaped so the result is
    /// valid inside either quote style.
    /// </summary>
    private static string XmlEscape(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
         .Replace("\"", "&quot;").Replace("'", "&apos;");

    // -----------------------------------------------------------------------
    // EDL (CMX 3600)
    // -----------------------------------------------------------------------

    /// <summary>
    /// Exports as a CMX 3600 EDL (Cut List format, SSA-UX-01).
    /// Each entry is a cut point: 000  AX       V     C        tc_out tc_out tc_out tc_out
    /// with a comment line showing frame number and MAD score.
    /// </summary>
    public static string ToEditListEdl(QcReport report)
    {
        LicenseSecret.Require("License invalid — cannot produce report.");
        var title = System.IO.Path.GetFileNameWithoutExtension(report.FilePath);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"TITLE: {title} -- CUT LIST");
        sb.AppendLine("FCM: NON-DROP FRAME");
        sb.AppendLine();

        int n = 1;
        foreach (var ep in report.EditPoints.OrderBy(e => e.StartMs))
        {
            // The out point is rebuilt from EndMs at the file's fps. The in point is the edit
            // point's stored timecode, so the two may be produced by different code.
            string tc_out = SmpteTimecode.FromSeconds(ep.EndMs / 1000.0, report.Video.Fps);
            sb.AppendLine($"{n:D3}  AX       V     C        {ep.Timecode} {tc_out} {ep.Timecode} {tc_out}");
            sb.AppendLine($"* EDIT  frame={ep.FrameNumber}  MAD={ep.Mad:F1}");
            sb.AppendLine();
            n++;
        }

        return sb.ToString();
    }

    // -----------------------------------------------------------------------
    // Cut List CSV
    // -----------------------------------------------------------------------

    public static string ToEditListCsv(QcReport report)
    {
        LicenseSecret.Require("License invalid — cannot produce report.");
        var sb = new System.Text.StringBuilder();
        // QC-UI cleanup (2026-06-25): UTF-8 BOM for Excel auto-detection.
        sb.Append('\uFEFF');
        sb.AppendLine("Cut #,Timecode,Frame,MAD Score");

        int n = 1;
        foreach (var ep in report.EditPoints.OrderBy(e => e.StartMs))
        {
            sb.AppendLine(string.Join(",",
                n++,
                CsvQuote(ep.Timecode),
                ep.FrameNumber,
                ep.Mad.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)
            ));
        }

        return sb.ToString();
    }

    // -----------------------------------------------------------------------
    // Cut List OTIO
    // -----------------------------------------------------------------------

    public static string ToEditListOtio(QcReport report)
    {
        LicenseSecret.Require("License invalid — cannot produce report.");
        var fps = report.Video.Fps;

        JsonNode FrameTime(long ms)
        {
            var frames = (long)Math.Round((ms / 1000.0) * fps);
            return new JsonObject { ["value"] = frames, ["rate"] = fps };
        }

        var children = new JsonArray();
        foreach (var ep in report.EditPoints.OrderBy(e => e.StartMs))
        {
            var clip = new JsonObject
            {
                ["OTIO_SCHEMA"] = "Clip.2",
                ["name"] = $"Scene Cut {ep.FrameNumber}",
                ["metadata"] = new JsonObject
                {
                    ["raldenix_cut_timecode"] = ep.Timecode,
                    ["raldenix_cut_mad"] = ep.Mad,
                    ["raldenix_cut_frame"] = ep.FrameNumber,
                },
                ["source_range"] = new JsonObject
                {
                    ["OTIO_SCHEMA"] = "TimeRange.1",
                    ["start_time"] = FrameTime(ep.StartMs),
                    ["duration"] = new JsonObject { ["value"] = 1L, ["rate"] = fps },
                },
            };
            children.Add(clip);
        }

        var track = new JsonObject
        {
            ["OTIO_SCHEMA"] = "Track.1",
            ["name"] = "Scene Cuts",
            ["kind"] = "Video",
            ["children"] = children,
        };

        var timeline = new JsonObject
        {
            ["OTIO_SCHEMA"] = "Timeline.1",
            ["name"] = System.IO.Path.GetFileNameWithoutExtension(report.FilePath) + " -- Cut List",
            ["metadata"] = new JsonObject
            {
                ["raldenix_schema_version"] = report.SchemaVersion,
                ["raldenix_run_at"] = report.RunAt.ToString("O"),
                ["raldenix_file_path"] = report.FilePath,
                ["raldenix_total_cuts"] = report.EditPoints.Count,
            },
            ["tracks"] = new JsonObject
            {
                ["OTIO_SCHEMA"] = "Stack.1",
                ["children"] = new JsonArray { track },
            },
        };

        return timeline.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    // -----------------------------------------------------------------------
    // PDF via PDFsharp / MigraDoc  (QC-XPLAT-2 / QC-BUG-6)
    // -----------------------------------------------------------------------

    /// <summary>
    /// Exports a styled QC report as a PDF using MigraDoc (the declarative
    /// document model) + PDFsharp (the render backend).
    ///
    /// BDD contract: BDD-005 §4 "ReportExporter contract (v4, June 19 2026)"
    /// — ToPdf vs. every later sign-off extension (BdD-006); any future patch
    /// that forgets one of these extensions fails the golden instead of
    /// shipping a report without its review-outcome column.
    /// </summary>
    public static byte[] ToPdf(QcReport report, QcDispositionSet? dispositions = null,
        QcOperatorContext? context = null,
        LoudnessReportSection? loudness = null) // QC-UI-UPGRADE-1-LOUDNESS-EXPORT
    {
        // Licensing gate first: beta builds cannot export (contract, line 287)
        LicenseSecret.Require("License invalid — cannot produce report.");

        // The license check runs before building, so the document-model builder below can be used
        // on its own without a license.
        var doc = BuildPdfDocument(report, dispositions, context, loudness);

        var renderer = new PdfDocumentRenderer { Document = doc };
        // Any renderer failure is rethrown as InvalidOperationException, with the original kept as
        // the inner exception and its message added.
        try
        {
            renderer.RenderDocument();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"{nameof(ReportExporter)}.{nameof(ToPdf)}: MigraDoc rendering failed -- {ex.Message}", ex);
        }

        using var ms = new System.IO.MemoryStream();
        // closeStream false keeps the MemoryStream open so ToArray can read it after saving.
        renderer.PdfDocument.Save(ms, closeStream: false);
        return ms.ToArray();
    }

    /// <summary>
    /// Builds the MigraDoc Document (declarative, cross-platform) that PDFsharp
    /// renders into bytes. Pure with respect to the licensing gate: the gate is
    /// in <see cref="ToPdf"/>, not here, so golden tests can snapshot the
    /// document-model text without a license present.
    /// MigraDoc is PDFsharp's own companion (pdfsharp.net/MigraDoc): MIT, free,
    /// cross-platform, and — unlike PDFsharp's raw canvas — paginates text and
    /// grouped tables automatically across page boundaries, which the page-budget
    /// drafts could only approximate.
    ///
    /// invariant (contract patch v4, "model/render split — load-bearing"):
    /// all extensions to this method must EXTEND the method, never restructure it
    /// (no helper extraction, no reorder, no loop conversion) until
    /// pdf.{landscape,portrait}.golden exist. Restructuring what has no
    /// snapshot tests is a silent curve-change; the recorded finding proved
    /// why (the no-events branch would have been missed). BdD-006 §4,8.6.
    /// </summary>
    static Document BuildPdfDocument(QcReport report, QcDispositionSet? dispositions = null,
        QcOperatorContext? context = null,
        LoudnessReportSection? loudness = null) // QC-UI-UPGRADE-1-LOUDNESS-EXPORT
    {
        var doc = new Document();

        // ---- Document properties ----
        doc.Info.Title = ProductName + " Report -- " + System.IO.Path.GetFileName(report.FilePath);
        doc.Info.Subject = "Broadcast Video QC Analysis";
        doc.Info.Author = ProductName;

        // ---- Styles ----
        var normal = doc.Styles["Normal"]!;
        normal.Font.Name = "Arial";
        // Fonts named in these styles must be resolvable by the registered font resolver, or
        // rendering fails in ToPdf.
        normal.Font.Size = Unit.FromPoint(8.5);

        var h1 = doc.Styles.AddStyle("RaldenixH1", "Normal")!;
        h1.Font.Size = Unit.FromPoint(14);
        h1.Font.Bold = true;
        h1.ParagraphFormat.SpaceAfter = Unit.FromPoint(3);

        var h2 = doc.Styles.AddStyle("RaldenixH2", "Normal")!;
        h2.Font.Size = Unit.FromPoint(9);
        h2.Font.Bold = true;
        h2.ParagraphFormat.SpaceBefore = Unit.FromPoint(10);
        h2.ParagraphFormat.SpaceAfter = Unit.FromPoint(3);

        var meta = doc.Styles.AddStyle("RaldenixMeta", "Normal")!;
        meta.Font.Size = Unit.FromPoint(7.5);
        meta.Font.Color = Colors.Gray;

        var mono = doc.Styles.AddStyle("RaldenixMono", "Normal")!;
        mono.Font.Name = "Courier New";
        mono.Font.Size = Unit.FromPoint(8);

        // ---- Page setup ----
        var section = doc.AddSection();
        section.PageSetup.PageFormat = PageFormat.A4;
        // The landscape A4 page, minus 1.5 cm margins, leaves about 26.7 cm. The column widths
        // below add up to 25.7 cm and must stay within it.
        section.PageSetup.Orientation = Orientation.Landscape;
        section.PageSetup.TopMargin = Unit.FromCentimeter(1.8);
        section.PageSetup.BottomMargin = Unit.FromCentimeter(1.8);
        section.PageSetup.LeftMargin = Unit.FromCentimeter(1.5);
        section.PageSetup.RightMargin = Unit.FromCentimeter(1.5);

        // ---- Shared derived values ----
        var filename = System.IO.Path.GetFileName(report.FilePath);
        var durationS = (report.Video?.DurationMs ?? 0) / 1000.0;
        // Whole hours, minutes and seconds, truncated. For example, 3725.9 s shows as 01:02:05.
        int dH = (int)(durationS / 3600), dM = (int)((durationS % 3600) / 60), dS = (int)(durationS % 60);

        // ---- Header ----
        section.AddParagraph($"{ProductName} Report  --  {filename}").Style = "RaldenixH1";
        section.AddParagraph(
            $"File: {report.FilePath}     Duration: {dH:D2}:{dM:D2}:{dS:D2}     " +
            $"Analyzed: {report.RunAt:yyyy-MM-dd HH:mm} UTC     Events: {report.Events.Count}").Style = "RaldenixMeta";
        if (report.FileIntegrity is { } pdfFi)
        {
            section.AddParagraph("File details: " + FileDetailsLine(pdfFi)).Style = "RaldenixMeta";
        }

        // ---- Severity summary ----
        var sevOrder = new[] { QcSeverity.Critical, QcSeverity.Error, QcSeverity.Warning, QcSeverity.Info, QcSeverity.Ok };
        var counts = sevOrder.ToDictionary(s => s, s => report.Events.Count(e => e.Severity == s));
        var summaryLine = string.Join("   ", sevOrder.Where(s => counts[s] > 0).Select(s => $"{s}: {counts[s]}"));

        section.AddParagraph("Summary").Style = "RaldenixH2";
        // Emitted before the zero-event
        // blanking sentence per §PASS-2.4's combined-event contract (".pdf gets promoted events only").
        if (report.RunSummary is { } runSummary)
        {
            section.AddParagraph($"Run verdict: {(runSummary.Badge.Length > 0 ? runSummary.Badge + ". " : "")}{runSummary.Sentence}").Style = "Normal";
            if (runSummary.NotRun.Count > 0)
                section.AddParagraph($"Checks that did not run: {string.Join("; ", runSummary.NotRun)}.").Style = "Normal";
            if (!string.IsNullOrEmpty(runSummary.Blanking))
                section.AddParagraph($"Active picture: {runSummary.Blanking}").Style = "Normal";

            if (runSummary.Model is { } pdfModel)
                section.AddParagraph($"Classifier model: {pdfModel.Sentence}").Style = "Normal";
        }
        if (context is not null && !context.IsEmpty)
            foreach (var (label, value) in context.Lines())
                section.AddParagraph($"{label}: {value}").Style = "Normal";
        // Loudness comes after context and before the severity summary line, matching the order in
        // the CSV and HTML.
        if (loudness is not null)
        {
            var findingsHeading = section.AddParagraph("Loudness");
            findingsHeading.Format.Font.Bold = true;
            findingsHeading.Format.SpaceBefore = Unit.FromPoint(6);
            foreach (var (label, value) in loudness.Rows)
                section.AddParagraph($"{label}: {value}").Style = "Normal";
            foreach (var note in loudness.Notes)
                section.AddParagraph(note).Style = "Normal";
        }
        // summaryLine is empty only when no event has Critical to Ok severity. The no-events
        // sentence then stands in for it.
        section.AddParagraph(string.IsNullOrEmpty(summaryLine) ? NoEventsText(report) : summaryLine).Style = "Normal";

        // ---- Review outcome banner (only when there are dispositions, BDD-006 §8.6) ----
        if (dispositions is not null)
        {
            var dv = dispositions.DisplayVerdict(report.Events);
            // The banner colour follows the same verdict as the text: red for Fail, amber for
            // PassWithNotes, otherwise green.
            var vp = section.AddParagraph($"Verdict: {dispositions.VerdictLine(VerdictText(dv))}");
            vp.Format.Font.Bold = true; vp.Format.Font.Size = Unit.FromPoint(11);
            vp.Format.Font.Color = dv switch
            {
                QcVerdict.Fail => new Color(0xC0, 0x29, 0x29),
                QcVerdict.PassWithNotes => new Color(0xB8, 0x86, 0x00),
                _ => new Color(0x2E, 0x7D, 0x32),
            };
            vp.Format.SpaceBefore = Unit.FromPoint(6);
            var tallyLine = DispTallyText(dispositions.Tally(report.Events));
            if (!string.IsNullOrEmpty(tallyLine)) section.AddParagraph(tallyLine).Style = "RaldenixMeta";
            if (!string.IsNullOrEmpty(dispositions.ReviewedDetail)) section.AddParagraph(dispositions.ReviewedDetail!).Style = "RaldenixMeta";
            if (!string.IsNullOrEmpty(dispositions.SignedOffBy))
                section.AddParagraph($"Signed off: {dispositions.SignedOffBy}  |  {dispositions.SignedOffAtUtc:yyyy-MM-dd HH:mm} UTC").Style = "RaldenixMeta";

            // Per-finding notes
            if (dispositions.Notes.Count > 0)
            {
                var notesHdr = section.AddParagraph("Reviewer notes");
                notesHdr.Format.Font.Bold = true;
                notesHdr.Format.SpaceBefore = Unit.FromPoint(6);
                foreach (var n in dispositions.Notes)
                    section.AddParagraph($"{n.Number}  {n.Timecode}  {n.Severity} {n.Category}  {n.Status}: {n.Text}  ({n.Author})").Style = "RaldenixMeta";
            }
        }

        section.AddParagraph("Events by Severity").Style = "RaldenixH2";

        // ---- Event table ----
        // Impact column (client §4.1 ask) sits last,
        // after Disposition; Description narrowed to 5.3cm to make room.
        var normalTable = section.AddTable();
        normalTable.Borders.Width = Unit.FromPoint(0.2);
        normalTable.Borders.Color = new Color(0xCC, 0xCC, 0xCC);
        normalTable.TopPadding = Unit.FromPoint(2.5);
        normalTable.BottomPadding = Unit.FromPoint(2.5);

        normalTable.AddColumn(Unit.FromCentimeter(0.6));   // #
        normalTable.AddColumn(Unit.FromCentimeter(2.5));   // Picture (thumbnail — clear of #): ROW-3.1
        normalTable.AddColumn(Unit.FromCentimeter(2.6));   // Class (widened: VOL1-04c 'no_compliance_tag' wrapped to 3 lines with 2.3cm)
        normalTable.AddColumn(Unit.FromCentimeter(1.8));   // Severity
        normalTable.AddColumn(Unit.FromCentimeter(2.3));   // Start TC
        normalTable.AddColumn(Unit.FromCentimeter(2.3));   // End TC
        normalTable.AddColumn(Unit.FromCentimeter(1.2));   // Dur (s)
        normalTable.AddColumn(Unit.FromCentimeter(1.2));   // Peak conf
        normalTable.AddColumn(Unit.FromCentimeter(1.2));   // Avg conf
        normalTable.AddColumn(Unit.FromCentimeter(5.3));   // Description
        normalTable.AddColumn(Unit.FromCentimeter(2.5));   // Disposition (QC-UI-UPGRADE-1-ACK)
        normalTable.AddColumn(Unit.FromCentimeter(2.2));   // Impact (BlockDrop, §4.1)
        // cols is read after the columns are added, so shading and merges follow any column added
        // above. The headers array must stay in the same order as these columns.
        var cols = normalTable.Columns.Count;

        // Header row
        var headerRow = normalTable.AddRow();
        // HeadingFormat makes MigraDoc repeat this row at the top of each page the table breaks
        // onto.
        headerRow.HeadingFormat = true;
        headerRow.Format.Font.Bold = true;
        headerRow.Format.Font.Color = Colors.Black;
        headerRow.Format.Font.Size = Unit.FromPoint(7.5);
        PdfRowShading(headerRow, new Color(0xE8, 0xE8, 0xEC), cols);

        // Order: #, Picture, Class, Severity, Start TC, End TC, Dur, Peak, Avg,
        // Description, Disposition, Impact.
        var headers = new[] { "#", "Picture", "Class", "Severity", "Start TC", "End TC", "Dur (s)", "Peak", "Avg", "Description", "Disposition", "Impact" };
        // headers must have exactly as many entries as columns were added; an extra entry would
        // index past the row's cells.
        for (int i = 0; i < headers.Length; i++)
            headerRow.Cells[i].AddParagraph(headers[i]);

        // Event rows grouped by severity
        int eventNum = 1;
        foreach (var sev in sevOrder)
        {
            var group = report.Events.Where(e => e.Severity == sev).OrderBy(e => e.StartMs).ToList();
            if (group.Count == 0) continue;

            // Severity group header
            var groupRow = normalTable.AddRow();
            groupRow.Format.Font.Bold = true;
            groupRow.Format.Font.Size = Unit.FromPoint(8);
            PdfRowShading(groupRow, PdfSevColor(sev), cols);
            // MergeRight counts extra cells, so cols - 1 makes the group header span all 12
            // columns.
            groupRow.Cells[0].MergeRight = cols - 1;
            var groupCell = groupRow.Cells[0];
            groupCell.AddParagraph($"{sev}  --  {group.Count} event{(group.Count == 1 ? "" : "s")}");

            foreach (var evt in group)
            {
                var durationEvS = evt.DurationMs / 1000.0;

                var row = normalTable.AddRow();
                row.Format.Font.Size = Unit.FromPoint(8);
                // Stripes follow the running event number across groups, not the position within a
                // group, so the alternation continues through the whole table.
                if (eventNum % 2 == 0)
                    PdfRowShading(row, new Color(0xF5, 0xF5, 0xF7), cols);

                row.Cells[0].Format.Alignment = ParagraphAlignment.Right;
                row.Cells[0].AddParagraph((eventNum++).ToString());

                if (PdfImageOk(evt.ThumbnailBase64))
                {
                    try
                    {
                        // The thumbnail is handed over as in-memory image data, so no temporary
                        // file is written for thumbnails.
                        var img = row.Cells[1].AddImage(ImageSource.FromBinary("thumb" + eventNum, () => Convert.FromBase64String(evt.ThumbnailBase64)));
                        img.Width = Unit.FromCentimeter(2.2);   // QC-UI WIDTH-FIX (Fix 3 of 4): was 2.0
                        img.LockAspectRatio = true;
                    }
                    catch { /* malformed thumbnail must not kill the report */ }
                }

                // QC-UI cleanup (2026-06-25): Class at position 2 (right after Picture).
                // ClassName column widened to 2.6cm in column-build above so labels like
                // 'no_compliance_tag' stop wrapping to 3 lines.
                row.Cells[2].AddParagraph(evt.ClassName);
                row.Cells[3].AddParagraph(evt.Severity.ToString());
                row.Cells[4].AddParagraph(evt.StartTimecode).Style = "RaldenixMono";
                row.Cells[5].AddParagraph(evt.EndTimecode).Style = "RaldenixMono";
                row.Cells[6].Format.Alignment = ParagraphAlignment.Right;
                row.Cells[7].Format.Alignment = ParagraphAlignment.Right;
                row.Cells[8].Format.Alignment = ParagraphAlignment.Right;
                row.Cells[6].AddParagraph(durationEvS.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
                row.Cells[7].AddParagraph(evt.PeakConfidence.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
                row.Cells[8].AddParagraph(evt.AvgConfidence.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
                row.Cells[9].AddParagraph(evt.Description);
                row.Cells[10].AddParagraph(DispCell(dispositions, evt));
                // Impact cell — impact label, as in the CSV.
                row.Cells[11].AddParagraph(QcImpactInfo.Label(QcImpactMap.ForClass(evt.ClassName)));
            }
        }

        // ---- Footer ----
        var footerPara = section.AddParagraph(
            $"Generated by {ProductName}  |  Schema v{report.SchemaVersion}  |  " +
            $"PdfSharp-MigraDoc {typeof(PdfSharpCore.Pdf.PdfDocument).Assembly.GetName().Version}");
        footerPara.Style = "RaldenixMeta";
        footerPara.Format.SpaceBefore = Unit.FromPoint(10);

        return doc;
    }

    static bool PdfImageOk(string? b64)
    {
        if (string.IsNullOrEmpty(b64)) return false;
        try
        {
            var bytes = Convert.FromBase64String(b64);
            // Only JPEG (leading 0xFF 0xD8) and PNG (leading 0x89 'P' 'N' 'G') payloads pass, and
            // the buffer must be longer than 8 bytes, so the byte indexes below are always in
            // range.
            return bytes.Length > 8 &&
                   ((bytes[0] == 0xFF && bytes[1] == 0xD8) ||
                    (bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47));
        }
        catch (FormatException) { return false; }
    }

    static void PdfRowShading(Row row, Color color, int columnCount)
    {
        for (int i = 0; i < columnCount; i++)
            row.Cells[i].Shading.Color = color;
    }

    static Color PdfSevColor(QcSeverity severity) => severity switch
    {
        QcSeverity.Critical => new Color(0xFF, 0xCC, 0xCC),  // pale red
        QcSeverity.Error    => new Color(0xFF, 0xE2, 0xCC),  // pale orange
        QcSeverity.Warning  => new Color(0xFF, 0xF5, 0xCC),  // pale amber
        QcSeverity.Info     => new Color(0xCC, 0xE8, 0xFF),  // pale blue
        QcSeverity.Ok       => new Color(0xCC, 0xFF, 0xD9),  // pale green (BDD-006 §8.6)
        _                   => new Color(0xEE, 0xEE, 0xEE),  // pale grey fallback
    };

    // -----------------------------------------------------------------------
    // File-details line (downloaded-file report)
    // -----------------------------------------------------------------------

    /// <summary>Plain-text one-liner for a downloaded file's details: its size, each of
    /// its computed hashes, and the manifest verdict. Pure — the page daemon serves it.</summary>
    public static string FileDetailsLine(FileIntegrityRecord fi)
    {
        // N0 uses the current culture's group separator, so the size text varies by locale.
        var parts = new List<string> { $"{fi.SizeBytes:N0} bytes" };
        // Hashes are sorted by algorithm name with ordinal comparison, so the line reads the same
        // on every run and culture.
        foreach (var kv in fi.Hashes.OrderBy(k => k.Key, StringComparer.Ordinal))
            parts.Add($"{kv.Key} {kv.Value}");
        // Any verdict string other than the three known ones, including null, reads as no
        // manifest.
        var verdict = fi.Verdict switch
        {
            "match" => "matches the manifest " + System.IO.Path.GetFileName(fi.SidecarPath ?? ""),
            "mismatch" => "does NOT match the manifest " + System.IO.Path.GetFileName(fi.SidecarPath ?? ""),
            "unsupported" => "the manifest " + System.IO.Path.GetFileName(fi.SidecarPath ?? "") + " could not be compared (algorithm not computable in this build)",
            _ => "no manifest beside the file",
        };
        parts.Add(verdict);
        return string.Join("; ", parts);
    }
}

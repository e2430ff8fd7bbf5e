/*
 * Describes the manifest of a review copy as nested records and writes it as indented camelCase
 * JSON through one shared options object. It also builds a plain-text cover for a validation
 * report: the title, the verdict headline and the pass count, then optional CPL, duration, time
 * and message lines, joined with "\n".
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SelreRa.Core.DCP;

namespace SelreRa.DCP.Host.Avalonia;

/// <summary>
/// The manifest written beside a review copy: what it was made from, how, and the digests of what
/// was written with it.
/// </summary>
public sealed record ExportManifest(
    int Version,
    string App,
    string CreatedUtc,
    ManifestPackage Package,
    ManifestSettings Settings,
    IReadOnlyList<ManifestFile> Files)
{
    /// <summary>
    /// The Never ignore condition writes null and default members too, so each manifest carries
    /// every key.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    public string ToJson() => JsonSerializer.Serialize(this, Json);
}

/// <summary>The composition a copy was made from.</summary>
public sealed record ManifestPackage(
    string Folder,
    string Title,
    string CplId,
    int CplNumber,
    int Reels,
    double Fps,
    string PictureFormat,
    double DurationSeconds);

/// <summary>How a copy was encoded and what was burned into it.</summary>
public sealed record ManifestSettings(
    string Preset,
    string Recipe,
    string Container,
    string Resolution,
    string Audio,
    IReadOnlyList<ManifestOverlay> Overlays,
    string Recipient,
    string CopyVersion,
    string Date,
    int BarTopPx,
    int BarBottomPx)
{
    /// <summary>
    /// These members sit outside the positional list, so any left unset are written as "" or zero.
    /// </summary>
    public string Subtitles { get; init; } = "";
    public int SubtitleCuesNotBurned { get; init; }
    public int BandTopPx { get; init; }
    public int BandBottomPx { get; init; }
    public double PreRollSeconds { get; init; }
    public double PreRollSlateSeconds { get; init; }
    public double PreRollBlackSeconds { get; init; }
}

/// <summary>The report's cover as plain text, for sharing.</summary>
internal static class ReportSummary
{
    public static string PlainText(DcpCheckReport report, DcpMetadata? meta, DcpReportContext context, string? coverMessage)
    {
        var verdict = DcpReportExport.ReportVerdict(report);
        // The title falls back to the folder name. The trailing separators are trimmed first,
        // because Path.GetFileName("/films/Foo/") returns "" while "/films/Foo" gives "Foo".
        var lines = new List<string>
        {
            (meta?.Title is { Length: > 0 } t ? t : Path.GetFileName(report.FolderPath.TrimEnd('/', '\\'))),
            verdict.HeadlineFor(VerdictSurface.Report),
            report.PassedChecks + " of " + report.TotalChecks + " check runs passed",
        };
        if (meta != null)
        {
            if (!string.IsNullOrEmpty(meta.CplId)) lines.Add("CPL " + meta.CplId);
            if (!string.IsNullOrEmpty(meta.DurationDisplay)) lines.Add("Duration " + meta.DurationDisplay);
        }
        // Invariant culture keeps the timestamp's digits and separators the same on every locale.
        lines.Add("Validated " + report.CompletedAt.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " UTC");
        // A message that is only whitespace adds no line.
        if (!string.IsNullOrWhiteSpace(coverMessage)) lines.Add(coverMessage.Trim());
        return string.Join("\n", lines);
    }
}

using SelreRa.Core.Audio;

namespace SelreRa.Core.DCP;

// Marker-independent loudness fields only. The dBFS peak and sample rate stay on AudioAnalysis so the
// UI's true-peak header is not duplicated here; ReportLoudness is ready for a identity-checked
// report derivation.
public sealed record ReportLoudness(AudioAnalysis Analysis, LeqMVerdict Verdict)
{
    public static ReportLoudness? For(
        DcpCheckReport report,
        AudioAnalysis? analysis,
        LeqMVerdict verdict,
        string? measuredPackage,
        int measuredCplIndex)
    {
        if (analysis is null || string.IsNullOrWhiteSpace(measuredPackage)) return null;
        // Both sides are normalized and compared ordinally. "/x/pkg/" matches "/x/pkg", but a
        // difference only in case does not match.
        if (!string.Equals(Norm(measuredPackage), Norm(report.FolderPath), StringComparison.Ordinal)) return null;
        // A measurement from a different CPL of the same package is not attached.
        if (measuredCplIndex != report.CplIndex) return null;
        return new ReportLoudness(analysis, verdict);
    }

    private static string Norm(string? p)
    {
        if (string.IsNullOrWhiteSpace(p)) return "";
        // If GetFullPath throws, the trimmed raw text is compared instead, so a malformed path
        // only matches itself.
        try { return Path.GetFullPath(p.Trim()).TrimEnd('/', '\\'); }
        catch { return p.Trim().TrimEnd('/', '\\'); }
    }
}

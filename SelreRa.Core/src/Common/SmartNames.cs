using System.Globalization;
using System.IO;

namespace SelreRa.Core.Common;

/// <summary>
/// The SMART timestamped family for every artifact a pass can produce: one source of
/// truth for the full stamp. Per-job names embed the full local-time stamp so two runs
/// never overwrite (they'd otherwise build the identical stem), e.g.
/// QC_Report_&lt;videoBase&gt;_&lt;mode&gt;_20260525-143501.csv, so each is its own
/// labelled, complete artifact. Full stamp = yyyyMMdd-HHmmss. Extension is accepted with
/// or without a leading dot.
/// </summary>
public static class SmartNames
{
    /// <summary>Name only (no folder): QC_Report_&lt;stem&gt;_&lt;mode&gt;_&lt;stamp&gt;.&lt;ext&gt;.</summary>
    public static string QcReport(string videoBaseName, string mode, string ext) =>
        $"QC_Report_{Sanitise(videoBaseName)}_{Sanitise(mode)}_{TimestampNow()}.{TrimExt(ext)}";

    // Cuts names carry the full timestamp, so runs in different seconds never collide.
    /// <summary>Cuts timeline (.edl etc.): QC_Cuts_&lt;stem&gt;_&lt;mode&gt;_&lt;stamp&gt;.&lt;ext&gt;.</summary>
    public static string QcCuts(string videoBaseName, string mode, string ext) =>
        $"QC_Cuts_{Sanitise(videoBaseName)}_{Sanitise(mode)}_{TimestampNow()}.{TrimExt(ext)}";

    /// <summary>DCP report: DCP_Report_&lt;package-stem&gt;_&lt;mode&gt;_&lt;stamp&gt;.&lt;ext&gt;. The
    /// package stem is the selected .mxf/package's base name.</summary>
    public static string DcpReport(string packageBaseName, string mode, string ext) =>
        $"DCP_Report_{Sanitise(packageBaseName)}_{Sanitise(mode)}_{TimestampNow()}.{TrimExt(ext)}";

    /// <summary>Editorial Review Copy: DCP_Review_&lt;package-stem&gt;_&lt;mode&gt;_&lt;stamp&gt;.&lt;ext&gt;.
    /// The rendered, dateable review proof (distinct from the raw machine CSV above). Kept a
    /// SEPARATE artifact that never aliases the raw report.</summary>
    public static string DcpReviewCopy(string packageBaseName, string mode, string ext) =>
        $"DCP_Review_{Sanitise(packageBaseName)}_{Sanitise(mode)}_{TimestampNow()}.{TrimExt(ext)}";

    /// <summary>QC Accuracy-Proof corpus JSON, embedding the recipe count and carrying
    /// the core timestamp, so two corpora saved in different seconds never silently
    /// overwrite each other.</summary>
    public static string ProofCorpus(string videoBaseName, int recipeCount, string ext) =>
        $"Proof_Corpus_{Sanitise(videoBaseName)}_{recipeCount}rcp_{TimestampNow()}.{TrimExt(ext)}";

    /// <summary>The core run timestamp (for callers that append a custom suffix).</summary>
    public static string ProofTimestamp() => TimestampNow();

    /// <summary>Sanitise an arbitrary stem (e.g. a proof-corpus name) to the safe
    /// character set.</summary>
    public static string Stem(string s) => Sanitise(s);

    /// <summary>The core run/export/log timestamp (yyyyMMdd-HHmmss) for callers that
    /// assemble a non-DCP artifact name (e.g. Decut audit exports).</summary>
    public static string Stamp() => TimestampNow();
    /// <summary>The stamp for a specific <paramref name="when"/> (tests, and callers
    /// building related names that must share one second).</summary>
    public static string Stamp(DateTime when) =>
        when.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);

    /// <summary>A Decut two-take comparison export: Decut_Compare_&lt;A&gt;_vs_&lt;B&gt;[_&lt;kind&gt;]_&lt;stamp&gt;.&lt;ext&gt;.</summary>
    public static string DecutCompare(string clipA, string clipB, string kind, string ext,
        string? stamp = null) =>
        $"Decut_Compare_{Sanitise(clipA)}_vs_{Sanitise(clipB)}{(string.IsNullOrWhiteSpace(kind) ? "" : "_" + Sanitise(kind))}_{stamp ?? TimestampNow()}.{TrimExt(ext)}";

    /// <summary>A Decut conform artifact (subtitle/EDL for the decut project or the
    /// Resolve bridge): Decut_Conform_&lt;Render base&gt;_&lt;mode&gt;_&lt;stamp&gt;.&lt;ext&gt;.</summary>
    public static string DecutConform(string renderBaseName, string mode, string ext,
        string? stamp = null) =>
        $"Decut_Conform_{Sanitise(renderBaseName)}_{Sanitise(mode)}_{stamp ?? TimestampNow()}.{TrimExt(ext)}";

    /// <summary>The SMART per-application, timestamped log name the project keeps
    /// (SelreRa_Log_, Proxy_Log_, Decut_Log_), with an optional context stem
    /// (e.g. the failing clip or track) so two logs in the same second are told apart:
    /// SelreRa_Log_&lt;context&gt;_&lt;stamp&gt;.txt.</summary>
    public static string AppLog(string app, string context, string? stamp = null) =>
        $"{Sanitise(app)}_Log_{(string.IsNullOrWhiteSpace(context) ? "" : Sanitise(context) + "_")}{stamp ?? TimestampNow()}.txt";

    /// <summary>A library export file: Library_&lt;Master|Picks&gt;_&lt;library stem&gt;_&lt;stamp&gt;.&lt;ext&gt;.</summary>
    public static string LibraryExport(string libraryName, string kind, string ext,
        string? stamp = null) =>
        $"Library_{Sanitise(kind)}_{Sanitise(libraryName)}_{stamp ?? TimestampNow()}.{TrimExt(ext)}";

    /// <summary>A relink-report file: Library_Relinked_&lt;timeline stem&gt;_&lt;stamp&gt;.&lt;ext&gt;.</summary>
    public static string LibraryRelinked(string timelineBaseName, string ext,
        string? stamp = null) =>
        $"Library_Relinked_{Sanitise(timelineBaseName)}_{stamp ?? TimestampNow()}.{TrimExt(ext)}";

    /// <summary>A frame capture (a single frame cut out of a clip):
    /// Frame_&lt;source stem&gt;_&lt;timecode&gt;_f&lt;frame&gt;_&lt;kind&gt;_&lt;stamp&gt;.&lt;ext&gt;.
    /// The timecode makes the moment findable in the name alone, the stamp - to the
    /// second - keeps two captures of the same frame apart, and &lt;kind&gt; tells a
    /// still from a contact sheet without opening the file.</summary>
    public static string Frame(string source, string timecode, long frame, string kind,
        string ext, string? stamp = null) =>
        $"Frame_{Sanitise(source)}_{Sanitise((timecode ?? "").Replace(':', '-').Replace(';', '-'))}_f{frame.ToString(CultureInfo.InvariantCulture)}_{Sanitise(kind)}_{stamp ?? TimestampNow()}.{TrimExt(ext)}";

    /// <summary>The stem of a library package: the name the user typed, sanitised,
    /// or Decut_Library_&lt;stamp&gt; when no name was typed.</summary>
    public static string LibraryPackage(string? typedName) =>
        string.IsNullOrWhiteSpace(typedName)
            ? "Decut_Library_" + TimestampNow()
            : Sanitise(typedName.Trim());

    /// <summary>Every character outside letters, digits, '_' and '-' becomes '_';
    /// an empty stem becomes "untitled".</summary>
    private static string Sanitise(string s)
    {
        // Blank or null stems become "untitled" so a name never gets an empty segment such as
        // "QC_Report__mode_".
        if (string.IsNullOrWhiteSpace(s)) return "untitled";
        // Only ASCII letters pass; accented letters, spaces and dots each become '_', e.g. "Take
        // 1.v2" gives "Take_1_v2".
        return System.Text.RegularExpressions.Regex.Replace(s, "[^a-zA-Z0-9_-]", "_");
    }

    /// <summary>
    /// Local time, not UTC, so the stamp matches the clock the user sees; two calls in one second
    /// return the same stamp.
    /// </summary>
    private static string TimestampNow() => Stamp(DateTime.Now);

    // The distinct-name rule, ONCE for every caller that must never clobber an existing
    // artifact: the whole-second stamp covers single callers, but batch exports and
    // document writers can reach the same stem twice within a SECOND. When the name is
    // free it is returned untouched; otherwise &lt;stem&gt;_2, _3, ... just before the
    // extension.

    /// <summary>Where <paramref name="name"/> goes in <paramref name="folder"/> (the full
    /// path): the name itself while nothing holds it, otherwise the first _2, _3, ...
    /// sibling that is free.</summary>
    public static string NextFree(string folder, string name)
    {
        // The suffix goes before the last extension only: "a.tar.gz" is retried as "a.tar_2.gz".
        string stem = Path.GetFileNameWithoutExtension(name);
        string ext = Path.GetExtension(name);
        string path = Path.Combine(folder, name);
        int n = 2;
        // A folder of the same name also counts as taken. The check and the later write are
        // separate steps, so another writer can still claim the name in between.
        while (File.Exists(path) || Directory.Exists(path))
        {
            // Each attempt builds from the original stem, giving _2, _3 rather than _2_3.
            path = Path.Combine(folder, stem + "_" + n.ToString(CultureInfo.InvariantCulture) + ext);
            n++;
        }
        return path;
    }

    /// <summary>
    /// Both "csv" and ".csv" give "csv"; an empty extension leaves a trailing dot in the name.
    /// </summary>
    private static string TrimExt(string ext) => string.IsNullOrEmpty(ext) ? "" : ext.TrimStart('.');
}

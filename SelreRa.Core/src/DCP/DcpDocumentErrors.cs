using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace SelreRa.Core.DCP;

/// <summary>
/// Ill-formed XML on a package document itself (the CPL, the ASSETMAP, the PKL or the VOLINDEX).
/// This is not a broken asset. It is the document the checks are built on, and it would otherwise end
/// the whole run with a raw parser exception.
///
/// KindCode/KindName for the row and the results table, Where/Headline for the banner,
/// FindingDescription for the hard-fail finding it becomes.
/// </summary>
public sealed record DcpDocumentError(
    DcpDocumentKind Kind,
    string FilePath,
    string FileName,
    int Line,
    int Column,
    string ParserMessage)
{
    /// <summary>
    /// The check this error surfaces as.
    /// </summary>
    public const string CheckName = "xml_not_well_formed";

    /// <summary>Short doc code: CPL, ASSETMAP, PKL or VOLINDEX.</summary>
    public string KindCode => Kind switch
    {
        DcpDocumentKind.Cpl => "CPL",
        DcpDocumentKind.AssetMap => "ASSETMAP",
        DcpDocumentKind.Pkl => "PKL",
        _ => "VOLINDEX"
    };

    /// <summary>How the document reads out loud.</summary>
    public string KindName => Kind switch
    {
        DcpDocumentKind.Cpl => "composition (CPL)",
        DcpDocumentKind.AssetMap => "asset map (ASSETMAP)",
        DcpDocumentKind.Pkl => "packing list (PKL)",
        _ => "volume index (VOLINDEX)"
    };

    /// <summary>Where the parser tripped: "name.cpl, line 145, column 29", or just the name when there is
    /// no position.</summary>
    public string Where => Line > 0 ? $"{FileName}, line {Line}, column {Column}" : FileName;

    /// <summary>One line for the banner: which document, and where it broke.</summary>
    public string Headline => $"The {KindName} is not well-formed XML ({Where}). This package will not play.";

    /// <summary>
    /// The finding as the results table carries it: one hard fail, ending in what it means for the rest of the run.
    /// </summary>
    public string FindingDescription =>
        $"The {KindCode} \"{FileName}\" is not well-formed XML ({ParserMessage}{(Line > 0 ? $": line {Line}, column {Column}" : "")}), so nothing in it could be read. " +
        "It is usually cut short by an interrupted copy or export. Checks that depend on it did not run.";

    /// <summary>
    /// Builds the error from the parser's exception, with the parser's sentence cleaned up for display:
    /// the trailing position and final period are removed, since line and column are kept on their own.
    /// </summary>
    public static DcpDocumentError From(DcpDocumentKind kind, string filePath, string packageFolder, XmlException ex)
    {
        ArgumentNullException.ThrowIfNull(ex);

        // The parser's message ends in "Line 145, position 29." and that is stripped because Line
        // and Column are stored separately and rebuilt by Where.
        string detail = TrailingPosition.Replace(ex.Message ?? "", "").Trim();
        if (detail.EndsWith('.')) detail = detail[..^1];
        // An empty message would leave "( : line ...)" in the finding, so a fixed phrase stands
        // in.
        if (detail.Length == 0) detail = "the XML parser stopped";

        // Negative positions become 0, and 0 makes Where and FindingDescription drop the position
        // entirely.
        return new DcpDocumentError(
            kind,
            filePath,
            RelativeName(filePath, packageFolder),
            Math.Max(0, ex.LineNumber),
            Math.Max(0, ex.LinePosition),
            detail);
    }

    /// <summary>
    /// The path relative to the package folder, with forward slashes, when the file lies inside it;
    /// otherwise the bare file name. Never the machine path.
    /// </summary>
    public static string RelativeName(string filePath, string packageFolder)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(packageFolder))
            {
                // Both sides are made absolute so a relative packageFolder and an absolute
                // filePath still compare.
                string rel = Path.GetRelativePath(Path.GetFullPath(packageFolder), Path.GetFullPath(filePath));
                // A result starting with ".." or still rooted (another drive) means the file lies
                // outside the folder, so only the bare name is used.
                if (!rel.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(rel))
                    return rel.Replace(Path.DirectorySeparatorChar, '/');
            }
        }
        catch
        {
            // fall through to the bare name
        }

        return Path.GetFileName(filePath);
    }

    /// <summary>
    /// Folds document errors into a finished report: one "error" check per broken document, in front of
    /// the others, with the error count updated. A document the Python runner already reported as a failed
    /// check of the same name contributes nothing extra.
    /// </summary>
    public static DcpCheckReport MergeInto(DcpCheckReport report, IEnumerable<DcpDocumentError>? errors)
    {
        ArgumentNullException.ThrowIfNull(report);

        var existing = report.Results ?? new List<DcpCheckResult>();
        var toAdd = new List<DcpCheckResult>();
        foreach (DcpDocumentError e in errors ?? Enumerable.Empty<DcpDocumentError>())
        {
            // Only an "error" row counts; a warning of the same check on this file still gets its
            // own hard fail added.
            bool alreadyFailed = existing.Any(r =>
                string.Equals(r.CheckName, CheckName, StringComparison.Ordinal) &&
                string.Equals(r.Severity, "error", StringComparison.OrdinalIgnoreCase) &&
                SameFile(r.Asset, e.FileName));
            // Two errors for the same file name within one call collapse into the first.
            bool alreadyQueued = toAdd.Any(a => SameFile(a.Asset, e.FileName));
            if (alreadyFailed || alreadyQueued) continue;   // exactly one 'error' per broken document

            toAdd.Add(new DcpCheckResult(
                CheckName,
                "Structure & Compliance",
                "structure",
                "error",
                e.FindingDescription,
                e.FileName));
        }

        // Returning the same instance lets callers skip work when nothing was merged.
        if (toAdd.Count == 0) return report;

        var results = new List<DcpCheckResult>(existing.Count + toAdd.Count);
        // Document errors go first because every other result depends on those documents being
        // readable.
        results.AddRange(toAdd);
        results.AddRange(existing);

        // Only Error grows; with no counts yet it starts from zero, so two added rows give Error =
        // 2.
        DcpCounts counts = report.Counts ?? new DcpCounts(0, 0, 0);
        return report with { Results = results, Counts = counts with { Error = counts.Error + toAdd.Count } };
    }

    private static readonly Regex TrailingPosition =
        new(@"\s*Line \d+, position \d+\.?\s*$", RegexOptions.CultureInvariant);

    // A check's Asset and the document's FileName are not always written the same way ("./CPL/x.cpl"
    // against "CPL/x.cpl"). So separators and a leading "./" are folded away and case is ignored; the full
    // path is compared, else the bare file name when at least one side carries no folder.
    private static bool SameFile(string? asset, string fileName)
    {
        if (string.IsNullOrWhiteSpace(asset)) return false;

        // TrimStart removes every leading '.' and '/', so "./CPL/x.cpl" and "CPL/x.cpl" both
        // become "CPL/x.cpl".
        static string Trim(string p) => p.Replace('\\', '/').TrimStart('.', '/');

        string a = Trim(asset), b = Trim(fileName);
        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;

        // Bare-name matching needs at least one side without a folder, so "A/x.cpl" and "B/x.cpl"
        // stay distinct while "x.cpl" matches either.
        return string.Equals(Path.GetFileName(a), Path.GetFileName(b), StringComparison.OrdinalIgnoreCase)
            && (a.IndexOf('/') < 0 || b.IndexOf('/') < 0);
    }
}

/// <summary>
/// Thrown when a package document will not read. The raw exception stays behind it, in InnerException.
/// </summary>
public sealed class DcpDocumentNotWellFormedException : InvalidOperationException
{
    public DcpDocumentError Error { get; }

    public DcpDocumentNotWellFormedException(DcpDocumentError error, Exception inner) : base(error.Headline, inner)
    {
        Error = error;
    }
}

/// <summary>
/// The two lists an ASSETMAP gives the rest of the parse, plus the document error when it would not read.
/// </summary>
public sealed record DcpAssetMapRead(List<string> CplPaths, List<string> PklPaths, DcpDocumentError? Error);

/// <summary>A CPL's metadata plus the document error when the file would not read.</summary>
public sealed record DcpCplRead(DcpMetadata Metadata, DcpDocumentError? Error);

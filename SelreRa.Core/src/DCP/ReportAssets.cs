/*
 * Builds a per-asset table for a DCP check report by pairing each packing-list asset entry with a
 * hash status and any finding from the packing-list hash check. The folder overload returns null
 * for a blank or missing folder; otherwise it reads the entries from that folder and passes them
 * to the entry overload. That overload matches findings to entries by normalised ID or path.
 */
namespace SelreRa.Core.DCP;

public sealed record ReportAsset(PklAssetEntry Entry, AssetHashStatus Hash, string? Finding)
{
    /// <summary>
    /// Falls back from the asset map path to the original file name, then to the ID.
    /// </summary>
    public string Name => Entry.AssetMapPath ?? Entry.OriginalFileName ?? Entry.Id;

    public string HashText => Hash switch
    {
        AssetHashStatus.Verified     => "Verified",
        AssetHashStatus.Mismatch     => "Mismatch",
        AssetHashStatus.Missing      => "File missing",
        AssetHashStatus.Unattributed => "Not verified",
        _                            => "Not checked",
    };
}

public sealed record ReportAssets(IReadOnlyList<ReportAsset> Rows, bool HashCheckRan)
{
    public const string HashCheck = "check_assets_pkl_hash";

    public static ReportAssets? For(DcpCheckReport report)
    {
        if (string.IsNullOrWhiteSpace(report.FolderPath) || !Directory.Exists(report.FolderPath))
            return null;
        return For(report, DcpXmlParser.ReadPackingListAssets(report.FolderPath));
    }

    public static ReportAssets? For(DcpCheckReport report, IReadOnlyList<PklAssetEntry> entries)
    {
        // With no entries there is no table, so null is returned.
        if (entries.Count == 0) return null;

        DcpPerCheckRecord? rec = null;
        report.PerCheck?.TryGetValue(HashCheck, out rec);
        // Only a "pass" or "fail" record counts as a run; an absent record or any other status
        // leaves existing assets as NotChecked.
        var ran = rec is { Status: "pass" or "fail" };
        var findings = (report.Results ?? new List<DcpCheckResult>()).Where(r => r.CheckName == HashCheck).ToList();

        DcpCheckResult? Finding(PklAssetEntry e) =>
            findings.FirstOrDefault(f => Names(f.Asset, e));

        var anyAttributed = entries.Any(e => Finding(e) != null);

        var rows = entries.Select(e =>
        {
            // A missing file is reported first, even when the check did not run.
            if (!e.Exists)  return new ReportAsset(e, AssetHashStatus.Missing, null);
            if (!ran)       return new ReportAsset(e, AssetHashStatus.NotChecked, null);

            if (Finding(e) is { } f)
                return new ReportAsset(e, AssetHashStatus.Mismatch, f.Description);

            // rec is non-null here because ran requires it. If the check failed but no finding
            // names any asset, every existing asset is Unattributed rather than Verified; if a
            // finding names asset A, A is Mismatch and the rest are Verified.
            if (rec!.Status == "fail" && !anyAttributed)
                return new ReportAsset(e, AssetHashStatus.Unattributed, null);

            return new ReportAsset(e, AssetHashStatus.Verified, null);
        }).ToList();

        return new ReportAssets(rows, ran);
    }

    /// A finding names an asset by ID or path, written differently depending on where it
    /// came from. Compare after normalising those forms away.
    private static bool Names(string? asset, PklAssetEntry e)
    {
        // IDs compare case-insensitively, asset map paths case-sensitively.
        if (string.IsNullOrWhiteSpace(asset)) return false;
        var a = Clean(asset);
        if (string.Equals(a, Clean(e.Id), StringComparison.OrdinalIgnoreCase)) return true;
        if (e.AssetMapPath is { } path && string.Equals(a, Clean(path), StringComparison.Ordinal))
            return true;
        return false;
    }

    private static string Clean(string s)
    {
        // For example, ".\\./video.mxf" becomes "video.mxf" and "urn:uuid:ABC" becomes "ABC".
        s = s.Trim().Replace('\\', '/');
        if (s.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase))
            s = s["urn:uuid:".Length..];
        while (s.StartsWith("./", StringComparison.Ordinal))
            s = s[2..];
        return s;
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SelreRa.Core.DCP;

/// <summary>
/// One timed-text track as a report states it: its kind and how many cues it carries.
/// </summary>
public sealed record ReportTimedTextTrack(TimedText.TimedTextKind Kind, int Cues);

/// <summary>
/// The timed-text evidence a report carries: the tracks that were loaded for the report's folder.
/// </summary>
public sealed record ReportTimedText(IReadOnlyList<ReportTimedTextTrack> Tracks)
{
    /// <summary>
    /// The evidence for a report. It exists only when the folder the tracks were loaded from is the report's folder,
    /// compared after both paths are made full and stripped of trailing separators. Given no tracks or no loaded folder,
    /// or a loaded folder that is not the report's folder, there is nothing to show.
    /// </summary>
    public static ReportTimedText? For(DcpCheckReport? report, string? loadedFolder, IEnumerable<ReportTimedTextTrack>? tracks)
    {
        if (tracks is null || string.IsNullOrWhiteSpace(loadedFolder)) return null;
        // A missing report or folder path normalizes to "", which never equals a non-blank loaded
        // folder, so no evidence is produced. Comparison is ordinal, so paths differing only in
        // letter case do not match.
        if (!string.Equals(Norm(loadedFolder!), Norm(report?.FolderPath ?? ""), StringComparison.Ordinal)) return null;
        // Copies the tracks into a list so later changes to the source sequence do not alter the
        // report.
        return new ReportTimedText(tracks.ToList());
    }

    /// <summary>Catalog tracks as the report's records state them.</summary>
    public static IEnumerable<ReportTimedTextTrack> Of(IEnumerable<SelreRa.Core.TimedText.TimedTextTrack> tracks) =>
        tracks.Select(t => new ReportTimedTextTrack(t.Kind, t.Events.Length));

    private static string Norm(string p)
    {
        if (string.IsNullOrWhiteSpace(p)) return "";
        // GetFullPath can throw on malformed or unsupported paths; the fallback still trims so
        // comparison proceeds on the raw text, e.g. "a/b/" and "a/b" still match.
        try { return Path.GetFullPath(p.Trim()).TrimEnd('/', '\\'); }
        catch { return p.Trim().TrimEnd('/', '\\'); }
    }
}

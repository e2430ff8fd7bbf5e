using System.Xml;

namespace SelreRa.Core.DCP;

/// <summary>
/// Decides which CPL of a multi-composition DCP the folder pass must report on
/// (ported from <c>_fp_pick_cpl_by_uuid</c>). A DCP may hold several mutually
/// exclusive editions with only one intended for exhibition (2026-07-06); the
/// verdict must describe the CPL that will actually be shown, so the caller's
/// composition picker drives the scan — otherwise a FAIL/WARN on a
/// non-exhibitable sibling taints a passing composition, and a PASS on a sibling
/// hides a verdict on the selected one (2026-07-13). <see cref="Resolve"/> is the
/// pure decision; the scan backend and the folder-overlay cache-key suffix share
/// it.
/// </summary>
public static class CompositionPicker
{
    public enum Outcome
    {
        /// <summary>A CPL whose &lt;Id&gt; equals the selection was found.</summary>
        Found,
        /// <summary>No usable selection (<c>cplUuid</c> absent/blank) — first CPL (legacy).</summary>
        Legacy,
        /// <summary>A selection was given but the CPL is not among the folder's CPLs.</summary>
        Missing,
        /// <summary>No CPLs.</summary>
        Empty,
    }

    /// <summary>
    /// Pure core. <paramref name="cplUuid"/> (the composition selector's
    /// <c>cplUuid</c>) is optional: absent/blank → legacy first-CPL pass (the
    /// selection is omitted from the wire — 2026-07-18). A selection that names no
    /// CPL in the folder → <see cref="Outcome.Missing"/> with no index, so the
    /// caller must fail closed rather than report a composition no picker shows.
    /// <para>
    /// <paramref name="hintIndex"/> (the composition selector's 0-based position
    /// among the folder's sorted CPLs) is a fast path, never the authority:
    /// metadata.json is an un-checksummed ffprobe snapshot that
    /// metadata-ingest.ts rewrites in place while its overlay (cacheStale.ts,
    /// fingerprint-signed) can survive — after a renamed CPL or a
    /// ffprobe-hint-only metadata change the newest metadata/overlay pair need
    /// not be index-aligned, and resolving by position would bind the pass to a
    /// sibling composition (2026-07-16).
    /// After the fast path — and when the hint is out of range or names a
    /// different CPL — each CPL's own <c>&lt;Id&gt;</c> is read in folder-sorted
    /// order until the selection matches, so the returned index always names
    /// the CPL that carries the selection.
    /// </para>
    /// </summary>
    public static (int Index, Outcome Outcome) Resolve(
        IReadOnlyList<string> cplPaths, string? cplUuid, int hintIndex,
        Func<string, string> readId)
    {
        // A null or empty list yields index -1, so the caller must check the outcome before
        // indexing.
        if (cplPaths == null || cplPaths.Count == 0)
            return (-1, Outcome.Empty);
        string want = Normalize(cplUuid);
        // A blank or whitespace-only selection normalizes to "" and falls back to the first CPL,
        // not to a search.
        if (want.Length == 0)
            return (0, Outcome.Legacy);
        // The hint is trusted only after its CPL's own id matches; an out-of-range or stale hint
        // just falls through to the full search.
        if (hintIndex >= 0 && hintIndex < cplPaths.Count
            && Normalize(SafeRead(readId, cplPaths[hintIndex])) == want)
            return (hintIndex, Outcome.Found);
        for (int i = 0; i < cplPaths.Count; i++)
        {
            // Skipping the hint avoids reading the same CPL twice; this holds whether the hint
            // matched or not, since a match already returned.
            if (i == hintIndex) continue; // already tested above
            // Ids compare after normalization, so "urn:uuid:ABC" and "abc" match; a failed read
            // gives "" and never equals a non-empty selection.
            if (Normalize(SafeRead(readId, cplPaths[i])) == want)
                return (i, Outcome.Found);
        }
        // With no match there is no index to report, so -1 forces the caller to fail closed.
        return (-1, Outcome.Missing);
    }

    /// <summary>Case-insensitive id with a leading <c>urn:uuid:</c> stripped; "" when absent.</summary>
    public static string Normalize(string? id)
    {
        string s = (id ?? "").Trim();
        // The prefix is stripped case-insensitively before lowercasing, so "URN:UUID:X" and "x"
        // normalize alike.
        if (s.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase))
            s = s["urn:uuid:".Length..];
        return s.ToLowerInvariant();
    }

    /// <summary>
    /// The CPL's own composition <c>&lt;Id&gt;</c> element (2nd depth level, so a
    /// nested element id is never matched), normalized for comparison. null when the
    /// file is unreadable or carries no <c>&lt;Id&gt;</c>.
    /// </summary>
    public static string? ReadCplId(string cplPath)
    {
        try
        {
            using var r = XmlReader.Create(cplPath, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                IgnoreComments = true,
            });
            // MoveToContent skips the declaration and comments so baseDepth is the root element's
            // depth.
            r.MoveToContent();
            int baseDepth = r.Depth;
            while (r.Read())
            {
                // Only a direct child of the root is matched; a deeper Id, such as inside a reel
                // asset, is ignored.
                if (r.NodeType == XmlNodeType.Element && r.Depth == baseDepth + 1
                    && r.LocalName == "Id")
                    return Normalize(r.ReadElementContentAsString());
            }
        }
        catch (Exception e) when (e is IOException or XmlException or UnauthorizedAccessException) { }
        // Reached on a read failure or when the root has no direct Id child.
        return null;
    }

    private static string? SafeRead(Func<string, string> readId, string path)
    {
        // One composition's unreadable CPL must not void the whole pick.
        try { return readId(path); }
        // Deliberately total (no filter): any read failure is a non-match.
        catch { return null; }
    }
}

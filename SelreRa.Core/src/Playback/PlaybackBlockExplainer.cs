using System.Text.RegularExpressions;

namespace SelreRa.Core.Playback;

/// <summary>
/// Turns the black-card reason a blocked player was parked with into a sentence that says what
/// to do about it. The player knows only that a reel is encrypted and no key is loaded, or that
/// the essence would not open; the difference between those two — and the next step — is the
/// whole of what a finalist needs, so the blocked card must name it rather than repeat it back.
/// </summary>
public static class PlaybackBlockExplainer
{
    /// <summary>
    /// Order matters: a key shortfall is named first, then encrypted with keys held, then a plain
    /// open failure. The key-block sentence leaves out the error detail.
    /// </summary>
    public static string Explain(bool encrypted, int keysNeeded, int keysHeld, string? error)
    {
        var detail = string.IsNullOrWhiteSpace(error)
            ? ""
            : " (Detail: " + TidyDetail(error).TrimEnd('.') + ")";

        if (IsKeyBlock(encrypted, keysNeeded, keysHeld))
        {
            // Always at least 1 here. For example, 6 keys needed and 4 held gives "2 of its 6".
            int missing = keysNeeded - keysHeld;
            string lead = keysHeld == 0
                ? "This DCP is encrypted and no KDM key for it is loaded."
                : $"This DCP is encrypted and {missing} of its {keysNeeded} content keys are not loaded.";
            return lead + " Load the KDM issued for this composition and this device in Tools › KDM.";
        }
        // Reached when encrypted and either no keys are needed or all of them are held.
        if (encrypted)
            return "This DCP is encrypted. Its keys are loaded, but the picture still could not be opened"
                 + " — the KDM may be for a different composition, outside its valid dates, or issued to"
                 + " a different device." + detail;
        return "The picture essence could not be opened for direct playback." + detail
             + " The file may be incomplete or damaged: Run Validation, which checks every file's hash.";
    }

    /// <summary>
    /// Whether a playback block is the kind a KDM resolves: the DCP is encrypted, it needs keys,
    /// and fewer are held than needed.
    /// </summary>
    public static bool IsKeyBlock(bool encrypted, int keysNeeded, int keysHeld) =>
        encrypted && keysNeeded > 0 && keysHeld < keysNeeded;

    /// <summary>
    /// Whether the keys a screening was last found short of are now all held — the counterpart
    /// of <see cref="IsKeyBlock"/>.
    /// </summary>
    public static bool KeyBlockLifted(bool encrypted, int keysNeeded, int keysHeld) =>
        encrypted && keysNeeded > 0 && keysHeld >= keysNeeded;

    /// <summary>The status text ending a key-lifted screening: from the recorded block sentence to
    /// the honest nothing-is-playing line — only while exactly that sentence is still on screen,
    /// so anything the player or the user has put up since is never clobbered (ordinal: the
    /// strings are assembled by one source). Null when there is nothing to do.</summary>
    public static string? StatusAfterUnblock(string? blockedSentence, string? statusNow, string nowTrue) =>
        string.IsNullOrEmpty(blockedSentence) || !string.Equals(statusNow, blockedSentence, StringComparison.Ordinal)
            ? null
            : nowTrue;

    private static readonly Regex SourceLocation = new(@"\s*/[^,:]+\.(?:cpp|hpp|cc|c|h),\s*line\s*\d+\s*$",
                                                        RegexOptions.Compiled);

    /// <summary>
    /// Strips a trailing source-file location (".../file.cpp, line 406") from a decoder failure
    /// message. That is the detail a technician wants and a finalist does not.
    /// </summary>
    public static string TidyDetail(string error)
    {
        var stripped = SourceLocation.Replace(error.Trim(), "");
        // The result always ends in exactly one period. A message that strips to nothing becomes
        // ".".
        return stripped.Trim().TrimEnd('.', ' ') + ".";
    }

    /// <summary>A sentence naming the reel and the essence a failure belongs to.
    /// "reel 3 of 6, 30_Q_J2C_51_ATMOS.mxf (in SPA_OV): ..."</summary>
    public static string ReelFailure(int reelIndex, int reelCount, string mxfPath, string detail)
    {
        var name = Path.GetFileName(mxfPath);
        string? parent = Path.GetDirectoryName(mxfPath);
        // A bare file name has no parent, so the "(in …)" part is left out.
        var folder = string.IsNullOrEmpty(parent) ? "" : Path.GetFileName(parent);
        // reelIndex is zero-based and shown one-based, so index 2 of 6 reads "reel 3 of 6".
        return "reel " + (reelIndex + 1) + " of " + reelCount + ", " + name
             + (folder.Length > 0 ? " (in " + folder + ")" : "")
             + ": " + detail;
    }

    /// <summary>
    /// What a screening says when it lets essence play on although the header's own declared
    /// size is short of the file behind it. Built on <see cref="ReelFailure"/>.
    /// </summary>
    public static string ToleratedHeaderNotice(int reelIndex, int reelCount, string mxfPath, long shortByBytes) =>
        ReelFailure(
            reelIndex, reelCount, mxfPath,
            "the header's declared size is " + shortByBytes.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
            + " bytes too small. It plays here; a cinema server may reject it. Run Validation for the detail.");
}

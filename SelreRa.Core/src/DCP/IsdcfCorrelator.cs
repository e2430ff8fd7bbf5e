/*
 * Checks each field of a parsed ISDCF name against values read from a package's CPL, picture and
 * sound, and attaches a correlation level plus an explanatory sentence to every field. Apply walks
 * the fields in order, settles missing, blank, unreadable and NULL fields itself, and hands the
 * rest to CorrelateField, which branches on the field name. The aspect-ratio, facility and
 * content-type branches lean on the AspectOf, ContainsToken and ContentKindMap helpers. The only
 * shared state is the content-kind map, built once on first use. MismatchSeverityFor ranks how
 * serious a Mismatch on a given field is.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SelreRa.Core.DCP;

/// <summary>
/// Measures a parsed ISDCF name against the package's real metadata and assigns a
/// <see cref="IsdcfCorrelation"/> to every field.
///
/// <b>Verified</b>: the field agrees with the CPL or the picture metadata.
/// <b>Inferred</b>: the field could not be confirmed, because the CPL does not declare
/// the signal, the metadata could not be read, or the field is not compared yet.
/// <b>Mismatch</b>: name and metadata directly conflict.
/// <b>Unrecognized</b>: the name part was unreadable.
/// <b>NotApplicable</b>: there is nothing to compare (blank OV, literal NULL, or no
/// content to check).
/// <b>Missing</b>: the field is absent from the name.
/// Correlation is offline and read-only.
/// </summary>
public static class IsdcfCorrelator
{
    /// <summary>
    /// Each correlation-backed field's mismatch severity, used for ranking in the UI.
    /// Fields not listed here rank as Error.
    /// </summary>
    static readonly Dictionary<string, IsdcfMismatchSeverity> MismatchSeverityTable = new(StringComparer.Ordinal)
    {
        ["Resolution"] = IsdcfMismatchSeverity.Error,
        ["ProjectorAspectRatio"] = IsdcfMismatchSeverity.Error,
        ["AudioType"] = IsdcfMismatchSeverity.Error,
        ["Standard"] = IsdcfMismatchSeverity.Error,
        ["ContentType"] = IsdcfMismatchSeverity.Error,
        ["Date"] = IsdcfMismatchSeverity.Advisory,
        ["Language"] = IsdcfMismatchSeverity.Advisory,
    };

    /// <summary>
    /// ISDCF ContentType code → expected CPL ContentKind: derived once from
    /// <see cref="IsdcfRegistry.ContentTypes"/> rather than a hand-maintained second table,
    /// so adding a content type to the register also extends the ContentType comparison.
    /// </summary>
    private static Dictionary<string, string> ContentKindMap => ContentKindMapLazy.Value;

    /// <summary>
    /// Lazy defers building the map until the first ContentType comparison; with the default
    /// thread-safety mode the factory runs once even under concurrent first access.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> ContentKindMapLazy = new(() =>
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // Registry entries with an empty MetadataTag are skipped, so their codes fall through to
        // the "no standard content kind" Inferred branch rather than comparing against an empty
        // kind.
        foreach (var kvp in IsdcfRegistry.ContentTypes.Values)
        {
            if (kvp.MetadataTag.Length > 0)
                map[kvp.Code] = kvp.MetadataTag;
        }
        // Codes whose content kind is fixed here rather than taken from the registry.
        map["RTG-F"] = "rating";
        // These assignments come after the loop, so they override whatever tag the registry gives
        // these codes.
        map["RTG-T"] = "rating";
        map["3D-Glasses"] = "stereocard";
        return map;
    });

    /// <summary>
    /// A null field name becomes the empty string because a null dictionary key would throw. Any
    /// name not in the table ranks as Error; for example "Date" gives Advisory, while "Facility"
    /// and "TerritoryRating" give Error.
    /// </summary>
    public static IsdcfMismatchSeverity MismatchSeverityFor(string fieldName)
        => MismatchSeverityTable.TryGetValue(fieldName ?? string.Empty, out var severity)
            ? severity : IsdcfMismatchSeverity.Error;

    /// <param name="pictureFormat">The composition's screen aspect ratio (e.g. 2.40).</param>
    /// <param name="audioFormat">The sound track's channel layout (e.g. "5.1").</param>
    /// <param name="timedTextSummary">Timed-text tracks as "CC (eng)" / "OC (spa)" / "Subs (fra)", or null.</param>
    /// <param name="packageType">CPL schema: Interop, SMPTE or Unknown.</param>
    /// <param name="contentTitle">CPL ContentTitleText.</param>
    /// <param name="contentKind">CPL ContentKind.</param>
    /// <param name="issueDate">CPL IssueDate, if any.</param>
    /// <param name="cplIssuer">CPL Issuer, if declared. The facility code is checked against it; the studio code is not.</param>
    /// <param name="audioLayoutDeclared">Whether the CPL declares a channel layout
    /// (e.g. "5.1"). Without one, a track with enough channels for the named layout
    /// is compatible but unconfirmed.</param>
    public static IsdcfFields Apply(IsdcfFields isdcf, string pictureFormat, string audioFormat,
        string? timedTextSummary, string packageType, string contentTitle, string contentKind,
        string? issueDate, int pictureStoredWidth = 0, string cplIssuer = "",
        bool audioLayoutDeclared = false)
    {
        // The new list keeps the input order, one output field per input field.
        var result = new List<IsdcfField>(isdcf.AllFields.Count);
        foreach (var f in isdcf.AllFields)
        {
            IsdcfCorrelation correlation;
            string detail;
            // Only the first matching condition applies, so a field that is both missing and
            // flagged with an error reports Missing, and NULL is only tested on fields that parsed
            // cleanly.
            if (f.IsMissing)
            {
                correlation = IsdcfCorrelation.Missing;
                detail = "This field is missing from the name. The convention asks for every "
                    + "field (NULL when it does not apply), because some software counts "
                    + "underscores to find fields; many real names still omit some. This "
                    + "does not affect the DCP.";
            }
            else if (f.IsBlankOv)
            {
                correlation = IsdcfCorrelation.NotApplicable;
                detail = "Left blank, which the convention allows for an Original Version "
                    + "(OV). Whether this is an OV or a VF is not worked out from the "
                    + "package contents yet.";
            }
            else if (f.HasError)
            {
                correlation = IsdcfCorrelation.Unrecognized;
                detail = "This part of the name could not be read under the convention. "
                    + f.Error + " Nothing in the package was compared.";
            }
            else if (f.Value == "NULL")
            {
                correlation = IsdcfCorrelation.NotApplicable;
                detail = "The name marks this field as not applicable (NULL), so nothing was compared.";
            }
            else
                correlation = CorrelateField(f, pictureFormat, audioFormat, timedTextSummary,
                    packageType, contentTitle, contentKind, issueDate, pictureStoredWidth,
                    cplIssuer, audioLayoutDeclared, out detail);

            // The with-expression produces a copy of the field with only the two correlation
            // properties replaced; every other property is carried over.
            result.Add(f with { Correlation = correlation, CorrelationDetail = detail });
        }
        // The caller receives a copy of the name whose AllFields is the new list; the fields in
        // the list that was passed in are not replaced.
        return isdcf with { AllFields = result };
    }

    /// <summary>
    /// Containment match for names/issuers: the shorter identifier must appear as a
    /// whole token inside the longer, so "OV" does not match inside an unrelated word
    /// while "ACME" still matches inside "ACME Films Ltd".
    /// </summary>
    private static bool ContainsToken(string haystack, string needle)
    {
        // A blank issuer or code never matches, so an empty Issuer cannot verify a facility code.
        if (string.IsNullOrWhiteSpace(haystack) || string.IsNullOrWhiteSpace(needle))
            return false;
        // The lookarounds forbid an ASCII letter or digit directly before or after the needle, and
        // Regex.Escape makes any punctuation in it literal. Only the needle is trimmed. Example:
        // "OV" inside "MOVIE" fails because M precedes it, while "ACME" inside "ACME Films Ltd"
        // succeeds because a space follows.
        var pattern = "(?<![A-Za-z0-9])" + Regex.Escape(needle.Trim()) + "(?![A-Za-z0-9])";
        return Regex.IsMatch(haystack, pattern, RegexOptions.IgnoreCase);
    }

    /// <summary>Numeric screen aspect ratio from a composition's ScreenAspectRatio string (e.g. "239 0", "2.40", "2.35").</summary>
    internal static double? AspectOf(string? pictureFormat)
    {
        // A null or blank format yields null, which the aspect-ratio check reports as unreadable.
        if (string.IsNullOrWhiteSpace(pictureFormat))
            return null;
        var inv = CultureInfo.InvariantCulture;
        var s = pictureFormat.Trim();
        // Width x height notation ("1998x1080").
        var ratio = Regex.Match(s, @"^(\d+)\s*[xX×]\s*(\d+)");
        // Both sides must be positive, which prevents division by zero and a zero ratio.
        if (ratio.Success
            && double.TryParse(ratio.Groups[1].Value, NumberStyles.Float, inv, out var n)
            && double.TryParse(ratio.Groups[2].Value, NumberStyles.Float, inv, out var d)
            && n > 0 && d > 0)
            return n / d;
        // Three-digit notation: "239 0" = 2.39:1.
        var dci = Regex.Match(s, @"^(\d{3})\s+0\b");
        if (dci.Success)
            return int.Parse(dci.Groups[1].Value, inv) / 100.0;
        // A decimal prefix is used as-is and trailing text is ignored, so "2.39:1" gives 2.39. A
        // plain integer such as "2" has no decimal point and yields null.
        var prefix = Regex.Match(s, @"^(\d+\.\d+)");
        if (prefix.Success && double.TryParse(prefix.Groups[1].Value, NumberStyles.Float, inv, out var v)
            && v > 0)
            return v;
        return null;
    }

    /// <summary>
    /// The letter is matched case-insensitively; an unknown letter is returned unchanged for use in
    /// the message.
    /// </summary>
    private static string ContainerName(string letter) => letter.ToUpperInvariant() switch
    {
        "F" => "Flat (1.85:1)",
        "S" => "Scope (2.39:1)",
        "C" => "Full container (1.90:1)",
        _ => letter,
    };

    private static IsdcfCorrelation CorrelateField(IsdcfField f, string pictureFormat, string audioFormat,
        string? timedTextSummary, string packageType, string contentTitle, string contentKind,
        string? issueDate, int pictureStoredWidth, string cplIssuer, bool audioLayoutDeclared,
        out string detail)
    {
        // The first switch covers name-specific cases, and its default falls through to the second
        // switch. Branches that return without assigning detail hand back null as the detail.
        detail = null!;
        switch (f.Name)
        {
            case "ProjectorAspectRatio":
            {
                var ratio = f.Subfields.GetValueOrDefault("AspectRatio", "");
                var imageRatio = f.Subfields.GetValueOrDefault("ImageAspectRatio", "");
                bool flat = string.Equals(ratio, "F", StringComparison.OrdinalIgnoreCase);
                bool scope = string.Equals(ratio, "S", StringComparison.OrdinalIgnoreCase);
                bool full = string.Equals(ratio, "C", StringComparison.OrdinalIgnoreCase);
                // No container letter → nothing to compare the active picture with.
                if (!flat && !scope && !full)
                    return IsdcfCorrelation.NotApplicable;

                // Container letter to nominal ratio: F gives 1.85, S gives 2.39, and C gives 1.90.
                double active = flat ? 1.85 : scope ? 2.39
                    : 1.9;
                string container = ContainerName(ratio);
                bool hasImageCode = !string.IsNullOrEmpty(imageRatio);
                // A dot is inserted after the first digit, so "178" becomes "1.78". The length
                // check keeps a one-character code from indexing past its end.
                string imageLabel = hasImageCode && imageRatio.Length >= 2
                    ? imageRatio[0] + "." + imageRatio[1..] : string.Empty;
                // The container ratio in the same three-digit form as the image code: 1.85 gives
                // "185", 2.39 gives "239", 1.9 gives "190". Example: F-178 compares "178" with
                // "185", so mismatch is true.
                int num = (int)Math.Round(active * 100);
                string numeric = num.ToString(CultureInfo.InvariantCulture);
                bool mismatch = hasImageCode && imageRatio != numeric;
                // Flat with a 1.66 or 1.78 active picture.
                bool flat185 = flat && (imageRatio == "178" || imageRatio == "166");
                string container185 = flat185
                    ? $" Note: some guidance labels a {imageLabel} picture in the full container as C-{imageRatio} rather than F-{imageRatio}."
                    : string.Empty;
                string imageNote = mismatch
                    ? " The name also says the active picture inside is " + imageLabel
                      + ":1; that is not checked yet (it needs the CPL's "
                      + "active-area metadata or a look at the picture)."
                    : string.Empty;
                // With no readable frame, the flat 1.66/1.78 case still reports Inferred so that
                // its note is surfaced; every other case reports NotApplicable.
                var frame = AspectOf(pictureFormat);
                if (frame == null)
                {
                    detail = $"The composition has no readable screen aspect ratio ("
                        + $"'{(string.IsNullOrEmpty(pictureFormat) ? "none" : pictureFormat)}'), so the {container} container in the name was not checked.{imageNote}{container185}";
                    return flat185 ? IsdcfCorrelation.Inferred : IsdcfCorrelation.NotApplicable;
                }
                // The tolerance is 0.02. Example: "2.40" against scope 2.39 differs by 0.01 and
                // passes, while "1.90" against flat 1.85 differs by 0.05 and is a Mismatch.
                if (Math.Abs(frame.Value - active) > 0.02)
                {
                    detail = $"The name asks for a {container} container, but the composition is "
                        + $"{pictureFormat}.{imageNote}{container185}";
                    return IsdcfCorrelation.Mismatch;
                }
                // The container matches, but an unchecked active-picture code or the flat note
                // keeps this at Inferred instead of Verified.
                if (mismatch || flat185)
                {
                    detail = $"The composition's screen aspect ratio is {pictureFormat}, a "
                        + $"{container} container, as the name says.{imageNote}{container185}";
                    return IsdcfCorrelation.Inferred;
                }
                detail = $"The composition's screen aspect ratio is {pictureFormat}, a "
                    + $"{container} container, as the name says.";
                return IsdcfCorrelation.Verified;
            }

            case "Language":
            {
                // Only the subtitle and caption parts are compared with the CPL's
                // timed text; the audio language is not checked.
                var langs = new List<string>();
                // Up to three subtitle codes are gathered; XX means no subtitles and is left out,
                // so langs is empty both for XX and for no subtitle subfields at all.
                foreach (var key in new[] { "SubtitleLanguage", "SubtitleLanguage2", "SubtitleLanguage3" })
                {
                    if (f.Subfields.TryGetValue(key, out var lang) && !string.IsNullOrEmpty(lang)
                        && !lang.Equals("XX", StringComparison.OrdinalIgnoreCase))
                        langs.Add(lang);
                }
                // Empty codes were already dropped, so c[0] is safe. A leading capital marks
                // subtitles rendered by the projector, and a leading lower-case letter marks
                // burned-in ones, as the messages below describe. A code starting with a
                // non-letter lands in neither list.
                var subs = langs.Where(c => char.IsUpper(c[0])).ToList();
                var caps = langs.Where(c => char.IsLower(c[0])).ToList();
                var caption = f.Subfields.GetValueOrDefault("Caption", "");

                // A blank summary means the timed text was not read, which differs from the
                // literal "None" entry that is filtered out below.
                if (string.IsNullOrWhiteSpace(timedTextSummary))
                {
                    detail = "The CPL's timed text was not read, so the subtitle part of "
                        + "the name was not checked. The audio language is not checked.";
                    return IsdcfCorrelation.Inferred;
                }

                // Example: "CC (eng), Subs (fra)" yields two tracks; "None" alone yields an empty
                // list, which cplTracks renders as "no timed text".
                var tracks = timedTextSummary
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(p => !p.Equals("None", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                bool cplHasCaptions = tracks.Any(p => p.StartsWith("CC (", StringComparison.Ordinal));
                bool cplHasOpenCaptions = tracks.Any(p => p.StartsWith("OC (", StringComparison.Ordinal));
                // Every track that is neither CC nor OC counts as a subtitle track, including
                // "Subs (...)" entries.
                bool cplHasSubs = tracks.Any(p =>
                    !p.StartsWith("CC (", StringComparison.Ordinal)
                    && !p.StartsWith("OC (", StringComparison.Ordinal));
                string cplTracks = tracks.Count == 0 ? "no timed text" : string.Join(", ", tracks);

                // CCAP is closed captions; OCAP and OPNCAP are open captions.
                if (caption == "CCAP" && !cplHasCaptions)
                {
                    detail = "The name says closed captions (CCAP), but the CPL has no closed-caption "
                        + $"track ({cplTracks}).";
                    return IsdcfCorrelation.Mismatch;
                }
                // Open captions are satisfied by either an open-caption track or a subtitle track.
                if ((caption == "OCAP" || caption == "OPNCAP")
                    && !cplHasOpenCaptions && !cplHasSubs)
                {
                    detail = $"The name says open captions ({caption}), but the CPL has no open-caption or "
                        + $"subtitle track ({cplTracks}).";
                    return IsdcfCorrelation.Mismatch;
                }

                // The per-kind language lists are built with IsdcfParser.TrackLang and feed
                // captionLangs below.
                var cplCcLangs = tracks
                    .Where(p => p.StartsWith("CC (", StringComparison.Ordinal))
                    .Select(IsdcfParser.TrackLang).ToList();
                var cplOcLangs = tracks
                    .Where(p => p.StartsWith("OC (", StringComparison.Ordinal))
                    .Select(IsdcfParser.TrackLang).ToList();
                // CCAP compares against the closed-caption languages, and OCAP/OPNCAP against the
                // open-caption plus Subs languages; with no caption code the list is empty.
                List<string> captionLangs;
                if (caption == "CCAP")
                    captionLangs = cplCcLangs;
                else if (caption == "OCAP" || caption == "OPNCAP")
                    captionLangs = cplOcLangs.Concat(
                        tracks.Where(p => p.StartsWith("Subs (", StringComparison.Ordinal))
                            .Select(IsdcfParser.TrackLang)).ToList();
                else
                    captionLangs = new List<string>();

                // When the CPL has any subtitle or open-caption track, the projector subtitle
                // codes count as accounted for without comparing languages. Otherwise each one
                // must match a caption language. Example: name "FR" with CCAP and only "CC (eng)"
                // in the CPL leaves FR unaccounted, which is a Mismatch.
                var unaccounted = cplHasSubs || cplHasOpenCaptions
                    ? new List<string>()
                    : subs.Where(c => !captionLangs.Any(l => IsdcfParser.LanguageMatches(c, l))).ToList();
                if (unaccounted.Count > 0)
                {
                    detail = (caption.Length > 0
                            ? $"The name says subtitles rendered by the projector ({string.Join(", ", unaccounted)}), but the CPL has no subtitle track, and its captions are not in that language ({cplTracks})."
                            : $"The name says subtitles rendered by the projector ({string.Join(", ", unaccounted)}), but the CPL has no subtitle track ({cplTracks}).");
                    return IsdcfCorrelation.Mismatch;
                }

                if (caption.Length == 0)
                {
                    // No caption code in the name: a name without any subtitle language
                    // must not meet subtitle or caption tracks in the CPL.
                    if (langs.Count == 0 && cplHasSubs)
                    {
                        detail = "The name says no subtitles (XX), but the CPL has "
                            + cplTracks + ".";
                        return IsdcfCorrelation.Mismatch;
                    }
                    if (langs.Count == 0 && (cplHasCaptions || cplHasOpenCaptions))
                    {
                        // When the CPL has both kinds, the suggestion names CCAP.
                        var captionKind = cplHasCaptions ? "CCAP" : "OCAP";
                        detail = $"The CPL carries captions the name does not mention ({cplTracks}); "
                            + $"add -{captionKind} to the end of the Language field."
                            + " The audio language is not checked.";
                        return IsdcfCorrelation.Inferred;
                    }
                }

                // The only subtitles are burned-in codes and there is no caption code. Metadata
                // cannot verify these, so the result is Inferred even when the CPL also carries
                // timed text.
                if (subs.Count == 0 && caps.Count > 0 && caption.Length == 0)
                {
                    detail = "Subtitles are declared burned into the picture (" + string.Join(", ", caps)
                        + "), which metadata cannot check."
                        + (cplHasSubs ? " The CPL also has " + cplTracks + "." : string.Empty)
                        + " The audio language is not checked.";
                    return IsdcfCorrelation.Inferred;
                }
                var burnedNote = caps.Count > 0
                    ? " The burned-in subtitles (" + string.Join(", ", caps) + ") are not checked."
                    : string.Empty;
                // Reached when no mismatch or inferred rule fired. Burned-in codes are mentioned
                // but do not lower the result below Verified.
                detail = $"Timed text: the CPL has {cplTracks}, as the name says." + burnedNote + " The audio language is not checked.";
                return IsdcfCorrelation.Verified;
            }

            case "Resolution":
            {
                // The default width of 0, or any non-positive width, means the picture file was
                // not read.
                if (pictureStoredWidth <= 0)
                {
                    detail = "The picture file could not be read, so the resolution in the "
                        + "name was not checked.";
                    return IsdcfCorrelation.Inferred;
                }
                var resolution = f.Subfields.GetValueOrDefault("Resolution", "");
                // The threshold is 2048 pixels. Example: 1998 and 2048 count as 2K, and 4096
                // counts as 4K.
                if (resolution == "2K")
                {
                    if (pictureStoredWidth <= 2048)
                    {
                        detail = $"The picture is {pictureStoredWidth} pixels wide — 2K (up to "
                            + "2048), as the name says.";
                        return IsdcfCorrelation.Verified;
                    }
                    detail = $"The picture is {pictureStoredWidth} pixels wide, which is 4K "
                        + "(wider than 2048), but the name says 2K.";
                    return IsdcfCorrelation.Mismatch;
                }
                if (resolution == "4K")
                {
                    if (pictureStoredWidth > 2048)
                    {
                        detail = $"The picture is {pictureStoredWidth} pixels wide — 4K (wider "
                            + "than 2048), as the name says.";
                        return IsdcfCorrelation.Verified;
                    }
                    detail = $"The picture is {pictureStoredWidth} pixels wide, which is 2K "
                        + "(2048 or less), but the name says 4K.";
                    return IsdcfCorrelation.Mismatch;
                }
                // Any other resolution code is not compared.
                return IsdcfCorrelation.Inferred;
            }

            case "AudioType":
            {
                // A missing or empty Channels subfield reports Inferred without looking at the
                // sound track.
                if (!f.Subfields.TryGetValue("Channels", out var chan) || string.IsNullOrEmpty(chan))
                {
                    detail = "No channel layout in the name (immersive-only); the immersive "
                        + "and accessibility codes are not checked against the package yet.";
                    return IsdcfCorrelation.Inferred;
                }
                // An empty format, or one starting with the "Sound (channels unknown" prefix,
                // means the channel count is unknown.
                if (string.IsNullOrEmpty(audioFormat) || audioFormat.StartsWith("Sound (channels unknown",
                        StringComparison.OrdinalIgnoreCase))
                {
                    detail = $"The CPL does not say how many sound channels there are, so '{chan}' "
                        + "cannot be checked.";
                    return IsdcfCorrelation.Inferred;
                }
                // Two-character codes map to layout labels, for example "51" to "5.1". An unknown
                // code gives an empty label, which is handled just below.
                var wantedChannels = chan switch
                {
                    "10" => "Mono", "20" => "Stereo", "21" => "2.1",
                    "51" => "5.1", "71" => "7.1",
                    "MOS" => "MOS",
                    _ => string.Empty,
                };
                if (wantedChannels.Length == 0)
                {
                    detail = $"The sound track is {audioFormat}; '{chan}' is not a channel "
                        + "code this check knows.";
                    return IsdcfCorrelation.Inferred;
                }
                // This is a case-insensitive substring test, so any format text containing the
                // label, such as "7.1" for code 71, is Verified.
                if (audioFormat.Contains(wantedChannels, StringComparison.OrdinalIgnoreCase))
                {
                    detail = "The sound track is " + audioFormat + ", as the name says.";
                    return IsdcfCorrelation.Verified;
                }
                // Eight channels fit both 7.1 and 5.1 with HI and VI tracks.
                if (System.Text.RegularExpressions.Regex.IsMatch(audioFormat, @"\(8 ch\b") && chan is "51" or "71")
                {
                    detail = "The CPL gives only a channel count (8), which fits both 7.1 and 5.1 with "
                        + $"HI and VI tracks, so '{chan}' cannot be confirmed.";
                    return IsdcfCorrelation.Inferred;
                }
                // A format that begins with a bare count such as "6 ch" names no layout. MOS is
                // excluded so that it reaches the final Mismatch.
                var countOnly = System.Text.RegularExpressions.Regex.Match(audioFormat, @"^(\d+) ch\b");
                if (countOnly.Success && chan != "MOS")
                {
                    detail = $"The CPL gives only a channel count ({countOnly.Groups[1].Value}), "
                        + $"which does not identify a layout, so '{chan}' cannot be confirmed.";
                    return IsdcfCorrelation.Inferred;
                }
                // Without a declared layout, a track with at least as many channels as the
                // named layout needs can neither confirm nor refute it.
                if (!audioLayoutDeclared)
                {
                    // Minimum channel counts: 10 needs 1, 20 needs 2, 21 needs 3, 51 needs 6, and
                    // 71 needs 8. MOS gives 0 and skips this test. Example: 51 with "(6 ch" gives
                    // 6 ≥ 6, so Inferred; 51 with "(2 ch" falls to Mismatch.
                    var needed = chan switch
                    {
                        "10" => 1, "20" => 2, "21" => 3,
                        "51" => 6, "71" => 8,
                        _ => 0,
                    };
                    var m = System.Text.RegularExpressions.Regex.Match(audioFormat, @"\((\d+) ch\b");
                    if (needed > 0 && m.Success && int.TryParse(m.Groups[1].Value, out var available)
                        && available >= needed)
                    {
                        detail = $"The CPL gives only a channel count ({available}) and does not declare a layout; a {available}-channel track can carry a {wantedChannels} mix, so '{chan}' can be neither confirmed nor refuted.";
                        return IsdcfCorrelation.Inferred;
                    }
                }
                // Every remaining case, including a declared layout that differs from the name, is
                // a Mismatch.
                detail = $"The sound track is {audioFormat}, but the name says {wantedChannels}.";
                return IsdcfCorrelation.Mismatch;
            }

            case "Standard":
            {
                // The standard in the name must match the CPL schema.
                if (!f.Subfields.TryGetValue("Schema", out var schema) || string.IsNullOrEmpty(schema))
                    return IsdcfCorrelation.NotApplicable;
                var wanted = schema switch
                {
                    "IOP" => "Interop",
                    "SMPTE" => "SMPTE",
                    _ => string.Empty,
                };
                // Any schema code other than IOP or SMPTE is also NotApplicable with a null
                // detail.
                if (string.IsNullOrEmpty(wanted))
                    return IsdcfCorrelation.NotApplicable;
                if (string.IsNullOrEmpty(packageType) || packageType.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
                {
                    detail = "The CPL's XML schema was not recognized, so the standard in the "
                        + "name was not checked.";
                    return IsdcfCorrelation.Inferred;
                }
                // A packageType of "IOP" is accepted for Interop as well as "Interop"; the
                // comparison ignores case.
                if (packageType.Equals(wanted, StringComparison.OrdinalIgnoreCase)
                    || (wanted == "Interop" && packageType.Equals("IOP", StringComparison.OrdinalIgnoreCase)))
                {
                    detail = $"The CPL uses the {wanted} schema, as the name says.";
                    return IsdcfCorrelation.Verified;
                }
                detail = $"The CPL uses the {packageType} schema, but the name says {wanted}.";
                return IsdcfCorrelation.Mismatch;
            }

            case "Facility":
            {
                if (string.IsNullOrWhiteSpace(cplIssuer))
                {
                    detail = $"The CPL has no Issuer, so there is nothing to compare the facility code "
                        + $"'{f.Value}' with.";
                    return IsdcfCorrelation.Inferred;
                }
                // Checks run from strictest to loosest: exact match, then the code as a token
                // inside the issuer, then the issuer as a token inside the code. Example: issuer
                // "ACME Films Ltd" and code "ACME" pass the second test.
                if (cplIssuer.Equals(f.Value, StringComparison.OrdinalIgnoreCase))
                {
                    detail = $"The CPL issuer '{cplIssuer}' matches the facility code '{f.Value}'.";
                    return IsdcfCorrelation.Verified;
                }
                if (ContainsToken(cplIssuer, f.Value))
                {
                    detail = $"The CPL issuer '{cplIssuer}' contains the facility code '{f.Value}'.";
                    return IsdcfCorrelation.Verified;
                }
                if (ContainsToken(f.Value, cplIssuer))
                {
                    detail = $"The facility code '{f.Value}' contains the CPL issuer '{cplIssuer}'.";
                    return IsdcfCorrelation.Verified;
                }
                // No token relation: the issuer string is free-form and need not use the
                // facility code, so this neither confirms nor contradicts it.
                if (f.AssignedViaSkip)
                {
                    detail = $"The CPL issuer is '{cplIssuer}'. Some fields are missing from the name, so "
                        + $"'{f.Value}' may be the studio rather than the facility: with fields omitted, "
                        + "which is which rests on position alone.";
                    return IsdcfCorrelation.Inferred;
                }
                detail = $"The CPL issuer is '{cplIssuer}'. The issuer is free-form text and need not use "
                    + $"the facility code, so this neither confirms nor contradicts '{f.Value}'.";
                return IsdcfCorrelation.Inferred;
            }

            case "Studio":
                detail = "Not checked: the studio code is compared with nothing yet. (SMPTE packages may carry a Distributor element in the CPL metadata.)";
                // The studio is always NotApplicable; the flag only adds the note that it may be
                // the facility code.
                if (f.AssignedViaSkip)
                    detail += " Some fields are missing from the name, so this code may be the "
                        + "facility rather than the studio (both use the same short-code form).";
                return IsdcfCorrelation.NotApplicable;

            case "FilmTitle":
                detail = "The film title is descriptive and is not checked.";
                return IsdcfCorrelation.NotApplicable;

            case "TerritoryRating":
                // Always Inferred, whatever the name says.
                detail = "Not checked yet: the CPL's release territory and rating list are not compared with the name.";
                return IsdcfCorrelation.Inferred;

            case "Date":
            {
                // The value must be eight characters in YYYYMMDD form. A value of any other length
                // also lands here and reports the same no-issue-date text.
                if (string.IsNullOrEmpty(issueDate) || f.Value.Length != 8)
                {
                    detail = "The CPL has no issue date, so the creation date was not checked.";
                    return IsdcfCorrelation.Inferred;
                }
                // YYYYMMDD becomes YYYY-MM-DD, which is then compared as a prefix of the full CPL
                // timestamp.
                var expected = $"{f.Value[..4]}-{f.Value[4..6]}-{f.Value[6..8]}";
                // IssueDate is a full xs:dateTime (2026-05-12T12:49:12+00:00); the day comes first.
                if (issueDate.StartsWith(expected, StringComparison.OrdinalIgnoreCase))
                {
                    detail = $"The CPL issue date is {expected}, as the name says.";
                    return IsdcfCorrelation.Verified;
                }
                // Show the CPL's day in the same YYYY-MM-DD form as the name's date.
                var cplDay = issueDate.Length >= 10 ? issueDate[..10] : issueDate;
                detail = $"The CPL was issued on {cplDay}, but the name says {expected}. "
                    + "This is normal for a re-issued CPL; check that this is the expected version.";
                return IsdcfCorrelation.Mismatch;
            }

            default:
                break;
        }

        // ContentType compares its Type subfield with the CPL's ContentKind.
        switch (f.Name)
        {
            // Reached only for names the first switch left to its default.
            case "ContentType":
            {
                // A missing Type subfield returns Inferred with a null detail.
                if (!f.Subfields.TryGetValue("Type", out var type) || string.IsNullOrEmpty(type))
                    return IsdcfCorrelation.Inferred;

                if (string.IsNullOrEmpty(contentKind) || contentKind.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
                {
                    detail = $"The CPL has no content kind, so '{type}' was not checked.";
                    return IsdcfCorrelation.Inferred;
                }

                // Code → expected content kind, seeded from IsdcfRegistry.
                if (!ContentKindMap.TryGetValue(type, out var expectedKind))
                {
                    detail = $"The CPL content kind is '{contentKind}'; '{type}' has no standard "
                        + "content kind to compare with.";
                    return IsdcfCorrelation.Inferred;
                }

                if (contentKind.Equals(expectedKind, StringComparison.OrdinalIgnoreCase))
                {
                    detail = $"The CPL says this is a '{contentKind}', as the name ({type}) says.";
                    return IsdcfCorrelation.Verified;
                }

                detail = $"The CPL says this is a '{contentKind}', but the name says {type} ('{expectedKind}').";
                return IsdcfCorrelation.Mismatch;
            }

            case "PackageType":
                // Always Inferred; OV and VF are not distinguished.
                detail = "Not checked yet: whether this is an OV or a VF is not worked out from the package contents.";
                return IsdcfCorrelation.Inferred;

            default:
                // Any other field name is NotApplicable with a null detail.
                return IsdcfCorrelation.NotApplicable;
        }
    }
}

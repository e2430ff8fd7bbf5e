/*
 * Splits a composition title on underscores and walks the tokens against the convention's field
 * order, filling one slot per token. Parse first tries each token as the current field with
 * lenient reading. When that fails, it looks for a later field that reads the token strictly,
 * jumps there, and leaves the fields it skipped to be marked missing; otherwise it records the
 * token as an unrecognised value for the current field and moves on. Read holds the rules for each
 * field, built on the static patterns and on registry lookups through Lookup, which treats an
 * unreadable registry as an unknown code. The result carries every field in order, the errors, and
 * the advisories gathered from fields and from the title.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SelreRa.Core.DCP;

/// <summary>
/// Reads a composition title under the ISDCF Digital Cinema Naming Convention: twelve fields
/// joined by underscores, in <see cref="IsdcfNameSegments.FieldOrder"/>. Names that leave fields
/// out are read by recognising each value, so a value is placed in its own field and the fields
/// it skipped are marked missing.
/// </summary>
public static class IsdcfParser
{
    /// <summary>
    /// Copied once into an array so Parse can index fields by slot; Parse treats index 0 as the
    /// title and gives the last two indices special handling when it fills blanks.
    /// </summary>
    private static readonly string[] Order = [.. IsdcfNameSegments.FieldOrder];

    /// <summary>
    /// Three letters give the type, an optional version of one to three characters follows the
    /// first dash, and any further dashed modifiers are captured together in group 3: 'FTR-2-Temp'
    /// gives FTR, 2 and '-Temp'.
    /// </summary>
    private static readonly Regex ContentTypeRx = new(@"^([A-Za-z]{3})(?:-([0-9A-Za-z]{1,3}))?((?:-[0-9A-Za-z]+)*)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Read prints the picture digits with a point after the first digit, so 'F-185' reads 'Flat,
    /// picture 1.85:1'.
    /// </summary>
    private static readonly Regex AspectRx = new(@"^([FSC])(?:-(\d{2,3}))?$", RegexOptions.CultureInvariant);
    private static readonly Regex LanguageRx = new(@"^([A-Za-z]{2,4})((?:-[A-Za-z]{2,4})*)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The territory must be two or three capitals; whatever follows, '+' included, becomes the
    /// rating once its first dash is trimmed, so 'US-PG13' gives US rated PG13.
    /// </summary>
    private static readonly Regex TerritoryRx = new(@"^([A-Z]{2,3})((?:-[0-9A-Za-z+]+)*)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A token must open with a channel code or an immersive name; any dashed parts after it are
    /// allowed here and sorted in Read.
    /// </summary>
    private static readonly Regex AudioRx = new(@"^(10|20|21|51|61|71|MOS|IAB|ATMOS|AURO|DTSX)((?:-[0-9A-Za-z]+)*)$", RegexOptions.CultureInvariant);
    private static readonly Regex ResolutionRx = new(@"^(2K|4K)(?:-(3D))?$", RegexOptions.CultureInvariant);
    private static readonly Regex DateRx = new(@"^\d{8}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Two to four alphanumerics also fits values such as 'IOP', 'OV' or 'VF', so Read tests the
    /// other patterns first before taking a token as a studio or facility.
    /// </summary>
    private static readonly Regex CodeRx = new(@"^[0-9A-Za-z]{2,4}$", RegexOptions.CultureInvariant);
    private static readonly Regex StandardRx = new(@"^(SMPTE|IOP)(?:-(3D))?$", RegexOptions.CultureInvariant);
    private static readonly Regex PackageRx = new(@"^(OV|VF)(?:-(\d+))?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Compared after upper-casing, so caption markers are recognised in any case.
    /// </summary>
    private static readonly HashSet<string> Captions = new(StringComparer.Ordinal) { "CCAP", "OCAP", "OPNCAP" };
    /// <summary>
    /// Only the first of these codes in a token becomes Channels; any later one falls into the
    /// extras.
    /// </summary>
    private static readonly HashSet<string> ChannelCodes = new(StringComparer.Ordinal) { "10", "20", "21", "51", "61", "71", "MOS" };

    /// <summary>The field's name as people read it: "ProjectorAspectRatio" reads "Projector aspect ratio".</summary>
    public static string FriendlyFieldName(string name) => name switch
    {
        "TerritoryRating" => "Territory and rating",
        null or "" => "",
        _ => char.ToUpperInvariant(name[0]) + Regex.Replace(name[1..], "([A-Z])", m => " " + m.Value.ToLowerInvariant()),
    };

    /// <summary>The language of a timed-text summary entry: "CC (en)" gives "en".</summary>
    public static string TrackLang(string track)
    {
        // When there are no brackets, or the last ')' comes before the first '(', the whole
        // trimmed entry is returned; 'CC (en)' has open 3 and close 6, which gives 'en'.
        int open = track.IndexOf('('), close = track.LastIndexOf(')');
        return open >= 0 && close > open ? track[(open + 1)..close].Trim() : track.Trim();
    }

    /// <summary>
    /// Whether a language code of the name and a track's language are the same language: the
    /// primary subtag compared without case, through the registry's RFC 5646 tags when it knows the code.
    /// </summary>
    public static bool LanguageMatches(string nameCode, string trackLang)
    {
        // Keeps what comes before the first dash or underscore, lower-cased, so 'en-US' and
        // 'EN_gb' both reduce to 'en'.
        static string Primary(string s) => s.Split('-', '_')[0].Trim().ToLowerInvariant();
        var a = Primary(nameCode);
        var b = Primary(trackLang);
        // An empty side never matches, not even another empty side.
        if (a.Length == 0 || b.Length == 0) return false;
        if (a == b) return true;
        // The registry entry for the whole name code supplies a metadata tag whose primary subtag
        // is compared instead: a tag of 'fr-FR' matches a track 'fr'. An unknown code or an
        // unreadable registry gives false.
        var tag = Lookup(() => IsdcfRegistry.Languages, nameCode)?.MetadataTag;
        return !string.IsNullOrEmpty(tag) && Primary(tag) == b;
    }

    /// <summary>
    /// A null title reads as empty. The errors list collects only tokens that no field accepted,
    /// while an empty title is reported on its own field.
    /// </summary>
    public static IsdcfFields Parse(string title)
    {
        var errors = new List<string>();
        var advisories = new List<IsdcfAdvisory>();
        var fields = new IsdcfField?[Order.Length];
        // Only the first token is taken as the title; everything after the first underscore is
        // read as field values.
        var tokens = (title ?? "").Trim().Split('_');

        // The title takes the first token whatever it holds; only emptiness is flagged here, and
        // spaces are flagged later as an advisory.
        fields[0] = new IsdcfField("FilmTitle", tokens[0], tokens[0], null,
            Error: tokens[0].Length == 0 ? "The film title is empty." : null);
        int slot = 1;
        for (int t = 1; t < tokens.Length; t++)
        {
            var token = tokens[t];
            // Tokens past the last field are not errors: each becomes an advisory and the loop
            // goes on, so the result keeps one entry per field.
            if (slot >= Order.Length)
            {
                advisories.Add(new IsdcfAdvisory("PackageType", $"'{token}' follows the last field of the convention."));
                continue;
            }
            // Lenient reading comes first, so a value that fits only by pattern, such as an
            // unlisted studio code, still lands in its expected slot.
            if (Read(Order[slot], token, strict: false) is { } here)
            {
                fields[slot++] = here;
                continue;
            }
            // Finds the nearest later field that accepts the token strictly. For 'Film_FTR_XX_…',
            // 'XX' fails as an aspect ratio at slot 2 but reads strictly as Language at slot 3, so
            // slot 3 is filled and slot 2 stays empty.
            int ahead = -1;
            for (int k = slot + 1; k < Order.Length && ahead < 0; k++)
                if (Read(Order[k], token, strict: true) is not null) ahead = k;
            if (ahead > 0)
            {
                // Read again to get the field, tagged as placed by skipping; the slots jumped over
                // stay null and become Missing below.
                fields[ahead] = Read(Order[ahead], token, strict: true)! with { AssignedViaSkip = true };
                slot = ahead + 1;
                continue;
            }
            // Neither reading worked, so the token is kept as this slot's raw value with an error,
            // and the cursor advances one slot so later tokens are still tried in order.
            var error = $"'{token}' is not a {FriendlyFieldName(Order[slot]).ToLowerInvariant()} code.";
            errors.Add(FriendlyFieldName(Order[slot]) + ": " + error);
            fields[slot] = new IsdcfField(Order[slot], token, "", null, IsdcfCorrelation.Unrecognized, Error: error);
            slot++;
        }

        // When the second-to-last field was filled by any token, even an unrecognised one, an
        // empty last field is shown as an Original Version left blank instead of as missing.
        bool throughStandard = fields[Order.Length - 2] is { IsMissing: false };
        var all = new List<IsdcfField>(Order.Length);
        for (int i = 0; i < Order.Length; i++)
        {
            if (fields[i] is { } f) { all.Add(f); continue; }
            all.Add(i == Order.Length - 1 && throughStandard
                ? new IsdcfField(Order[i], "", "Original Version (left blank)", null, IsdcfCorrelation.NotApplicable, IsBlankOv: true)
                : new IsdcfField(Order[i], "", "", null, IsdcfCorrelation.Missing, IsMissing: true));
        }

        // Field advisories follow any overflow advisories from the loop, and the title's space
        // advisory comes last.
        foreach (var f in all.Where(f => f.HasAdvisory))
            advisories.Add(new IsdcfAdvisory(f.Name, f.Advisory!));
        if (all[0].Value.Contains(' '))
            advisories.Add(new IsdcfAdvisory("FilmTitle", "The film title contains spaces; the convention joins words without them."));

        // Advisories are null instead of an empty list when there are none.
        return new IsdcfFields(errors.Count == 0, all, errors, advisories.Count > 0 ? advisories : null);
    }

    /// <summary>
    /// The token read as this field, or null when it is not one. Strict reading (used to skip
    /// ahead) only accepts values that cannot be mistaken for another field.
    /// </summary>
    private static IsdcfField? Read(string field, string token, bool strict)
    {
        Match m;
        switch (field)
        {
            case "ContentType":
                m = ContentTypeRx.Match(token);
                if (!m.Success) return null;
                var type = m.Groups[1].Value.ToUpperInvariant();
                // The registry is looked up with the upper-cased type. Lenient reading still
                // accepts an unlisted type with an advisory; strict reading rejects it.
                var known = Lookup(() => IsdcfRegistry.ContentTypes, type);
                if (known is null && strict) return null;
                var sub = new Dictionary<string, string> { ["Type"] = type };
                if (m.Groups[2].Success) sub["Version"] = m.Groups[2].Value;
                // Modifiers keep their inner dashes: '-Temp-RedBand' becomes 'Temp-RedBand'.
                if (m.Groups[3].Value.Length > 0) sub["Modifiers"] = m.Groups[3].Value.TrimStart('-');
                return new IsdcfField(field, token,
                    (known?.Name is { Length: > 0 } n ? n : type) + (m.Groups[2].Success ? ", version " + m.Groups[2].Value : ""), sub,
                    Advisory: known is null ? $"'{type}' is not a content type in the registry." : null);

            case "ProjectorAspectRatio":
                m = AspectRx.Match(token);
                if (!m.Success) return null;
                var ar = new Dictionary<string, string> { ["AspectRatio"] = m.Groups[1].Value };
                if (m.Groups[2].Success) ar["ImageAspectRatio"] = m.Groups[2].Value;
                // The pattern allows only F, S or C, so anything but F or S here is C.
                var container = m.Groups[1].Value switch { "F" => "Flat", "S" => "Scope", _ => "Full container" };
                return new IsdcfField(field, token,
                    container + (m.Groups[2].Success ? ", picture " + m.Groups[2].Value[0] + "." + m.Groups[2].Value[1..] + ":1" : ""), ar);

            case "Language":
                m = LanguageRx.Match(token);
                if (!m.Success) return null;
                var parts = token.Split('-');
                // Strict reading accepts only a registry language or the placeholders XX and UND
                // as the audio part.
                if (strict && Lookup(() => IsdcfRegistry.Languages, parts[0]) is null && parts[0] is not ("XX" or "UND")) return null;
                var lang = new Dictionary<string, string> { ["AudioLanguage"] = parts[0] };
                int s = 0;
                // Caption markers go to Caption wherever they sit; every other part is a subtitle
                // language, numbered from the second one on: 'EN-FR-de' gives SubtitleLanguage FR
                // and SubtitleLanguage2 de.
                foreach (var p in parts.Skip(1))
                {
                    if (Captions.Contains(p.ToUpperInvariant())) { lang["Caption"] = p.ToUpperInvariant(); continue; }
                    lang[s++ == 0 ? "SubtitleLanguage" : "SubtitleLanguage" + s] = p;
                }
                return new IsdcfField(field, token, LanguageMeaning(lang), lang);

            case "TerritoryRating":
                m = TerritoryRx.Match(token);
                if (!m.Success) return null;
                var territory = Lookup(() => IsdcfRegistry.Territories, m.Groups[1].Value);
                // Lenient reading lets UK, INT and OV through even when the registry lacks them;
                // strict reading needs a registry entry.
                if (territory is null && (strict || m.Groups[1].Value is not ("UK" or "INT" or "OV"))) return null;
                var tr = new Dictionary<string, string> { ["Territory"] = m.Groups[1].Value };
                if (m.Groups[2].Value.Length > 0) tr["Rating"] = m.Groups[2].Value.TrimStart('-');
                return new IsdcfField(field, token,
                    (territory?.Name is { Length: > 0 } tn ? tn : m.Groups[1].Value) + (tr.TryGetValue("Rating", out var r) ? ", rated " + r : ""), tr);

            case "AudioType":
                m = AudioRx.Match(token);
                if (!m.Success) return null;
                var au = new Dictionary<string, string>();
                var extras = new List<string>();
                foreach (var p in token.Split('-'))
                {
                    if (ChannelCodes.Contains(p) && !au.ContainsKey("Channels")) au["Channels"] = p;
                    else if (p is "IAB" or "ATMOS" or "AURO" or "DTSX") au["Immersive"] = p;
                    else extras.Add(p);
                }
                if (extras.Count > 0) au["Extras"] = string.Join("-", extras);
                // The meaning lists every dashed part through AudioWord, so '51-HI' reads '5.1,
                // hearing-impaired track'.
                return new IsdcfField(field, token, string.Join(", ", token.Split('-').Select(AudioWord)), au,
                    Advisory: au.GetValueOrDefault("Immersive") == "ATMOS" ? "ATMOS is deprecated in names; IAB is used instead." : null);

            case "Resolution":
                m = ResolutionRx.Match(token);
                if (!m.Success) return null;
                var res = new Dictionary<string, string> { ["Resolution"] = m.Groups[1].Value };
                if (m.Groups[2].Success) res["3D"] = "3D";
                return new IsdcfField(field, token, m.Groups[1].Value + (m.Groups[2].Success ? ", 3D" : ""), res);

            case "Studio":
            case "Facility":
                // Values that read as a date, a standard or a package type are refused here so the
                // looser code pattern does not swallow them.
                if (!CodeRx.IsMatch(token) || DateRx.IsMatch(token) || StandardRx.IsMatch(token) || PackageRx.IsMatch(token)) return null;
                var table = field == "Studio" ? Lookup(() => IsdcfRegistry.Studios, token) : Lookup(() => IsdcfRegistry.Facilities, token);
                if (table is null && strict) return null;
                return new IsdcfField(field, token, table?.Name ?? token, new Dictionary<string, string> { ["Code"] = token },
                    Advisory: table is { IsObsolete: true } ? $"'{token}' is an obsolete code." : null);

            case "Date":
                if (!DateRx.IsMatch(token)) return null;
                // An eight-digit value that is not a calendar date is still returned as the Date
                // field, with an error on the field, so strict skipping can land on it too.
                if (!DateTime.TryParseExact(token, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    return new IsdcfField(field, token, "", null, Error: $"'{token}' is not a real date.");
                // The meaning spells out day, month name and year in the invariant culture.
                return new IsdcfField(field, token, date.ToString("d MMMM yyyy", CultureInfo.InvariantCulture), null);

            case "Standard":
                m = StandardRx.Match(token);
                if (!m.Success) return null;
                var st = new Dictionary<string, string> { ["Schema"] = m.Groups[1].Value };
                if (m.Groups[2].Success) st["3D"] = "3D";
                return new IsdcfField(field, token, (m.Groups[1].Value == "IOP" ? "Interop" : "SMPTE") + (m.Groups[2].Success ? ", 3D" : ""), st);

            case "PackageType":
                m = PackageRx.Match(token);
                if (!m.Success) return null;
                var pt = new Dictionary<string, string> { ["Type"] = m.Groups[1].Value };
                if (m.Groups[2].Success) pt["Version"] = m.Groups[2].Value;
                return new IsdcfField(field, token,
                    (m.Groups[1].Value == "OV" ? "Original Version" : "Version File") + (m.Groups[2].Success ? " for version " + m.Groups[2].Value : ""), pt);
        }
        // Field names not handled above, the film title among them, never read; Parse fills the
        // title itself.
        return null;
    }

    private static string LanguageMeaning(Dictionary<string, string> lang)
    {
        // XX in any case reads 'none'; any other code reads as its registry name, or as itself
        // when the registry has no name.
        string Name(string code) => code.Equals("XX", StringComparison.OrdinalIgnoreCase) ? "none"
            : Lookup(() => IsdcfRegistry.Languages, code)?.Name is { Length: > 0 } n ? n : code;
        var text = "Audio: " + Name(lang["AudioLanguage"]);
        // A subtitle code starting with a lower-case letter is marked burned in, so 'fr' gets
        // '(burned in)' while 'FR' does not.
        var subs = lang.Where(kv => kv.Key.StartsWith("SubtitleLanguage", StringComparison.Ordinal))
            .Select(kv => Name(kv.Value) + (char.IsLower(kv.Value[0]) ? " (burned in)" : "")).ToList();
        if (subs.Count > 0) text += "; subtitles: " + string.Join(", ", subs);
        // Any marker other than CCAP, that is OCAP or OPNCAP, reads as open captions.
        if (lang.TryGetValue("Caption", out var c)) text += c == "CCAP" ? "; closed captions" : "; open captions";
        return text;
    }

    /// <summary>
    /// Codes not listed, such as ATMOS, AURO and DTSX, read as themselves.
    /// </summary>
    private static string AudioWord(string code) => code switch
    {
        "10" => "mono", "20" => "stereo", "21" => "stereo + sub", "51" => "5.1", "61" => "6.1", "71" => "7.1",
        "MOS" => "silent", "HI" => "hearing-impaired track", "VI" => "visually-impaired narration", "VIN" => "visually-impaired narration",
        "SL" => "sign language", "DBOX" => "motion data", "IAB" => "immersive audio (IAB)",
        _ => code,
    };

    /// <summary>A registry entry, or null when the code is not listed or the registry cannot be read.</summary>
    private static IsdcfRegistryEntry? Lookup(Func<IReadOnlyDictionary<string, IsdcfRegistryEntry>> table, string code)
    {
        // Only InvalidOperationException is absorbed; any other exception from the table reaches
        // the caller.
        try { return table().TryGetValue(code, out var e) ? e : null; }
        catch (InvalidOperationException) { return null; }
    }
}

using System.Globalization;

namespace SelreRa.Core.DCP;

/// <summary>
/// The strip under a row of the "Recently loaded" list: the identity the standard builds
/// into the name of a package (film title, type of content, language, audio type,
/// resolution, standard, date), an optional tag, and where the directory sits — its
/// parent's name.
/// </summary>
public sealed record RecentPackageSummary(
    string Title, string? TypeCode, string? Facts, string? Tag, string? Place)
{
    private const string Dot = " · ";

    /// <summary>
    /// The part of the folder name before a double underscore is the identity, parsed by the
    /// standard's own parser; what follows is a tag, with underscores read as spaces.
    /// </summary>
    public static RecentPackageSummary From(string path)
    {
        var trimmed = (path ?? "").TrimEnd('/', '\\');
        var leaf = System.IO.Path.GetFileName(trimmed);
        // A root-like path has no file name, so the trimmed path itself is shown.
        if (string.IsNullOrEmpty(leaf)) leaf = trimmed;
        var parent = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(trimmed) ?? "") ?? "";
        // When the parent has no name of its own, such as a drive root, the full directory is
        // shown as the place.
        var place = parent.Length > 0 ? parent : (System.IO.Path.GetDirectoryName(trimmed) ?? "");
        var identity = leaf;
        var tag = "";
        int at = leaf.IndexOf("__", StringComparison.Ordinal);
        // A leading double underscore (at 0) is not a tag split; the whole leaf stays the
        // identity.
        if (at > 0)
        {
            identity = leaf[..at];
            tag = leaf[(at + 2)..].Replace('_', ' ').Trim();
        }

        // A name that is not a package's still gets its place.
        IsdcfFields? f = null;
        // Any parse failure leaves f null and falls through to the plain-name summary.
        try { f = IsdcfParser.Parse(identity); } catch { }
        string? F(string n) => f?.AllFields.FirstOrDefault(
            x => x.Name == n && !x.IsMissing && !string.IsNullOrWhiteSpace(x.Value))?.Value;

        var title = F("FilmTitle");
        // A name without an underscore is not treated as a package even if the parser returned a
        // title.
        if (f is null || string.IsNullOrWhiteSpace(title) || identity.IndexOf('_') < 0)
            return new(leaf, null, place, null, place);

        // Only the content type's code, without its suffixes.
        var type = F("ContentType")?.Split('-')[0].ToUpperInvariant();

        var facts = new List<string>();
        var language = F("Language");
        if (language is not null) facts.Add(language);
        var audio = F("AudioType");
        if (audio is not null) facts.Add(Audio(audio));
        var resolution = F("Resolution");
        if (resolution is not null) facts.Add(resolution);
        var standard = string.Join(" ", new[] { F("Standard"), F("PackageType") }
            .Where(s => !string.IsNullOrEmpty(s)));
        if (standard.Length > 0) facts.Add(standard);
        var date = F("Date");
        if (date is not null) facts.Add(Date(date));
        return new(title,
            type,
            facts.Count > 0 ? string.Join(Dot, facts) : place,
            tag.Length > 0 ? tag : null,
            place);
    }

    // A two-digit channel layout ('51', '20') is spelled as the decimal ('5.1', '2.0'),
    // so it does not read as fifty-one or twenty channels.
    private static string Audio(string a)
    {
        var head = a.Split('-')[0];
        // Only the part before the first dash is checked; its suffix is kept: '51-HI' becomes
        // '5.1-HI'.
        return head.Length == 2 && char.IsDigit(head[0]) && char.IsDigit(head[1])
            ? head[0] + "." + head[1] + a[head.Length..]
            : a;
    }

    /// <summary>
    /// Anything not exactly yyyyMMdd is shown as given.
    /// </summary>
    private static string Date(string d)
        => DateTime.TryParseExact(d, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? t.ToString("d MMM yyyy", CultureInfo.InvariantCulture) : d;
}

namespace SelreRa.Core.DCP;

/// <summary>One reading of a package's film title, with where it came from.</summary>
/// <param name="Text">The title to display; "" when the package gives none.</param>
/// <param name="Source">Which part of the package it came from.</param>
/// <param name="FullTitleRepeatsDcnc">
/// True when a FullContentTitleText exists but only repeats the DCNC name,
/// so <paramref name="Text"/> is the DCNC Film Title abbreviation instead.
/// </param>
public sealed record DcpFilmTitle(string Text, FilmTitleSource Source, bool FullTitleRepeatsDcnc = false)
{
    /// <summary>
    /// The title to display: the full title from <c>FullContentTitleText</c> when the package
    /// has one that is not just the DCNC name, else the DCNC Film Title field (an abbreviation).
    /// </summary>
    public static DcpFilmTitle Resolve(string? fullContentTitleText, string? contentTitleText)
    {
        // A null title reads as empty, and surrounding whitespace never counts, so "  " gives no
        // full title.
        var full = (fullContentTitleText ?? "").Trim();
        var dcnc = (contentTitleText ?? "").Trim();
        // The comparison is ordinal, so a full title that differs from the DCNC name only in case
        // still counts as a real full title.
        if (full.Length > 0 && !string.Equals(full, dcnc, StringComparison.Ordinal))
            return new DcpFilmTitle(full, FilmTitleSource.FullTitle);
        if (dcnc.Length > 0)
        {
            // Only a Film Title field that is present and non-blank after trimming is used; a DCNC
            // name that parses without one falls through to None.
            var filmTitle = IsdcfParser.Parse(dcnc).AllFields
                .FirstOrDefault(f => f.Name == "FilmTitle" && !f.IsMissing)?.Value?.Trim() ?? "";
            if (filmTitle.Length > 0)
                return new DcpFilmTitle(filmTitle, FilmTitleSource.DcncAbbreviation, FullTitleRepeatsDcnc: full.Length > 0);
        }
        // Both inputs empty, or a DCNC name with no Film Title, give "" with source None.
        return new DcpFilmTitle("", FilmTitleSource.None);
    }

    /// <summary>"full title from the CPL" / "abbreviation from the DCNC name" / "none".</summary>
    public string SourceLabel => Source switch
    {
        FilmTitleSource.FullTitle => "full title from the CPL",
        FilmTitleSource.DcncAbbreviation => FullTitleRepeatsDcnc
            ? "abbreviation from the DCNC name; the CPL's full title only repeats it"
            : "abbreviation from the DCNC name; no full title in the CPL",
        _ => "the CPL gives no title",
    };

    /// <summary><see cref="SourceLabel"/> spelled out with the source element.</summary>
    public string Explanation => Source switch
    {
        FilmTitleSource.FullTitle =>
            "The CPL's FullContentTitleText (SMPTE ST 429-16 composition metadata): the film's full, human-readable title.",
        FilmTitleSource.DcncAbbreviation =>
            (FullTitleRepeatsDcnc
                ? "The CPL's FullContentTitleText only repeats the DCNC name, so it gives no separate full title. "
                : "The CPL carries no FullContentTitleText (or an empty one). ")
            + "This is the Film Title field of the DCNC name in the CPL's ContentTitleText: an abbreviation, as projectionists read it on a server's content list.",
        _ => "The CPL carries no full title and its ContentTitleText has no Film Title field to read.",
    };
}

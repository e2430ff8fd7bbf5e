namespace SelreRa.Core.DCP;

/// <summary>
/// The parsed ISDCF filename: its fields, parse errors and advisory notes, with the
/// convention's conformance derived from them.
/// </summary>
public record IsdcfFields(
    bool IsValid,
    List<IsdcfField> AllFields,
    List<string> Errors,
    List<IsdcfAdvisory>? Advisories = null)
{
    /// <summary>How many fields the convention defines (index 0..11).</summary>
    public const int ConventionFieldCount = 12;

    /// <summary>
    /// How many convention fields must be identified before the name counts as decoded.
    /// </summary>
    public const int MinIdentifiedForPartly = 4;

    /// <summary>The advisory notes; empty when there are none.</summary>
    public IReadOnlyList<IsdcfAdvisory> AdvisoryNotes => Advisories ?? [];

    /// <summary>Whether the name follows the convention: no advisory notes at all.</summary>
    public bool ConformsToConvention => AdvisoryNotes.Count == 0;

    /// <summary>How many fields the name leaves out.</summary>
    public int MissingFieldCount => AllFields.Count(f => f.Correlation == IsdcfCorrelation.Missing);

    /// <summary>How many convention fields the name carries.</summary>
    public int PresentFieldCount =>
        AllFields.Count(f => IsConventionField(f.Name) && f.Correlation != IsdcfCorrelation.Missing);

    /// <summary>
    /// How many convention fields were identified: neither missing nor in error.
    /// </summary>
    public int IdentifiedFieldCount =>
        AllFields.Count(f => IsConventionField(f.Name) && !f.IsMissing && !f.HasError);

    /// <summary>Whether a field name is one the ISDCF convention covers.</summary>
    private static bool IsConventionField(string name) => name switch
    {
        "FilmTitle" or "AudioType" or "ContentType" or "PackageType" or
        "ProjectorAspectRatio" or "Language" or "Facility" or "Standard" or
        "TerritoryRating" or "Resolution" or "Studio" or "Date" => true,
        _ => false
    };

    /// <summary>Whether every field of the convention is present and identified — nothing left out.</summary>
    public bool FullyConforms => ConformsToConvention && MissingFieldCount == 0 && !AllFields.Any(f => f.Correlation == IsdcfCorrelation.Unrecognized);

    /// <summary>Whether the filename decodes: at least <see cref="MinIdentifiedForPartly"/> of the convention's fields identified.</summary>
    public bool IsDecoded => IdentifiedFieldCount >= MinIdentifiedForPartly;

    /// <summary>
    /// An informational note naming the fields the convention expects but the name leaves out.
    /// </summary>
    public string? MissingFieldsNote
    {
        get
        {
            var missing = AllFields
                .Where(f => IsConventionField(f.Name) && f.Correlation == IsdcfCorrelation.Missing)
                .Select(f => IsdcfParser.FriendlyFieldName(f.Name))
                .ToList();
            // Null rather than an empty string lets callers skip the note entirely when nothing is
            // left out.
            if (missing.Count == 0) return null;

            // The count covers only convention fields, so with 2 missing the text reads "2 of the
            // 12 DCNC fields".
            var what = missing.Count == 1 ? $"1 of the {ConventionFieldCount} DCNC fields" : $"{missing.Count} of the {ConventionFieldCount} DCNC fields";
            return $"The name leaves out {what}: {string.Join(", ", missing)}. The ISDCF Digital Cinema Naming Convention asks for " +
                   $"every field (NULL when one does not apply), because some cinema software counts underscores to find fields. This concerns the name only; the DCP itself is unaffected.";
        }
    }

    /// <summary>A short sentence for the UI on just how far this follows the DCNC.</summary>
    public string ConformanceSummary
    {
        get
        {
            // Full conformance requires no advisories, no missing field of any name and no
            // unrecognised code.
            if (FullyConforms) return "Follows the ISDCF DCNC convention.";

            var identified = IdentifiedFieldCount;
            // Below four identified fields the name is treated as not decoded at all, so the
            // present, unrecognised and advisory details are not listed; for example, 3 identified
            // gives "only 3 of its 12 fields".
            if (identified < MinIdentifiedForPartly)
                return $"Does not follow the ISDCF DCNC convention: " +
                       (identified == 1 ? "only 1 of its 12 fields could be identified." : $"only {identified} of its 12 fields could be identified.") +
                       $" This concerns the name only; the DCP itself is unaffected.";

            var notes = new List<string>(3);
            var present = PresentFieldCount;
            // Present counts only the twelve convention names and skips missing ones, so extra
            // parsed fields never raise it above twelve.
            if (present < ConventionFieldCount)
                notes.Add($"{present} of {ConventionFieldCount} fields {(present == 1 ? "is" : "are")} present");
            // Unrecognised fields are counted whatever their name, unlike present and identified,
            // which keep to the convention's fields.
            var unrecognised = AllFields.Count(f => f.Correlation == IsdcfCorrelation.Unrecognized);
            if (unrecognised > 0) notes.Add(unrecognised == 1 ? "1 code is not recognized" : $"{unrecognised} codes are not recognized");
            var unreadNames = AllFields.Where(f => f.Correlation == IsdcfCorrelation.Unrecognized)
                                       .Select(f => f.Name).ToHashSet(StringComparer.Ordinal);
            // Advisories on a field already counted as an unrecognised code are left out here, so
            // one problem is not reported twice; a lookup by name relies on field names being
            // compared ordinally.
            var bestPractice = AdvisoryNotes.Count(a => !unreadNames.Contains(a.Field));
            if (bestPractice > 0) notes.Add(bestPractice == 1 ? "1 best-practice note" : $"{bestPractice} best-practice notes");
            // This can still say "follows" when FullyConforms is false: for example, a missing
            // field outside the convention's twelve names lowers FullyConforms but is not counted
            // in present.
            return notes.Count == 0
                ? "Follows the ISDCF DCNC convention."
                : "Partly follows the ISDCF DCNC convention: " + string.Join("; ", notes) +
                  ". This concerns the name only; the DCP itself is unaffected.";
        }
    }

    /// <summary>Gets the parsed field with the given name (e.g. "audio") if any.</summary>
    public IsdcfField? Get(string name) =>
        AllFields.FirstOrDefault(f => f.Name == name);
}

namespace SelreRa.Core.DCP;

/// <summary>
/// Decomposes the filename's value prefix into labeled segments for the
/// Classification view. Pure structure: no I/O, no tool paths, no model use.
/// </summary>
public static class IsdcfNameSegments
{
    /// <summary>
    /// The order the values appear in when a name uses the full ISDCF field
    /// set ("TITLE_TYPE_...").
    /// </summary>
    public static readonly IReadOnlyList<string> FieldOrder = new[]
    {
        "FilmTitle", "ContentType", "ProjectorAspectRatio", "Language",
        "TerritoryRating", "AudioType", "Resolution", "Studio", "Date",
        "Facility", "Standard", "PackageType",
    };

    /// <summary>
    /// The 1-based ISDCF slot a field occupies in the filename's value
    /// position (<see cref="FieldOrder"/>), or 0 for a field outside it.
    /// </summary>
    public static int SlotOf(string fieldName)
    {
        // A null name has no slot, so it maps to 0 like any unlisted field; the loop never sees
        // it.
        if (fieldName == null) return 0;
        for (var i = 0; i < FieldOrder.Count; i++)
        {
            // Ordinal match, so "filmtitle" is not FilmTitle and gets 0. The first field gives 1,
            // the last (PackageType) gives 12.
            if (string.Equals(FieldOrder[i], fieldName, StringComparison.Ordinal))
                return i + 1;
        }
        return 0;
    }

    /// <summary>
    /// Splits <paramref name="title"/> into alternating field/separator
    /// segments. Only a clean value-prefix (underscore joiners, every value
    /// a whole field value, no value containing whitespace) is split; anything
    /// else stays whole as one plain segment, so the consumer can always fall
    /// back to showing the title untouched.
    /// </summary>
    public static IReadOnlyList<IsdcfNameSegment> Split(string title, IsdcfFields? fields)
    {
        // Null and empty titles both give an empty list, not one empty plain segment.
        if (string.IsNullOrEmpty(title))
            return Array.Empty<IsdcfNameSegment>();

        // Every fallback returns this single plain segment holding the title unchanged.
        IsdcfNameSegment[] whole =
        [
            new(title, IsdcfSegmentKind.Plain, null, null),
        ];

        if (fields == null)
            return whole;

        // Missing fields and empty values are skipped, so the joined value below matches the title
        // only when the name leaves those slots out.
        var present = fields.AllFields
            .Where(f => !f.IsMissing && f.Correlation != IsdcfCorrelation.Missing && f.Value.Length > 0)
            .ToList();

        if (present.Count == 0)
            return whole;

        // The whole prefix must be exactly the concatenation of these values
        // joined by '_'.
        var joined = string.Join("_", present.Select(f => f.Value));
        // Example: values "Movie", "FTR", "F" join to "Movie_FTR_F". Any other title, including
        // one with a doubled or trailing underscore, stays whole.
        if (!string.Equals(joined, title, StringComparison.Ordinal))
            return whole;

        // A value containing whitespace is not split; splitting wrongly is
        // much worse than not splitting.
        if (present.Any(f => f.Value.Any(char.IsWhiteSpace)))
            return whole;

        var segments = new List<IsdcfNameSegment>();
        for (var i = 0; i < present.Count; i++)
        {
            // Separators go only between fields, so n fields give 2n − 1 segments that rebuild the
            // title exactly.
            if (i > 0)
                segments.Add(new IsdcfNameSegment("_", IsdcfSegmentKind.Separator, null, null));

            var field = present[i];
            // The label falls back to the raw value when the field has no meaning text, so it is
            // never just "Name: ".
            string? desc = field.DisplayName + ": " +
                           (field.Meaning.Length > 0 ? field.Meaning : field.Value);
            segments.Add(new IsdcfNameSegment(field.Value, KindOf(field), field.Name, desc));
        }

        return segments;
    }

    public static IsdcfSegmentKind KindOf(IsdcfField f)
    {
        // The order of these checks decides the kind; a field whose correlation matches none of
        // these is still reported as an error when it has one.
        if (f.Correlation == IsdcfCorrelation.Verified) return IsdcfSegmentKind.Verified;
        // A mismatch that counts as advisory, which includes any mismatch on a field with an
        // error, shows as a note rather than a mismatch.
        if (f.Correlation == IsdcfCorrelation.Mismatch)
            return f.MismatchSeverity == IsdcfMismatchSeverity.Advisory
                ? IsdcfSegmentKind.Advisory
                : IsdcfSegmentKind.Mismatch;
        if (f.Correlation == IsdcfCorrelation.Unrecognized) return IsdcfSegmentKind.Unrecognized;
        if (f.Correlation == IsdcfCorrelation.Inferred) return IsdcfSegmentKind.Inferred;
        if (f.Correlation == IsdcfCorrelation.NotApplicable) return IsdcfSegmentKind.Descriptive;
        // Only here does an error show: an Unknown or Missing correlation with an error becomes
        // Advisory, and without one becomes Plain.
        return f.HasError ? IsdcfSegmentKind.Advisory : IsdcfSegmentKind.Plain;
    }
}

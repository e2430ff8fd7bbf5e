namespace SelreRa.Core.Library.Viz;

/// <summary>The human band for each bucket - also the axis labels and tooltips in the UI.</summary>
public static class FacetBands
{
    /// <summary>
    /// Order matches the PoolFormat values, because Format indexes this array by the enum's integer
    /// value.
    /// </summary>
    public static readonly string[] Formats =
        { "ProRes", "H.264", "HEVC", "Other video", "Audio", "Other" };

    public static readonly string[] Resolutions =
        { "8K and above", "4K and UHD", "HD 1080", "Below HD", "Not known" };

    public static readonly string[] Sizes =
        { "Under 100 MB", "100 MB to 1 GB", "1 to 10 GB", "10 to 100 GB", "Over 100 GB" };

    public static readonly string[] Lengths =
        { "Under 10 s", "10 to 60 s", "1 to 10 min", "10 to 60 min", "Over 1 h", "Not known" };

    /// <summary>
    /// Order matches RelationshipClass, because Relationship indexes this array by the enum's
    /// integer value.
    /// </summary>
    public static readonly string[] Relationships =
        { "Has a group of copies", "A possible re-cut only", "No relative found so far" };

    /// <summary>
    /// An enum value outside the array's range throws IndexOutOfRangeException rather than falling
    /// back to "Other".
    /// </summary>
    public static string Format(PoolFormat f)              => Formats[(int)f];
    public static string Relationship(RelationshipClass r) => Relationships[(int)r];

    /// <summary>Width per common broadcast ladder; height is never our bucket (aspect varies).</summary>
    public static string Resolution(int width)
        => width <= 0   ? "Not known"
         : width < 1700 ? "Below HD"
         : width < 3000 ? "HD 1080"
         : width < 7000 ? "4K and UHD"
         :                "8K and above";

    /// <summary>Decimal SI, to agree with every storage vendor's own marketing bytes, not GiB.</summary>
    public static string Size(long bytes)
        => bytes < 100_000_000L        ? Sizes[0]
         : bytes < 1_000_000_000L      ? Sizes[1]
         : bytes < 10_000_000_000L     ? Sizes[2]
         : bytes < 100_000_000_000L    ? Sizes[3]
         :                               Sizes[4];

    /// <summary>
    /// Microseconds, so 10_000_000 is 10 s and 3_600_000_000 is one hour; a value of zero or below
    /// means the length is not known.
    /// </summary>
    public static string Length(long durationUs)
        => durationUs <= 0         ? "Not known"
         : durationUs < 10_000_000 ? Lengths[0]
         : durationUs < 60_000_000 ? Lengths[1]
         : durationUs < 600_000_000 ? Lengths[2]
         : durationUs < 3_600_000_000 ? Lengths[3]
         :                              Lengths[4];

    /// <summary>Every band of <paramref name="k"/>, in display order.</summary>
    public static IReadOnlyList<string> Values(FacetKind k) => k switch
    {
        FacetKind.Format       => Formats,
        FacetKind.Resolution   => Resolutions,
        FacetKind.Size         => Sizes,
        FacetKind.Length       => Lengths,
        _                      => Relationships,
    };

    /// <summary>The heading of a facet in the panel.</summary>
    public static string Title(FacetKind k) => k switch
    {
        FacetKind.Format       => "Format",
        FacetKind.Resolution   => "Resolution",
        FacetKind.Size         => "Size on disk",
        FacetKind.Length       => "Length",
        _                      => "Relatives",
    };

    /// <summary>
    /// Returns the row's stored band string, so a filter only matches a row whose text is the exact
    /// same band string.
    /// </summary>
    public static string ValueOf(FacetRow r, FacetKind k) => k switch
    {
        FacetKind.Format       => r.Format,
        FacetKind.Resolution   => r.Resolution,
        FacetKind.Size         => r.Size,
        FacetKind.Length       => r.Length,
        _                      => r.Relationship,
    };
}

/// <summary>
/// Which facets are active, as ticked value sets - a facet with nothing ticked does not
/// filter (the panel reads fine empty). OR within a facet, AND across facets, which is
/// how every desktop asset manager everyone already knows works.
/// </summary>
public sealed class FacetFilter
{
    /// <summary>
    /// A facet may keep an empty set after its last value is unticked; IsEmpty, Count and Passes
    /// all treat such a set as no filter.
    /// </summary>
    readonly Dictionary<FacetKind, HashSet<string>> _sel = new();

    public bool IsEmpty => _sel.Values.All(s => s.Count == 0);
    public int Count   => _sel.Values.Sum(s => s.Count);

    /// <summary>The ticked values for <paramref name="k"/>, empty if that facet is off.</summary>
    public IReadOnlySet<string> Selected(FacetKind k) => _sel.TryGetValue(k, out var s) ? s : new HashSet<string>();

    public bool Has(FacetKind k, string value) => _sel.TryGetValue(k, out var s) && s.Contains(value);

    /// <summary>Tick an untick-able standalone box without disturbing anyone else's box.</summary>
    public bool Toggle(FacetKind k, string value)
    {
        // Creates the set on the first tick, so Has and Selected can stay lookups with no side
        // effects.
        if (!_sel.TryGetValue(k, out var s)) _sel[k] = s = new HashSet<string>();
        // Remove doubles as the check: when the value was already ticked it is unticked and the
        // result is false.
        if (s.Remove(value)) return false;
        s.Add(value);
        return true;
    }

    public void Clear() => _sel.Clear();

    public FacetFilter Clone()
    {
        var c = new FacetFilter();
        // Copies each set so that toggling the clone never changes the original.
        foreach (var (k, s) in _sel) c._sel[k] = new HashSet<string>(s);
        return c;
    }

    /// <summary>Does this row pass every ticked facet, optionally ignoring one (so that
    /// a facet's own counts show how many MORE of THAT value there are, not how many left).</summary>
    public bool Passes(FacetRow r, FacetKind? skip = null)
    {
        foreach (var (k, s) in _sel)
        {
            // An empty set is skipped so that a facet with nothing ticked lets every row through.
            if (k == skip || s.Count == 0) continue;
            if (!s.Contains(FacetBands.ValueOf(r, k))) return false;
        }
        return true;
    }

    /// <summary>
    /// Walks bands in display order instead of set order, so the text is stable, e.g. "HEVC, 4K and
    /// UHD".
    /// </summary>
    public string Summary() => IsEmpty ? "no filter" :
        string.Join(", ", Enum.GetValues<FacetKind>()
            .SelectMany(k => FacetBands.Values(k).Where(v => Has(k, v))));
}

public sealed record FacetCount(string Value, long Files, long Bytes);

public static class FacetCounts
{
    /// <summary>
    /// How many files in the whole pool sit in each band of <paramref name="kind"/>,
    /// respecting every OTHER ticked facet but not this one - so ticking "ProRes" shows
    /// how much of the current search is each format, not "1" where there were nine.
    /// </summary>
    public static IReadOnlyList<FacetCount> Of(IEnumerable<FacetRow> rows, FacetFilter filter, FacetKind kind)
    {
        // Every band starts at zero so that bands with no files still show up in the list.
        var files = FacetBands.Values(kind).ToDictionary(v => v, _ => 0L);
        var bytes = FacetBands.Values(kind).ToDictionary(v => v, _ => 0L);

        foreach (var r in rows)
        {
            // The facet being counted is left out of the filter, so its own bands count against
            // the other ticked facets only.
            if (!filter.Passes(r, kind)) continue;
            var v = FacetBands.ValueOf(r, kind);
            // A row whose band is not in this facet's list is dropped from the counts instead of
            // throwing.
            if (files.ContainsKey(v)) { files[v]++; bytes[v] += r.Bytes; }
        }
        return FacetBands.Values(kind).Select(v => new FacetCount(v, files[v], bytes[v])).ToList();
    }

    /// <summary>
    /// Returns null when nothing is ticked, meaning every file is allowed, which is different from
    /// an empty set.
    /// </summary>
    public static HashSet<long>? Allowed(IEnumerable<FacetRow> rows, FacetFilter filter)
        => filter.IsEmpty ? null : rows.Where(r => filter.Passes(r)).Select(r => r.FileId).ToHashSet();
}

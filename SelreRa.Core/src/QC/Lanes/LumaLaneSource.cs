namespace SelreRa.Core.QC.Lanes;

/// <summary>
/// The Y' luma lane — a band sourced from <see cref="LevelSample.Mean"/> with the
/// per-frame min/max envelope carried across. Built from the already-cached
/// quantitative fields; no scan.
/// </summary>
public sealed class LumaLaneSource : ILaneSource
{
    /// <summary>
    /// Held as given; a null series yields no samples and null legal limits.
    /// </summary>
    private readonly LevelSeries _series;

    public LumaLaneSource(LevelSeries series) { _series = series; }

    public string LaneId => "luma";
    public string Title => "Y'";
    public string Tier => "D";
    public LaneKind Kind => LaneKind.Band;

    /// <summary>Preferred legal luma minimum, or null when no series is attached.</summary>
    public double? LegalMin => _series?.Limits.YminLegal;

    /// <summary>Preferred legal luma maximum, or null when no series is attached.</summary>
    public double? LegalMax => _series?.Limits.YmaxLegal;

    /// <summary>
    /// One band sample per level sample: mean is the value, min and max the envelope.
    /// </summary>
    public IReadOnlyList<LaneSample> GetSamples()
    {
        // Reached only for a source built directly with null, since LaneSet skips empty or missing
        // series.
        if (_series is null) return Array.Empty<LaneSample>();
        IReadOnlyList<LevelSample> src = _series.Samples;
        var list = new List<LaneSample>(src.Count);
        foreach (var s in src)
            list.Add(new LaneSample(s.TimeMs, s.FrameIndex, s.Mean, s.Min, s.Max));
        return list;
    }
}

namespace SelreRa.Core.QC.Lanes;

/// <summary>
/// The Cr chroma lane — a band sourced from <see cref="LevelSample.CrMean"/> with the
/// per-frame min/max envelope. Built from the already-cached quantitative fields.
/// </summary>
public sealed class CrLaneSource : ILaneSource
{
    /// <summary>
    /// Held as given; a null series is tolerated here and yields an empty lane rather than a throw.
    /// </summary>
    private readonly LevelSeries _series;

    public CrLaneSource(LevelSeries series) { _series = series; }

    public string LaneId => "cr";
    public string Title => "Cr";
    public string Tier => "D";
    public LaneKind Kind => LaneKind.Band;

    /// <summary>
    /// Fixed normalized bounds, not read from the series limits as the luma and RGB lanes are, so
    /// they stay put even when the series is null.
    /// </summary>
    public double? LegalMin => 0.06274509803921569;
    public double? LegalMax => 0.9411764705882353;

    /// <summary>
    /// Returns one sample per cached level sample, in the series' own order.
    /// </summary>
    public IReadOnlyList<LaneSample> GetSamples()
    {
        if (_series is null) return Array.Empty<LaneSample>();
        IReadOnlyList<LevelSample> src = _series.Samples;
        var list = new List<LaneSample>(src.Count);
        // Mean is the drawn value; min and max carry the per-frame band envelope.
        foreach (var s in src)
            list.Add(new LaneSample(s.TimeMs, s.FrameIndex, s.CrMean, s.CrMin, s.CrMax));
        return list;
    }
}

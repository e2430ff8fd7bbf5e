namespace SelreRa.Core.QC.Lanes;

/// <summary>
/// Full B series as a band lane (mean with min/max); dashed lines are the
/// series' legal luma limits.
/// </summary>
public sealed class BChannelLaneSource : ILaneSource
{
    private readonly LevelSeries? _series;

    public BChannelLaneSource(LevelSeries? series) => _series = series;

    public string LaneId => "rgb_b";
    public string Title => "B";
    public string Tier => "D";
    public LaneKind Kind => LaneKind.Band;

    /// <summary>
    /// The dashed limits are the series' luma limits, not a separate B-channel range; null without
    /// a series.
    /// </summary>
    public double? LegalMin => _series?.Limits.YminLegal;
    public double? LegalMax => _series?.Limits.YmaxLegal;

    public IReadOnlyList<LaneSample> GetSamples()
    {
        // A missing series yields an empty lane, not an error.
        if (_series == null) return Array.Empty<LaneSample>();
        var src = _series.Samples;
        var list = new List<LaneSample>(src.Count);
        foreach (var s in src)
            list.Add(new LaneSample(s.TimeMs, s.FrameIndex, s.BMean, s.BMin, s.BMax));
        return list;
    }
}

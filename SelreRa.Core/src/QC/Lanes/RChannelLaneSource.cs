namespace SelreRa.Core.QC.Lanes;

/// <summary>
/// The implied R lane — per-frame min/mean/max of the reconstructed R channel.
/// Built from the already-cached quantitative fields; no scan.
/// </summary>
public sealed class RChannelLaneSource : ILaneSource
{
    /// <summary>
    /// Held as given; a null series yields no samples and null legal limits.
    /// </summary>
    private readonly LevelSeries _series;

    public RChannelLaneSource(LevelSeries series) { _series = series; }

    public string LaneId => "rgb_r";
    public string Title => "R";
    public string Tier => "D";
    public LaneKind Kind => LaneKind.Band;

    /// <summary>
    /// Shares the luma legal window, so all three implied channels are drawn against one range.
    /// </summary>
    public double? LegalMin => _series?.Limits.YminLegal;
    public double? LegalMax => _series?.Limits.YmaxLegal;

    public IReadOnlyList<LaneSample> GetSamples()
    {
        if (_series is null) return Array.Empty<LaneSample>();
        IReadOnlyList<LevelSample> src = _series.Samples;
        var list = new List<LaneSample>(src.Count);
        // Mean is the drawn value; RMin and RMax form the band.
        foreach (var s in src)
            list.Add(new LaneSample(s.TimeMs, s.FrameIndex, s.RMean, s.RMin, s.RMax));
        return list;
    }
}

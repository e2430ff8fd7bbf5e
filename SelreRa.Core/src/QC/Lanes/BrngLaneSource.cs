namespace SelreRa.Core.QC.Lanes;

/// <summary>
/// BRNG as a line lane: BrngPct over time with the warn threshold drawn as
/// the legal limit.
/// </summary>
public sealed class BrngLaneSource : ILaneSource
{
    private readonly LevelSeries? _series;

    public BrngLaneSource(LevelSeries? series) => _series = series;

    public string LaneId => "brng";
    public string Title => "BRNG";
    public string Tier => "D";
    public LaneKind Kind => LaneKind.Line;

    public double? LegalMin => null;
    /// <summary>
    /// No lower limit is drawn; the upper line is the warn percentage.
    /// </summary>
    public double? LegalMax => _series?.Limits.BrngWarnPct;

    public IReadOnlyList<LaneSample> GetSamples()
    {
        if (_series == null) return Array.Empty<LaneSample>();
        var src = _series.Samples;
        var list = new List<LaneSample>(src.Count);
        foreach (var s in src)
            list.Add(new LaneSample(s.TimeMs, s.FrameIndex, s.BrngPct, 0, 0));
        return list;
    }
}

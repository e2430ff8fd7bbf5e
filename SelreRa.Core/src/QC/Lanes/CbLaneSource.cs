namespace SelreRa.Core.QC.Lanes;

/// <summary>
/// Full Cb series as a band lane (mean with min/max); dashed lines are the
/// legal Cb bounds (16 and 240 8-bit).
/// </summary>
public sealed class CbLaneSource : ILaneSource
{
    private readonly LevelSeries? _series;

    public CbLaneSource(LevelSeries? series) => _series = series;

    public string LaneId => "cb";
    public string Title => "Cb";
    public string Tier => "D";
    public LaneKind Kind => LaneKind.Band;

    /// <summary>
    /// Bounds are normalised to 0..1. Example: 16/255 is about 0.063 and 240/255 is about 0.941.
    /// </summary>
    public double? LegalMin => 16.0 / 255.0;
    public double? LegalMax => 240.0 / 255.0;

    public IReadOnlyList<LaneSample> GetSamples()
    {
        // A missing series yields an empty lane.
        if (_series == null) return Array.Empty<LaneSample>();
        var src = _series.Samples;
        var list = new List<LaneSample>(src.Count);
        foreach (var s in src)
            list.Add(new LaneSample(s.TimeMs, s.FrameIndex, s.CbMean, s.CbMin, s.CbMax));
        return list;
    }
}

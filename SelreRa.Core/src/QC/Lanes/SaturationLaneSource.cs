namespace SelreRa.Core.QC.Lanes;

/// <summary>
/// SATURATION tick lane (Sat) — defensive-only telemetry. PASTE Monitoring's
/// utility mask gates SATMAX blame (R 709 Preferred Min 10%), so the stream
/// carries information but no enforcement. The lane surfaces it on the strip
/// for forensics -- a SATMAX failure band sitting under the cursor when
/// Sat=0 confirms (or rules out) PASTE's mask logic. Maps WFM Y+SATMAX row 4.
/// </summary>
public sealed class SaturationLaneSource : ILaneSource
{
    private readonly LevelSeries _series;

    public SaturationLaneSource(LevelSeries series)
    {
        _series = series;
    }

    public string LaneId => "sat";
    public string Title => "Sat";
    public string Tier => "D";
    public LaneKind Kind => LaneKind.Band;
    /// <summary>
    /// Both limits are null, so the lane draws no legal band and never flags a sample.
    /// </summary>
    public double? LegalMin => null;   // defensive only -- PASTE mask governs
    public double? LegalMax => null;

    public IReadOnlyList<LaneSample> GetSamples()
    {
        // A null series yields an empty lane rather than throwing, so the strip still draws the
        // lane.
        if (_series == null) return Array.Empty<LaneSample>();
        IReadOnlyList<LevelSample> src = _series.Samples;
        // One lane sample per level sample, in source order, preallocated to the source count.
        var list = new List<LaneSample>(src.Count);
        foreach (var p in src)
            list.Add(new LaneSample(p.TimeMs, p.FrameIndex, p.SatMean, p.SatMin, p.SatMax));
        return list;
    }
}

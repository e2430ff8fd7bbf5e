namespace SelreRa.Core.QC.Lanes;

/// <summary>
/// The PSE spatial-extent lane — a line sourced from the PSE level series'
/// per-frame flashing-cell fraction, with the configured minimum screen-area
/// fraction as the legal band ceiling. Built from the already-cached quantitative
/// fields; no scan.
/// </summary>
public sealed class PseSpatialExtentLaneSource : ILaneSource
{
    /// <summary>
    /// Set once at construction; later option changes don't reach an existing instance.
    /// </summary>
    private readonly LevelSeries _series;
    /// <summary>
    /// Drawn unchanged as the guide line, so it must be a fraction like SpatialExtent, e.g. 0.25
    /// for a quarter of the grid cells.
    /// </summary>
    private readonly double _spatialMinFraction;

    public PseSpatialExtentLaneSource(LevelSeries series, double spatialMinFraction)
    {
        _series = series;
        _spatialMinFraction = spatialMinFraction;
    }

    public string LaneId => "pse_spatial";
    public string Title => "AREA";
    public string Tier => "D";
    public LaneKind Kind => LaneKind.Line;

    /// <summary>Always null — the spatial extent is a one-sided "too much of the screen flashes" threshold.</summary>
    public double? LegalMin => null;

    /// <summary>The configured minimum screen-area fraction (SpatialMinFraction).</summary>
    public double? LegalMax => _spatialMinFraction;

    /// <summary>
    /// A line lane: min and max are zeroed and only the flashing-cell fraction is drawn.
    /// </summary>
    public IReadOnlyList<LaneSample> GetSamples()
    {
        // A null series gives an empty lane, not a throw.
        if (_series is null) return Array.Empty<LaneSample>();
        IReadOnlyList<LevelSample> src = _series.Samples;
        var list = new List<LaneSample>(src.Count);
        foreach (var s in src)
            list.Add(new LaneSample(s.TimeMs, s.FrameIndex, s.SpatialExtent, 0.0, 0.0));
        return list;
    }
}

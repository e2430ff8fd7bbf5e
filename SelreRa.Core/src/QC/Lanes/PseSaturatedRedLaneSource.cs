namespace SelreRa.Core.QC.Lanes;

/// <summary>
/// The PSE saturated-red lane — a line sourced from the PSE level series'
/// per-frame red-pixel fraction, with the configured red-coverage minimum as the
/// legal band ceiling. Built from the already-cached quantitative fields; no scan.
/// </summary>
public sealed class PseSaturatedRedLaneSource : ILaneSource
{
    /// <summary>
    /// Set once at construction; later option changes don't reach an existing instance.
    /// </summary>
    private readonly LevelSeries _series;
    /// <summary>
    /// Drawn as the upper guide line unchanged, so it must be a fraction like RedFraction, e.g. 0.1
    /// for 10 %.
    /// </summary>
    private readonly double _redPixelFractionMin;

    public PseSaturatedRedLaneSource(LevelSeries series, double redPixelFractionMin)
    {
        _series = series;
        _redPixelFractionMin = redPixelFractionMin;
    }

    public string LaneId => "pse_red";
    public string Title => "RED%";
    public string Tier => "D";
    public LaneKind Kind => LaneKind.Line;

    /// <summary>Always null — the red fraction is a one-sided "too much red" threshold.</summary>
    public double? LegalMin => null;

    /// <summary>The configured red-coverage minimum (RedPixelFractionMin).</summary>
    public double? LegalMax => _redPixelFractionMin;

    /// <summary>
    /// A line lane: min and max are zeroed and only the red-pixel fraction is drawn.
    /// </summary>
    public IReadOnlyList<LaneSample> GetSamples()
    {
        // A null series gives an empty lane, not a throw.
        if (_series is null) return Array.Empty<LaneSample>();
        IReadOnlyList<LevelSample> src = _series.Samples;
        var list = new List<LaneSample>(src.Count);
        foreach (var s in src)
            list.Add(new LaneSample(s.TimeMs, s.FrameIndex, s.RedFraction, 0.0, 0.0));
        return list;
    }
}

namespace SelreRa.Core.QC.Lanes;

/// <summary>
/// The RGB clip lane — a line sourced from <see cref="LevelSample.RgbClipFrac"/>,
/// with the allowable fraction of pixels outside R/G/B broadcast range
/// (<see cref="LevelSeries.Limits"/>.<c>LumaPeakAreaPct</c>) as the legal band ceiling.
/// Built from the already-cached quantitative fields; no scan.
/// </summary>
public sealed class RgbClipLaneSource : ILaneSource
{
    /// <summary>
    /// Held as given; a null series yields no samples and a null ceiling.
    /// </summary>
    private readonly LevelSeries _series;

    public RgbClipLaneSource(LevelSeries series) { _series = series; }

    public string LaneId => "rgb_clip";
    public string Title => "RGB CLIP";
    public string Tier => "D";
    public LaneKind Kind => LaneKind.Line;

    /// <summary>Always null — RGB clip is a one-sided "too much" threshold.</summary>
    public double? LegalMin => null;

    /// <summary>The configured RGB-clip tolerance (LumaPeakAreaPct), or null when no series is attached.</summary>
    public double? LegalMax => _series?.Limits.LumaPeakAreaPct;

    /// <summary>
    /// A line lane: min and max are zeroed and only the clipped fraction is drawn.
    /// </summary>
    public IReadOnlyList<LaneSample> GetSamples()
    {
        // A null series gives an empty lane, not a throw.
        if (_series is null) return Array.Empty<LaneSample>();
        IReadOnlyList<LevelSample> src = _series.Samples;
        var list = new List<LaneSample>(src.Count);
        foreach (var s in src)
            list.Add(new LaneSample(s.TimeMs, s.FrameIndex, s.RgbClipFrac, 0.0, 0.0));
        return list;
    }
}

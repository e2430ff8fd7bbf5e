/*
 * Exposes the per-frame reconstructed G values of a LevelSeries as a band lane, copying GMean,
 * GMin and GMax into one LaneSample per frame, in series order.
 */
namespace SelreRa.Core.QC.Lanes;

/// <summary>
/// The implied G lane — per-frame min/mean/max of the reconstructed G channel.
/// </summary>
public sealed class GChannelLaneSource : ILaneSource
{
    private readonly LevelSeries _series;

    public GChannelLaneSource(LevelSeries series) { _series = series; }

    public string LaneId => "rgb_g";
    public string Title => "G";
    public string Tier => "D";
    public LaneKind Kind => LaneKind.Band;

    /// <summary>
    /// The G band reuses the series' luma legal limits, and both bounds are null when no series was
    /// supplied.
    /// </summary>
    public double? LegalMin => _series?.Limits.YminLegal;
    public double? LegalMax => _series?.Limits.YmaxLegal;

    public IReadOnlyList<LaneSample> GetSamples()
    {
        if (_series is null) return Array.Empty<LaneSample>();
        IReadOnlyList<LevelSample> src = _series.Samples;
        var list = new List<LaneSample>(src.Count);
        foreach (var s in src)
            list.Add(new LaneSample(s.TimeMs, s.FrameIndex, s.GMean, s.GMin, s.GMax));
        return list;
    }
}

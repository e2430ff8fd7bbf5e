namespace SelreRa.Core.QC.Lanes;

/// <summary>
/// The PSE luminance lane — a band sourced from the PSE analyzer's own per-frame
/// <see cref="LevelSample.Mean"/>/Min/Max envelope. Built from the already-cached
/// quantitative fields; no scan. Has no legal min/max — the PSE analyzer applies
/// no broadcast limits of its own.
/// </summary>
public sealed class PseLuminanceLaneSource : ILaneSource
{
    /// <summary>
    /// Takes the PSE series rather than the signal levels, so it can differ from the signal Y' lane
    /// with the same title.
    /// </summary>
    private readonly LevelSeries _series;

    public PseLuminanceLaneSource(LevelSeries series) { _series = series; }

    public string LaneId => "pse_luma";
    public string Title => "Y'";
    public string Tier => "D";
    public LaneKind Kind => LaneKind.Band;

    /// <summary>Always null — the PSE analyzer applies no broadcast limits.</summary>
    public double? LegalMin => null;

    /// <summary>Always null — the PSE analyzer applies no broadcast limits.</summary>
    public double? LegalMax => null;

    /// <summary>
    /// One band sample per PSE level sample, with mean, min and max copied as they are.
    /// </summary>
    public IReadOnlyList<LaneSample> GetSamples()
    {
        // A null series gives an empty lane, not a throw.
        if (_series is null) return Array.Empty<LaneSample>();
        IReadOnlyList<LevelSample> src = _series.Samples;
        var list = new List<LaneSample>(src.Count);
        foreach (var s in src)
            list.Add(new LaneSample(s.TimeMs, s.FrameIndex, s.Mean, s.Min, s.Max));
        return list;
    }
}

namespace SelreRa.Core.QC.Lanes;

/// <summary>
/// The PSE flash-contrast (Michelson) lane — a line sourced from the PSE level
/// series' per-frame luma-max/min contrast ratio, with the configured ratio as the
/// legal band ceiling. Built from the already-cached quantitative fields; no scan.
/// </summary>
public sealed class PseMichelsonLaneSource : ILaneSource
{
    /// <summary>
    /// Set once at construction; later option changes don't reach an existing instance.
    /// </summary>
    private readonly LevelSeries _series;
    /// <summary>
    /// Used unchanged as the guide line, so it must share the Michelson value's scale, e.g. 0.1 for
    /// a 10 % threshold.
    /// </summary>
    private readonly double _michelsonThreshold;

    public PseMichelsonLaneSource(LevelSeries series, double michelsonThreshold)
    {
        _series = series;
        _michelsonThreshold = michelsonThreshold;
    }

    public string LaneId => "pse_michelson";
    public string Title => "CONTRAST";
    public string Tier => "D";
    public LaneKind Kind => LaneKind.Line;

    /// <summary>Always null — the Michelson ratio is a one-sided "too high" threshold.</summary>
    public double? LegalMin => null;

    /// <summary>The configured ratio threshold (MichelsonThreshold).</summary>
    public double? LegalMax => _michelsonThreshold;

    /// <summary>
    /// A line lane: min and max are zeroed and only the contrast ratio is drawn.
    /// </summary>
    public IReadOnlyList<LaneSample> GetSamples()
    {
        // A null series gives an empty lane, not a throw.
        if (_series is null) return Array.Empty<LaneSample>();
        IReadOnlyList<LevelSample> src = _series.Samples;
        var list = new List<LaneSample>(src.Count);
        foreach (var s in src)
            list.Add(new LaneSample(s.TimeMs, s.FrameIndex, s.Michelson, 0.0, 0.0));
        return list;
    }
}

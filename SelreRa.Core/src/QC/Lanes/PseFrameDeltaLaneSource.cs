namespace SelreRa.Core.QC.Lanes;

/// <summary>
/// The PSE frame-delta lane — a line sourced from the PSE level series'
/// per-frame whole-frame luma delta, with the configured candidate-flash threshold
/// as the legal band ceiling. Built from the already-cached quantitative fields;
/// no scan.
/// </summary>
public sealed class PseFrameDeltaLaneSource : ILaneSource
{
    /// <summary>
    /// Set once at construction; later option changes don't reach an existing instance.
    /// </summary>
    private readonly LevelSeries _series;
    /// <summary>
    /// Passed straight through as the ceiling with no unit conversion, so it must be on the same
    /// scale as FrameLumaDelta.
    /// </summary>
    private readonly double _flashLumaDelta;

    public PseFrameDeltaLaneSource(LevelSeries series, double flashLumaDelta)
    {
        _series = series;
        _flashLumaDelta = flashLumaDelta;
    }

    public string LaneId => "pse_delta";
    public string Title => "Δ FRAME";
    public string Tier => "D";
    public LaneKind Kind => LaneKind.Line;

    /// <summary>Always null — the frame delta is a one-sided "too big" threshold.</summary>
    public double? LegalMin => null;

    /// <summary>The configured candidate-flash threshold (FlashLumaDelta).</summary>
    public double? LegalMax => _flashLumaDelta;

    /// <summary>
    /// A line lane: min and max are zeroed and only the per-frame delta is drawn.
    /// </summary>
    public IReadOnlyList<LaneSample> GetSamples()
    {
        // A null series gives an empty lane, not a throw.
        if (_series is null) return Array.Empty<LaneSample>();
        IReadOnlyList<LevelSample> src = _series.Samples;
        var list = new List<LaneSample>(src.Count);
        foreach (var s in src)
            list.Add(new LaneSample(s.TimeMs, s.FrameIndex, s.FrameLumaDelta, 0.0, 0.0));
        return list;
    }
}

namespace SelreRa.Core.QC.Lanes;

/// <summary>
/// The PSE flash-density lane — a line sourced from the PSE level series'
/// rolling 1-second flash count, with the configured per-second cap as the legal
/// band ceiling. Built from the already-cached quantitative fields; no scan.
/// </summary>
public sealed class PseFlashDensityLaneSource : ILaneSource
{
    /// <summary>
    /// Set once at construction; later option changes don't reach an existing instance.
    /// </summary>
    private readonly LevelSeries _series;
    /// <summary>
    /// Exposed as a double through LegalMax, e.g. a cap of 3 draws the guide line at 3.0.
    /// </summary>
    private readonly int _flashesPerSecondCap;

    public PseFlashDensityLaneSource(LevelSeries series, int flashesPerSecondCap)
    {
        _series = series;
        _flashesPerSecondCap = flashesPerSecondCap;
    }

    public string LaneId => "pse_density";
    public string Title => "FLASH/s";
    public string Tier => "D";
    public LaneKind Kind => LaneKind.Line;

    /// <summary>Always null — the flash rate is a one-sided "too many" threshold.</summary>
    public double? LegalMin => null;

    /// <summary>The configured flash-rate cap (FlashesPerSecondCap).</summary>
    public double? LegalMax => _flashesPerSecondCap;

    /// <summary>
    /// A line lane: min and max are zeroed and only Value is drawn against the cap.
    /// </summary>
    public IReadOnlyList<LaneSample> GetSamples()
    {
        // A null series gives an empty lane, not a throw.
        if (_series is null) return Array.Empty<LaneSample>();
        IReadOnlyList<LevelSample> src = _series.Samples;
        var list = new List<LaneSample>(src.Count);
        foreach (var s in src)
            list.Add(new LaneSample(s.TimeMs, s.FrameIndex, s.BrngPct, 0.0, 0.0));
        return list;
    }
}

/*
 * Builds the ordered list of lane sources for a named lane group from a QC report. ForGroup picks
 * a builder by key. Signal wraps the report's Levels series, and Pse wraps its PseLevels series
 * and passes in the matching thresholds from AnalysisOptions.
 */
namespace SelreRa.Core.QC.Lanes;

public static class LaneSet
{
    /// <summary>
    /// Keys are matched exactly, so any other key, including null or a different case, gives an
    /// empty list.
    /// </summary>
    public static IReadOnlyList<ILaneSource> ForGroup(string groupKey, SelreRa.Core.Reports.QcReport? report, AnalysisOptions options)
        => groupKey switch
        {
            "signal" => Signal(report),
            "pse"    => Pse(report, options),
            _        => Array.Empty<ILaneSource>(),
        };

    public static IReadOnlyList<ILaneSource> Signal(SelreRa.Core.Reports.QcReport? report)
    {
        LevelSeries? s = report?.Levels;
        // A null report, a missing series or a series with no samples all give no lanes, so every
        // source built here has at least one sample.
        if (s is null || s.Samples.Count == 0) return Array.Empty<ILaneSource>();
        return new ILaneSource[]
        {
            new LumaLaneSource(s),
            new CbLaneSource(s),
            new CrLaneSource(s),
            new SaturationLaneSource(s),
            new RChannelLaneSource(s),
            new GChannelLaneSource(s),
            new BChannelLaneSource(s),
            new RgbClipLaneSource(s),
            new BrngLaneSource(s),
        };
    }

    public static IReadOnlyList<ILaneSource> Pse(SelreRa.Core.Reports.QcReport? report, AnalysisOptions o)
    {
        LevelSeries? s = report?.PseLevels;
        if (s is null || s.Samples.Count == 0) return Array.Empty<ILaneSource>();
        return new ILaneSource[]
        {
            new PseLuminanceLaneSource(s),
            new PseFrameDeltaLaneSource(s, o.PseFlashThresholdPct),
            new PseMichelsonLaneSource(s, o.PseMichelsonThreshold),
            new PseSpatialExtentLaneSource(s, o.PseSpatialMinFraction),
            new PseFlashDensityLaneSource(s, o.PseFlashesPerSecondCap),
            new PseSaturatedRedLaneSource(s, o.PseRedPixelFractionMin),
        };
    }
}

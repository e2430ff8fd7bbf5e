namespace SelreRa.Core.QC;

/// <summary>
/// How one picture edge reads across its length: at each line across the edge, where the
/// picture first clears the black level near the measured edge. <see cref="Coverage"/> is the
/// share of lines whose crossing sits within a pixel of the edge; <see cref="Scatter"/> is the
/// spread of the crossings in pixels. A clean bar edge crosses in one place on almost every
/// line; grain over the bar, or a picture too dark to show its edge, scatters them.
/// </summary>
public readonly record struct EdgeNoiseReading(int EdgePx, int Lines, double Coverage, double Scatter)
{
    public const double MinCoverage = 0.6;
    public const double MaxScatterPx = 1.5;

    /// <summary>True when the edge reads as scattered noise rather than a line.</summary>
    public bool IsNoise => Lines > 0 && Coverage < MinCoverage && Scatter > MaxScatterPx;
}

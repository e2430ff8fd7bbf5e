namespace SelreRa.Core.QC;

/// <summary>
/// Clamps a fan-out progress stream into a non-decreasing 0..1 sequence.
///
/// Several analyzers share one decode loop but report progress against
/// different baselines, so the raw fraction can jump backwards. The clamp
/// only changes the value that is published; the analyzers themselves are
/// unaffected.
/// </summary>
public sealed class MonotonicProgress
{
    /// <summary>
    /// Starts at 0, so the first published value is never below 0 even for negative input.
    /// </summary>
    private double _max;

    /// <summary>
    /// Returns <paramref name="fraction"/> raised to the running maximum,
    /// clipped to 1. NaN is ignored so the previous value is returned.
    /// </summary>
    public double Next(double fraction)
    {
        if (double.IsNaN(fraction)) return _max;
        // A value above 1 publishes 1; negative or falling values leave the maximum unchanged.
        if (fraction > _max) _max = Math.Min(1.0, fraction);
        return _max;
    }

    /// <summary>Current maximum; values returned after Next are clamped to this.</summary>
    public double Value => _max;

    /// <summary>
    /// Returns to 0 for the next job; Next would otherwise never report below the old maximum.
    /// </summary>
    public void Reset() => _max = 0;
}

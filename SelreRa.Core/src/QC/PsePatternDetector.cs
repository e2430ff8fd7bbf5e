namespace SelreRa.Core.QC;

/// <summary>
/// Pattern (black-and-white bar/grating) PSE judgment. <see cref="Ingest"/> is called one periodicity evaluation
/// at a time in ascending time order and decides, over a rolling phase history, whether the periodic content is
/// a harmful pattern and whether its motion is stationary, changing, or flowing.
/// </summary>
/// <remarks>
/// A pattern is considered only when its light/dark states form a harmful luminance jump and it covers more than
/// the minimum cycle count. <i>Stationary</i>: small mean phase shift with low spread — judged against the
/// stationary area threshold. <i>Flowing</i>: the phase shifts consistently in one direction — harmless.
/// <i>Changing</i>: everything else, including an unstable period/orientation or too short a history — judged
/// against the changing area threshold.
/// </remarks>
/// <threadsafety>Single-threaded only. One instance, one stream, one consumer. Not safe for shared use across sampling tasks.</threadsafety>
public sealed class PsePatternDetector
{
    private readonly double _stationaryArea;
    private readonly double _changingArea;
    private readonly int _minCycles;
    private readonly int _historyLen;

    private int _lastPeriod;
    private int _lastOrient = -1;

    // Rolling phase history within the current periodic episode (cleared when periodicity is lost).
    private readonly Queue<double> _phaseHist = new();

    public PsePatternDetector(double stationaryArea = 0.4, double changingArea = 0.25, int minCycles = 5, int historyLen = 6)
    {
        _stationaryArea = stationaryArea;
        _changingArea = changingArea;
        _minCycles = minCycles;
        // At least three phases are kept, because the regime test needs three entries before it
        // trusts the mean and spread.
        _historyLen = Math.Max(3, historyLen);
    }

    /// <summary>
    /// One ingest per periodicity evaluation, in ascending time order. A pattern is HARMFUL only when the
    /// light/dark states form a harmful luminance jump, <paramref name="cycles"/> exceeds the cycle count,
    /// the regime is not flowing, and <paramref name="patternedArea"/> exceeds the regime's own threshold.
    /// </summary>
    /// <param name="patternedArea">Fraction of the screen covered by periodic content — the regime gate.</param>
    /// <param name="dominantPeriod">Dominant spatial period, px (0 = none).</param>
    /// <param name="dominantOrient">Gradient-orientation bin of the dominant period (-1 = none); a change of
    /// orientation is treated as a different pattern.</param>
    /// <param name="cycles">Cycles the current periodic evaluation covers — the rule's own cycle count gate.</param>
    /// <param name="lightNits">Mean light-state luminance, cd/m².</param>
    /// <param name="darkNits">Mean dark-state luminance, cd/m².</param>
    /// <param name="phaseShift">Phase shift of this evaluation — drives flow detection.</param>
    public PatternResult Ingest(double patternedArea, int dominantPeriod, int dominantOrient, double cycles, double lightNits, double darkNits, double phaseShift)
    {
        bool cyclesOk = cycles > _minCycles;
        bool contrastHarmful = Bt1702Luminance.IsHarmfulTransition(lightNits, darkNits);

        // Losing the gate clears the phase history, so a pattern that returns starts a new episode
        // as "changing".
        if (dominantPeriod <= 0 || !cyclesOk || !contrastHarmful)
        {
            // The period and orientation are still recorded, so the next evaluation's stability
            // check compares against this one.
            _lastPeriod = dominantPeriod;
            _lastOrient = dominantOrient;
            _phaseHist.Clear();
            return new PatternResult(false, patternedArea, "none", contrastHarmful, cyclesOk);
        }

        // Period AND orientation are compared, not period alone: a different orientation bin is a different pattern.
        bool periodStable = dominantOrient == _lastOrient
            && !(Math.Abs(dominantPeriod - _lastPeriod) > Math.Max(1, _lastPeriod / 10));

        // An orientation or period change starts a new history, so phases of the old pattern
        // are not judged together with the new one.
        if (!periodStable)
        {
            _phaseHist.Clear();
        }

        _phaseHist.Enqueue(phaseShift);
        while (_phaseHist.Count > _historyLen)
        {
            _phaseHist.Dequeue();
        }

        _lastPeriod = dominantPeriod;
        _lastOrient = dominantOrient;

        string regime;
        double threshold;
        bool flowing = false;

        // A pattern that just changed or has few phases is judged at the lower changing threshold,
        // the stricter of the two defaults.
        if (!periodStable || _phaseHist.Count < 3)
        {
            // No stable phase history yet: the only evidence is that a pattern IS present.
            regime = "changing";
            threshold = _changingArea;
        }
        else
        {
            double sum = 0;
            foreach (var p in _phaseHist)
            {
                sum += p;
            }

            double mean = sum / _phaseHist.Count;

            double sq = 0;
            foreach (var p in _phaseHist)
            {
                double d = p - mean;
                sq += d * d;
            }

            // Population standard deviation, dividing by the count and not count - 1.
            double std = Math.Sqrt(sq / _phaseHist.Count);

            // Sign stability across the window (ignoring zero samples).
            bool signStable = true;
            // A mean of exactly zero gives sign 0, which leaves signStable true; that case is
            // always caught by the stationary test first, which requires |mean| below 0.5.
            int sign = Math.Sign(mean);
            foreach (var p in _phaseHist)
            {
                double direction = Math.Sign(p);
                if (sign != 0 && direction != 0 && direction != sign)
                {
                    signStable = false;
                    break;
                }
            }

            // Stationary is tested before flowing, so a small consistent drift below 0.5 counts as
            // stationary, not harmless motion.
            if (Math.Abs(mean) < 0.5 && std < 0.75)
            {
                // Stable, modest phase shift.
                regime = "stationary";
                threshold = _stationaryArea;
            }
            else if (signStable && Math.Abs(mean) >= 0.5 && std < Math.Abs(mean) * 0.5)
            {
                // Consistent shift in one direction: the pattern moves smoothly — harmless.
                regime = "flowing";
                threshold = _changingArea;
                flowing = true;
            }
            else
            {
                regime = "changing";
                threshold = _changingArea;
            }
        }

        // Flowing is never harmful whatever its area; the other regimes need an area strictly
        // above their threshold.
        bool isHarmful = !flowing && patternedArea > threshold;
        return new PatternResult(isHarmful, patternedArea, regime, contrastHarmful, cyclesOk);
    }

    /// <summary>One harmful-pattern judgment together with the regime classification of the periodic content.</summary>
    /// <param name="Harmful">True when the pattern is judged harmful.</param>
    /// <param name="Area">Fraction of the screen that was periodic when this verdict was reached.</param>
    /// <param name="Regime">"stationary" | "flowing" | "changing" | "none".</param>
    /// <param name="ContrastHarmful">The light/dark state swap is a harmful-by-luminance jump.</param>
    /// <param name="CyclesOk">The periodic evaluation covers a sufficient cycle count.</param>
    public readonly record struct PatternResult(
        bool Harmful,
        double Area,
        string Regime,
        bool ContrastHarmful,
        bool CyclesOk);
}

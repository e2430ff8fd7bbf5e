/*
 * Finds a repeating period in a numeric profile from its normalized autocorrelation, taking the
 * first lag that is a strong local peak, is backed by a harmonic near twice that lag and shows
 * enough peak-to-trough swing across phase averages. Any failed gate returns the default result.
 */
using System;

namespace SelreRa.Core.QC;

/// <summary>
/// Periodicity detection for PSE noise.
/// </summary>
public static class PsePeriodicity
{
    /// <summary>
    /// Find the dominant repeating period in <paramref name="profile"/> via
    /// autocorrelation. Rejects a candidate whose peak-to-trough phase swing
    /// is below <paramref name="minAmplitudeNits"/>.
    /// </summary>
    public static PeriodicityResult Analyze(
        double[] profile, int minPeriod = 4,
        double strongThreshold = 0.6, double harmonicThreshold = 0.3,
        double minAmplitudeNits = 20.0)
    {
        var n = profile?.Length ?? 0;
        // At least two periods of minPeriod plus one are needed, e.g. minPeriod 4 needs n of 10 or
        // more; null counts as empty.
        if (n < 2 * (minPeriod + 1)) return default;

        // Demean.
        var mean = 0.0;
        for (var i = 0; i < n; i++) mean += profile[i];
        mean /= n;
        var variance = 0.0;
        for (var i = 0; i < n; i++)
        {
            var d = profile[i] - mean;
            variance += d * d;
        }
        // A flat profile has no period and would otherwise divide by zero.
        if (variance < 1e-9) return default;

        var maxLag = n / 3;
        // Correlation runs past maxLag so the harmonic check near twice any candidate lag has
        // data, e.g. n=30 gives maxLag 10 and maxTested 22.
        var maxTested = Math.Min(n - 1, 2 * maxLag + 2);
        var r = new double[maxTested + 1];
        for (var lag = 1; lag <= maxTested; lag++)
        {
            var sum = 0.0;
            for (var i = 0; i + lag < n; i++)
                sum += (profile[i] - mean) * (profile[i + lag] - mean);
            r[lag] = sum / variance;
        }

        for (var lag = minPeriod; lag <= maxLag; lag++)
        {
            // The negated comparisons also skip NaN correlations.
            if (!(r[lag] >= strongThreshold)) continue;
            if (!(r[lag] >= r[lag - 1])) continue;
            if (lag + 1 <= maxTested && !(r[lag] >= r[lag + 1])) continue;

            var twoLag = 2 * lag;
            if (twoLag >= n) return default;
            var harmonicMax = 0.0;
            // Allowing plus or minus two lags tolerates periods that are not whole samples.
            for (var h = -2; h <= 2; h++)
            {
                var idx = twoLag + h;
                if (idx > 0 && idx <= maxTested && r[idx] > harmonicMax)
                    harmonicMax = r[idx];
            }
            if (harmonicMax < harmonicThreshold) continue;

            var periodMm = (double)n / lag;
            // This is n over lag, e.g. n=60, lag=10 gives 6; a first qualifying lag at or below 5
            // ends the search.
            if (periodMm <= 5.0) return default;

            // Only whole periods are averaged, e.g. n=23, lag=5 uses 20 samples, four per phase.
            var aligned = (n / lag) * lag;
            var sums = new double[lag];
            var counts = new int[lag];
            for (var i = 0; i < aligned; i++)
            {
                var phase = i % lag;
                sums[phase] += profile[i];
                counts[phase]++;
            }
            var phaseMax = double.MinValue;
            var phaseMin = double.MaxValue;
            for (var p = 0; p < lag; p++)
            {
                if (counts[p] == 0) continue;
                var avg = sums[p] / counts[p];
                if (avg > phaseMax) phaseMax = avg;
                if (avg < phaseMin) phaseMin = avg;
            }
            var amplitude = phaseMax - phaseMin;
            if (amplitude < minAmplitudeNits) return default;

            return new PeriodicityResult(true, lag, periodMm, r[lag], phaseMax, phaseMin);
        }
        return default;
    }
}

using System;
using System.Runtime.CompilerServices;
using System.Globalization;

namespace SelreRa.Avalonia.Common.Player
{
    /// <summary>
    /// Observe frame delivery. Records the interval between delivered frames
    /// and, once per window (~2 s by default), logs the delivered fps, mean
    /// and standard deviation of the interval, its range and how many
    /// intervals ran late against the frame budget. Logs only.
    /// </summary>
    public sealed class PacingMeter
    {
        private readonly Action<string> _log;
        private readonly string _tag;
        private readonly double _budgetMs;
        private readonly double _windowMs;   // log cadence (wall ms)
        private int _n;
        private double _sum, _sumSq, _min, _max;
        private int _late;                   // intervals > 1.5x budget
        private long _lastMs = -1;
        public PacingMeter(Action<string> log, string tag, double budgetMs,
                           double windowMs = 2000)
        {
            _log = log;
            _tag = tag ?? "";
            // A non-positive budget falls back to 24 fps, about 41.7 ms, so the late threshold
            // below stays meaningful.
            _budgetMs = budgetMs > 0 ? budgetMs : 1000.0 / 24;
            _windowMs = windowMs > 0 ? windowMs : 2000;
            Reset();
        }
        private void Reset()
        {
            // _min starts at MaxValue so the first interval of a window always replaces it.
            _n = 0; _sum = 0; _sumSq = 0; _min = double.MaxValue; _max = 0; _late = 0;
        }

        /// <summary>Stamp one delivered frame at nowMs (Stopwatch ms).</summary>
        public void Mark(long nowMs)
        {
            // The first mark after construction or FinalFlush only sets the reference time and
            // records no interval.
            if (_lastMs >= 0)
            {
                double dt = nowMs - _lastMs;
                // A clock step backwards counts as a zero interval rather than a negative one.
                if (dt < 0) dt = 0;
                _n++; _sum += dt; _sumSq += dt * dt;
                if (dt < _min) _min = dt;
                if (dt > _max) _max = dt;
                // Late means over 1.5x budget: at 41.7 ms that is anything over 62.5 ms.
                if (dt > _budgetMs * 1.5) _late++;
                // The window is measured by the summed intervals, not by wall time, so a stall
                // still closes the window once the gaps add up.
                if (_sum >= _windowMs && _n >= 2) Flush();
            }
            _lastMs = nowMs;
        }

        /// <summary>Flush a partial window (call on stop/seek/close).</summary>
        public void FinalFlush() { if (_n >= 2) Flush(); _lastMs = -1; }

        private void Flush()
        {
            double mean = _sum / _n;
            // E[x^2] - mean^2 can round slightly below zero when intervals are nearly equal, hence
            // the clamp.
            double var = _sumSq / _n - mean * mean;
            if (var < 0) var = 0;
            double sd = Math.Sqrt(var);
            double fps = mean > 0 ? 1000.0 / mean : 0;
            // Logging failures are swallowed so metering never disturbs playback.
            try { _log?.Invoke(string.Format(CultureInfo.InvariantCulture,
                "[pace] {0}: {1:0.0} fps delivered | mean {2:0.0}ms sd {3:0.0}ms | {4:0.0}-{5:0.0}ms range | {6}/{7} late (budget {8:0.0}ms)",
                _tag, fps, mean, sd, _min, _max, _late, _n, _budgetMs)); } catch { }
            Reset();
        }
    }
}

using System;
using Avalonia.Controls;

namespace SelreRa.Avalonia.Common.Video;

/// <summary>
/// Measures the effective render-tick rate of one window, fed by
/// <c>TopLevel.RequestAnimationFrame</c> — analysis only.
/// Logs mean/sd/min/max of the tick intervals roughly every 2 s.
/// Sampling is off until <see cref="Start"/> is called.
/// </summary>
public sealed class RenderTickProbe
{
    private readonly TopLevel _top;
    private readonly string _label;
    private readonly Action<string> _log;
    private bool _running;
    private bool _warned;
    private bool _pending;
    private TimeSpan? _last;
    private double _sum, _sumSq, _min, _max;
    private int _n;
    private long _windowStartMs;

    public RenderTickProbe(TopLevel top, string label, Action<string> log)
    {
        _top = top ?? throw new ArgumentNullException(nameof(top));
        _label = label ?? "";
        _log = log ?? (_ => { });
    }

    /// <summary>Begin sampling. Idempotent.</summary>
    public void Start()
    {
        if (_running)
            return;
        _running = true;
        _windowStartMs = Environment.TickCount64;
        Reset();
        // A tick still pending from before a quick Stop carries on sampling itself.
        if (!_pending)
            Arm();
    }

    /// <summary>Stop sampling; the pending tick is simply not re-armed.</summary>
    public void Stop() => _running = false;

    private void Arm()
    {
        if (!_running)
            return;
        try
        {
            _pending = true;
            _top.RequestAnimationFrame(OnTick);
        }
        catch (Exception e)
        {
            _pending = false;
            // Disable rather than fail on every frame.
            _running = false;
            if (!_warned)
            {
                _warned = true;
                _log($"[rtick] {_label}: RequestAnimationFrame unavailable -- {e.GetType().Name}: {e.Message}");
            }
        }
    }

    private void OnTick(TimeSpan t)
    {
        _pending = false;
        if (!_running)
            return;
        // The first tick only sets the baseline; intervals begin with the second tick.
        if (_last is { } last)
        {
            var ms = (t - last).TotalMilliseconds;
            // Zero or negative gaps are dropped as well, so repeated timestamps do not count as
            // zero-length intervals.
            if (ms > 0 && ms < 1000) // a paused window can stall seconds; drop those
            {
                _sum += ms;
                _sumSq += ms * ms;
                if (ms < _min) _min = ms;
                if (ms > _max) _max = ms;
                _n++;
            }
        }
        _last = t;
        var now = Environment.TickCount64;
        // A report needs at least 2 intervals as well as 2 s of elapsed time. If every interval is
        // dropped, nothing is logged and the window keeps growing until valid samples arrive.
        if (now - _windowStartMs >= 2000 && _n > 1)
        {
            var mean = _sum / _n;
            // This is the population variance, E[x²] − mean². Rounding can make it slightly
            // negative, which the next line clamps to 0. For example, intervals of 16 and 18 ms
            // give a mean of 17, a variance of 1 and an sd of 1.
            var variance = _sumSq / _n - mean * mean;
            var sd = variance > 0 ? Math.Sqrt(variance) : 0;
            var hz = mean > 0 ? 1000 / mean : 0;
            _log(string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "[rtick] {0}: {1:0.0} Hz  mean {2:0.00} ms  sd {3:0.00}  min {4:0.00}  max {5:0.00}  ({6} intervals)",
                _label, hz, mean, sd, _min, _max, _n));
            Reset();
            _windowStartMs = now;
        }
        // Each callback fires once, so sampling continues only by asking for the next frame.
        Arm();
    }

    private void Reset()
    {
        _sum = _sumSq = 0;
        // The minimum starts at a very large value so that the first accepted interval replaces
        // it.
        _min = 1e9;
        _max = 0;
        _n = 0;
    }
}

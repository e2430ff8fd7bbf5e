/*
 * Records frame-arrival times in a fixed 1024-slot ring buffer and turns a trailing window of them
 * into cadence statistics. Mark and Reset change the buffer under a lock. Snapshot copies the
 * buffer under that same lock, then works outside it to compute frame rate, mean and largest gap,
 * and a late-frame count. IsLocked takes a short and a long snapshot and decides whether the long
 * one matches a target rate.
 */
namespace SelreRa.Avalonia.Common.Video;

public sealed class CadenceTracker
{
    public const double LockWindowMs = 10000d;
    public const double LockMinSpanMs = 2000d;

    private readonly long[] _ts = new long[1024];
    private int _head;
    private int _cnt;
    private readonly object _gate = new();

    public readonly struct Snap
    {
        public readonly bool Active;
        public readonly double Fps;
        public readonly double MeanMs;
        public readonly double MaxMs;
        public readonly int Late;
        public readonly int Frames;
        public Snap(bool a, double f, double mean, double max, int late, int frames)
        { Active = a; Fps = f; MeanMs = mean; MaxMs = max; Late = late; Frames = frames; }
    }

    public void Mark(long nowMs)
    {
        lock (_gate)
        {
            _ts[_head] = nowMs;
            // Once the buffer is full, each new mark overwrites the oldest slot, and _cnt stays at
            // 1024.
            _head = (_head + 1) % _ts.Length;
            if (_cnt < _ts.Length) _cnt++;
        }
    }

    public static bool IsLocked(Snap shortWin, Snap longWin, double targetFps)
    {
        if (targetFps <= 0 || !shortWin.Active || shortWin.Late > 0) return false;
        if (!longWin.Active || longWin.Frames < 2) return false;
        // The span is rebuilt as mean × (frames − 1). For example, 121 frames at a 41.7 ms mean
        // span about 5004 ms. At 24 fps that expects 120.1 intervals, and the actual 120 is within
        // one, so the cadence counts as locked.
        double span = longWin.MeanMs * (longWin.Frames - 1);
        if (span < LockMinSpanMs) return false;
        double expect = span * targetFps / 1000.0;
        return Math.Abs(longWin.Frames - 1 - expect) <= 1.0;
    }

    public void Reset()
    {
        lock (_gate) { _head = 0; _cnt = 0; }
    }

    public Snap Snapshot(long nowMs, double budgetMs, double windowMs = 1500)
    {
        long[] arr;
        int cnt;
        lock (_gate)
        {
            cnt = _cnt;
            if (cnt == 0) return default;
            arr = new long[cnt];
            // Finds the index of the oldest entry, and the double modulo keeps it non-negative.
            // For example, head 3 with 1024 entries gives slot 3, and head 5 with 5 entries gives
            // slot 0.
            int start = ((_head - _cnt) % _ts.Length + _ts.Length) % _ts.Length;
            for (int i = 0; i < cnt; i++) arr[i] = _ts[(start + i) % _ts.Length];
        }
        long cutoff = nowMs - (long)windowMs;
        int lo = 0;
        while (lo < cnt && arr[lo] < cutoff) lo++;
        int n = cnt - lo;
        if (n < 2) return default;
        long span = arr[cnt - 1] - arr[lo];
        bool active = nowMs - arr[cnt - 1] < 500;
        if (span <= 0) return new Snap(active, 0, 0, 0, 0, n);
        double mean = (double)span / (n - 1);
        double fps = 1000.0 / mean;
        double max = 0;
        int late = 0;
        for (int i = lo + 1; i < cnt; i++)
        {
            double d = arr[i] - arr[i - 1];
            if (d > max) max = d;
            // A gap longer than 1.5 × budget counts as late, so a 41.7 ms budget flags gaps over
            // 62.55 ms. A budget of zero or less turns counting off.
            if (budgetMs > 0 && d > budgetMs * 1.5) late++;
        }
        return new Snap(active, fps, mean, max, late, n);
    }
}

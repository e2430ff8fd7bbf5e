namespace SelreRa.Core.Audio;

/// <summary>
/// A phase scope's feed: the running correlation, the left/right balance in dB and the
/// decimated (L, R) trace points, oldest first.
/// </summary>
public sealed record PhaseSnapshot(double Correlation, double BalanceDb, float[] Pairs)
{
    /// <summary>
    /// NaN readings and an empty trace stand for no audio yet; Snapshot gives NaN the same way once
    /// the smoothed power of a channel falls below 1e-12.
    /// </summary>
    public static readonly PhaseSnapshot None = new(double.NaN, double.NaN, Array.Empty<float>());
}

/// <summary>
/// The trace and statistics source of a phase scope.
///
/// The statistics are one-pole smoothed mean squares and cross products with a time
/// constant of the given window. The trace keeps every stride-th sample pair in a ring
/// of <see cref="PointCount"/> points.
/// </summary>
public sealed class StereoPhaseMeter
{
    /// <summary>Decimated points kept in the ring, after the stride.</summary>
    public const int PointCount = 2048;

    /// <summary>
    /// Per-sample weight of each new value. At 48 kHz and 0.3 s the time constant is 14400 samples,
    /// so alpha = 1 - exp(-1/14400), about 6.9e-5.
    /// </summary>
    private readonly double _alpha;
    /// <summary>
    /// Interleaved as L, R per point, so point k sits at 2k and 2k+1.
    /// </summary>
    private readonly float[] _ring = new float[PointCount * 2];

    private double _ll, _rr, _lr;
    private int _pos;
    private int _stride;
    private int _tick;
    private readonly int _left;
    private readonly int _right;

    public StereoPhaseMeter(int sampleRate, double windowSeconds = 0.3,
        int pointStride = 4, int left = 0, int right = 1)
    {
        _left = left;
        _right = right;
        // One-pole smoothing with a time constant of windowSeconds.
        _alpha = 1.0 - Math.Exp(-1.0 / Math.Max(1, sampleRate * windowSeconds));
        _stride = Math.Max(1, pointStride);
    }

    /// <param name="channels">The number of interleaved channels.</param>
    public void Process(float[] interleaved, int frames, int channels)
    {
        // Drops the block when either chosen channel lies beyond the frame width, so the reads
        // below stay inside each frame; the caller must still pass at least frames * channels
        // samples.
        if (channels <= Math.Max(_left, _right) || channels < 2 || frames <= 0) return;

        int offset = 0;
        for (int i = 0; i < frames; i++)
        {
            double l = interleaved[offset + _left];
            double r = interleaved[offset + _right];
            // Each statistic moves a fraction alpha toward the new product, an exponential average
            // over about windowSeconds.
            _ll += _alpha * (l * l - _ll);
            _rr += _alpha * (r * r - _rr);
            _lr += _alpha * (l * r - _lr);
            // The tick count carries across calls, so the stride keeps its spacing over block
            // edges.
            if (++_tick >= _stride)
            {
                _tick = 0;
                _ring[_pos * 2] = (float)l;
                _ring[_pos * 2 + 1] = (float)r;
                // _pos always names the oldest point, the next one to overwrite.
                _pos = (_pos + 1) % PointCount;
            }
            offset += channels;
        }
    }

    public PhaseSnapshot Snapshot()
    {
        // Geometric mean of the two powers; correlation is their cross product over this, within
        // [-1, 1].
        double denominator = Math.Sqrt(_ll * _rr);
        // Correlation and balance are undefined in silence.
        double correlation = denominator > 1e-12 ? Math.Clamp(_lr / denominator, -1.0, 1.0) : double.NaN;
        // Positive when left is louder; equal powers give 0 dB, left at four times the power of
        // right gives about +6 dB.
        double balanceDb = _ll > 1e-12 && _rr > 1e-12 ? 10.0 * Math.Log10(_ll / _rr) : double.NaN;

        // Unroll the ring oldest-first.
        var pairs = new float[PointCount * 2];
        for (int i = 0; i < PointCount; i++)
        {
            // Starting at _pos puts the oldest point first. Before the ring fills, the leading
            // points stay zero.
            int slot = (_pos + i) % PointCount;
            pairs[i * 2] = _ring[slot * 2];
            pairs[i * 2 + 1] = _ring[slot * 2 + 1];
        }

        return new PhaseSnapshot(correlation, balanceDb, pairs);
    }
}


/*
 * Measures multichannel audio that arrives as interleaved float frames. It tracks sample peak,
 * true peak, raw RMS and K-weighted loudness for each channel, and M-weighted Leq(M) when a
 * cascade exists. Feed filters every sample into running sums, and each completed 100 ms hop is
 * turned by FlushHop into stored per-hop means that also drive the live momentary and short-term
 * windows. Live reads that shared state at any time without ending the run. Finish flushes the
 * last partial hop and derives integrated loudness, LRA, maxima, true peak and per-second Leq(M)
 * from the stored per-hop lists.
 */
namespace SelreRa.Core.Audio;

public sealed class AudioLevelAnalyzer
{
    public const double HopSec = 0.1;
    /// <summary>
    /// Added to 10·log10 of the gain-weighted M-weighted mean square to put every Leq(M) figure on
    /// its reporting scale.
    /// </summary>
    public const double LeqMOffsetDb = 108.01029995663981;

    private readonly int _ch;
    private readonly int _fs;
    private readonly int _hopSamples;
    private readonly Biquad[] _pre;
    private readonly Biquad[] _rlb;
    private readonly Biquad[][] _m;                 // null when no M-weighting cascade is available
    private readonly double[] _weight;              // BS.1770 per-channel weight
    private readonly double[] _mGain;               // per-channel Leq(M) gain
    private readonly string[] _names;
    /// <summary>
    /// Kept only when the role list matched the channel count; otherwise null and index-based rules
    /// apply.
    /// </summary>
    private readonly IReadOnlyList<DcpChannel>? _roles;
    private readonly LoudnessLayout _layout;

    // Per-hop accumulators.
    private readonly double[] _rawSumSq;
    private readonly double[] _kSumSq;
    private readonly double[] _mSumSq;
    private readonly double[] _peak;
    /// <summary>
    /// Frames in the current, unflushed hop; FlushHop divides the hop sums by it and resets it.
    /// </summary>
    private long _hopFill;

    private readonly List<float> _times = new();
    private readonly List<float[]> _chRmsDb = new();    // per hop, per channel
    /// <summary>
    /// Stored per-hop means let both the live windows and Finish rebuild any window without
    /// touching samples again.
    /// </summary>
    private readonly List<double[]> _kMeanSqHop = new(); // per hop, per channel mean(x^2) K-weighted

    // Grand accumulators across the whole run, for the final channel RMS + overall Leq(M).
    private readonly double[] _grandRawSumSq;
    private readonly double[] _grandMSumSq;
    private long _grandFrames;
    /// <summary>
    /// Filled every hop even without an M cascade; the values are then all zero because _mSumSq
    /// never grows.
    /// </summary>
    private readonly List<double[]> _mMeanSqHop = new();

    // True peak per channel (dBTP) over the whole run.
    private readonly TruePeakMeter[] _tp;
    /// <summary>
    /// Unlike _peak, which holds the whole-run maximum, this is cleared at every hop.
    /// </summary>
    private readonly double[] _hopPeak;
    private readonly List<float[]> _peakHop = new();

    public AudioLevelAnalyzer(int channels, int sampleRate, string[]? names = null,
        IReadOnlyList<DcpChannel>? roles = null, LoudnessLayout? layout = null)
    {
        // Channel count is clamped to at least 1, and a non-positive sample rate falls back to
        // 48000.
        _ch = Math.Max(1, channels);
        _fs = sampleRate > 0 ? sampleRate : 48000;
        // For example 48000 Hz gives 4800 frames per hop and 44100 Hz gives 4410; very low rates
        // still get at least 1.
        _hopSamples = Math.Max(1, (int)Math.Round(_fs * HopSec));
        _pre = new Biquad[_ch];
        _rlb = new Biquad[_ch];
        for (int i = 0; i < _ch; i++)
        {
            _pre[i] = Biquad.KweightingPre(_fs);
            _rlb[i] = Biquad.KweightingRlb(_fs);
        }
        // The first cascade only probes availability and is discarded. If it is null, _m stays
        // null and every Leq(M) output becomes NaN; otherwise each channel gets its own instances,
        // like _pre and _rlb.
        var m = Biquad.MweightingCascade(_fs);
        if (m != null)
        {
            _m = new Biquad[_ch][];
            for (int i = 0; i < _ch; i++) _m[i] = Biquad.MweightingCascade(_fs)!;
        }

        // Roles count only when their number equals the clamped channel count; explicit names
        // still override role labels.
        bool labelled = roles != null && roles.Count == _ch;
        _names = names ?? (labelled ? RoleNames(roles!) : DefaultNames(_ch));
        _roles = labelled ? roles : null;
        _weight = new double[_ch];
        _mGain = new double[_ch];
        for (int i = 0; i < _ch; i++)
        {
            _weight[i] = labelled ? LoudnessWeight(roles![i]) : LoudnessWeight(i, _ch);
            // Weight and gain are separate, so LFE (index 3 or Lfe kind) gets loudness weight 0
            // but Leq(M) gain 1.0.
            _mGain[i] = labelled ? LeqMGain(roles![i]) : LeqMGain(i, _ch);
        }

        _rawSumSq = new double[_ch];
        _kSumSq = new double[_ch];
        _mSumSq = new double[_ch];
        _peak = new double[_ch];
        _hopPeak = new double[_ch];
        _grandRawSumSq = new double[_ch];
        _grandMSumSq = new double[_ch];
        _tp = new TruePeakMeter[_ch];
        for (int i = 0; i < _ch; i++) _tp[i] = new TruePeakMeter();
        _layout = layout ?? SynthLayout(_ch, labelled);
    }

    /// <summary>BS.1770 per-channel weight by channel index. 1.0 for mono/stereo and front channels, 1.41 for
    /// surrounds (indices 4 and 5), 0.0 (excluded) for LFE (index 3) and for channels beyond the sixth.</summary>
    public static double LoudnessWeight(int idx, int channels)
    {
        if (channels <= 2) return 1.0;
        if (idx == 3) return 0.0;                 // LFE
        if (idx >= 6) return 0.0;                 // channels beyond the sixth are excluded
        if (idx == 4 || idx == 5) return 1.41;    // surrounds
        return 1.0;
    }

    /// <summary>Leq(M) gain by channel index: 1.0 for mono/stereo and front channels, 0.5 for surrounds
    /// (indices 4 and 5), 0.0 for channels beyond the sixth.</summary>
    public static double LeqMGain(int idx, int channels)
    {
        // Unlike LoudnessWeight, index 3 is not special-cased, so in a 5.1 layout the LFE
        // contributes to Leq(M) at 1.0.
        if (channels <= 2) return 1.0;
        if (idx >= 6) return 0.0;
        if (idx == 4 || idx == 5) return 0.5;
        return 1.0;
    }

    /// <summary>Per-channel BS.1770 gate weight from the role: programme channels with a side-surround
    /// label 1.41, other programme channels 1.0, everything else (LFE, excluded) 0.0.</summary>
    public static double LoudnessWeight(DcpChannel ch)
    {
        if (ch.Kind != ChannelKind.Programme) return 0.0;             // LFE / excluded
        return IsSideSurroundLabel(ch.Label) ? 1.41 : 1.0;
    }

    /// <summary>Leq(M) gain from the role: programme channels with a surround label 0.5, other programme
    /// channels 1.0, LFE 1.0, everything else 0.0.</summary>
    public static double LeqMGain(DcpChannel ch)
    {
        switch (ch.Kind)
        {
            case ChannelKind.Programme:
                return IsSurroundLabel(ch.Label) ? 0.5 : 1.0;
            case ChannelKind.Lfe:
                return 1.0;
            default:
                return 0.0;
        }
    }

    /// <summary>
    /// This set includes Cs, Lrs and Rrs, which IsSideSurroundLabel lacks. A channel labelled "Lrs"
    /// therefore gets Leq(M) gain 0.5 but loudness weight 1.0.
    /// </summary>
    private static bool IsSurroundLabel(string label) => label is "Ls" or "Rs" or "Cs" or "Lss" or "Lrs" or "Lst" or "Rss" or "Rrs" or "Rst" or "S";

    /// <summary>Surround labels that get the 1.41 loudness weight.</summary>
    private static bool IsSideSurroundLabel(string label) =>
        label is "Ls" or "Rs" or "Lss" or "Lst" or "Rss" or "Rst" or "S";

    private static string[] RoleNames(IReadOnlyList<DcpChannel> roles)
    {
        var n = new string[roles.Count];
        // A blank label falls back to a 1-based name, e.g. the third channel becomes "Ch3".
        for (int i = 0; i < n.Length; i++) n[i] = string.IsNullOrWhiteSpace(roles[i].Label) ? "Ch" + (i + 1) : roles[i].Label;
        return n;
    }

    public static string[] DefaultNames(int channels) => channels switch
    {
        1 => new[] { "Mono" },
        2 => new[] { "L", "R" },
        _ => Build(channels)
    };

    private static string[] Build(int channels)
    {
        string[] defaults = { "L", "R", "C", "LFE", "Ls", "Rs", "Ch7", "Ch8", "Ch9", "Ch10", "Ch11", "Ch12" };
        var n = new string[channels];
        // Past the twelve defaults the name is generated, e.g. the 13th channel becomes "Ch13".
        for (int i = 0; i < channels; i++) n[i] = i < defaults.Length ? defaults[i] : $"Ch{i + 1}";
        return n;
    }

    // Live readout state. A 400 ms block is recorded at every hop once four hops exist; the per-hop
    // 3 s short-term values feed LRA. Integrated and LRA are recomputed on every reading while fewer
    // than LiveExactBlocks blocks exist, and past that only every LiveRefreshBlocks blocks, reusing
    // the cached values in between.
    private readonly List<double> _liveBlockZ = new();  // 400 ms-window weighted mean-square sum (same as Finish's z)
    private readonly List<double> _liveBlockL = new();  // 400 ms-window loudness in LUFS (for the -70 LUFS absolute gate)
    private readonly List<float>  _liveShortTerm = new(); // per-hop 3-s window LUFS (for LRA)
    private const int LiveExactBlocks = 600;            // below this, recompute on every reading
    private const int LiveRefreshBlocks = 10;           // past it, recompute every this many blocks
    /// <summary>
    /// -1 means no cached Integrated/LRA exists yet.
    /// </summary>
    private int _liveCacheBlocks = -1;
    private double _liveIntegrated = double.NaN;
    private double _liveLra = double.NaN;
    // Momentary/short-term and their maxima, updated at each 100 ms hop.
    private double _liveMomentary = double.NegativeInfinity;
    private double _liveShort = double.NegativeInfinity;
    /// <summary>
    /// NaN until the respective window has filled once.
    /// </summary>
    private double _liveMaxMom = double.NaN;
    private double _liveMaxShort = double.NaN;

    public void Feed(float[] interleaved, int frameCount)
    {
        // Expects at least frameCount × channel-count values ordered frame by frame; a null buffer
        // or non-positive count is ignored.
        if (interleaved == null || frameCount <= 0) return;
        int idx = 0;
        for (int i = 0; i < frameCount; i++)
        {
            for (int c = 0; c < _ch; c++)
            {
                double x = interleaved[idx++];
                double ax = x < 0 ? -x : x;
                if (ax > _peak[c]) _peak[c] = ax;
                if (ax > _hopPeak[c]) _hopPeak[c] = ax;
                // The true-peak meter sees the unfiltered sample.
                _tp[c].Push(x);

                double xsq = x * x;
                _rawSumSq[c] += xsq;
                _grandRawSumSq[c] += xsq;

                // K-weighting runs the pre-filter first and then the RLB stage on its output.
                double k = _pre[c].Process(x);
                k = _rlb[c].Process(k);
                double ksq = k * k;
                _kSumSq[c] += ksq;

                if (_m != null)
                {
                    double v = x;
                    foreach (var s in _m[c]) v = s.Process(v);
                    double msq = v * v;
                    _mSumSq[c] += msq;
                    _grandMSumSq[c] += msq;
                }
            }
            _hopFill++;
            _grandFrames++;
            // Hops close on exact frame counts, so a hop can span several Feed calls and the hop
            // grid does not depend on buffer sizes.
            if (_hopFill >= _hopSamples) FlushHop();
        }
    }

    private void FlushHop()
    {
        // Keeps Finish from emitting an empty hop when the last Feed ended exactly on a hop
        // boundary.
        if (_hopFill == 0) return;
        var rms = new float[_ch];
        var kHop = new double[_ch];
        var mHop = new double[_ch];
        for (int c = 0; c < _ch; c++)
        {
            double meanSq = _rawSumSq[c] / _hopFill;
            // Mean squares at or below 1e-12 floor to -120 dB; a full-scale sine has mean square
            // 0.5, which gives about -3.01 dB.
            rms[c] = (float)(meanSq > 1e-12 ? 10.0 * Math.Log10(meanSq) : -120.0);
            kHop[c] = _kSumSq[c] / _hopFill;
            mHop[c] = _mSumSq[c] / _hopFill;
            _rawSumSq[c] = 0; _kSumSq[c] = 0; _mSumSq[c] = 0;
        }
        var hopPeak = new float[_ch];
        for (int c = 0; c < _ch; c++)
        {
            // Amplitude uses 20·log10, so a peak of 0.5 gives about -6.02 dB.
            hopPeak[c] = (float)(_hopPeak[c] > 1e-9 ? 20.0 * Math.Log10(_hopPeak[c]) : -120.0);
            _hopPeak[c] = 0;
        }
        _peakHop.Add(hopPeak);
        // Stamps the hop centre. For the first full hop at 48 kHz this is (4800 − 2400) / 48000 =
        // 0.05 s; a short final hop is centred on its own length.
        _times.Add((float)((_grandFrames - _hopFill / 2.0) / _fs));
        _chRmsDb.Add(rms);
        _kMeanSqHop.Add(kHop);
        _mMeanSqHop.Add(mHop);
        _hopFill = 0;
        // Runs after the lists grow, so H in UpdateLive already counts this hop.
        UpdateLive();
    }

    // Per hop: one 4-hop (400 ms) window and one 30-hop (3 s) window over the latest hops.
    private void UpdateLive()
    {
        int H = _kMeanSqHop.Count;
        // Window-mean of weighted channel sums of K-weighted mean-square, as in Finish
        // (-0.691 + 10log10 gives LUFS).
        double Window(int n)
        {
            // Averages the last n hops, or all hops while fewer exist. With H = 2 and n = 4, lo =
            // 0 and c = 2; channels with zero weight are skipped.
            int lo = Math.Max(0, H - n), c = H - lo; double sum = 0;
            for (int ch = 0; ch < _ch; ch++)
            {
                if (_weight[ch] <= 0) continue;
                double s = 0;
                for (int j = lo; j < H; j++) s += _kMeanSqHop[j][ch];
                sum += _weight[ch] * (s / c);
            }
            return sum;
        }
        int momentaryHops = 4;    // 400 ms momentary window
        int shortTermHops = 30;   // 3 s short-term window

        double shortRaw = Window(shortTermHops);
        // -0.691 + 10·log10 converts the weighted sum to LUFS; a sum of 1.0 reads -0.691 LUFS.
        _liveShort = shortRaw > 1e-12 ? -0.691 + 10.0 * Math.Log10(shortRaw) : double.NegativeInfinity;
        // Added on every hop, including the first 29 partial windows, with the same -120 floor
        // Finish uses for its short-term series.
        _liveShortTerm.Add(shortRaw > 1e-12 ? (float)(-0.691 + 10.0 * Math.Log10(shortRaw)) : -120f);
        // The maximum only counts once a full 3 s window exists.
        if (H >= shortTermHops && (double.IsNaN(_liveMaxShort) || _liveShort > _liveMaxShort)) _liveMaxShort = _liveShort;

        // Momentary per 100 ms hop.
        double momRaw = Window(momentaryHops);
        _liveMomentary = momRaw > 1e-12 ? -0.691 + 10.0 * Math.Log10(momRaw) : double.NegativeInfinity;
        if (H >= momentaryHops && (double.IsNaN(_liveMaxMom) || _liveMomentary > _liveMaxMom)) _liveMaxMom = _liveMomentary;

        // 400 ms-window Integrated block — one per completed window.
        if (H >= momentaryHops)
        {
            _liveBlockZ.Add(momRaw);
            // The -200 floor lies below the -70 LUFS absolute gate, so silent blocks never pass
            // it.
            _liveBlockL.Add(momRaw > 1e-12 ? -0.691 + 10.0 * Math.Log10(momRaw) : -200.0);
        }
    }

    public LiveLoudness Live()
    {
        // Current peak across channels: the larger of true peak and sample peak.
        double livePk = double.NaN;
        if (_ch > 0)
        {
            double m = 0;
            // Both peaks are whole-run maxima, so this is the largest peak so far rather than the
            // current level.
            for (int c = 0; c < _ch; c++) m = Math.Max(m, Math.Max(_tp[c].Peak, _peak[c]));
            livePk = m > 1e-9 ? 20.0 * Math.Log10(m) : -120.0;
        }
        // Integrated/LRA: recomputed on every reading below LiveExactBlocks blocks; past that at most
        // every LiveRefreshBlocks blocks, reusing the cached values in between.
        int livenBlocks = _liveBlockZ.Count;
        // At 599 blocks the cache is refreshed and set to 599. Blocks 600–608 reuse it, and block
        // 609 refreshes it, which is every 10 hops or one second of audio after the first minute.
        if (livenBlocks < LiveExactBlocks
            || livenBlocks - _liveCacheBlocks >= LiveRefreshBlocks
            || livenBlocks < _liveCacheBlocks)
        {
            _liveIntegrated = livenBlocks > 0 ? GatedIntegrated(_liveBlockZ, _liveBlockL) : double.NaN;
            // LRA needs at least 30 short-term entries, i.e. 3 s of hops.
            _liveLra = _liveShortTerm.Count >= 30 ? LoudnessRange(_liveShortTerm.ToArray()) : double.NaN;
            _liveCacheBlocks = livenBlocks;
        }
        double liveI = _liveIntegrated, liveLra = _liveLra;

        // Overall Leq(M) (108-dB-offset scale). NaN when no M-weighting is available.
        double overallLeqM = double.NaN;
        if (_m != null && _grandFrames > 0)
        {
            double ms = 0;
            // Whole-run mean squares, each scaled by its channel's gain and summed.
            for (int c = 0; c < _ch; c++) ms += _mGain[c] * (_grandMSumSq[c] / _grandFrames);
            overallLeqM = ms > 0 ? LeqMOffsetDb + 10.0 * Math.Log10(ms) : double.NegativeInfinity;
        }

        return new LiveLoudness(_times.Count == 0 ? double.NaN : _liveMomentary, _times.Count == 0 ? double.NaN : _liveShort,
            liveI, liveLra, livePk, overallLeqM, (double)_grandFrames / _fs,
            _liveMaxMom, _liveMaxShort);
    }

    public AudioAnalysis Finish()
    {
        // Emits any partial last hop so its frames enter every series.
        FlushHop();
        int h = _times.Count;
        var chRms = new float[_ch][];
        for (int c = 0; c < _ch; c++)
        {
            chRms[c] = new float[h];
            // Transposes the per-hop rows into one series per channel.
            for (int i = 0; i < h; i++) chRms[c][i] = _chRmsDb[i][c];
        }
        int shortTermHops = 30;
        var st = new float[h];
        for (int j = 0; j < h; j++)
        {
            // Trailing window of up to 30 hops ending at j; early hops use shorter windows, e.g. j
            // = 4 gives lo = 0 and cnt = 5.
            int lo = Math.Max(0, j - shortTermHops + 1), cnt = j - lo + 1; double sum = 0;
            for (int c = 0; c < _ch; c++)
            {
                if (_weight[c] <= 0) continue;
                double s = 0; for (int i = lo; i <= j; i++) s += _kMeanSqHop[i][c];
                sum += _weight[c] * (s / cnt);
            }
            st[j] = (float)(sum > 1e-12 ? -0.691 + 10.0 * Math.Log10(sum) : -120.0);
        }
        int momentaryHops = 4;
        var zBlocks = new List<double>();
        var lBlocks = new List<double>();
        // The first block ends at hop 3; with fewer than 4 hops there are no blocks and integrated
        // loudness is -inf.
        for (int j = momentaryHops - 1; j < h; j++)
        {
            double sum = 0;
            for (int c = 0; c < _ch; c++)
            {
                if (_weight[c] <= 0) continue;
                double s = 0; for (int i = j - momentaryHops + 1; i <= j; i++) s += _kMeanSqHop[i][c];
                sum += _weight[c] * (s / momentaryHops);
            }
            zBlocks.Add(sum);
            lBlocks.Add(sum > 1e-12 ? -0.691 + 10.0 * Math.Log10(sum) : -200.0);
        }
        double intg = GatedIntegrated(zBlocks, lBlocks);
        double lra = LoudnessRange(st);
        // NaN when no block exists.
        double maxMom = lBlocks.Count > 0 ? lBlocks.Max() : double.NaN;
        if (maxMom <= -199.0) maxMom = double.NegativeInfinity;   // all blocks at the floor → -inf, like ST
        double maxSt = double.NaN;
        // The start index is min(29, max(0, h−1)). With h ≥ 30 only full 3 s windows count; with h
        // = 10 only st[9] is considered; with h = 0 nothing runs and the value stays NaN.
        for (int j = Math.Min(shortTermHops - 1, Math.Max(0, h - 1)); j < h; j++)
            if (double.IsNaN(maxSt) || st[j] > maxSt) maxSt = st[j];
        if (maxSt <= -119.0) maxSt = double.NegativeInfinity;     // matches momentary's floor semantics

        var bandPeak = new float[_ch]; var bandRms = new float[_ch];
        for (int c = 0; c < _ch; c++)
        {
            bandPeak[c] = (float)(_peak[c] > 1e-9 ? 20.0 * Math.Log10(_peak[c]) : -120.0);
            double msAll = _grandFrames > 0 ? _grandRawSumSq[c] / _grandFrames : 0.0;
            bandRms[c] = (float)(msAll > 1e-12 ? 10.0 * Math.Log10(msAll) : -120.0);
        }
        var truePeak = new float[_ch];
        double overall = 0;
        for (int c = 0; c < _ch; c++)
        {
            // True peak is never reported below the sample peak.
            double tp = Math.Max(_tp[c].Peak, _peak[c]);
            truePeak[c] = (float)(tp > 1e-9 ? 20.0 * Math.Log10(tp) : -120.0);
            if (tp > overall) overall = tp;
        }
        double overallTp = _ch <= 0 ? double.NaN : (overall > 1e-9 ? 20.0 * Math.Log10(overall) : -120.0);

        var included = new bool[_ch];
        // Inclusion flags mirror weight and gain being non-zero, so LFE is marked as excluded from
        // loudness but included in Leq(M).
        for (int c = 0; c < _ch; c++) included[c] = _weight[c] > 0;
        var inclLeqM = new bool[_ch];
        for (int c = 0; c < _ch; c++) inclLeqM[c] = _mGain[c] > 0;
        double leqM = double.NaN; float[] perVol = Array.Empty<float>(); double leqM10max = double.NaN;
        if (_m != null && _grandFrames > 0)
        {
            double ms = 0;
            for (int c = 0; c < _ch; c++) ms += _mGain[c] * (_grandMSumSq[c] / _grandFrames);
            leqM = ms > 0 ? LeqMOffsetDb + 10.0 * Math.Log10(ms) : double.NegativeInfinity;
            // Ten 100 ms hops give one value per second; ceiling division makes h = 25 yield 3
            // values covering 10, 10 and 5 hops.
            int hopsPerValue = 10;
            perVol = new float[(h + hopsPerValue - 1) / hopsPerValue];
            for (int v = 0; v < perVol.Length; v++)
            {
                int lo = v * hopsPerValue; int hi = Math.Min(h, lo + hopsPerValue); double sum = 0;
                for (int c = 0; c < _ch; c++)
                {
                    if (_mGain[c] <= 0) continue;
                    double s = 0; for (int j = lo; j < hi; j++) s += _mMeanSqHop[j][c];
                    // Divides by the hops actually in the group, so a short last group is not
                    // diluted.
                    sum += _mGain[c] * (s / (hi - lo));
                }
                perVol[v] = (float)(sum > 0 ? LeqMOffsetDb + 10.0 * Math.Log10(sum) : -120.0);
            }
            // Max Leq(M) over sliding windows of up to LiveExactBlocks per-second values.
            if (perVol.Length > 0)
            {
                // The window is min(count, 600) one-second values. A shorter programme yields a
                // single window over every value.
                int winVol = Math.Min(perVol.Length, LiveExactBlocks);
                double sumWin = 0, best = double.NegativeInfinity;
                for (int i = 0; i < perVol.Length; i++)
                {
                    // Values are summed as powers, adding the newest and removing the one leaving
                    // the window, so the average is energetic rather than in dB.
                    sumWin += Math.Pow(10, perVol[i] / 10.0);
                    if (i >= winVol) sumWin -= Math.Pow(10, perVol[i - winVol] / 10.0);
                    if (i >= winVol - 1) { double db = 10.0 * Math.Log10(sumWin / winVol); if (db > best) best = db; }
                }
                leqM10max = best;
            }
        }

        return new AudioAnalysis
        {
            Channels = _ch,
            SampleRate = _fs,
            HopSeconds = HopSec,
            DurationSeconds = (double)_grandFrames / _fs,
            ChannelNames = _names,
            ChannelRoles = _roles,
            IncludedInLoudness = included,
            TimesSec = _times.ToArray(),
            ChannelRmsDbfs = chRms,
            ShortTermLufs = st,
            ChannelPeakDbfs = bandPeak,
            ChannelRmsDbfsOverall = bandRms,
            ChannelPeakDbfsHop = PeakHopByChannel(),
            IntegratedLufs = intg,
            LoudnessRangeLu = lra,
            MaxShortTermLufs = maxSt,
            MaxMomentaryLufs = maxMom,
            IncludedInLeqM = inclLeqM,
            LeqM = leqM,
            LeqMPerSecond = perVol,
            ChannelTruePeakDbtp = truePeak,
            TruePeakDbtp = overallTp,
            LeqM10Max = leqM10max,
            Layout = _layout,
        };
    }

    private float[][] PeakHopByChannel()
    {
        var outArr = new float[_ch][];
        for (int c = 0; c < _ch; c++)
        {
            outArr[c] = new float[_peakHop.Count];
            for (int i = 0; i < _peakHop.Count; i++) outArr[c][i] = _peakHop[i][c];
        }
        return outArr;
    }

    /// <summary>
    /// Two-stage gating: keep blocks above -70 LUFS, then set a relative gate 10 LU below their
    /// power-domain mean and average the survivors. Blocks at -20 and -40 LUFS give a mean near
    /// -22.97, a gate near -32.97, and a result of -20.
    /// </summary>
    private static double GatedIntegrated(List<double> z, List<double> L)
    {
        if (z.Count == 0) return double.NegativeInfinity;
        double sum = 0.0; int cnt = 0;
        // The absolute gate is strict: a block at exactly -70 LUFS is dropped.
        for (int i = 0; i < z.Count; i++) { if (L[i] > -70.0) { sum += z[i]; cnt++; } }
        if (cnt == 0) return double.NegativeInfinity;
        double rel = -0.691 + 10.0 * Math.Log10(sum / cnt) - 10.0;
        sum = 0.0; cnt = 0;
        for (int i = 0; i < z.Count; i++) if (L[i] > -70.0 && L[i] > rel) { sum += z[i]; cnt++; }
        return cnt > 0 ? -0.691 + 10.0 * Math.Log10(sum / cnt) : double.NegativeInfinity;
    }

    /// <summary>
    /// Drops short-term values at or below -70 LUFS, including -120 floors, and gates 20 LU below
    /// their arithmetic mean in LUFS. It returns the 95th minus the 10th percentile, or 0 when
    /// fewer than two values survive either gate.
    /// </summary>
    private static double LoudnessRange(float[] st)
    {
        var vals = new List<double>();
        foreach (var v in st) if (v > -70.0) vals.Add(v);
        if (vals.Count < 2) return 0.0;
        double mean = 0; foreach (var v in vals) mean += v; mean /= vals.Count;
        double rel = mean - 20.0;
        var sortedL = new List<double>();
        foreach (var v in vals) if (v > rel) sortedL.Add(v);
        if (sortedL.Count < 2) return 0.0;
        sortedL.Sort();
        return Percentile(sortedL, 95.0) - Percentile(sortedL, 10.0);
    }

    private static double Percentile(List<double> sorted, double p)
    {
        if (sorted.Count == 0) return 0.0;
        // Linear interpolation between ranks: with 5 values, p = 95 gives f = 3.8, i.e. s[3] +
        // 0.8·(s[4] − s[3]), and p = 10 gives f = 0.4.
        double f = p / 100.0 * (sorted.Count - 1);
        int lo = (int)Math.Floor(f), hi = (int)Math.Ceiling(f);
        if (lo == hi) return sorted[lo];
        return sorted[lo] + (f - lo) * (sorted[hi] - sorted[lo]);
    }

    private static LoudnessLayout SynthLayout(int ch, bool labelled)
    {
        var name = ch switch { 1 => "Mono", 2 => "Stereo", 6 => "5.1", 8 => "7.1", _ => $"{ch} ch" };
        // The verdict is flagged reliable when roles labelled the channels or there are at most
        // six.
        return new LoudnessLayout(name, Labelled: labelled, Beyond51: ch > 6, VerdictReliable: labelled || ch <= 6);
    }

    /// <summary>32-tap 4x oversampling true-peak meter, per channel.</summary>
    private sealed class TruePeakMeter
    {
        /// <summary>
        /// Four polyphase branches of eight taps each, split from one 32-tap prototype.
        /// </summary>
        private const int P = 4, T = 8;
        private static readonly double[][] Phase = BuildPhases();
        /// <summary>
        /// Ring buffer of the last eight inputs; _pos points at the newest.
        /// </summary>
        private readonly double[] _hist = new double[8];
        private int _pos;

        public double Peak { get; private set; }

        /// <summary>
        /// Each input yields four interpolated outputs, one per phase, and Peak keeps the largest
        /// absolute value.
        /// </summary>
        public void Push(double x)
        {
            _hist[_pos] = x;
            for (int i = 0; i < P; i++)
            {
                var h = Phase[i]; double acc = 0.0; int pos = _pos;
                // Walks backwards from the newest sample, wrapping from 0 to 7.
                for (int j = 0; j < T; j++) { acc += h[j] * _hist[pos]; pos = pos == 0 ? T - 1 : pos - 1; }
                double ax = acc < 0 ? -acc : acc;
                if (ax > Peak) Peak = ax;
            }
            _pos = _pos == 7 ? 0 : _pos + 1;
        }

        private static double[][] BuildPhases()
        {
            const int N = T * P; var proto = new double[N];
            double m = (N - 1) / 2.0;
            for (int i = 0; i < N; i++)
            {
                // Spacing the sinc argument by P places its zeros at original-sample intervals,
                // setting the cutoff at the input Nyquist for 4× interpolation; the window term is
                // Blackman.
                double k = (i - m) / P;
                double sinc = Math.Abs(k) < 1e-9 ? 1.0 : Math.Sin(Math.PI * k) / (Math.PI * k);
                double w = 0.42 - 0.5 * Math.Cos(2.0 * Math.PI * i / (N - 1)) + 0.08 * Math.Cos(4.0 * Math.PI * i / (N - 1));
                proto[i] = sinc * w;
            }
            var phases = new double[P][];
            for (int p = 0; p < P; p++)
            {
                var taps = new double[T]; double sum = 0;
                // Phase p takes prototype taps p, p+4, p+8 and so on.
                for (int t = 0; t < T; t++) { taps[t] = proto[t * P + p]; sum += taps[t]; }
                // Each phase is scaled to unit DC gain so a constant input reads the same level on
                // every phase.
                if (Math.Abs(sum) > 1e-12) for (int t = 0; t < T; t++) taps[t] /= sum;
                phases[p] = taps;
            }
            return phases;
        }
    }
}

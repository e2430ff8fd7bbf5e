using System;
using System.Collections.Generic;
using System.Linq;
using SelreRa.Core.Reports;
using SelreRa.Core.Timecode;

namespace SelreRa.Core.QC;

/// <summary>
/// Finds digital clicks and single-sample pops in continuous track audio. It receives the
/// decoded samples as they arrive, one frame at a time.
///
/// The method is linear prediction: fit an order-32 model to each 2048 sample block and read
/// the prediction error. Ordinary signal is predictable, so what is left is the click itself.
/// The fit is solved per block. The first samples of the file have no predictor behind them,
/// so their error is not used.
///
/// A sample whose error exceeds both the floor and six times the block's robust error spread is
/// a candidate. For each candidate, three measures are taken in a 10 ms window around it:
/// - its width: the samples near it above a quarter of its own error;
/// - its prominence: its error against the loudest error elsewhere in the window;
/// - its excess: the samples elsewhere in the window above three times the spread.
/// Hits that pass the ratio, width and prominence gates are grouped into events.
/// </summary>
public sealed class AudioClickAnalyzer : IAudioSampleSink
{
    /// <summary>Predictor order.</summary>
    public const int Order = 32;

    /// <summary>Block size.</summary>
    public const int Block = 2048;

    /// <summary>Floor (in full-scale sample error): clicks must exceed both this AND the
    /// ratio gate so low-level noise doesn't fire. Value 0.01 ≈ -40 dBFS.</summary>
    public const double Floor = 0.01;

    /// <summary>Candidate gate: a sample's |prediction error| must exceed this multiple of the
    /// block's robust error spread (median / 0.6745).</summary>
    public const double CandidateRatio = 6.0;

    /// <summary>Multiple of the block's error spread above which samples outside the hit's own
    /// width count toward its excess.</summary>
    public const double ExcessRatio = 3.0;

    /// <summary>Default ratio a hit must reach to be reported.</summary>
    public const double DefaultRatio = 12.0;

    /// <summary>Default maximum width: samples near the hit above a quarter of its own error.
    /// Eight samples is 167 µs at 48 kHz.</summary>
    public const int DefaultMaxWidth = 8;

    /// <summary>Default minimum prominence of a hit over the loudest other error in its window.</summary>
    public const double DefaultMinProminence = 3.0;

    /// <summary>Hits within this many ms of the prior one are merged into one click.</summary>
    public const double MergeMs = 1.0;

    /// <summary>Clicks within this many ms of one another collapse into one event.</summary>
    public const double GroupMs = 1000.0;

    /// <summary>Window either side of a hit in which the gates are measured.</summary>
    private const double ExcessWindowMs = 10.0;

    /// <summary>The click's own width for the width gate, either side of the hit.</summary>
    private const double OwnWidthMs = 2.2;

    /// <summary>
    /// Gate values a hit must meet in Finish; detection itself keeps every candidate, so these only
    /// filter at grouping time.
    /// </summary>
    private readonly double _ratio;
    private readonly double _minProminence;
    private readonly int _maxWidth;
    private readonly QcSeverity _severity;
    private int _sr;
    private int _ch;
    private long _frames;
    private readonly List<Hit> _hits = new();
    public int SampleRate => _sr;
    public int Channels => _ch;
    public long FramesSeen => _frames;
    public IReadOnlyList<Hit> Hits => _hits;

    /// <summary>
    /// One state per channel, rebuilt by Begin; AddFrame before Begin touches no channel because
    /// the channel count is zero.
    /// </summary>
    private ChannelState[] _st = Array.Empty<ChannelState>();

    public AudioClickAnalyzer(
        double ratio = DefaultRatio,
        int maxWidth = DefaultMaxWidth,
        double minProminence = DefaultMinProminence,
        QcSeverity severity = QcSeverity.Warning)
    {
        _ratio = ratio;
        _maxWidth = maxWidth;
        _minProminence = minProminence;
        _severity = severity;
    }

    /// <summary>The analyzer for these options, or null where the pass is off: the click check
    /// runs only when the audio-level check is enabled too.</summary>
    public static AudioClickAnalyzer? FromOptions(AnalysisOptions o) =>
        o.AudioLevelEnabled && o.AudioClickEnabled
            ? new AudioClickAnalyzer(
                o.AudioClickRatio, o.AudioClickMaxWidth, o.AudioClickMinProminence, o.AudioClickSeverity)
            : null;

    public void Begin(int sampleRate, int channels)
    {
        _sr = sampleRate;
        _ch = channels;
        _frames = 0;
        _st = new ChannelState[channels];
        for (var c = 0; c < channels; c++) _st[c] = new ChannelState();
    }

    public void AddFrame(ReadOnlySpan<float> frame)
    {
        // Extra samples beyond the channel count set in Begin are ignored; a short frame leaves
        // the missing channels unfilled for that frame.
        var n = Math.Min(frame.Length, _ch);
        for (var c = 0; c < n; c++)
        {
            var s = _st[c];
            s.Buf[s.Fill++] = frame[c];
            if (s.Fill == Block)
            {
                // _frames has not been incremented yet for this frame, so the block's first sample
                // is _frames + 1 - Block; with Block 2048 and _frames 2047 that is 0.
                ProcessBlock(c, s, blockStart: _frames + 1 - Block);
                s.Fill = 0;
            }
        }
        _frames++;
    }

    public void End()
    {
        // Process any partial blocks so clicks at the very end aren't lost.
        for (var c = 0; c < _ch; c++)
        {
            var s = _st[c];
            // A tail shorter than four times the order (128 samples) is dropped: too few samples
            // for a stable fit.
            if (s.Fill >= Order * 4)
                ProcessBlock(c, s, blockStart: _frames - s.Fill, len: s.Fill);
            s.Fill = 0;
        }
    }

    /// <summary>One block, its own predictor: autocorrelation, Levinson-Durbin, prediction error,
    /// amplitude gates.</summary>
    private void ProcessBlock(int c, ChannelState s, long blockStart, int len = Block)
    {
        // Buf holds floats while Err, Abs and Hist hold doubles; every product below is widened to
        // double.
        var buf = s.Buf; var err = s.Err; var hist = s.Hist; var ord = Order;

        // 1. Autocorrelation r[0..ord] (only needed up to ord; cheaper than FFT for ord=32).
        Span<double> r = stackalloc double[33];
        for (var lag = 0; lag <= ord; lag++)
        {
            double acc = 0;
            // Uses only samples inside this block, so the fit ignores the carried history; the
            // history only feeds the prediction step.
            for (var j = lag; j < len; j++) acc += (double)buf[j] * buf[j - lag];
            r[lag] = acc;
        }

        // Levinson-Durbin: r[] → A[] (predictor coefficients, prediction order ord).
        if (r[0] <= 1e-12)
        {
            KeepHistory(s, len);
            return;
        }
        // Scaling r[0] up by one part per million keeps the recursion's error term positive when
        // the signal is almost perfectly predictable.
        r[0] *= 1.000001;  // small diagonal load for numerical safety
        Levinson(r, s.A);
        var A = s.A;

        // 2. Prediction error per sample (A-filter FIR with history across block boundary).
        for (var i = 0; i < len; i++)
        {
            double predFir = 0;
            for (var k = 0; k < ord; k++)
            {
                var srcIdx = i - 1 - k;
                // Negative source indices reach back into the previous block's last 32 samples:
                // srcIdx -1 maps to Hist[31], the newest.
                predFir += A[k] * (srcIdx >= 0 ? buf[srcIdx] : hist[ord + srcIdx]);
            }
            // Skip the first ord samples of the whole file: they have no predictor history,
            // and their error is a warm-up ramp rather than a click.
            err[i] = blockStart == 0 && i < ord ? 0 : buf[i] - predFir;
            s.Abs[i] = Math.Abs(err[i]);
        }

        // Gate thresholds relative to the block's OWN error median.
        var bMedian = Median(s.Abs, len);
        // Median over 0.6745 turns the median absolute error into a spread estimate comparable to
        // a standard deviation.
        var factor = bMedian / 0.6745;
        // Clamped so an all-zero error block cannot divide the ratio by zero.
        if (factor < 1e-9) factor = 1e-9;
        // Candidate threshold is the larger of the floor and six spreads; with a spread of 0.001
        // the floor 0.01 wins over 0.006.
        var thresh = Math.Max(Floor, CandidateRatio * factor);
        var excessLevel = ExcessRatio * factor;
        // Floor is 0.01, so Floor * _sr gives the same count as 10 ms; at 48 kHz that is 480
        // samples either side.
        var winN = (int)Math.Round(Floor * _sr);                // ±10 ms either side of the hit
        // At 48 kHz 2.2 ms rounds to 106 samples either side.
        var ownN = (int)Math.Round(OwnWidthMs * _sr / 1000.0);  // the hit's own spread
        var mergeN = Math.Max(1, (int)Math.Round(MergeMs * _sr / 1000.0));
        var lastSample = int.MinValue;
        for (var i = 0; i < len; i++) // strictly greater than the threshold
        {
            var magnitude = Math.Abs(err[i]);
            if (magnitude <= thresh)
                continue;

            Hit g;
            // Candidates within mergeN samples of the previous one extend the last hit instead of
            // adding one; lastSample resets per block, so a click straddling a block boundary
            // yields two hits.
            if (lastSample >= 0 && i - lastSample <= mergeN)
            {
                g = _hits[^1]; // continuation of the same click across samples
                // The merged hit moves to the loudest sample and its gates are remeasured there;
                // quieter continuations leave it unchanged.
                if (magnitude > g.Error)
                {
                    Gates(err, len, i, magnitude, winN, ownN, excessLevel,
                        out var width, out var prominence, out var excess);
                    _hits[^1] = g with { Sample = blockStart + i, Error = magnitude,
                        Ratio = magnitude / factor, Width = width, Prominence = prominence,
                        Excess = excess };
                }
                lastSample = i;
                continue;
            }

            Gates(err, len, i, magnitude, winN, ownN, excessLevel,
                out var w, out var p, out var e);
            _hits.Add(new Hit(blockStart + i, c, magnitude, magnitude / factor, w, p, e));
            lastSample = i;
        }

        KeepHistory(s, len);
    }

    /// <summary>The countercheck measures, on the same absolute-amplitude basis as the error.
    /// <paramref name="width"/> is how many samples within the hit's own width exceed a quarter
    /// of its level; <paramref name="prominence"/> is the hit's error against the loudest
    /// prediction error elsewhere in the window.</summary>
    /// <param name="excess">Outside the hit's own width, the samples in the window above the
    /// excess level.</param>
    private static void Gates(
        double[] e, int len, int n, double peak, int win, int own, double excessLevel,
        out int width, out double prominence, out int excess)
    {
        width = 0;
        excess = 0;
        double strongest = 0;
        var threshold = peak * 0.25;
        // The window is clipped to this block, so hits near a block edge are measured over fewer
        // samples.
        for (var i = Math.Max(0, n - win); i < Math.Min(len, n + win + 1); i++)
        {
            var v = Math.Abs(e[i]);
            if (Math.Abs(i - n) <= own)
            {
                if (v > threshold) width++;
            }
            else
            {
                if (v > excessLevel) excess++;
                if (v > strongest) strongest = v;
            }
        }
        // With no other error in the window, prominence is infinite and always passes its gate.
        prominence = strongest > 0 ? peak / strongest : double.PositiveInfinity;
    }

    /// <summary>Keep the last ord samples of this block so the next block's prediction has
    /// continuity across boundaries.</summary>
    private static void KeepHistory(ChannelState s, int len)
    {
        for (var k = 0; k < Order; k++)
        {
            var idx = len - Order + k;
            // When the block is shorter than the order, older entries are taken from the existing
            // history; this path reads from Hist while writing it, in increasing k.
            s.Hist[k] = idx >= 0 ? s.Buf[idx] : s.Hist[Math.Min(31, Order + idx)];
        }
    }

    /// <summary>Levinson-Durbin recursion. r[0..ord] autocorrelation. Writes ord coefficients
    /// to a[0..ord-1] with filter convention FIR: p[n] = sum_{k=0..ord-1} (a[k] * s[n-1-k]).
    /// Solves the yule-walker Toeplitz system in O(ord^2).</summary>
    public static void Levinson(ReadOnlySpan<double> r, double[] a)
    {
        // The order comes from the output length; r must hold at least ord + 1 values.
        var ord = a.Length;
        Span<double> tmp = stackalloc double[ord];
        Array.Clear(a);
        var e = r[0];
        for (var i = 0; i < ord; i++)
        {
            double acc = r[i + 1];
            for (var j = 0; j < i; j++) acc -= a[j] * r[i - j];
            // k is the reflection coefficient; a vanishing error term yields zero rather than a
            // division blowup.
            var k = e > 1e-18 ? acc / e : 0;
            // tmp[j] = a[j] - k * a[i-1-j]
            for (var j = 0; j < i; j++) tmp[j] = a[j] - k * a[i - 1 - j];
            for (var j = 0; j < i; j++) a[j] = tmp[j];
            a[i] = k;
            // Each stage shrinks the remaining error by 1 - k²; once it is negligible the higher
            // coefficients stay zero.
            e *= 1 - k * k;
            if (e <= 1e-18) break;
        }
    }

    private static double Median(double[] v, int len)
    {
        // Sorting a copy keeps the Abs buffer order intact; len must be at least 1.
        var copy = new double[len];
        Array.Copy(v, copy, len);
        Array.Sort(copy);
        return len % 2 == 1 ? copy[len / 2] : 0.5 * (copy[len / 2 - 1] + copy[len / 2]);
    }

    private sealed class ChannelState
    {
        public int Fill;
        public readonly float[] Buf = new float[Block];
        public readonly double[] Hist = new double[Order];
        public readonly double[] Err = new double[Block];
        public readonly double[] Abs = new double[Block];
        public readonly double[] A = new double[Order];
    }

    /// <summary>One detected discontinuity: where it lands and how hard it stands out.</summary>
    public readonly record struct Hit(long Sample, int Channel, double Error, double Ratio,
        int Width, double Prominence, int Excess);

    /// <summary>Whether a hit passes the ratio, width and prominence gates.</summary>
    public static bool Passes(in Hit h, double ratio,
        int maxWidth, double minProminence) =>
        h.Ratio >= ratio && h.Width <= maxWidth && h.Prominence >= minProminence;

    /// <summary>Group surviving hits into events, one per cluster within <see cref="GroupMs"/>.</summary>
    public static List<QcEvent> Group(
        IReadOnlyList<Hit> hits, int sampleRate, double ratio,
        int maxWidth, double minProminence,
        QcSeverity severity, double fps, long durationMs = 0)
    {
        var events = new List<QcEvent>();
        if (hits is null || hits.Count == 0 || sampleRate <= 0) return events;

        var survivors = hits.Where(h => Passes(h, ratio, maxWidth, minProminence))
            .OrderBy(h => h.Sample).ToList();
        if (survivors.Count == 0) return events;

        // Neighbouring survivors up to one second apart chain into one event, so a steady run of
        // clicks can form one long event.
        var window = (long)Math.Round(GroupMs * sampleRate / 1000);
        int i = 0;
        while (i < survivors.Count)
        {
            int j = i;
            while (j + 1 < survivors.Count && survivors[j + 1].Sample - survivors[j].Sample <= window) j++;
            var group = survivors.GetRange(i, j - i + 1);
            events.Add(Event(group, sampleRate, severity, fps, durationMs));
            i = j + 1;
        }
        return events;
    }

    public List<QcEvent> Finish(double fps, long durationMs = 0) =>
        Group(_hits, _sr, _ratio, _maxWidth, _minProminence, _severity, fps, durationMs);

    private static QcEvent Event(List<Hit> group, int sr, QcSeverity severity, double fps, long durationMs)
    {
        // Within a group, hits within MergeMs of one another are one click: its channels and its peak error.
        var mergeN = Math.Max(1, (long)Math.Round(MergeMs * sr / 1000));
        var items = new List<(long Sample, List<int> Channels, double Error)>();
        foreach (var h in group)
        {
            // Merging compares with the first sample of the current click, not the latest hit in
            // it.
            if (items.Count > 0 && h.Sample - items[^1].Sample <= mergeN)
            {
                var last = items[^1];
                if (!last.Channels.Contains(h.Channel)) last.Channels.Add(h.Channel);
                items[^1] = (last.Sample, last.Channels, Math.Max(last.Error, h.Error));
            }
            else
            {
                items.Add((h.Sample, new List<int> { h.Channel }, h.Error));
            }
        }
        // The single loudest click sets the reported level and timecode.
        var peak = items.OrderByDescending(t => t.Error).First();

        static string Chans(List<int> cs) =>
            cs.Count == 1 ? $"channel {cs[0] + 1}"
                          : "channels " + string.Join(", ", cs.OrderBy(x => x).Select(x => x + 1));
        static string Level(double n) =>
            $"{n:0.00} full scale ({20 * Math.Log10(Math.Max(n, 1e-9)):0.0} dBFS)";

        // Despite its name this is the end time in ms: GroupMs is 1000, so sample times sr become
        // ms, rounded up past the last click's sample.
        var endSample = (long)Math.Ceiling((items[^1].Sample + 1) * GroupMs / sr);
        var startMs = (long)Math.Floor(items[0].Sample * GroupMs / sr);
        // Every event lasts at least 1 ms.
        if (endSample <= startMs) endSample = startMs + 1;
        // With a known duration the end is capped at it, but never below startMs + 1.
        if (durationMs > 0) endSample = Math.Min(endSample, Math.Max(startMs + 1, durationMs));
        var where = SmpteTimecode.FromSeconds(peak.Sample / (double)sr, fps);

        var description = items.Count == 1
            ? $"A click on {Chans(items[0].Channels)}: a jump of {Level(peak.Error)} against the sound's own movement."
            : $"{items.Count} clicks within {(double)(items[^1].Sample - items[0].Sample) / sr:0.0} s on " +
              $"{Chans(items.SelectMany(t => t.Channels).Distinct().ToList())}; the loudest at {where}, a jump of {Level(peak.Error)}.";

        return new QcEvent
        {
            CheckId = "audio.clicks",
            CheckName = "Click or pop",
            ClassName = "audio_clicks",
            Severity = severity,
            StartMs = startMs,
            EndMs = endSample,
            StartFrame = (int)Math.Round(startMs / GroupMs * fps),
            EndFrame = (int)Math.Round(endSample / GroupMs * fps),
            StartTimecode = SmpteTimecode.FromSeconds(startMs / GroupMs, fps),
            EndTimecode = SmpteTimecode.FromSeconds(endSample / GroupMs, fps),
            PeakConfidence = 1.0f,
            AvgConfidence = 1.0f,
            Description = description,
            ThumbnailBase64 = "",
            PrecededByEdit = false,
        };
    }
}

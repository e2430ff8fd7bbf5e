using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace SelreRa.Core.DCP;

/// <summary>What happened at each present.</summary>
public enum PresentKind
{
    /// <summary>Drawn from the buffer, never waited.</summary>
    Buffer,
    /// <summary>Waited: nothing was buffered yet.</summary>
    Waited,
    /// <summary>Decoded now, in the render path: no pipeline running.</summary>
    Inline,
    Cache = Buffer,
    Decode = Waited,
}

/// <summary>
/// What one playthrough did, sample by sample, for diagnosis.
///
/// <para>Two fixed-size rings, one of presents and one of decodes, each holding the last
/// <c>capacity</c> samples. A sample is written the instant a frame is taken or decoded, so the
/// record is there whether or not anyone asked for a diagnosis.</para>
///
/// <para>Timestamps come from one clock, a stopwatch started with the trace unless another is
/// given, so presents and decodes can be read against each other.</para>
/// </summary>
public sealed class PlaybackTrace
{
    /// <summary>
    /// A present whose gap exceeds the budget by this factor counts as late, in both the summary
    /// and the table: at 24 fps the budget is 41.7 ms, so a gap over 62.5 ms is late.
    /// </summary>
    public const double LateFactor = 1.5;

    private readonly PresentSample[] _shown;
    private readonly DecodeSample[] _decoded;
    private int _shownNext, _shownCount, _decNext, _decCount;
    private readonly Func<double> _clock;
    private double _lastAt = -1;

    public PlaybackTrace(int capacity = 2400, Func<double>? clockMs = null)
    {
        // Anything below 16 is raised to 16, so a zero or negative capacity still gives usable
        // rings.
        if (capacity < 16) capacity = 16;
        _shown = new PresentSample[capacity];
        _decoded = new DecodeSample[capacity];
        _clock = clockMs ?? SystemClock();
    }

    /// <summary>
    /// One lock guards both rings, their counters and the last present time, so a reader never sees
    /// a ring half written.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>The time the next sample will be taken, on the trace's clock.</summary>
    public double NowMs => _clock();

    /// <summary>
    /// Starts a new run: the next present is recorded with no gap before it.
    /// </summary>
    public void BeginRun()
    {
        // A negative last time means "no previous present", so the next Present records a gap of 0
        // rather than the time spent between runs.
        lock (_lock) _lastAt = -1;
    }

    /// <summary>
    /// When the last frame was taken: -1 if there are no samples.
    /// </summary>
    public double LastPresentMs
    {
        get
        {
            // The newest sample sits just behind the write position; adding the length before the
            // modulo keeps the index from going negative when the write position is 0.
            lock (_lock) return _shownCount == 0 ? -1 : _shown[((_shownNext - 1) + _shown.Length) % _shown.Length].AtMs;
        }
    }

    /// <summary>
    /// Records a taken frame and returns its gap, so the caller decides from the same number the
    /// record holds.
    /// </summary>
    public double Present(long frame, int buffer, int depth, PresentKind kind)
    {
        // The clock is read outside the lock, so the time a sample records is not delayed by a
        // wait on another thread.
        double at = _clock();
        lock (_lock)
        {
            // The first present of a run has no gap: without this it would measure from the
            // previous run, or from -1.
            double gap = _lastAt < 0 ? 0 : at - _lastAt;
            _lastAt = at;
            _shown[_shownNext] = new PresentSample(frame, at, gap, buffer, depth, kind);
            _shownNext = (_shownNext + 1) % _shown.Length;
            // The count stops at the ring's length; after that each new sample overwrites the
            // oldest one.
            if (_shownCount < _shown.Length) _shownCount++;
            return gap;
        }
    }

    /// <summary>
    /// Records what a worker cost to take and decode a frame.
    /// </summary>
    public void Decode(long frame, double readMs, double decodeMs)
    {
        double at = _clock();
        lock (_lock)
        {
            _decoded[_decNext] = new DecodeSample(frame, at, readMs, decodeMs);
            _decNext = (_decNext + 1) % _decoded.Length;
            if (_decCount < _decoded.Length) _decCount++;
        }
    }

    /// <summary>The frames taken in the last <paramref name="windowMs"/>, oldest first.</summary>
    public IReadOnlyList<PresentSample> Shown(double windowMs) => Take(_shown, _shownNext, _shownCount, s => s.AtMs, windowMs);
    /// <summary>
    /// Both windows are measured back from the clock's current time, not from the last sample, so a
    /// stalled run gives an empty or short list.
    /// </summary>
    public IReadOnlyList<DecodeSample> Decoded(double windowMs) => Take(_decoded, _decNext, _decCount, s => s.AtMs, windowMs);

    private List<T> Take<T>(T[] ring, int next, int count, Func<T, double> at, double windowMs)
    {
        var list = new List<T>();
        lock (_lock)
        {
            // The cutoff is taken inside the lock, so it matches the samples read in the same
            // pass.
            double cutoff = _clock() - windowMs;
            // With 5 samples in a ring of 16 and the write position at 3, the oldest is at (3 - 5
            // + 16) % 16 = 14.
            int start = ((next - count) + ring.Length) % ring.Length;   // oldest first
            for (int i = 0; i < count; i++)
            {
                var s = ring[(start + i) % ring.Length];
                // Samples are not filtered for ordering: with several decode workers, decode times
                // may be out of order, and the check keeps each sample that falls inside the
                // window on its own.
                if (at(s) >= cutoff) list.Add(s);
            }
        }
        return list;
    }

    private static Func<double> SystemClock()
    {
        var sw = Stopwatch.StartNew();
        // The stopwatch is captured by the closure, so every reading for this trace is measured
        // from the trace's own start.
        return () => sw.Elapsed.TotalMilliseconds;
    }

    /// <summary>
    /// The numbers to take to a bug report, behind the frame-by-frame table. Pure computation
    /// over two lists.
    /// </summary>
    public static TraceSummary Summarize(IReadOnlyList<PresentSample> shown, IReadOnlyList<DecodeSample> decoded, double budgetMs, int workers)
    {
        // A zero or negative budget falls back to 24 fps (41.7 ms); this keeps the late count from
        // counting every present.
        if (budgetMs <= 0) budgetMs = 1000.0 / 24;
        int late = 0, waited = 0, inline = 0, minBuffer = int.MaxValue, maxDepth = 0;
        double maxGap = 0;
        foreach (var s in shown)
        {
            if (s.GapMs > budgetMs * LateFactor) late++;
            if (s.GapMs > maxGap) maxGap = s.GapMs;
            if (s.Kind == PresentKind.Waited) waited++;
            else if (s.Kind == PresentKind.Inline) inline++;
            // Presents with no pipeline (depth 0) are kept out of the minimum buffer, which would
            // otherwise always read 0 for inline frames.
            if (s.Depth > 0 && s.Buffer < minBuffer) minBuffer = s.Buffer;
            if (s.Depth > maxDepth) maxDepth = s.Depth;
        }
        // The span runs from the first present to the last, so with fewer than two there is no
        // time span and fps is 0; n presents span n-1 intervals, e.g. 241 presents over 10 s is 24
        // fps.
        double seconds = shown.Count >= 2 ? (shown[^1].AtMs - shown[0].AtMs) / 1000.0 : 0;
        double fps = seconds > 0 ? (shown.Count - 1) / seconds : 0;

        double in_ = 0, maxRead = 0, de = 0, maxDec = 0;
        foreach (var d in decoded)
        {
            in_ += d.ReadMs; de += d.DecodeMs;
            if (d.ReadMs > maxRead) maxRead = d.ReadMs;
            if (d.DecodeMs > maxDec) maxDec = d.DecodeMs;
        }
        int n = decoded.Count;
        double meanRead = n > 0 ? in_ / n : 0, meanDecode = n > 0 ? de / n : 0;
        double cost = meanRead + meanDecode;
        // Each worker takes read + decode per frame, so 4 workers at 50 ms a frame sustain 4 ×
        // 1000 / 50 = 80 fps; 0 when there are no samples, no cost or no workers.
        double sustainable = n > 0 && cost > 0 && workers > 0 ? workers * 1000.0 / cost : 0;

        return new TraceSummary(
            shown.Count, seconds, fps,
            late,
            maxGap, minBuffer == int.MaxValue ? 0 : minBuffer, maxDepth,
            waited, inline,
            n, meanRead, maxRead,
            meanDecode, maxDec,
            sustainable);
    }

    /// <summary>
    /// Summarises the recorded window against this run's own budget and workers.
    /// </summary>
    public TraceSummary Summarize(double windowMs, double budgetMs, int workers)
        => Summarize(Shown(windowMs), Decoded(windowMs), budgetMs, workers);

    /// <summary>
    /// One line per frame taken in the last <paramref name="windowMs"/>, for pasting into a bug
    /// report, with the read/decode of each frame where it is still recorded.
    /// <paramref name="budgetMs"/> marks the late ones, by the threshold the summary uses.
    /// </summary>
    public IReadOnlyList<string> Table(double windowMs, double budgetMs, double fps)
    {
        var shown = Shown(windowMs);
        var dec = new Dictionary<long, DecodeSample>();
        // Decodes finish before their frame is shown, so the decode window reaches 5 s further
        // back to cover frames decoded early; a frame decoded twice keeps its latest record.
        foreach (var d in Decoded(windowMs + 5_000))
            dec[d.Frame] = d;
        return Table(shown, dec, budgetMs, fps);
    }

    /// <summary>
    /// One line per frame taken. <paramref name="cost"/> the read/decode of each frame where it is
    /// known. A <paramref name="budgetMs"/> of 0 or less takes the budget of 24 fps.
    /// </summary>
    public static IReadOnlyList<string> Table(IReadOnlyList<PresentSample> shown,
        IReadOnlyDictionary<long, DecodeSample> cost, double budgetMs, double fps)
    {
        // The same fallback as the summary, so the late marks agree with the late count.
        if (budgetMs <= 0) budgetMs = 1000.0 / 24;
        var lines = new List<string>(shown.Count + 1)
        {
            "      frame     media      t (s)    gap ms   buffer   how        read ms   decode ms",
        };
        // Times are shown relative to the first present in the table, so its first row reads
        // 0.000.
        double t0 = shown.Count > 0 ? shown[0].AtMs : 0;
        foreach (var s in shown)
        {
            var sb = new StringBuilder();
            bool late = s.GapMs > budgetMs * LateFactor;
            sb.Append(late ? "  >> " : "     ");
            sb.Append(s.Frame.ToString(CultureInfo.InvariantCulture).PadLeft(6));
            sb.Append("  ").Append(Media(s.Frame, fps).PadLeft(8));
            sb.Append("  ").Append(((s.AtMs - t0) / 1000.0).ToString("0.000", CultureInfo.InvariantCulture).PadLeft(9));
            sb.Append("  ").Append(s.GapMs.ToString("0.0", CultureInfo.InvariantCulture).PadLeft(8));
            sb.Append("  ").Append((s.Depth > 0 ? s.Buffer + "/" + s.Depth : "-").PadLeft(7));
            sb.Append("   ").Append(Kind(s.Kind).PadRight(9));
            if (cost.TryGetValue(s.Frame, out var d))
                sb.Append("  ").Append(d.ReadMs.ToString("0.0", CultureInfo.InvariantCulture).PadLeft(7))
                  .Append("  ").Append(d.DecodeMs.ToString("0.0", CultureInfo.InvariantCulture).PadLeft(9));
            // Rows with no known decode end in padding, which is trimmed.
            lines.Add(sb.ToString().TrimEnd());
        }
        return lines;
    }

    private static string Kind(PresentKind k) => k switch
    {
        PresentKind.Waited => "waited",
        PresentKind.Inline => "on the spot",
        _ => "buffer",
    };

    /// <summary>Reel time, m:ss.mmm from the frame: the column someone watching the screen
    /// matches the picture against, where a frame number is private to the program.</summary>
    public static string Media(long frame, double fps)
    {
        // A zero or negative fps falls back to 24; frame 1500 at 24 fps reads 1:02.500.
        if (fps <= 0) fps = 24;
        double s = frame / fps;
        int m = (int)(s / 60);
        return m.ToString(CultureInfo.InvariantCulture) + ":" + (s - m * 60).ToString("00.000", CultureInfo.InvariantCulture);
    }
}

namespace SelreRa.Core.QC;

/// <summary>
/// REGION RULES, in motion (experiments/invisible-bars/EXPERIMENT-007).
///
/// BlankingGate grades one decoded frame at a time. Essence that slips only at
/// playback speed is invisible to a stills pass — so the watcher holds, for
/// each watched edge of the reference:
///   * NotBlack — the edge band reads visibly lit
///                (lit >= NotBlackLitFraction, luma spread <=
///                NotBlackMaxSpread), judged PER EDGE;
///   * ColourNoise — the edge band reads colour with no picture behind it
///                (lit below NoiseMaxLumaLit and some of it coloured).
/// Each is a stretch of consecutive decoded frames, start to end: the first
/// frame with a flagged edge opens it and the first frame with none closes it.
/// Closed stretches are kept until Drain hands them over.
/// </summary>
public sealed class BlankingBarWatch
{
    /// <summary>NOT BLACK's lit floor — the share of the edge band that must
    /// read brighter than black.</summary>
    public const double NotBlackLitFraction = 0.90;

    /// <summary>The largest luma spread (standard deviation) an edge band may
    /// show and still read NOT BLACK.</summary>
    public const double NotBlackMaxSpread = 12.0;

    /// <summary>Coloured noise: the edge band is effectively dead black, but
    /// carries colour.</summary>
    public const double NoiseMaxLumaLit = 0.01;

    /// <summary>The coloured share that opens a coloured-noise stretch; once
    /// one is open, any colour keeps it going.</summary>
    public const double NoiseOpenFraction = 0.0001;

    /// <summary>
    /// The thinnest reference edge that is watched; below this there is no
    /// bar to judge.
    /// </summary>
    public const int MinBar = 8;

    /// <summary>Sampling stride, in pixels, both ways across the edge band.</summary>
    private const int Step = 2;

    /// <param name="refTop">Reference thickness in frame pixels per edge.</param>
    public BlankingBarWatch(int refTop, int refBottom, int refLeft, int refRight,
        bool top, bool bottom, bool left, bool right,
        int blackLuma = 16, int chromaFloor = 16)
    {
        var edges = new List<(string edge, int ref_)>();
        // Edges thinner than MinBar are dropped here, so a reference with no edge of 8 pixels or
        // more leaves the watcher inactive and Observe does nothing.
        if (top && refTop >= MinBar) edges.Add(("Top", refTop));
        if (bottom && refBottom >= MinBar) edges.Add(("Bottom", refBottom));
        if (left && refLeft >= MinBar) edges.Add(("Left", refLeft));
        if (right && refRight >= MinBar) edges.Add(("Right", refRight));
        _edges = edges.ToArray();
        _blackLuma = blackLuma;
        _chromaFloor = chromaFloor;
    }

    public bool Active => _edges.Length > 0;

    /// <summary>Feed every decoded frame, in order.</summary>
    public void Observe(int frameIndex, long posMs, string timecode,
        int width, int height,
        Func<int, int, (int luma, bool chroma)> px)
    {
        if (_edges.Length == 0 || width <= 0 || height <= 0) return;

        var flagged = new List<(string edge, double why)>();
        var coloured = new List<(string edge, double why)>();

        foreach (var (edge, ref_) in _edges)
        {
            // The band is the outer half of the reference bar, sampled every
            // Step pixels both ways.
            int band = Math.Max(1, ref_ / 2);
            // Counts are long so that a large frame sampled every Step pixels cannot overflow.
            long n = 0, lit = 0, colour = 0;
            double sum = 0, sumSq = 0;

            void Take(int x, int y)
            {
                var (luma, chroma) = px(x, y);
                n++;
                sum += luma;
                sumSq += (double)luma * luma;
                // A lit sample never counts toward colour, so the coloured share only measures
                // colour among samples at or below black.
                if (luma > _blackLuma)
                {
                    lit++;
                    return;
                }
                if (chroma) colour++;
            }

            if (edge == "Top" || edge == "Bottom")
            {
                // The Bottom band starts band rows above the last row; the y < height guard keeps
                // a band wider than the frame inside it.
                int y0 = edge == "Top" ? 0 : height - band;
                for (int y = y0; y < y0 + band && y < height; y += Step)
                    for (int x = 0; x < width; x += Step)
                        Take(x, y);
            }
            else
            {
                int x0 = edge == "Left" ? 0 : width - band;
                for (int y = 0; y < height; y += Step)
                    for (int x = x0; x < x0 + band && x < width; x += Step)
                        Take(x, y);
            }

            // A frame too small to reach any sample contributes nothing for this edge, so it
            // cannot open or extend a stretch.
            if (n == 0) continue;

            double luma = sum / n;
            // Variance as E[x²] - mean², clamped at zero because rounding can make it slightly
            // negative when every sample is equal.
            double spread = Math.Sqrt(Math.Max(0.0, sumSq / n - luma * luma));

            // NOT BLACK — the whole band at once, carrying its mean luma.
            if ((double)lit / n >= NotBlackLitFraction
                && spread <= NotBlackMaxSpread)
                flagged.Add((edge, luma));
            // COLOURED NOISE — colour with no picture behind it, carrying its
            // coloured share in percent.
            else if ((double)lit / n < NoiseMaxLumaLit && colour > 0)
            {
                // Hysteresis: opening needs a coloured share of at least NoiseOpenFraction, but
                // while a noise stretch is open any colour at all keeps it going.
                if (_open[SlotNoise] != null
                    || (double)colour / n >= NoiseOpenFraction)
                    coloured.Add((edge, 100.0 * colour / n));
            }
        }

        // Both slots advance on every frame, so a frame with nothing flagged closes any open
        // stretch of that kind.
        Advance(SlotNary, BarStretchKind.NotBlack, flagged, frameIndex, posMs, timecode);
        Advance(SlotNoise, BarStretchKind.ColourNoise, coloured, frameIndex, posMs, timecode);
    }

    /// <summary>Closes whatever is still open — call after the last frame.</summary>
    public void Flush()
    {
        Close(SlotNary, BarStretchKind.NotBlack);
        Close(SlotNoise, BarStretchKind.ColourNoise);
    }

    /// <summary>Hands over the closed stretches and forgets them.</summary>
    public IReadOnlyList<BarStretch> Drain()
    {
        // Copied before clearing, so the returned list is not emptied under the caller.
        var done = _done.ToList();
        _done.Clear();
        return done;
    }

    private readonly (string edge, int ref_)[] _edges;
    private readonly int _blackLuma;
    private readonly int _chromaFloor;

    private static int Order(string edge) => edge switch
    {
        "Top" => 0,
        "Bottom" => 1,
        "Left" => 2,
        _ => 3,
    };

    private readonly Open?[] _open = new Open[SlotCount];
    private readonly List<BarStretch> _done = new();

    private const int SlotCount = 2;

    // The stretch kinds' slot indices.
    private const int SlotNary = 0;
    private const int SlotNoise = 1;

    private void Advance(int slot, BarStretchKind kind,
        List<(string edge, double why)> flagged,
        int frame, long ms, string tc)
    {
        var open = _open[slot];
        if (flagged.Count == 0)
        {
            if (open != null) Close(slot, kind);
            return;
        }

        if (open == null)
            open = _open[slot] = new Open { StartFrame = frame, StartMs = ms, StartTc = tc };

        // The end of a stretch is the last frame that flagged, not the frame that closed it.
        open.LastFrame = frame;
        open.LastMs = ms;
        open.LastTc = tc;
        // Each flagged edge adds its own reading, so with two edges flagged on one frame that
        // frame weighs twice in the mean.
        foreach (var (edge, why) in flagged)
        {
            open.Edges.Add(edge);
            open.Sum += why;
            open.N++;
            if (why > open.Max) open.Max = why;
        }
    }

    private void Close(int slot, BarStretchKind kind)
    {
        var open = _open[slot];
        if (open == null) return;

        // Edges is copied because the set belongs to this Open, which is discarded right after.
        _done.Add(new BarStretch(kind, open.Edges.ToList(),
            open.StartFrame, open.LastFrame, open.StartMs, open.LastMs,
            open.StartTc, open.LastTc,
            open.N == 0 ? 0.0 : open.Sum / open.N, open.Max));
        _open[slot] = null;
    }

    /// <summary>
    /// The mutable state of one open stretch per slot; at most one stretch of each kind is open at
    /// a time.
    /// </summary>
    private sealed class Open
    {
        public int StartFrame, LastFrame;
        public long StartMs, LastMs;
        public double Sum, Max;
        public int N;
        public string StartTc = "", LastTc = "";
        /// <summary>The edges seen over the stretch, in Top, Bottom, Left,
        /// Right order.</summary>
        public readonly SortedSet<string> Edges =
            new(Comparer<string>.Create((a, b) => Order(a).CompareTo(Order(b))));
    }
}

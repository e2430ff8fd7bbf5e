using SelreRa.Core.QC;

namespace SelreRa.Core.Telemetry;

/// <summary>
/// The readings a RUN window plots, one sample per checked frame, accumulated as the pipeline
/// reports progress. Held here, not in the window, so the trace graph has its own tests and the
/// window stays an assembler.
/// </summary>
public sealed class RunTraces
{
    /// <summary>
    /// The three lists grow in step, one entry per first-pass frame, so an index means the same
    /// frame in each; Merge keeps them aligned by halving all three together.
    /// </summary>
    private readonly List<double> _cut = new();
    private readonly List<double> _blank = new();
    private readonly List<double> _conf = new();
    private bool _anyConf;
    /// <summary>
    /// Tracks the raw maximum, so it survives decimation and Reset alone clears it.
    /// </summary>
    private double _blankMax;

    /// <summary>The lowest ceiling the blank strip uses, in pixels.</summary>
    public const double BlankScaleFloorPx = 32;

    /// <summary>Enough points for any window width a card can have.</summary>
    public const int Cap = 2400;

    public void Reset()
    {
        _cut.Clear();
        _blank.Clear();
        _conf.Clear();
        _anyConf = false;
        _blankMax = 0;
    }

    public int Frames => _cut.Count;

    public void Add(CheckProgress p)
    {
        if (p.Phase != AnalysisPhase.Pass1Classification)
        {
            return; // only the first pass is plotted
        }

        // Cut scores are clamped to 0..255 for the strip; the blank value is only floored at 0.
        _cut.Add(Math.Clamp(p.LatestCutScore, 0, 255));
        _blank.Add(Math.Max(0, p.LatestBlankingMaxDev));
        _blankMax = Math.Max(_blankMax, p.LatestBlankingMaxDev);
        _conf.Add(p.LatestConfidence);
        // Zero confidence counts as no model; one positive reading switches the strip on for the
        // rest of the run.
        if (p.LatestConfidence > 0f)
        {
            _anyConf = true;
        }

        // Halving at twice Cap leaves about Cap points: 4801 becomes 2401, so storage stays
        // bounded while Window shows the last Cap.
        if (_cut.Count > Cap * 2)
        {
            // Keep the local peak when decimating, or a lone glitch disappears from the graph exactly
            // where it happened.
            Merge(_cut);
            Merge(_blank);
            Merge(_conf);
        }
    }

    private static void Merge(List<double> l)
    {
        // Pairs fold to their maximum in place: [1,5,2,0,7] becomes [5,2,7], the odd last point
        // carried over.
        int half = (l.Count + 1) / 2;
        for (int a = 0; a + 1 < l.Count; a += 2)
        {
            l[a / 2] = Math.Max(l[a], l[a + 1]);
        }

        // An odd count leaves the last point unpaired; it is moved to the final kept slot.
        if (l.Count % 2 == 1)
        {
            l[half - 1] = l[l.Count - 1];
        }

        l.RemoveRange(half, l.Count - half);
    }

    /// <summary>Whether a model contributed prior readings this run (else the confidence strip stays off).</summary>
    public bool HasConfidence => _anyConf;

    /// <summary>The blank strip's own ceiling: the largest seen, never below <see cref="BlankScaleFloorPx" />.</summary>
    public double BlankScaleTop => Math.Max(BlankScaleFloorPx, _blankMax);

    public double[] Cut() => Window(_cut);
    public double[] Blank() => Window(_blank);
    public double[] Confidence() => _anyConf ? Window(_conf) : Array.Empty<double>();

    private static double[] Window(List<double> l)
    {
        // Only the newest Cap points are returned, so early frames drop off once more than Cap are
        // held.
        return l.Count <= Cap ? l.ToArray() : l.GetRange(l.Count - Cap, Cap).ToArray();
    }

    /// <summary>
    /// Taken over the decimated list, which keeps pair maxima, so the peak is not lost.
    /// </summary>
    public double PeakCut => _cut.Count == 0 ? 0 : _cut.Max();
    public double PeakBlankPx => _blankMax;
}

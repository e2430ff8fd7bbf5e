namespace SelreRa.Core.Decut;

/// <summary>
/// Decut's progress bar, honestly.
///
/// The bar follows the same account the headline and the detail line give.  Each
/// clip's reading percentage only grows, so reading never steps the bar backwards.
/// Reading both clips fills up to 80 %; the comparison and the edge check of the
/// matching stretches fill the rest.
/// </summary>
public sealed record DecutProgressSnapshot(
    string Headline,
    string Detail,
    double? Fraction,
    TimeSpan? Remaining);

/// <summary>Keeps the bar in step with what Decut is actually doing.</summary>
public sealed class DecutProgressTracker
{
    private readonly object _gate = new();
    private readonly bool _audio;
    private int _a;
    private int _b;
    private bool _comparing;
    /// <summary>
    /// -1 means the edge check has not begun; 0 already counts as started.
    /// </summary>
    private int _edges = -1;

    public DecutProgressTracker(bool includesAudio) => _audio = includesAudio;

    public void Video(bool isB, int percent)
    {
        lock (_gate)
        {
            // Clamped and kept as a running maximum, so a late or lower report never moves the bar
            // back.
            percent = Math.Clamp(percent, 0, 100);
            if (isB) _b = Math.Max(_b, percent);
            else _a = Math.Max(_a, percent);
        }
    }

    public void Comparing()
    {
        lock (_gate) _comparing = true;
    }

    public void Edges(int percent)
    {
        lock (_gate)
        {
            // Edge progress implies the comparison has started even if Comparing was never called.
            _comparing = true;
            _edges = Math.Clamp(percent, 0, 100);
        }
    }

    public DecutProgressSnapshot Snapshot(TimeSpan elapsed)
    {
        static string pc(int x) => x.ToString(System.Globalization.CultureInfo.InvariantCulture) + " %";
        int a, b, edges;
        bool comparing;
        lock (_gate)
        {
            a = _a;
            b = _b;
            edges = _edges;
            comparing = _comparing;
        }

        double fraction;
        string headline;
        string detail;
        if (edges >= 0)
        {
            // Edges fill the last tenth: 50 % gives 0.9 + 0.05 = 0.95.
            fraction = 0.9 + 0.1 * edges / 100d;
            headline = "Checking the edges of matching stretches";
            detail = "Edge frames compared: " + pc(edges) + ".";
        }
        else if (comparing)
        {
            fraction = 0.9;
            headline = "Comparing the two clips";
            detail = "Both clips are read; finding the matching stretches.";
        }
        else if (a >= 100 && b >= 100)
        {
            // With audio, the bar waits at 0.85 until comparing, then jumps to 0.9.
            fraction = _audio ? 0.85 : 0.9; // the audio pass reports nothing of its own
            headline = _audio ? "Reading the sound" : "Comparing the two clips";
            detail = _audio ? "Fingerprinting each soundtrack." : "Both clips are read.";
        }
        else
        {
            // Reading fills up to 0.8: A at 50 % and B at 30 % gives 0.8 × 80 / 200 = 0.32.
            fraction = 0.8 * (a + b) / 200d; // reading a clip dominates the wait
            headline = "Reading the picture";
            detail = "Clip A " + pc(a) + "  ·  Clip B " + pc(b) + ".";
        }

        TimeSpan? left = null;
        // A rate from the first percent is fiction, and an estimate the tool knows is
        // wrong is worse than one that says nothing.
        if (fraction >= 0.05 && elapsed.TotalSeconds >= 3 && fraction < 1)
            left = TimeSpan.FromSeconds(elapsed.TotalSeconds * (1 - fraction) / fraction);

        return new DecutProgressSnapshot(headline, detail, fraction, left);
    }

    /// <summary>"about 2:05 left", "about 40 s left" or "a few seconds left".</summary>
    public static string RemainingText(TimeSpan? left)
    {
        if (left is not { } t) return "";
        var seconds = (int)Math.Round(t.TotalSeconds);
        // Rounded first, so 4.6 s already reads as 5 s.
        if (seconds < 5) return "a few seconds left";
        return seconds >= 60
            ? $"about {seconds / 60}:{seconds % 60:00} left"
            : $"about {seconds} s left";
    }
}

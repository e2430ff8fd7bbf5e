namespace SelreRa.Core.QC;

/// <summary>
/// Gathers the frames whose edges read as noise into one <see cref="NoiseStretch"/> per shot.
/// Each processed frame is counted (<see cref="Frame"/>); a cut or the end of the pass closes
/// the shot, and a shot with any noise frame becomes a stretch.
/// </summary>
public sealed class BlankingNoiseGather
{
    private static readonly string[] Order = { "Top", "Bottom", "Left", "Right" };

    private readonly List<NoiseStretch> _done = new();
    private readonly HashSet<string> _edges = new(StringComparer.Ordinal);
    private int _shotFrames;
    private int _noiseFrames;
    private int _startFrame, _endFrame;
    private long _startMs, _endMs;
    private string _startTc = "", _endTc = "";

    /// <summary>Counts one processed frame of the current shot.</summary>
    public void Frame() => _shotFrames++;

    /// <summary>Records a frame on which <paramref name="edges"/> read as noise.</summary>
    public void Noise(int frameIndex, long posMs, string timecode, IReadOnlyList<string> edges)
    {
        if (_noiseFrames == 0)
        {
            _startFrame = frameIndex;
            _startMs = posMs;
            _startTc = timecode;
        }
        _endFrame = frameIndex;
        _endMs = posMs;
        _endTc = timecode;
        _noiseFrames++;
        foreach (var e in edges) _edges.Add(e);
    }

    /// <summary>A shot cut: the shot so far is closed.</summary>
    public void Cut() => Close();

    /// <summary>The end of the pass: the open shot is closed.</summary>
    public void Flush() => Close();

    /// <summary>The stretches closed since the last call.</summary>
    public IReadOnlyList<NoiseStretch> Drain()
    {
        var list = _done.ToList();
        _done.Clear();
        return list;
    }

    private void Close()
    {
        if (_noiseFrames > 0)
        {
            var edges = Order.Where(_edges.Contains).Concat(_edges.Where(e => !Order.Contains(e))).ToList();
            _done.Add(new NoiseStretch(edges, _noiseFrames, Math.Max(_shotFrames, _noiseFrames),
                _startFrame, _endFrame, _startMs, _endMs, _startTc, _endTc));
        }
        _edges.Clear();
        _noiseFrames = 0;
        _shotFrames = 0;
    }
}

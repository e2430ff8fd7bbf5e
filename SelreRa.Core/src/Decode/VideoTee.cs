namespace SelreRa.Core.Decode;

using SelreRa.Core.Imaging;

/// <summary>
/// Fans frames out to several <see cref="IVideoOutput"/> sinks; sinks can be added and
/// removed while a session is running.
///
/// Primary = the output-file sink; it is always first and cannot be removed. A failing
/// extra sink is detached for the rest of its stream — the healthy outputs keep flowing.
/// A failure of the primary is logged and the primary stays attached.
/// </summary>
public sealed class VideoTee : IVideoOutput
{
    private readonly IVideoOutput _primary;
    private readonly Action<string>? _log;
    /// <summary>
    /// This array is replaced, never changed in place, so readers without the lock see a whole
    /// snapshot. Index 0 is always the primary.
    /// </summary>
    private volatile IVideoOutput[] _sinks;
    private bool _open;
    private int _width;
    private int _height;
    private double _rate;
    private readonly object _gate = new();

    public VideoTee(IVideoOutput primary, Action<string>? log = null)
    {
        _primary = primary ?? throw new ArgumentNullException(nameof(primary));
        _sinks = new[] { primary };
        _log = log;
    }

    public int SinkCount => _sinks.Length;

    public void Add(IVideoOutput sink)
    {
        // Duplicates and the primary are ignored; the duplicate check runs under the lock so
        // concurrent adds can't insert twice.
        if (sink == null || ReferenceEquals(sink, _primary)) return;
        bool open;
        int w, h;
        double r;
        lock (_gate)
        {
            foreach (var existing in _sinks)
                if (ReferenceEquals(existing, sink)) return;
            // Session geometry is copied under the lock so a late sink starts with the same size
            // and rate as the running session.
            open = _open; w = _width; h = _height; r = _rate;
            // BeginSession runs under the lock, before the sink is published, so frame fan-out
            // never sees an unstarted sink; a sink added after EndSession stays attached but
            // unstarted until the next session.
            if (open)
            {
                try
                {
                    sink.BeginSession(w, h, r);
                }
                catch (Exception ex)
                {
                    _log?.Invoke($"[tee] Add/BeginSession threw, quarantining: {ex.Message}");
                    return;
                }
            }
            // Copy-on-write swap: in-flight PresentFrame fan-outs keep iterating the
            // snapshot they read, unlocked.
            var next = new IVideoOutput[_sinks.Length + 1];
            Array.Copy(_sinks, next, _sinks.Length);
            next[_sinks.Length] = sink;
            _sinks = next;
        }
    }

    public void Remove(IVideoOutput sink)
    {
        if (sink == null || ReferenceEquals(sink, _primary)) return;
        // Returns early if another path already detached the sink, so EndSession is called at most
        // once per detach.
        if (!Detach(sink)) return;
        try
        {
            sink.EndSession();
        }
        catch (Exception ex)
        {
            _log?.Invoke($"[tee] Remove/EndSession threw: {ex.Message}");
        }
    }

    public void BeginSession(int width, int height, double frameRate)
    {
        IVideoOutput[] sinks;
        lock (_gate)
        {
            _open = true;
            _width = width;
            _height = height;
            _rate = frameRate;
            sinks = _sinks;
        }
        foreach (var sink in sinks)
        {
            try
            {
                sink.BeginSession(width, height, frameRate);
            }
            catch (Exception ex)
            {
                // A sink that can't start is quarantined for the whole stream, so every
                // frame doesn't retry the same dead target.
                Fail(sink, "BeginSession", ex);
            }
        }
    }

    public void PresentFrame(RaldenixImage frame, TimeSpan presentationTime)
    {
        // A sink detached mid-loop still receives the current frame from this snapshot, but not
        // later ones.
        foreach (var sink in _sinks) // snapshot read — Add/Remove swap, never mutate
        {
            try
            {
                sink.PresentFrame(frame, presentationTime);
            }
            catch (Exception ex)
            {
                Fail(sink, "PresentFrame", ex);
            }
        }
    }

    public void EndSession()
    {
        IVideoOutput[] sinks;
        lock (_gate)
        {
            _open = false;
            sinks = _sinks;
        }
        foreach (var sink in sinks)
        {
            try
            {
                sink.EndSession();
            }
            catch (Exception ex)
            {
                Fail(sink, "EndSession", ex);
            }
        }
    }

    private void Fail(IVideoOutput sink, string op, Exception ex)
    {
        if (ReferenceEquals(sink, _primary))
        {
            _log?.Invoke($"[tee] primary {op} threw: {ex.Message}");
            return; // the primary is never detached
        }
        _log?.Invoke($"[tee] sink {op} threw, quarantining: {ex.Message}");
        Detach(sink);
    }

    private bool Detach(IVideoOutput sink)
    {
        lock (_gate)
        {
            var i = Array.IndexOf(_sinks, sink);
            // Index 0 is the primary, so it can never be removed here; false also tells Remove
            // that nothing was detached.
            if (i <= 0) return false; // not found, or primary (index 0)
            var next = new IVideoOutput[_sinks.Length - 1];
            for (var k = 0; k < _sinks.Length; k++)
                if (k != i) next[k < i ? k : k - 1] = _sinks[k];
            _sinks = next;
            return true;
        }
    }
}

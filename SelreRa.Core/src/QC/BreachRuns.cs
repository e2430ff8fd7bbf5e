using SelreRa.Core.Reports;
using SelreRa.Core.Timecode;

namespace SelreRa.Core.QC;

/// <summary>
/// Folds per-frame breaches of named checks into one event per run of consecutive frames.
/// A frame that does not breach a check closes that check's open run.
/// </summary>
internal sealed class BreachRuns
{
    private sealed class Open
    {
        public int StartFrame, EndFrame;
        public long StartMs, EndMs;
        public double Peak;
        public string Detail = "";
    }

    private readonly Dictionary<string, Open> _open = new(StringComparer.Ordinal);
    private readonly List<QcEvent> _done = new();
    private readonly string _prefix;
    private readonly double _fps;

    /// <param name="prefix">Check-id prefix, e.g. "signal" gives "signal.luma_superwhite" for class "signal_luma_superwhite".</param>
    internal BreachRuns(string prefix, double fps)
    {
        _prefix = prefix;
        _fps = fps > 0 ? fps : 25.0;
    }

    /// <summary>Marks <paramref name="className"/> as breached (or not) on this frame.</summary>
    internal void Frame(string className, bool breached, int frameIndex, long posMs, double value, string detail)
    {
        if (breached)
        {
            if (!_open.TryGetValue(className, out var run) || frameIndex > run.EndFrame + 1)
            {
                if (run is not null) Close(className, run);
                _open[className] = new Open { StartFrame = frameIndex, EndFrame = frameIndex, StartMs = posMs, EndMs = posMs, Peak = value, Detail = detail };
                return;
            }
            run.EndFrame = frameIndex;
            run.EndMs = posMs;
            if (value > run.Peak) { run.Peak = value; run.Detail = detail; }
        }
        else if (_open.Remove(className, out var run))
        {
            Close(className, run);
        }
    }

    /// <summary>Closes every open run.</summary>
    internal void Flush()
    {
        foreach (var kv in _open.ToList()) Close(kv.Key, kv.Value);
        _open.Clear();
    }

    /// <summary>The events closed since the last call.</summary>
    internal IReadOnlyList<QcEvent> Drain()
    {
        var list = _done.OrderBy(e => e.StartMs).ToList();
        _done.Clear();
        return list;
    }

    private void Close(string className, Open run)
    {
        long endMs = run.EndMs + (long)Math.Ceiling(1000.0 / _fps);
        int frames = run.EndFrame - run.StartFrame + 1;
        _done.Add(new QcEvent
        {
            CheckId = _prefix + "." + className[(className.IndexOf('_') + 1)..],
            CheckName = QcSeverityMap.LabelForClass(className),
            ClassName = className,
            Severity = QcSeverityMap.ForClass(className),
            StartMs = run.StartMs,
            EndMs = endMs,
            StartFrame = run.StartFrame,
            EndFrame = run.EndFrame + 1,
            StartTimecode = SmpteTimecode.FromSeconds(run.StartMs / 1000.0, _fps),
            EndTimecode = SmpteTimecode.FromSeconds(endMs / 1000.0, _fps),
            PeakConfidence = 1f,
            AvgConfidence = 1f,
            Description = $"{QcSeverityMap.LabelForClass(className)} over {frames} frame{(frames == 1 ? "" : "s")}: {run.Detail}",
            ThumbnailBase64 = "",
            PrecededByEdit = false,
        });
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>The scrub's magnet: which frames pull the playhead, and whether a pointer is on a note, measured in pixels.</summary>
public static class ScrubSnap
{
    /// <summary>Whether <paramref name="x"/> is within <paramref name="tolPx"/> of a note, or inside its span.</summary>
    public static bool NoteHit(double x, Func<double, double> frameToX, long frame, long? outFrame, double tolPx)
    {
        double x0 = frameToX(frame);
        double x1 = outFrame is long o && o > frame ? frameToX(o) : x0;
        return x >= x0 - tolPx && x <= x1 + tolPx;
    }

    /// <summary>The nearest frame within <paramref name="tolPx"/> of the value's place, or the value itself.</summary>
    public static double Resolve(double value, Func<double, double> frameToX, IEnumerable<long> frames, double tolPx)
    {
        double x = frameToX(value);
        double best = value, bestDx = double.MaxValue;
        foreach (long f in frames)
        {
            double dx = Math.Abs(frameToX(f) - x);
            if (dx <= tolPx && dx < bestDx) { best = f; bestDx = dx; }
        }
        return best;
    }

    /// <summary>Every frame that snaps: the points, the reel starts and, with notes on, each note's frame and out frame.</summary>
    public static IEnumerable<long> Points(IEnumerable<long> points, IEnumerable<long> reels,
        IEnumerable<(long Frame, long? OutFrame)> notes, bool withNotes)
    {
        var all = new HashSet<long>(points);
        all.UnionWith(reels);
        if (withNotes)
            foreach (var (f, o) in notes)
            {
                all.Add(f);
                if (o is long end) all.Add(end);
            }
        return all.OrderBy(f => f);
    }
}

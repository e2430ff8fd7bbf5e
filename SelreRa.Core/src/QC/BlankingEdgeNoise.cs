using System.Globalization;
using SelreRa.Core.Decode;
using SelreRa.Core.Imaging;

namespace SelreRa.Core.QC;

/// <summary>
/// Measures whether each detected picture edge reads as a line or as noise
/// (<see cref="EdgeNoiseReading"/>). Only edges that sit inside the frame, with a bar to
/// their outside, are measured; an edge at the frame border has nothing to read.
/// </summary>
public static class BlankingEdgeNoise
{
    /// <summary>Lines read on each side of the edge.</summary>
    public const int WindowPx = 6;

    /// <summary>Smallest bar, in pixels, whose edge is measured.</summary>
    public const int MinBarPx = 2;

    public static (EdgeNoiseReading? Top, EdgeNoiseReading? Bottom, EdgeNoiseReading? Left, EdgeNoiseReading? Right) Measure(
        in RaldenixImage frame, int? top, int? bottom, int? left, int? right, int blackLuma, int chromaFloor)
    {
        if (frame.IsEmpty || frame.Width <= 0 || frame.Height <= 0) return (null, null, null, null);
        var f = frame;
        int Luma(int x, int y)
        {
            var row = f.RowSpan(y);
            int p = x * 4;
            return (306 * row[p + 2] + 601 * row[p + 1] + 117 * row[p]) >> 10;
        }
        return MeasureAll(frame.Width, frame.Height, Luma, top, bottom, left, right, blackLuma);
    }

    public static (EdgeNoiseReading? Top, EdgeNoiseReading? Bottom, EdgeNoiseReading? Left, EdgeNoiseReading? Right) Measure(
        YuvFrame yuv, int? top, int? bottom, int? left, int? right, int blackLuma, int chromaFloor)
    {
        if (yuv is null || yuv.Width <= 0 || yuv.Height <= 0) return (null, null, null, null);
        int Luma(int x, int y) => BlankingEdgeRefiner.YuvLumaColour(yuv, x, y, 255, chromaFloor).Luma;
        return MeasureAll(yuv.Width, yuv.Height, Luma, top, bottom, left, right, blackLuma);
    }

    /// <summary>The enabled edges whose reading is noise, named Top, Bottom, Left, Right.</summary>
    public static List<string> NoiseEdges(
        (EdgeNoiseReading? Top, EdgeNoiseReading? Bottom, EdgeNoiseReading? Left, EdgeNoiseReading? Right) r,
        bool top, bool bottom, bool left, bool right)
    {
        var edges = new List<string>(4);
        if (top && r.Top is { IsNoise: true }) edges.Add("Top");
        if (bottom && r.Bottom is { IsNoise: true }) edges.Add("Bottom");
        if (left && r.Left is { IsNoise: true }) edges.Add("Left");
        if (right && r.Right is { IsNoise: true }) edges.Add("Right");
        return edges;
    }

    /// <summary>One log line for an edge's reading.</summary>
    public static string Trace(string edge, EdgeNoiseReading r) => string.Create(CultureInfo.InvariantCulture,
        $"edge={edge} at={r.EdgePx} lines={r.Lines} coverage={r.Coverage:0.00} scatter={r.Scatter:0.00}px -> {(r.IsNoise ? "noise" : "line")}");

    private static (EdgeNoiseReading?, EdgeNoiseReading?, EdgeNoiseReading?, EdgeNoiseReading?) MeasureAll(
        int w, int h, Func<int, int, int> luma, int? top, int? bottom, int? left, int? right, int blackLuma)
    {
        EdgeNoiseReading? t = top is { } tp && tp >= MinBarPx && tp < h
            ? One(tp, -1, w, h, (a, k) => luma(a, k), blackLuma) : null;
        EdgeNoiseReading? b = bottom is { } bp && bp <= h - 1 - MinBarPx && bp >= 0
            ? One(bp, +1, w, h, (a, k) => luma(a, k), blackLuma) : null;
        EdgeNoiseReading? l = left is { } lp && lp >= MinBarPx && lp < w
            ? One(lp, -1, h, w, (a, k) => luma(k, a), blackLuma) : null;
        EdgeNoiseReading? r = right is { } rp && rp <= w - 1 - MinBarPx && rp >= 0
            ? One(rp, +1, h, w, (a, k) => luma(k, a), blackLuma) : null;
        return (t, b, l, r);
    }

    /// <summary>
    /// Reads one edge. <paramref name="outward"/> is the direction of the bar (-1 towards index 0).
    /// <paramref name="along"/> is the edge's length, <paramref name="across"/> the extent the edge
    /// index runs in; <paramref name="luma"/> takes (position along, index across).
    /// </summary>
    private static EdgeNoiseReading One(int edge, int outward, int along, int across,
        Func<int, int, int> luma, int blackLuma)
    {
        // Scan from the bar side inwards: the first index that clears black is the crossing.
        int from = Math.Clamp(edge + outward * WindowPx, 0, across - 1);
        int to = Math.Clamp(edge - outward * WindowPx, 0, across - 1);
        int step = -outward;
        int lines = 0, near = 0;
        double sum = 0, sumSq = 0;
        for (int a = 0; a < along; a++)
        {
            int offset = WindowPx + 1;
            for (int k = from; ; k += step)
            {
                if (luma(a, k) > blackLuma) { offset = (k - edge) * step; break; }
                if (k == to) break;
            }
            lines++;
            if (Math.Abs(offset) <= 1) near++;
            sum += offset;
            sumSq += (double)offset * offset;
        }
        if (lines == 0) return new EdgeNoiseReading(edge, 0, 1.0, 0.0);
        double mean = sum / lines;
        double scatter = Math.Sqrt(Math.Max(0.0, sumSq / lines - mean * mean));
        return new EdgeNoiseReading(edge, lines, (double)near / lines, scatter);
    }
}

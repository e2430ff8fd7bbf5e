/*
 * Draws a compact line chart of a series of doubles on an Avalonia control, with optional column
 * dividers, horizontal grid lines, a dashed reference guide, a frame and per-point marks. SetData
 * stores the series and colors, then asks for a redraw. Render picks the vertical top with
 * ScaleTop and maps each value to a 0..1 height with Level. Each unbroken run of non-NaN values
 * becomes a polyline with an optional translucent fill, so NaN values split the line. Values above
 * the top are clamped to the top edge and flagged with a small tick.
 */
using Avalonia;
using Avalonia.Media;

namespace SelreRa.Avalonia.Common.Telemetry;

public sealed class TrendChart : global::Avalonia.Controls.Control
{
    private double[] _data = System.Array.Empty<double>();
    private global::Avalonia.Media.Color _line = global::Avalonia.Media.Colors.Transparent;
    /// <summary>
    /// Per-point flags; a point is marked when its entry is positive, and only if the array length
    /// equals the data length.
    /// </summary>
    private int[]? _marks;

    private global::Avalonia.Media.Color _mark = global::Avalonia.Media.Colors.Transparent;
    private global::Avalonia.Media.IBrush? _guide, _frame;

    /// <summary>
    /// Floor for the automatic top, used only when Max is not positive.
    /// </summary>
    public double MinAutoMax { get; set; } = 1;
    public double Max { get; set; }
    public double Min { get; set; }
    /// <summary>
    /// NaN means no reference guide and no reference term in the automatic top.
    /// </summary>
    public double Reference { get; set; } = double.NaN;
    public bool Fill { get; set; } = true;
    public double LineWidth { get; set; } = 1.3;
    public double[]? GridValues { get; set; }
    public int Columns { get; set; }
    public IBrush? GridBrush { get; set; }
    public IBrush? ColumnBrush { get; set; }

    public void SetData(double[] data, global::Avalonia.Media.Color line, int[]? marks = null,
        global::Avalonia.Media.Color mark = default, global::Avalonia.Media.IBrush? guide = null, global::Avalonia.Media.IBrush? frame = null)
    {
        // Null data becomes empty, so Render draws only the background and frame.
        _data = data ?? System.Array.Empty<double>();
        _marks = marks;
        _line = line;
        _mark = mark;
        _guide = guide;
        _frame = frame;
        InvalidateVisual();
    }

    /// <summary>
    /// A positive max is returned as is. Otherwise the top starts at the larger of minAuto and 1.25
    /// times reference, then rises to the largest non-NaN sample. Example: minAuto 1, reference 4,
    /// data {2, 6} gives a start of 5 and a result of 6.
    /// </summary>
    public static double ScaleTop(double[] d, double max, double minAuto, double reference)
    {
        if (max > 0) return max;
        var best = System.Math.Max(minAuto, double.IsNaN(reference) ? 0 : reference * 1.25);
        foreach (var p in d)
            if (!double.IsNaN(p) && p > best)
                best = p;
        return best;
    }

    /// <summary>
    /// A range where top is not above min yields 0 for every value. Otherwise the result is
    /// clamped, e.g. min 0, top 10, v 15 gives 1.
    /// </summary>
    public static double Level(double v, double min, double top)
        => top <= min ? 0 : System.Math.Min(1, System.Math.Max(0, (v - min) / (top - min)));

    public override void Render(DrawingContext ctx)
    {
        var w = Bounds.Width;
        var h = Bounds.Height;
        if (w <= 2 || h <= 2) return;

        ctx.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
        if (_frame != null)
            ctx.DrawRectangle(null, new Pen(_frame, 0.5), new Rect(0.25, 0.25, w - 0.5, h - 0.5), 3, 3);

        var d = _data;
        var n = d.Length;
        // With one point, dx would divide by zero.
        if (n < 2) return;

        var top = ScaleTop(d, Max, MinAutoMax, Reference);
        var min = Min;
        var plotH = h - 4;
        var dx = (w - 2) / (n - 1);

        // X keeps a 1 px side margin. Y keeps 2 px top and bottom and inverts, e.g. h 44 gives
        // plotH 40, so level 1 maps to y 2 and level 0 to y 42.
        double X(int i) => 1 + i * dx;
        double Y(double v) => 2 + plotH - Level(v, min, top) * plotH;

        if (Columns > 1 && ColumnBrush != null)
        {
            var colPen = new Pen(ColumnBrush, 0.5);
            for (var i = 1; i < Columns; i++)
            {
                // Columns-1 dividers split the inner width evenly, rounded to a fixed pixel
                // offset.
                var x = System.Math.Round(1 + (w - 2) * i / Columns) + 0.25;
                ctx.DrawLine(colPen, new Point(x, 2), new Point(x, h - 2));
            }
        }

        var grid = GridValues;
        if (grid != null && GridBrush != null)
        {
            var gridPen = new Pen(GridBrush, 0.5);
            foreach (var g in grid)
            {
                // Only values strictly inside min..top get a line; the negated test also skips
                // NaN.
                if (!(g > min && g < top)) continue;
                var y = System.Math.Round(Y(g)) + 0.25;
                ctx.DrawLine(gridPen, new Point(1, y), new Point(w - 1, y));
            }
        }

        // The guide is skipped at or above the top.
        if (!double.IsNaN(Reference) && _guide != null && Reference < top)
        {
            var guidePen = new Pen(_guide, 0.8) { DashStyle = new DashStyle(new double[] { 3, 3 }, 0) };
            var y = System.Math.Round(Y(Reference)) + 0.5;
            ctx.DrawLine(guidePen, new Point(1, y), new Point(w - 1, y));
        }

        var lineBrush = new SolidColorBrush(_line);
        var fillBrush = new SolidColorBrush(_line, 0.16);
        var pen = new Pen(lineBrush, LineWidth) { LineJoin = PenLineJoin.Round };

        for (var i = 0; i < n; i++)
        {
            if (double.IsNaN(d[i])) continue;
            // Extend j to the last index of the non-NaN run starting at i.
            var j = i;
            while (j + 1 < n && !double.IsNaN(d[j + 1])) j++;
            if (j == i)
            {
                ctx.DrawEllipse(lineBrush, null, new Point(X(i), Y(d[i])), 1.4, 1.4);
            }
            else
            {
                var fig = new PathFigure { StartPoint = new Point(X(i), Y(d[i])), IsClosed = false };
                // Closed fill shape: from the baseline at the first x, along the line, down to the
                // baseline at the last x.
                var bot = new PathFigure { StartPoint = new Point(X(i), h - 2), IsClosed = true };
                bot.Segments.Add(new LineSegment { Point = new Point(X(i), Y(d[i])) });
                for (var k = i + 1; k <= j; k++)
                {
                    var p = new Point(X(k), Y(d[k]));
                    fig.Segments.Add(new LineSegment { Point = p });
                    bot.Segments.Add(new LineSegment { Point = p });
                }
                bot.Segments.Add(new LineSegment { Point = new Point(X(j), h - 2) });
                if (Fill)
                {
                    var geo = new PathGeometry();
                    geo.Figures.Add(bot);
                    ctx.DrawGeometry(fillBrush, null, geo);
                }
                var geoPath = new PathGeometry();
                geoPath.Figures.Add(fig);
                ctx.DrawGeometry(null, pen, geoPath);
            }

            // Clamped values get a tick on the top edge.
            for (var k = i; k <= j; k++)
                if (d[k] > top)
                    ctx.DrawRectangle(lineBrush, null, new Rect(X(k) - 1.5, 0, 3, 2));
            // j+1 is NaN or past the end, so the loop increment skipping it loses nothing.
            i = j + 1;
        }

        // A larger dot marks the last sample.
        if (!double.IsNaN(d[n - 1]))
            ctx.DrawEllipse(lineBrush, null, new Point(X(n - 1), Y(d[n - 1])), 1.8, 1.8);

        // Each mark is a 2 px wide, 5 px tall bar on the bottom edge.
        if (_marks != null && _marks.Length == n)
        {
            var markBrush = new SolidColorBrush(_mark);
            for (var i = 0; i < n; i++)
                if (_marks[i] > 0)
                    ctx.DrawRectangle(markBrush, null, new Rect(X(i) - 1, h - 5, 2, 5));
        }
    }
}

/*
 * Renders time-indexed data into timeline lanes: a value curve, a strip of thumbnail images and an
 * audio waveform, plus a helper that draws hatched silence bands. The three lanes derive from
 * TimeLane and rely on its Window, XOf, TimeAt, Duration and Res to map between time and pixels
 * and to look up brushes. Each setter stores new data and calls InvalidateVisual, so DrawLane
 * repaints from the stored state. The curve and waveform lanes work one pixel column at a time:
 * they map the column's time slice to a range of sample indices and take the largest sample in it,
 * so zooming out hides no peak. Hover handlers turn the pointer's x into lane time and set the
 * tooltip text.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>A curve drawn one column at a time at each column's maximum, over an optional min/max band,
/// guide lines and shaded spans.</summary>
public sealed class CurveLane : TimeLane
{
    /// <summary>
    /// Min and Max bound the vertical scale used by Y, and values outside them are clamped to the
    /// lane edges.
    /// </summary>
    public double Min { get; set; }
    public double Max { get; set; } = 1;
    /// <summary>
    /// Samples spaced Step lane units apart, starting at unit 0; NaN entries are skipped when
    /// drawing.
    /// </summary>
    public float[]? Values { get; private set; }
    /// <summary>Units between samples.</summary>
    public double Step { get; private set; } = 0.1;
    /// <summary>Min/max envelope drawn under the line; null omits it.</summary>
    public float[]? BandLow { get; private set; }
    public float[]? BandHigh { get; private set; }
    /// <summary>
    /// The band arrays have their own spacing, but both are indexed with ranges clamped to
    /// BandLow's length, so BandHigh needs at least as many entries.
    /// </summary>
    public double BandStep { get; private set; } = 0.25;
    public string LineTokenKey { get; set; } = "Raldenix.AccentBrush";
    public string BandTokenKey { get; set; } = "Raldenix.TextMutedBrush";
    /// <summary>The line is drawn in <see cref="OverTokenKey"/> where it is above this value.</summary>
    public double? Over { get; set; }
    public string OverTokenKey { get; set; } = "Raldenix.WarnBrush";
    /// <summary>Opacity of the fill between the line and the bottom; 0 draws the line alone.</summary>
    public double FillOpacity { get; set; }
    /// <summary>Horizontal reference lines; a <see cref="CurveGuide.Label"/> is drawn right-aligned above its line.</summary>
    public IReadOnlyList<CurveGuide> Guides { get; set; } = Array.Empty<CurveGuide>();
    /// <summary>
    /// Start and end times in lane units, replaced as a whole by SetSpans.
    /// </summary>
    private IReadOnlyList<(double Start, double End)> _spans = Array.Empty<(double Start, double End)>();
    public string SpanTokenKey { get; set; } = "Raldenix.InfoBrush";
    public string TopLabel { get; set; } = "";
    public string BottomLabel { get; set; } = "";
    public string EmptyHint { get; set; } = "";

    public CurveLane() { Height = 52; Scrubs = true; }

    /// <summary>Spans shaded behind the curve.</summary>
    public void SetSpans(IReadOnlyList<(double Start, double End)> spans) { _spans = spans; InvalidateVisual(); }

    /// <summary>Shows a loudness series with its guide line and its limit.</summary>
    public void ShowLoudness(SelreRa.Core.Audio.LoudnessSeries? s, double unitsPerSecond = 1)
    {
        // A null series clears the line, the guides, the limit and the hover text, leaving the
        // lane empty.
        if (s is null)
        {
            SetLine(null, 1);
            Guides = Array.Empty<CurveGuide>();
            Over = null;
            HoverText = null;
            return;
        }
        Min = s.Min;
        Max = s.Max;
        // At most one dashed, unlabeled guide: the series' Guide if it has one, otherwise its
        // Limit, otherwise none.
        Guides = s.Guide is double g ? [new(g, "Raldenix.Overlay.White40Brush", true, "")] : s.Limit is double l ? [new(l, "Raldenix.Overlay.White40Brush", true, "")] : [];
        Over = s.Limit;
        // Hover receives lane units and converts back to seconds; with unitsPerSecond 2, unit 10
        // asks for the text at 5 s. The 1e-9 floor avoids dividing by zero.
        HoverText = u => s.TextAt(u / Math.Max(1e-9, unitsPerSecond));
        // The step is converted into lane units, so StepSeconds 0.5 at 2 units per second gives a
        // Step of 1.
        SetLine(s.Values, s.StepSeconds * unitsPerSecond);
    }

    /// <summary>
    /// A zero or negative step falls back to 0.1, so the floor division in DrawLane never divides
    /// by zero or runs backwards.
    /// </summary>
    public void SetLine(float[]? values, double step) { Values = values; Step = step > 0 ? step : 0.1; InvalidateVisual(); }
    public void SetBand(float[]? low, float[]? high, double step)
    {
        BandLow = low; BandHigh = high; BandStep = step > 0 ? step : 0.25;
        InvalidateVisual();
    }

    /// <summary>
    /// Maps a value to a pixel row with a 3-pixel margin at top and bottom, larger values higher
    /// up; with Min 0, Max 1 and H 52, the value 0.5 lands at 52 - 3 - 0.5 * 46 = 26.
    /// </summary>
    private double Y(double v, double H) => H - 3 - (Math.Clamp(v, Min, Max) - Min) / Math.Max(1e-9, Max - Min) * (H - 6);

    protected override void DrawLane(DrawingContext ctx, double W, double H)
    {
        // Guides are painted first, so the spans, band and line draw over them.
        foreach (var g in Guides)
        {
            var pen = new Pen(Res(g.TokenKey, Brushes.Gray), 1, g.Dashed ? new DashStyle(new double[] { 4, 3 }, 0) : null);
            var y = Y(g.Value, H);
            ctx.DrawLine(pen, new Point(0, y), new Point(W, y));
            if (g.Label.Length > 0)
            {
                var ft = LaneText.Make(g.Label, Res("Raldenix.TextDimBrush", Brushes.Gray));
                ctx.DrawText(ft, new Point(W - ft.Width - 4, Math.Max(0, y - ft.Height - 1)));
            }
        }
        // One column per whole pixel, and at least one, each covering dur / cols lane units
        // starting at t0.
        var (t0, dur) = Window();
        int cols = (int)Math.Max(1, W);
        if (_spans.Count > 0)
        {
            var st = Res(SpanTokenKey, Brushes.SteelBlue);
            foreach (var (s0, s1) in _spans)
            {
                double x0 = XOf(s0, W), x1 = XOf(s1, W);
                // Only spans wholly outside the lane are skipped; partly visible ones keep their
                // unclamped x and are at least 2 pixels wide.
                if (x1 < 0 || x0 > W) continue;
                var r = new Rect(x0, 0, Math.Max(2, x1 - x0), H);
                using (ctx.PushOpacity(0.16)) ctx.DrawRectangle(st, null, r);
                // A solid 3-pixel strip near the bottom edge marks each span on top of its faint
                // fill.
                ctx.DrawRectangle(st, null, new Rect(r.X, H - 4, r.Width, 3));
            }
        }
        if (BandLow is { Length: > 0 } && BandHigh is { Length: > 0 })
        {
            var band = Res(BandTokenKey, Brushes.Gray);
            using (ctx.PushOpacity(0.45))
                for (int col = 0; col < cols; col++)
                {
                    // Column col covers ta to tb; with t0 0, dur 10 and 100 columns, column 5
                    // covers 0.5 to 0.6, which with BandStep 0.25 gives indices 2 to 2.
                    double ta = t0 + col / (double)cols * dur, tb = t0 + (col + 1) / (double)cols * dur;
                    int i0 = Math.Clamp((int)Math.Floor(ta / BandStep), 0, BandLow.Length - 1);
                    // Clamping i1 to at least i0 makes the inner loop read at least one sample per
                    // column.
                    int i1 = Math.Clamp((int)Math.Floor(tb / BandStep), i0, BandLow.Length - 1);
                    if (tb < 0 || ta > Duration) continue;   // outside the clip: nothing
                    float high = float.MinValue, low = float.MaxValue;
                    for (int i = i0; i <= i1; i++) { if (BandLow[i] < low) low = BandLow[i]; if (BandHigh[i] > high) high = BandHigh[i]; }
                    // Y puts larger values higher, so yHigh is above yLow, and the bar is at least
                    // one pixel tall.
                    double yHigh = Y(high, H), yLow = Y(low, H);
                    ctx.DrawRectangle(band, null, new Rect(col, yHigh, 1, Math.Max(1, yLow - yHigh)));
                }
        }
        if (Values is { Length: > 0 })
        {
            var line = Res(LineTokenKey, Brushes.White);
            var over = Res(OverTokenKey, Brushes.Orange);
            // The previous column's point; it is reset to null at gaps so the line breaks there
            // instead of bridging them.
            Point? prev = null;
            bool prevOver = false;
            for (int col = 0; col < cols; col++)
            {
                double ta = t0 + col / (double)cols * dur, tb = t0 + (col + 1) / (double)cols * dur;
                if (tb < 0 || ta > Duration) { prev = null; continue; }   // outside the clip: nothing
                int i0 = Math.Clamp((int)Math.Floor(ta / Step), 0, Values.Length - 1);
                int i1 = Math.Clamp((int)Math.Floor(tb / Step), i0, Values.Length - 1);
                // The column's maximum, so thinning the samples drops no peak.
                float v = float.MinValue;
                for (int i = i0; i <= i1; i++)
                    if (!float.IsNaN(Values[i]) && Values[i] > v) v = Values[i];
                // A column whose samples are all NaN leaves v at float.MinValue and is treated as
                // a gap.
                if (v == float.MinValue) { prev = null; continue; }
                var pt = new Point(col + 0.5, Y(v, H));
                bool isOver = Over is double limit && v > limit;
                // The fill is drawn per column from the line's point down to the bottom edge.
                if (FillOpacity > 0)
                    using (ctx.PushOpacity(FillOpacity))
                        ctx.DrawRectangle(line, null, new Rect(col, pt.Y, 1, H - pt.Y));
                // A segment takes the over colour when either of its ends is above the limit, so
                // the segments entering and leaving that region are highlighted too.
                if (prev is Point p) ctx.DrawLine(new Pen(isOver || prevOver ? over : line, 1.5), p, pt);
                prev = pt; prevOver = isOver;
            }
        }
        var hint = Res("Raldenix.TextDimBrush", Brushes.Gray);
        // The hint appears only while there are no values to draw.
        if (Values is not { Length: > 0 } && EmptyHint.Length > 0)
        {
            var ft = LaneText.Make(EmptyHint, hint);
            ctx.DrawText(ft, new Point(8, (H - ft.Height) / 2));
        }
        if (TopLabel.Length > 0) ctx.DrawText(LaneText.Make(TopLabel, hint), new Point(3, 1));
        if (BottomLabel.Length > 0) { var ft = LaneText.Make(BottomLabel, hint); ctx.DrawText(ft, new Point(3, H - ft.Height - 1)); }
    }

    /// <summary>
    /// Maps a lane time to tooltip text; a null delegate or result leaves the tip empty.
    /// </summary>
    public Func<double, string?>? HoverText { get; set; }
    protected override void OnLaneHover(Point p)
        => ToolTip.SetTip(this, HoverText?.Invoke(TimeAt(p.X)));
}

/// <summary>
/// Thumbnails as a strip: each tile keeps the image's 160x90 shape, and tiles are skipped so that
/// they don't overlap. The bitmaps come already composed; this only places them.
/// </summary>
public sealed class ThumbLane : TimeLane
{
    /// <summary>
    /// Each entry pairs a time in lane units with a 160x90 bitmap built by SetThumbs.
    /// </summary>
    private IReadOnlyList<(double T, WriteableBitmap Image)> _thumbs = Array.Empty<(double, WriteableBitmap)>();

    public ThumbLane() { Height = 52; Scrubs = true; }

    /// <summary>
    /// Builds a fresh bitmap for every thumbnail and replaces the whole list; a null argument
    /// clears the strip.
    /// </summary>
    public void SetThumbs(IReadOnlyList<SelreRa.Core.QC.ClipThumb>? thumbs)
    {
        var made = new List<(double T, WriteableBitmap Image)>();
        if (thumbs is not null)
            foreach (var t in thumbs)
            {
                var wb = new WriteableBitmap(new PixelSize(160, 90), new Vector(96, 96),
                    PixelFormat.Bgra8888, AlphaFormat.Opaque);
                using (var fb = wb.Lock())
                    System.Runtime.InteropServices.Marshal.Copy(t.Bgra, 0, fb.Address, Math.Min(t.Bgra.Length, fb.RowBytes * 90));
                made.Add((t.Time, wb));
            }
        _thumbs = made;
        InvalidateVisual();
    }

    protected override void DrawLane(DrawingContext ctx, double W, double H)
    {
        if (_thumbs.Count == 0) return;
        // Tile width keeps the 16:9 shape at full lane height; H 52 gives about 92.4 pixels.
        double h = H, aw = h * 160 / 90;   // the image's natural shape
        // The pixel spacing between the first two thumbnails is taken to hold for all of them;
        // with a single thumbnail it equals the tile width.
        double pitch = _thumbs.Count > 1 ? Math.Abs(XOf(_thumbs[1].T, W) - XOf(_thumbs[0].T, W)) : aw;
        // Advancing by step keeps tiles from overlapping: a 92.4-pixel tile over a 30-pixel pitch
        // gives ceil(3.08) = 4, so every fourth is drawn.
        int step = (int)Math.Max(1, Math.Ceiling(aw / Math.Max(1, pitch)));
        for (int i = 0; i < _thumbs.Count; i += step)
        {
            double x = XOf(_thumbs[i].T, W);
            if (x > W || x + aw < 0) continue;
            var dest = new Rect(x, 1, aw, H - 2);
            // The whole 160x90 source is scaled into the tile, clipped to corners of radius 3.
            using (ctx.PushClip(new RoundedRect(dest, new CornerRadius(3))))
                ctx.DrawImage(_thumbs[i].Image, new Rect(0, 0, 160, 90), dest);
        }
    }

    /// <summary>
    /// The tooltip shows the pointer's time as a clock string.
    /// </summary>
    protected override void OnLaneHover(Point p) => ToolTip.SetTip(this, LaneText.Clock(TimeAt(p.X)));
}

/// <summary>
/// A silence span as the timeline shows it: a hatched band along the bottom of its lane (so "these seconds
/// carry nothing" is visible even where a waveform lane is busy) plus its text for the hover.
/// </summary>
internal static class SilenceMark
{
    /// <summary>
    /// Band thickness in pixels, also used as the hatch's horizontal run.
    /// </summary>
    public const double Height = 6;

    /// <summary>
    /// Fills the band at low opacity, then draws 45-degree strokes every 4 pixels, clipped to the
    /// band; starting one band height left of x0 makes the first stroke reach the left edge.
    /// </summary>
    public static void Draw(DrawingContext ctx, IBrush info, double x0, double x1, double bottom)
    {
        double w = Math.Max(2, x1 - x0);
        var band = new Rect(x0, bottom - Height, w, Height);
        using (ctx.PushOpacity(0.18)) ctx.DrawRectangle(info, null, band);
        var hatch = new Pen(info, 1);
        using (ctx.PushClip(band))
            for (double x = x0 - Height; x < x0 + w; x += 4)
                ctx.DrawLine(hatch, new Point(x, band.Bottom), new Point(x + Height, band.Top));
    }

    /// <summary>
    /// Returns the text of the first span containing unit, ends included, so the earlier entry wins
    /// where spans overlap; null when none contains it.
    /// </summary>
    public static string? TextAt(IReadOnlyList<(double Start, double End, string Text)> spans, double unit)
    {
        foreach (var (start, end, text) in spans)
            if (unit >= start && unit <= end) return text;
        return null;
    }
}

/// <summary>
/// The audio waveform over the visible window: peak and RMS per column, with clipped samples marked at
/// the edges. <see cref="Split"/> draws one row per channel with its name.
/// </summary>
public sealed class WaveformLane : TimeLane
{
    public string TokenKey { get; set; } = "Raldenix.AccentBrush";
    public string ClipTokenKey { get; set; } = "Raldenix.WarnBrush";
    /// <summary>Heights plot by linear gain instead of dB.</summary>
    private bool _linear = true;
    public double FloorDb { get; set; } = -60;
    public string EmptyHint { get; set; } = "";
    /// <summary>The lane's base height, as the page sizes it.</summary>
    public double BaseHeight { get; set; } = 44;
    public double SplitRowHeight { get; set; } = 16;
    /// <summary>
    /// Used by LaneLayout.WaveformRows when sizing the lane; only multi-channel lists passed to
    /// ShowWaveform replace it.
    /// </summary>
    private int _expectedChannels = 6;

    public WaveformLane() { Height = 44; Scrubs = true; }

    /// <summary>Silence spans marked along the bottom of the envelope.</summary>
    public void SetSilence(IReadOnlyList<(double Start, double End, string Text)>? spans)
    {
        _silence = spans;
        InvalidateVisual();
    }

    /// <summary>
    /// Sample spacing in lane units, and lane units per second for converting hover times back to
    /// seconds.
    /// </summary>
    private double _step = .1, _upS = 1;
    private IReadOnlyList<(double Start, double End, string Text)>? _silence;

    public void ShowWaveform(SelreRa.Core.Audio.WaveformSeries? s, double unitsPerSecond = 1, IReadOnlyList<SelreRa.Core.Audio.WaveformSeries>? channels = null)
    {
        _series = s; _channels = channels;
        _upS = Math.Max(1e-9, unitsPerSecond);
        // Every channel series is indexed with this one step, taken from the main series, so
        // channels must share its spacing.
        _step = (s?.StepSeconds ?? 0.1) * _upS;
        if (channels is not null && channels.Count > 1) _expectedChannels = channels.Count;
        // Height is recomputed before the repaint because the channel list can change the row
        // count.
        ApplyHeight();
        InvalidateVisual();
    }

    private double _labelInset;
    public double LabelInset
    { get => _labelInset; set { if (Math.Abs(_labelInset - value) < .5) return; _labelInset = value; InvalidateVisual(); } }

    private SelreRa.Core.Audio.WaveformSeries? _series;
    private IReadOnlyList<SelreRa.Core.Audio.WaveformSeries>? _channels;
    public bool Linear { get => _linear; set { _linear = value; InvalidateVisual(); } }
    private bool _split;
    public bool Split { get => _split; set { _split = value; ApplyHeight(); InvalidateVisual(); } }

    /// <summary>
    /// Split takes effect only with more than one channel; otherwise the main series is drawn as a
    /// single envelope.
    /// </summary>
    private bool IsSplit => _split && _channels is { Count: > 1 };
    private int RowsNow => SelreRa.Core.Timeline.LaneLayout.WaveformRows(_split, _channels?.Count ?? 0, _expectedChannels);
    private void ApplyHeight() => Height = SelreRa.Core.Timeline.LaneLayout.WaveformHeight(BaseHeight, RowsNow, SplitRowHeight);

    /// <summary>The page sets the lane's base height (<see cref="BaseHeight"/>) on resize.</summary>
    public void SetBaseHeight(double h) { BaseHeight = h; ApplyHeight(); }

    /// <summary>The least height the rows need.</summary>
    public double MinLaneHeight => SelreRa.Core.Timeline.LaneLayout.WaveformMin(RowsNow, SplitRowHeight, 24);

    protected override void DrawLane(DrawingContext ctx, double W, double H)
    {
        var hint = Res("Raldenix.TextDimBrush", Brushes.Gray);
        // With no peak data only a centre line and the optional hint are drawn, even if channel
        // series are set.
        if (_series?.PeakDb is not { Length: > 0 })
        {
            ctx.DrawLine(new Pen(Res("Raldenix.Overlay.White10Brush", Brushes.Gray)), new Point(0, H / 2), new Point(W, H / 2));
            if (EmptyHint.Length > 0)
            {
                var ft = LaneText.Make(EmptyHint, hint);
                ctx.DrawText(ft, new Point(8, (H - ft.Height) / 2));
            }
            return;
        }
        if (IsSplit)
        {
            int rows = _channels!.Count;
            // Rows share the height equally, and every row after the first gets a separator line
            // on top.
            double rowH = H / rows;
            for (int r = 0; r < rows; r++)
            {
                double top = r * rowH;
                if (r > 0) ctx.DrawLine(new Pen(Res("Raldenix.Overlay.White10Brush", Brushes.Gray)), new Point(0, top), new Point(W, top));
                DrawEnvelope(ctx, _channels![r], W, top, rowH);
                var name = LaneText.Make(_channels![r].Name, hint);
                double ly = top + Math.Max(0, (rowH - name.Height) / 2);
                // A rounded backing behind each channel name keeps it readable over the envelope;
                // the name itself is shifted right by LabelInset.
                using (ctx.PushOpacity(0.8)) ctx.DrawRectangle(Res(TrackTokenKey, Brushes.Black), null, new Rect(1, ly, name.Width + 5, name.Height), 2, 2);
                ctx.DrawText(name, new Point(3 + LabelInset, ly));
            }
        }
        else DrawEnvelope(ctx, _series!, W, 0, H);

        // Silence bands are drawn last, along the bottom of the whole lane, clamped to the lane's
        // visible width.
        if (_silence is { Count: > 0 })
        {
            var info = Res("Raldenix.InfoBrush", Brushes.SteelBlue);
            foreach (var (a, b, _) in _silence)
            {
                double xa = XOf(a, W), xb = XOf(b, W);
                if (xb < 0 || xa > W) continue;
                SilenceMark.Draw(ctx, info, Math.Max(0, xa), Math.Min(W, xb), H);
            }
        }
    }

    private void DrawEnvelope(DrawingContext ctx, SelreRa.Core.Audio.WaveformSeries s, double W, double top, double H)
    {
        // The envelope is mirrored about the row's centre line.
        double mid = top + H / 2;
        ctx.DrawLine(new Pen(Res("Raldenix.Overlay.White10Brush", Brushes.Gray)), new Point(0, mid), new Point(W, mid));
        var fill = Res(TokenKey, Brushes.White);
        var clip = Res(ClipTokenKey, Brushes.Orange);
        var (t0, dur) = Window();
        int cols = (int)Math.Max(1, W);
        // A 1.5-pixel margin keeps a full-height bar inside the row.
        double half = H / 2 - 1.5;
        for (int x = 0; x < cols; x++)
        {
            double ta = t0 + x / (double)cols * dur, tb = t0 + (x + 1) / (double)cols * dur;
            if (tb < 0 || ta > Duration) continue;   // outside the clip: nothing, not the file's start
            // Indices are clamped to PeakDb's length, and RmsDb and Clipped are read over the same
            // range, so they need at least as many entries.
            int i0 = Math.Clamp((int)Math.Floor(ta / _step), 0, s.PeakDb.Length - 1);
            int i1 = Math.Clamp((int)Math.Floor(tb / _step), i0, s.PeakDb.Length - 1);
            // Both start at -120, so a column whose samples are all lower reports -120.
            float peak = -120, rms = -120; bool clip1 = false;
            for (int i = i0; i <= i1; i++)   // the column's maximum, not its first sample or an average
            {
                if (s.PeakDb[i] > peak) peak = s.PeakDb[i];
                if (s.RmsDb[i] > rms) rms = s.RmsDb[i];
                clip1 |= s.Clipped[i];
            }
            // The height from WaveformSeries.Height is multiplied by half, so a result of 1
            // reaches the row's margin.
            double ph = SelreRa.Core.Audio.WaveformSeries.Height(peak, _linear, FloorDb) * half;
            double rh = SelreRa.Core.Audio.WaveformSeries.Height(rms, _linear, FloorDb) * half;
            // Bars under 0.2 pixel are skipped; the peak bar is faint and the RMS bar is drawn
            // almost opaque over it.
            if (ph > 0.2) using (ctx.PushOpacity(0.38)) ctx.DrawRectangle(fill, null, new Rect(x, mid - ph, 1, Math.Max(1, ph * 2)));
            if (rh > 0.2) using (ctx.PushOpacity(0.92)) ctx.DrawRectangle(fill, null, new Rect(x, mid - rh, 1, Math.Max(1, rh * 2)));
            // A clipped column gets 2-pixel ticks at both the top and bottom edges of its row.
            if (clip1) { ctx.DrawRectangle(clip, null, new Rect(x, top, 1, 2)); ctx.DrawRectangle(clip, null, new Rect(x, top + H - 2, 1, 2)); }
        }
    }

    protected override void OnLaneHover(Point p)
    {
        // In split mode the row under the pointer picks the channel: at 96 pixels high with 6
        // channels each row is 16 pixels, so y 40 selects row 2.
        var s = IsSplit ? _channels![Math.Clamp((int)(p.Y / (Bounds.Height / _channels.Count)), 0, _channels.Count - 1)] : _series;
        // Series text takes seconds, while silence spans are matched in lane units.
        string? t = s?.TextAt(TimeAt(p.X) / _upS);
        string? silence = _silence is null ? null : SilenceMark.TextAt(_silence, TimeAt(p.X));
        // Both texts are joined by a newline; either one alone is shown as is, and neither gives a
        // null tip.
        ToolTip.SetTip(this, silence is null ? t : t is null ? silence : $"{t}\n{silence}");
    }
}

/// <summary>
/// Start and End are whole numbers, unlike the double times used by the lanes above.
/// </summary>
public sealed record ZoomCue(long Start, long End, string Text);

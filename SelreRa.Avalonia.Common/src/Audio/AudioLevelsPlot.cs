/*
 * Draws a finished AudioAnalysis as one level trace per channel, plus an optional dashed line for
 * BS.1770 short-term loudness. Setting Analysis calls Rebuild, which creates a coloured checkbox
 * for each channel and a short-term toggle, then passes the analysis and the _visible array to the
 * inner PlotCanvas. The canvas keeps a reference to that same array, so the checkbox handlers and
 * SoloOnly change visibility by writing into it and asking for a redraw, without calling Set
 * again. Render scales time into pixel columns and draws, for each column, the loudest hop that
 * falls in it.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SelreRa.Core.Audio;

namespace SelreRa.Avalonia.Common.Audio;

/// <summary>
/// Per-channel level over time, with the BS.1770 short-term loudness line, for a finished
/// <see cref="AudioAnalysis"/>.
/// </summary>
public sealed class AudioLevelsPlot : UserControl
{
    /// <summary>
    /// Channels pick colours by index modulo the palette length, so a ninth channel reuses the
    /// first colour; Rebuild and Render use the same formula, so each checkbox's text colour
    /// matches its trace.
    /// </summary>
    private static readonly Color[] Palette = new[]
    {
        Color.FromRgb(0x4C, 0x8D, 0xFF),
        Color.FromRgb(0xFF, 0x6B, 0x6B),
        Color.FromRgb(0x4C, 0xD0, 0x7D),
        Color.FromRgb(0xC7, 0x7D, 0xFF),
        Color.FromRgb(0x35, 0xD0, 0xD0),
        Color.FromRgb(0xFF, 0xA9, 0x4D),
        Color.FromRgb(0xF0, 0x65, 0x95),
        Color.FromRgb(0xFC, 0xC4, 0x19),
    };
    private static readonly IBrush Axis = new SolidColorBrush(Color.FromRgb(0x9A, 0x9A, 0x9E));

    public static readonly StyledProperty<AudioAnalysis?> AnalysisProperty =
        AvaloniaProperty.Register<AudioLevelsPlot, AudioAnalysis?>(nameof(Analysis));
    public AudioAnalysis? Analysis
    {
        get => GetValue(AnalysisProperty);
        set => SetValue(AnalysisProperty, value);
    }

    private readonly WrapPanel _checks;              // row 1: channel toggles
    private readonly TextBlock _readout;             // row 2: readout
    private readonly PlotCanvas _canvas;
    /// <summary>
    /// Replaced with a new array on each Rebuild that has channels; the canvas reads this exact
    /// array instance.
    /// </summary>
    private bool[] _visible = System.Array.Empty<bool>();
    private CheckBox[] _boxes = System.Array.Empty<CheckBox>();
    /// <summary>
    /// Set only while SoloOnly syncs the checkboxes, so their IsCheckedChanged handlers do not
    /// write back into _visible or redraw once per box.
    /// </summary>
    private bool _suppress;

    public AudioLevelsPlot()
    {
        _checks = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _readout = new TextBlock { FontSize = Tok.Size("Raldenix.FontSizeSmall"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        _canvas = new PlotCanvas();
        _readout.Foreground = Axis;
        _readout.HorizontalAlignment = HorizontalAlignment.Left;
        _checks.Margin = new Thickness(0, 0, 0, 1);
        var header = new StackPanel { Margin = new Thickness(2, 0, 2, 4), Spacing = 1 };
        header.Children.Add(_checks);                 // channel toggles
        header.Children.Add(_readout);                // readout on its own line
        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        root.Children.Add(_canvas);
        Content = root;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == AnalysisProperty) Rebuild();
    }

    private void Rebuild()
    {
        var a = Analysis;
        _checks.Children.Clear();
        // With no analysis or zero channels, the canvas gets null and Render shows its "No audio
        // analysis yet." text.
        if (a is null || a.Channels == 0) { _readout.Text = ""; _boxes = System.Array.Empty<CheckBox>(); _canvas.Set(null, null); return; }
        _visible = new bool[a.Channels];
        _boxes = new CheckBox[a.Channels];
        for (int c = 0; c < a.Channels; c++)
        {
            _visible[c] = true;
            // The for-loop variable is shared by every iteration, so each handler captures its own
            // copy; otherwise all of them would see the final value of c.
            int ci = c;
            var col = Palette[c % Palette.Length];
            // IncludedInLoudness is indexed directly and so needs at least Channels entries; a
            // shorter IncludedInLeqM only counts missing channels as not included.
            bool inLoud = a.IncludedInLoudness[c];
            bool inLeq = c < a.IncludedInLeqM.Length && a.IncludedInLeqM[c];
            // The two flags give four tooltip texts: both, Leq(m) only, loudness only, or neither.
            string state = inLoud && inLeq ? "Shown on the graph; counted in the BS.1770 loudness and in Leq(m)"
                : (!inLoud && inLeq) ? "Shown on the graph; NOT counted in the BS.1770 loudness, but counted in Leq(m) (TASA/ISO 21727 sum the LFE)"
                : inLoud ? "Shown on the graph; counted in the BS.1770 loudness only"
                : "Shown on the graph but NOT counted in loudness or Leq(m) (accessibility, data or unidentified channel)";
            var cb = new CheckBox
            {
                IsChecked = true,
                Content = a.ChannelNames[c] + (inLoud ? "" : "*"),
                FontSize = Tok.Size("Raldenix.FontSizeSmall"),
                Margin = new Thickness(0, 0, 12, 0),
                Foreground = new SolidColorBrush(col),
            };
            ToolTip.SetTip(cb, $"{state}  ·  Option-click to show only this channel; Option-click again to show all.");
            // Option-click isolates one channel (the rest are hidden), and a second Option-click restores all.
            cb.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
            {
                if (!(e.KeyModifiers.HasFlag(KeyModifiers.Alt)))
                    return;
                if (!e.GetCurrentPoint(cb).Properties.IsLeftButtonPressed)
                    return;
                // The handler runs in the tunnel phase, before the checkbox's own press handling,
                // so marking the event handled stops the checkbox from toggling itself and leaves
                // SoloOnly to set every box.
                e.Handled = true;
                SoloOnly(ci);
            }, RoutingStrategies.Tunnel);
            cb.IsCheckedChanged += (_, _) =>
            {
                if (_suppress)
                    return;
                // Writes into the array the canvas also holds, so the redraw that follows sees the
                // change.
                _visible[ci] = cb.IsChecked == true;
                _canvas.InvalidateVisual();
            };
            _boxes[c] = cb;
            _checks.Children.Add(cb);
        }
        // The canvas instance outlives rebuilds, so reading ShowShortTerm here keeps the user's
        // choice when a new analysis arrives.
        var shortTerm = new CheckBox
        {
            IsChecked = _canvas.ShowShortTerm,
            Content = "Short-term (LUFS)",
            FontSize = Tok.Size("Raldenix.FontSizeSmall"),
            Margin = new Thickness(8, 0, 12, 0),
            Foreground = Application.Current?.TryGetResource("Raldenix.TextPrimaryBrush",
                             null, out var res) == true
                         && res is IBrush rb ? rb : Brushes.White,
        };
        ToolTip.SetTip(shortTerm, "Show or hide the white dashed line: BS.1770 short-term loudness (3 s window) over time, LFE excluded. Its loudest value is MAX SHORT-TERM in the BS.1770 group above.");
        shortTerm.IsCheckedChanged += (_, _) => { _canvas.ShowShortTerm = shortTerm.IsChecked == true; _canvas.InvalidateVisual(); };
        _checks.Children.Add(shortTerm);
        _readout.Text = "short-term loudness = white dashed  ·  * not counted in BS.1770";
        _canvas.Set(a, _visible);
    }

    /// <summary>Isolate one channel, and restore them all if it is the only one showing.</summary>
    private void SoloOnly(int target)
    {
        // Ignores an index outside the current channel set.
        if (target < 0 || target >= _visible.Length)
            return;
        // Example: with three channels, visible [F,T,F] and target 1, onlyThis stays true and all
        // three become visible; with [T,T,F], onlyThis is false and the result is [F,T,F].
        bool onlyThis = true;
        for (int c = 0; c < _visible.Length; c++)
            if (_visible[c] != (c == target)) { onlyThis = false; break; }
        for (int c = 0; c < _visible.Length; c++)
            _visible[c] = onlyThis || c == target;
        // Each IsChecked assignment fires IsCheckedChanged; the flag makes those handlers return
        // early, and the single redraw below replaces them.
        _suppress = true;
        for (int c = 0; c < _boxes.Length && c < _visible.Length; c++)
            _boxes[c].IsChecked = _visible[c];
        _suppress = false;
        _canvas.InvalidateVisual();
    }

    /// <summary>The drawing surface.</summary>
    private sealed class PlotCanvas : Control
    {
        // Dark slate, far darker than any trace.
        private static readonly IBrush Bg = new SolidColorBrush(Color.FromRgb(0x15, 0x16, 0x18));
        private static readonly IBrush Grid = new SolidColorBrush(Color.FromRgb(0x2E, 0x2F, 0x33));
        private static readonly IBrush GridZero = new SolidColorBrush(Color.FromRgb(0x50, 0x52, 0x57));
        // White, so it reads as the one measured value.
        private static readonly IBrush LoudFg = new SolidColorBrush(Color.FromRgb(0xEC, 0xEC, 0xF0));
        private static readonly Typeface Face = new("Inter, -apple-system, Helvetica, Arial, sans-serif");
        private AudioAnalysis? _analysis;
        private bool[]? _vis;
        /// <summary>Short-term loudness line visibility; on by default, toggled by its checkbox.</summary>
        public bool ShowShortTerm { get; set; } = true;
        /// <summary>
        /// Level range in dB; values outside it are clamped to the plot edges.
        /// </summary>
        private const double YMax = 3, YMin = -60;

        public void Set(AudioAnalysis? a, bool[]? vis) { _analysis = a; _vis = vis; InvalidateVisual(); }

        protected override Size MeasureOverride(Size availableSize)
        {
            // With unbounded space the canvas asks for 640 by 230; otherwise it takes the full
            // width and at least 160 in height.
            double w = double.IsInfinity(availableSize.Width) ? 640 : availableSize.Width;
            double h = double.IsInfinity(availableSize.Height) ? 230 : System.Math.Max(160, availableSize.Height);
            return new Size(w, h);
        }

        public override void Render(DrawingContext ctx)
        {
            var b = Bounds;
            ctx.FillRectangle(Bg, new Rect(0, 0, b.Width, b.Height));
            var a = _analysis;
            // These margins leave room for the dB labels on the left, the title above and the time
            // labels below.
            double left = 46, right = 12, top = 24, btm = 26;
            var plot = new Rect(left, top, System.Math.Max(10, b.Width - left - right), System.Math.Max(10, b.Height - top - btm));

            // Maps YMax to the top of the plot and YMin to the bottom; for example, -12 dB lands
            // 15/63 of the plot height below the top.
            double YtoPx(double db) => plot.Y + ((YMax - Clamp(db, YMin, YMax)) / (YMax - YMin)) * plot.Height;
            // A zero or negative duration puts every point at the left edge instead of dividing by
            // zero; a is only dereferenced after the null check below.
            double XtoPx(double s) => plot.X + (a!.DurationSeconds <= 0 ? 0 : s / a.DurationSeconds) * plot.Width;

            // Returns before any grid is drawn, so an empty analysis shows only this message.
            if (a is null || a.HopCount == 0) { DrawText(ctx, "No audio analysis yet.", plot.X + 8, plot.Y + 8, Axis, 12); return; }

            // Grid + axis labels (dBFS, 0 near the top).
            var gridPen = new Pen(Grid, 1);
            var zeroPen = new Pen(GridZero, 1);
            foreach (int db in new[] { 0, -12, -24, -36, -48, -60 })
            {
                double y = YtoPx(db);
                // The 0 dB line uses a lighter brush than the other grid lines so full scale
                // stands out.
                ctx.DrawLine(db == 0 ? zeroPen : gridPen, new Point(plot.X, y), new Point(plot.Right, y));
                DrawText(ctx, db.ToString(CultureInfo.InvariantCulture), plot.X - 30, y - 7, Axis, 10);
            }
            DrawText(ctx, "dBFS", plot.X - 30, 3, Axis, 9);

            // Time axis (7 ticks across the duration).
            int ticks = 6;
            for (int i = 0; i <= ticks; i++)
            {
                // Six intervals give seven ticks, from 0 up to the full duration.
                double s = a.DurationSeconds * i / ticks;
                double x = XtoPx(s);
                ctx.DrawLine(gridPen, new Point(x, plot.Y), new Point(x, plot.Bottom));
                DrawText(ctx, Mmss(s), x - 14, plot.Bottom + 4, Axis, 10);
            }

            // Traces: each pixel column takes its channel's loudest moment in that part of the run,
            // so a short flash isn't averaged away.
            int hops = a.HopCount;
            // There are at least 64 columns even when the plot is narrower. Example: 1000 hops
            // across 500 columns gives each column two hops.
            int px = System.Math.Max(64, (int)plot.Width);
            for (int c = 0; c < a.Channels; c++)
            {
                // A null visibility array, or one shorter than the channel count, leaves the
                // missing channels shown.
                if (_vis is not null && c < _vis.Length && !_vis[c]) continue;
                var col = Palette[c % Palette.Length];
                // Only channel index 3 that is excluded from loudness gets the thinner dashed pen;
                // other excluded channels stay solid.
                bool excluded = !a.IncludedInLoudness[c] && c == 3;  // LFE
                var pen = new Pen(new SolidColorBrush(col), excluded ? 1.4 : 1.6,
                                  dashStyle: excluded ? new DashStyle(new double[] { 3, 3 }, 0) : null);
                var geo = new StreamGeometry();
                using (var sgc = geo.Open())
                {
                    bool started = false;
                    for (int x = 0; x < px; x++)
                    {
                        // Example: with 100 hops and 300 columns, lo and hi are often equal, so hi
                        // is raised to lo + 1 and each hop is repeated across about three columns.
                        int lo = (int)((long)x * hops / px);
                        int hi = (int)((long)(x + 1) * hops / px);
                        if (hi <= lo) hi = lo + 1;
                        if (lo >= hops) break;
                        // Starts below YMin, so a column with no louder value is clamped to the
                        // bottom of the plot.
                        float peak = -200;
                        for (int h = lo; h < hi && h < hops; h++)
                            if (a.ChannelRmsDbfs[c][h] > peak) peak = a.ChannelRmsDbfs[c][h];
                        // Each point is placed at the time of the column's middle hop, clamped to
                        // the last hop.
                        double t = a.TimesSec[System.Math.Min(hops - 1, (lo + hi) / 2)];
                        var pt = new Point(XtoPx(t), YtoPx(peak));
                        // The first point opens an unfilled figure and later points extend it, so
                        // each channel is drawn as one polyline.
                        if (!started) { sgc.BeginFigure(pt, false); started = true; }
                        else sgc.LineTo(pt);
                    }
                    sgc.EndFigure(false);
                }
                ctx.DrawGeometry(null, pen, geo);
            }

            // BS.1770 short-term loudness over time.
            if (!ShowShortTerm)
                return;

            // Dashed, so it can never be mistaken for one of the solid per-channel traces.
            var stPen = new Pen(LoudFg, 2, dashStyle: new DashStyle(new double[] { 5, 4 }, 0));
            var stGeo = new StreamGeometry();
            using (var sgc = stGeo.Open())
            {
                bool started = false;
                for (int x = 0; x < px; x++)
                {
                    int lo = (int)((long)x * hops / px);
                    if (lo >= hops) break;
                    // Takes the first hop of each column instead of a peak, so the line follows
                    // the measured short-term value over time; TimesSec and ShortTermLufs need at
                    // least HopCount entries.
                    var pt = new Point(XtoPx(a.TimesSec[lo]), YtoPx(a.ShortTermLufs[lo]));
                    if (!started) { sgc.BeginFigure(pt, false); started = true; }
                    else sgc.LineTo(pt);
                }
                sgc.EndFigure(false);
            }
            ctx.DrawGeometry(null, stPen, stGeo);
        }

        private static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);
        private static string Mmss(double sec)
        {
            if (sec < 0) sec = 0;
            // Example: 125.7 s gives m = 2 and s = 5, shown as "02:05".
            int m = (int)(sec / 60), s = (int)(sec % 60);
            return m.ToString("00", CultureInfo.InvariantCulture) + ":" + s.ToString("00", CultureInfo.InvariantCulture);
        }
        private static void DrawText(DrawingContext ctx, string text, double x, double y, IBrush brush, double size)
        {
            var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face, size, brush);
            ctx.DrawText(ft, new Point(x, y));
        }
    }
}

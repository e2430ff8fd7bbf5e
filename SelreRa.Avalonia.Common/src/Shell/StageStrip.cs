/*
 * Renders one row per rail: a title column, a progress bar and a right-hand count and ETA column,
 * then a status line for a stall message or the item now being read. Callers push the whole state
 * through Set, which invalidates layout and paint and starts or stops a 40 ms repaint timer. That
 * timer makes the running rail's marker pulse, timed by a stopwatch that runs from construction.
 * The timer is also dropped when the control leaves the visual tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering;
using Avalonia.Threading;
using SelreRa.Avalonia.Common.Interaction;
using SelreRa.Core.Library.Viz;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>The Scan establish-step's multi-stage progress: one rail per stage, a
/// progress bar + "done of total  ·  ETA". The active rail pulses only while an item is
/// in flight; other rails keep their fraction and stop animating. Every bar has a word,
/// not just a color.</summary>
public sealed class StageStrip : Control
{
    private IReadOnlyList<RailView> _rails = Array.Empty<RailView>();
    private string _now = "";
    private string _stall = "";
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Row is the per-rail height, Left the title column width where the bar begins, and Right the
    /// width kept after the bar for the count text.
    /// </summary>
    const double Row = 22, Left = 190, Right = 330;

    public void Set(IReadOnlyList<RailView> rails, string nowReading, string stallText, bool running, bool stalled)
    {
        _rails = rails; _now = nowReading; _stall = stallText ?? ""; _running = running; _stalled = stalled;
        // Measure is invalidated too because the desired height depends on the rail count.
        InvalidateMeasure(); InvalidateVisual();
        // reduce motion or stalled: a steady fill + stalled word, never an endless animation
        var anim = running && !stalled && !PoolMotion.Reduce;
        if (anim && _timer == null)
        {
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            _timer.Tick += (_, _) => InvalidateVisual();
            _timer.Start();
        }
        else if (!anim && _timer != null)
        {
            _timer.Stop();
            _timer = null;
        }
    }

    private bool _running, _stalled;
    private DispatcherTimer? _timer;

    protected override Size MeasureOverride(Size availableSize)
        => new((double.IsInfinity(availableSize.Width) ? 600 : availableSize.Width), _rails.Count * Row + 24);

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        _timer?.Stop();
        _timer = null;
    }

    private IBrush Res(string key, IBrush fallback)
        => this.TryFindResource(key, ActualThemeVariant, out var v) && v is IBrush b ? b : fallback;

    private static void Text(DrawingContext ctx, string s, double x, double y, IBrush b, double max, bool bold = false)
    {
        // Text is limited to at least 10 pixels wide and one 16-pixel line, ending in an ellipsis
        // when it overflows.
        var ft = new FormattedText(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Inter", weight: bold ? FontWeight.SemiBold : FontWeight.Normal), 12, b)
        { MaxTextWidth = Math.Max(10, max), MaxTextHeight = 16, Trimming = TextTrimming.CharacterEllipsis };
        ctx.DrawText(ft, new Point(x, y));
    }

    public override void Render(DrawingContext ctx)
    {
        IBrush empty = new SolidColorBrush(0);
        var w = Bounds.Width;
        var track = Res("Raldenix.TextPrimaryBrush", empty);
        var dim = Res("Raldenix.TextDimBrush", track);
        var accent = Res("Raldenix.AccentBrush", track);
        var border = Res("Raldenix.BorderBrush", dim);
        var bg = Res("Raldenix.BgSecondaryBrush", empty);
        var warn = Res("Raldenix.WarnBrush", track);
        var muted = Res("Raldenix.TextMutedBrush", dim);
        double y = 0;
        // The bar takes whatever remains between the two columns but is never narrower than 40; at
        // width 800 it spans 190 to 470, 280 wide.
        double barW = Math.Max(40, w - Left - Right), barX = Left;
        bool reduce = PoolMotion.Reduce;
        foreach (var r in _rails)
        {
            bool trivial = r.State == RailState.Waiting;
            Text(ctx, r.Title, 0, y + 2, trivial ? dim : track, Left - 10, !trivial && r.State == RailState.Running);

            var bar = new Rect(barX, y + 6, barW, 9);
            ctx.DrawRectangle(bg, new Pen(border, 1), bar, 2, 2);
            string rate = trivial ? "waiting" : "";
            if (!trivial)
            {
                // Without a known total the bar is hatched and only the running count is shown.
                if (r.Indeterminate)
                {
                    LanePatterns.Draw(ctx, bar, LanePattern.Hatch, muted);
                    rate = $"{r.Done:N0} so far";
                }
                else
                {
                    // A finished rail is full; otherwise Done over Total is clamped to 0..1, e.g.
                    // 30 of 120 gives 0.25, and a zero total gives an empty bar.
                    double frac = r.State == RailState.Done ? 1
                        : r.Total > 0 ? Math.Clamp((double)r.Done / r.Total, 0, 1) : 0;
                    // a cancelled rail keeps a faded fill
                    var fillTone = r.State == RailState.Stopped ? 0.3 : 0.6;
                    var fill = new Rect(bar.X, bar.Y, bar.Width * frac, bar.Height);
                    using (ctx.PushOpacity(fillTone)) ctx.DrawRectangle(accent, null, fill, 2, 2);
                    // the single in-flight pulse: 35% → 100% → 35%
                    if (r.State == RailState.Running)
                    {
                        // When stalled, the marker holds a fixed faint opacity in the dim brush;
                        // otherwise the pulse value scales opacity above a 0.35 base. The Max
                        // keeps the 3-pixel marker inside the bar at zero progress.
                        using (ctx.PushOpacity(_stalled ? 0.18 : 0.35 + 0.65 * PoolMotion.Pulse(_clock.Elapsed.TotalSeconds, reduce)))
                            ctx.DrawRectangle(_stalled ? dim : track, null, new Rect(Math.Max(bar.X, fill.Right - 3), bar.Y - 1, 3, bar.Height + 2), 1, 1);
                    }

                    // A finished rail with no total reports its done count instead, and with
                    // neither it shows just the word done.
                    var count = r.Total > 0 ? r.Total : r.Done;
                    rate = r.State != RailState.Done
                        ? (r.State == RailState.Stopped ? $"{r.Done:N0} of {r.Total:N0}  stopped" : $"{r.Done:N0} of {r.Total:N0}")
                        : count <= 0 ? "done" : $"{count:N0}  done";
                }
                if (r.Eta != null)
                    rate += "  ·  " + ScanMonitor.EtaText(r.Eta);
            }
            Text(ctx, rate, barX + barW + 12, y + 2,
                trivial ? dim : track, Right - 14, false);
            y += Row;
        }

        // A stall message outranks the now-reading line and is drawn in the warning brush.
        var word = _stall.Length > 0 ? _stall
            : _now.Length > 0 ? "Now reading: " + _now
            : "";
        if (word.Length > 0)
            Text(ctx, word, 0, y + 3, _stall.Length > 0 ? warn : dim, w - 4);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SelreRa.Avalonia.Common.Interaction;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// The monitor the product pages share. One card on its own tinted surface:
/// a ring whose colour and glyph close the answer, a thumbnail of the picture
/// being checked riding its corner, the eyebrow and headline beside it,
/// percent and time left, a bar that fills in the verdict's colour, a live
/// line of what is under way, the counts, and one dot per check.
///
/// The headline is set by the page, because the page knows what the words
/// mean. The monitor only draws what it is told, and eases the fill toward it.
/// </summary>
public sealed class RunMonitor : UserControl
{
    /// <summary>
    /// Tabular digits keep each figure the same width, so the percent and time left do not jitter
    /// as they count.
    /// </summary>
    private static readonly FontFeatureCollection Tabular =
        new() { FontFeature.Parse("tnum") };

    private readonly Ring _ring = new();
    private readonly Bar _bar = new();
    private readonly TextBlock _eyebrow = new()
    {
        FontSize = Common.Tok.Size("Raldenix.FontSizeSmall"), FontWeight = FontWeight.SemiBold, LetterSpacing = 0.6,
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly TextBlock _headline = new()
    {
        FontSize = Common.Tok.Size("Raldenix.FontSizeSection"), FontWeight = FontWeight.SemiBold,
        TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly TextBlock _percent = new()
    {
        FontSize = Common.Tok.Size("Raldenix.FontSizeTcPrimary"), FontWeight = FontWeight.Light,
        HorizontalAlignment = HorizontalAlignment.Right, FontFeatures = Tabular,
    };
    private readonly TextBlock _remaining = new()
    {
        FontSize = Common.Tok.Size("Raldenix.FontSizeSmall"),
        HorizontalAlignment = HorizontalAlignment.Right, FontFeatures = Tabular,
    };
    private readonly TextBlock _detail = new()
    {
        FontSize = Common.Tok.Size("Raldenix.FontSizeBody"),
        TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly TextBlock _counts = new()
    {
        FontSize = Common.Tok.Size("Raldenix.FontSizeBody"),
        HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly StackPanel _pips = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
    private readonly Border _card;
    private DispatcherTimer? _anim;
    private long _lastTick;

    /// <summary>
    /// What a check is looking at, so the page shows the picture rather than a
    /// generic ring. No picture means no badge and an undecorated ring.
    /// </summary>
    private readonly Image _thumbImage = new() { Stretch = Stretch.Uniform };
    private readonly Border _thumbWell = new()
    {
        Width = 64, Height = 36, ClipToBounds = true, IsVisible = false,
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly Panel _ringHost = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly Border _detailHost;

    public RunMonitor()
    {
        // _ringHost holds _thumbWell (a picture badge) plus _ring (a spinner).
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"), VerticalAlignment = VerticalAlignment.Center };
        _thumbWell.Child = _thumbImage;
        _ringHost.Children.Add(_thumbWell);
        _ringHost.Children.Add(_ring);
        row.Children.Add(_ringHost);
        _eyebrow.Margin = new(8, 0, 0, 0);
        Grid.SetColumn(_eyebrow, 1);
        row.Children.Add(_eyebrow);
        _headline.Margin = new(8, 0, 8, 0);
        Grid.SetColumn(_headline, 2);
        row.Children.Add(_headline);

        var readout = new StackPanel { Spacing = 0, VerticalAlignment = VerticalAlignment.Center, MinWidth = Common.Tok.Size("Raldenix.Readout.MinWidthProgress") };
        readout.Children.Add(_percent);
        readout.Children.Add(_remaining);

        var prose = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        prose.Children.Add(row);
        Grid.SetColumn(readout, 1);
        prose.Children.Add(readout);

        var pips = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new(0, 8, 0, 0) };
        pips.Children.Add(_pips);
        // The detail line sits in the star column between the dots and the
        // counts; its side margins live on _detailHost.
        _detailHost = new Border { Child = _detail, Margin = new(16, 0, 16, 0) };
        Grid.SetColumn(_detailHost, 1);
        pips.Children.Add(_detailHost);
        _counts.MinWidth = Common.Tok.Size("Raldenix.Readout.MinWidthCounts");
        _counts.TextAlignment = TextAlignment.Right;
        Grid.SetColumn(_counts, 2);
        pips.Children.Add(_counts);

        var card = new StackPanel();
        card.Children.Add(prose);
        _bar.Margin = new(0, 8, 0, 0);
        card.Children.Add(_bar);
        card.Children.Add(pips);

        // The card's background is assigned by ApplyTheme, which runs after the card exists.
        _card = new Border { Padding = new(16, 12), CornerRadius = Common.Tok.Radius("Raldenix.RadiusSm"), Child = card };
        Content = _card;
        ApplyTheme();
        // Brushes are looked up once, not bound, so a theme flip must re-apply them.
        ActualThemeVariantChanged += (_, __) => ApplyTheme();
        // Without this a detached monitor would keep a Render-priority timer ticking.
        DetachedFromVisualTree += (_, __) => StopAnim();
    }

    /// <summary>
    /// Attach (or clear) the picture being checked. Visibility and badging are
    /// decided here so every page stays consistent.
    /// </summary>
    public void SetThumbnail(IImage? image)
    {
        _thumbImage.Source = image;
        // A null image hides the well and returns the ring to its plain layout.
        var has = image is not null;
        _thumbWell.IsVisible = has;

        // With a picture, the ring sits badge-style on the well's lower right
        // corner and overhangs it.
        _ring.Badge = has;
        _ring.HorizontalAlignment = has ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        _ring.VerticalAlignment = has ? VerticalAlignment.Bottom : VerticalAlignment.Center;
        // Negative margins let the ring hang 6 past the well's corner. The host's right margin in
        // SetThumbnail restores that gap.
        _ring.Margin = has ? new(0, 0, -6, -6) : default;
        // Keep a gap between the overhanging ring and the eyebrow.
        _ringHost.Margin = has ? new(0, 0, 6, 0) : default;
    }

    /// <summary>
    /// The picture has been replaced behind an unchanged source. The render
    /// cache is keyed on the IImage instance and never learns the pixels
    /// behind that source changed, so the image is asked to repaint.
    /// </summary>
    public void RefreshThumbnail() => _thumbImage.InvalidateVisual();

    public bool PercentIsEstimate { get; set; }
    public void Update(bool running, RunOutcome outcome, string eyebrow, string headline, double fraction,
        string? remaining, string detail, string counts, IReadOnlyList<RunPip> pips,
        double? currentFraction = null, (double From, double To)? span = null)
    {
        _bar.Span = span;

        // The eyebrow is always shown in capitals whatever case the page passes.
        _eyebrow.Text = eyebrow.ToUpperInvariant();
        _headline.Text = headline;
        // The tooltip carries the full headline that the ellipsis may cut.
        ToolTip.SetTip(_headline, headline);
        // Floor rather than round, so 0.996 reads "99 %" and "100 %" appears only when the
        // fraction reaches 1. The clamp keeps out-of-range input between "0 %" and "100 %".
        _percent.Text = ((int)Math.Floor(Math.Clamp(fraction, 0, 1) * 100)) + " %";

        // While running, an estimated percent says so where it is read.
        ToolTip.SetTip(_percent, running && PercentIsEstimate
            ? "An estimate: the share of the time the checks usually take, not a count of work done. It can move in steps."
            : null);

        _remaining.Text = remaining ?? "";

        // The percent is a reading of a check that is going; it leaves once
        // nothing runs and no answer stands. The time left hides when empty.
        var done = !running && outcome == RunOutcome.None;
        // Opacity, not IsVisible, so the readout keeps its space and the layout does not jump when
        // the text empties.
        _remaining.Opacity = string.IsNullOrEmpty(remaining) ? 0 : 1;
        // Zero when nothing runs and the outcome is None, meaning no run and no answer.
        _percent.Opacity = done ? 0 : 1;

        _detail.Text = detail;
        _counts.Text = counts;
        _ring.Running = running;
        _ring.Outcome = outcome;

        // A change of outcome blends the bar's tone from the old one; a run
        // that has just finished with an answer starts that blend from zero.
        var wasRunning = _bar.Running;
        _bar.Ease.SetTarget(fraction, done);
        if (outcome != _bar.Outcome)
        {
            // Keep the outgoing outcome before it is overwritten below, because Render mixes from
            // its colours while Blend < 1.
            _bar.FromOutcome = _bar.Outcome;
            // The blend restarts from the old tone only when a running bar has just stopped with a
            // real answer. Any other outcome change jumps straight to the new tone with Blend 1.
            _bar.Blend = wasRunning && running == false && outcome != RunOutcome.None ? 0 : 1;
        }
        _bar.Running = running;
        _bar.Outcome = outcome;
        _bar.Segment = currentFraction;

        UpdatePips(pips);
        Recolour(outcome);
        _ring.InvalidateVisual();
        _bar.InvalidateVisual();
        // The timer also keeps running after a run ends until the eased fill and the tone blend
        // have settled. Otherwise the last step would freeze partway.
        if (running || !_bar.AtRest) StartAnim(); else StopAnim();
    }

    /// <summary>
    /// One LiveDot per check, built once to the list's count and recycled in
    /// place; only a change in the number of checks rebuilds the row.
    /// </summary>
    private readonly List<(LiveDot Dot, RunPipState State)> _pipDots = new();

    private void UpdatePips(IReadOnlyList<RunPip> pips)
    {
        // With no dots the detail line starts flush left instead of after an empty gap.
        _detailHost.Margin = new(pips.Count == 0 ? 0 : 16, 0, 16, 0);
        // Rebuilding only on a count change keeps the dots, and their live animation, stable
        // between updates.
        if (_pipDots.Count != pips.Count)
        {
            _pips.Children.Clear();
            _pipDots.Clear();
            foreach (var p in pips)
            {
                // The 11 cell matches the running dot's size, so the enlarged dot needs no reflow.
                var dot = new LiveDot { CellSize = 11, DotSize = 9 };
                _pips.Children.Add(dot);
                _pipDots.Add((dot, RunPipState.Pending));
            }
        }

        for (var i = 0; i < pips.Count; i++)
        {
            // Indexing is safe because the block above guarantees one entry per pip.
            var (dot, _) = _pipDots[i];
            ToolTip.SetTip(dot, pips[i].Tip);
            StylePip(dot, pips[i].State);
            _pipDots[i] = (dot, pips[i].State);
        }
    }

    private void StylePip(LiveDot d, RunPipState s)
    {
        IBrush? solid = s switch
        {
            RunPipState.Clean => Tok("Raldenix.OkBrush"),
            RunPipState.Info => Tok("Raldenix.InfoBrush"),
            RunPipState.Findings => Tok("Raldenix.WarnBrush"),
            RunPipState.Errors => Tok("Raldenix.ErrorBrush"),
            RunPipState.Running => Tok("Raldenix.AccentBrush"),
            _ => Brushes.Transparent,
        };
        d.Fill = solid;
        // Pending and Skipped have a transparent fill, so only their outline shows.
        d.Stroke = s switch
        {
            RunPipState.Pending => Tok("Raldenix.TextMutedBrush"),
            RunPipState.Skipped => Tok("Raldenix.BorderSubtleBrush"),
            _ => solid,
        };

        // A skipped check did not run -- it is drawn faded.
        d.Opacity = s == RunPipState.Skipped ? 0.45 : 1;

        // The running check's dot is drawn larger within the same cell.
        d.DotSize = s == RunPipState.Running ? 11 : 9;

        d.IsLive = s == RunPipState.Running;
    }

    private void ApplyTheme()
    {
        _card.Background = Tok("Raldenix.BgSecondaryBrush");
        _thumbWell.Background = Tok("Raldenix.PictureBlackBrush");
        _thumbWell.CornerRadius = Common.Tok.Radius("Raldenix.RadiusSm");
        _thumbWell.BorderBrush = Tok("Raldenix.BorderBrush");
        _thumbWell.BorderThickness = new(1);
        _headline.Foreground = Tok("Raldenix.TextPrimaryBrush");
        _percent.Foreground = Tok("Raldenix.TextPrimaryBrush");
        _remaining.Foreground = Tok("Raldenix.TextDimBrush");
        _detail.Foreground = Tok("Raldenix.TextDimBrush");
        _counts.Foreground = Tok("Raldenix.TextDimBrush");
        if (TokObj("Raldenix.FontMono") is FontFamily mono) { _detail.FontFamily = mono; _counts.FontFamily = mono; }
        // Re-resolves the eyebrow tone under the new theme for the outcome the ring currently
        // shows.
        Recolour(_ring.Outcome);
    }

    /// <summary>The eyebrow takes its tone from the run's outcome.</summary>
    private void Recolour(RunOutcome o) => _eyebrow.Foreground = Tok(RunOutcomeStyle.Tone(o) + "Brush");

    private void StartAnim()
    {
        // Only one timer at a time, since every Update while running calls this again.
        if (_anim is not null) return;
        // Seeded here so the first dt measures from start, not from an old tick.
        _lastTick = Environment.TickCount64;
        _anim = new DispatcherTimer(TimeSpan.FromMilliseconds(16),
            DispatcherPriority.Render, (_, __) =>
            {
                var now = Environment.TickCount64;
                // Seconds on the system tick clock, shared by ring and bar, so both animations
                // stay in step and neither depends on when the timer started.
                var t = now / 1000.0;

                // Real dt, capped so a starved frame cannot make the easing
                // overshoot.
                var dt = Math.Min(0.1, (now - _lastTick) / 1000.0);
                _lastTick = now;
                _ring.Phase = t; _bar.Phase = t;
                _bar.Advance(dt, MotionPreference.ReduceMotion);
                _ring.InvalidateVisual();
                _bar.InvalidateVisual();
                // The timer stops itself once nothing moves, so an idle monitor costs no frames.
                if (!_bar.Running && _bar.AtRest) StopAnim();
            });
        _anim.Start();
    }

    private void StopAnim() { _anim?.Stop(); _anim = null; }

    /// <summary>Resolve live so the ring follows a theme flip.</summary>
    internal static IBrush? Tok(string key)
        => global::Avalonia.Application.Current is { } app && app.TryGetResource(key, null, out var v) ? v as IBrush : null;

    /// <summary>
    /// A brush's solid colour, for the ring and bar, which build their own
    /// brushes. Fails to the default colour.
    /// </summary>
    internal static Color TokColor(string key)
        => Tok(key + "Brush") is ISolidColorBrush b ? b.Color : default;

    /// <summary>The same hue at <paramref name="alpha"/>, straight from the palette.</summary>
    internal static Color WithAlpha(Color c, byte alpha) => new(alpha, c.R, c.G, c.B);

    private static object? TokObj(string key)
        => global::Avalonia.Application.Current is { } app && app.TryGetResource(key, null, out var v) ? v : null;

    /// <summary>
    /// The ring. While a check runs it spins in the accent colour; once it
    /// stops it is a dim open ring with no answer, or a disc in the outcome's
    /// colour with the outcome's glyph knocked out of it, so the ring, the bar
    /// and the eyebrow agree.
    /// </summary>
    private sealed class Ring : Control
    {
        public bool Running;
        public RunOutcome Outcome;
        public double Phase;

        /// <summary>
        /// The picture case: a solid disc behind the ring gives it a ground to
        /// stand on over the photograph. Only set when a real picture is
        /// attached -- see RunMonitor.SetThumbnail.
        /// </summary>
        public bool Badge;

        public Ring() { Width = Height = 18; VerticalAlignment = VerticalAlignment.Center; }

        public override void Render(DrawingContext ctx)
        {
            // Centre of the fixed 18 by 18 control.
            var c = new Point(9, 9);
            var accent = TokColor("Raldenix.Accent");

            // Radius 9 fills the whole control, so the disc hides the picture under the ring.
            if (Badge)
                ctx.DrawEllipse(Tok("Raldenix.BgSecondaryBrush"), null, c, 9, 9);

            if (Running)
            {
                // TRACK, then SWEEP: a dim full ring behind an arc that
                // advances around it while its length breathes with a slower
                // wave.
                ctx.DrawEllipse(null, new Pen(new SolidColorBrush(accent, 0.18), 2), c, 7, 7);

                // The sweep turns at 0.9 revolutions per second, about 1.1 s per lap.
                var start = Phase * 2 * Math.PI * 0.9;
                // The arc length breathes between 0.2π and 0.9π radians.
                var span = Math.PI * (0.55 + 0.35 * Math.Sin(Phase * 2.1));
                var g = new StreamGeometry();
                using (var s = g.Open())
                {
                    // Points on the radius-7 track around the centre (9, 9), so the sweep overlays
                    // the dim ring exactly.
                    s.BeginFigure(new Point(c.X + 7 * Math.Cos(start), c.Y + 7 * Math.Sin(start)), false);
                    s.ArcTo(new Point(c.X + 7 * Math.Cos(start + span), c.Y + 7 * Math.Sin(start + span)),
                        new Size(7, 7), 0, span > Math.PI, SweepDirection.Clockwise);
                    s.EndFigure(false);
                }
                ctx.DrawGeometry(null, new Pen(new SolidColorBrush(accent), 2,
                    lineCap: PenLineCap.Round), g);
                // A running ring never shows an outcome glyph, even if an outcome is set.
                return;
            }

            // No answer: a dim open ring at rest, with nothing drawn inside.
            // The outcome's colour once a run has answered.
            var paint = Outcome == RunOutcome.None ? TokColor("Raldenix.TextDim") : TokColor(RunOutcomeStyle.Tone(Outcome));
            if (Outcome == RunOutcome.None)
            {
                ctx.DrawEllipse(null, new Pen(new SolidColorBrush(paint, 0.7), 1.5), c, 7, 7);
                return;
            }

            // Radius 8 for the solid disc, one wider than the open ring's radius of 7.
            ctx.DrawEllipse(new SolidColorBrush(paint), null, c, 8, 8);
            // Knocked out, so the glyph reads against any of the solid tones
            // without a second stroke.
            var knock = Tok("Raldenix.OnSeverityTextBrush") ?? Brushes.Transparent;
            var pen = new Pen(knock, 2, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
            var geom = new StreamGeometry();
            using (var s = geom.Open())
            {
                switch (RunOutcomeStyle.Mark(Outcome))
                {
                    case RunMark.Check:
                        // Glyph coordinates are absolute within the 18 by 18 box.
                        s.BeginFigure(new Point(5, 9.3), false); s.LineTo(new Point(7.8, 12)); s.LineTo(new Point(13, 6.4)); s.EndFigure(false);
                        break;
                    case RunMark.Caution:
                        s.BeginFigure(new Point(9, 5), false); s.LineTo(new Point(9, 10.2)); s.EndFigure(false);
                        // A 0.2-long stroke with round caps renders as the dot of the caution
                        // mark.
                        s.BeginFigure(new Point(9, 12.9), false); s.LineTo(new Point(9, 13.1)); s.EndFigure(false);
                        break;
                    // Every mark other than Check and Caution is drawn as a cross.
                    default:
                        s.BeginFigure(new Point(6, 6), false); s.LineTo(new Point(12, 12)); s.EndFigure(false);
                        s.BeginFigure(new Point(12, 6), false); s.LineTo(new Point(6, 12)); s.EndFigure(false);
                        break;
                }
            }
            ctx.DrawGeometry(null, pen, geom);
        }
    }

    /// <summary>
    /// The bar. A thin track filling left-to-right in the outcome's colours,
    /// with a bright wave travelling along the fill while a check runs.
    /// </summary>
    private sealed class Bar : Control
    {
        public bool Running;
        public RunOutcome Outcome;
        public double Phase;

        /// <summary>The outcome whose tones the fill blends away from.</summary>
        public RunOutcome FromOutcome;

        public double Blend = 1;

        /// <summary>How long the tone takes to travel from old to new.</summary>
        public const double BlendSeconds = 0.25;

        /// <summary>The current check's own fraction, when the page gives one.</summary>
        public double? Segment;

        /// <summary>
        /// A stretch of the track drawn faintly behind the fill. Null on a
        /// check that gives none.
        /// </summary>
        public (double From, double To)? Span;

        /// <summary>The fraction on screen, eased toward the measured one.</summary>
        public readonly EasedFraction Ease = new();

        /// <summary>The fraction as drawn.</summary>
        public double Fraction => Ease.Shown;

        /// <summary>
        /// Settled means both the eased fill and the tone blend are finished. The animation timer
        /// stops only on this and not Running.
        /// </summary>
        public bool AtRest => Ease.Settled && Blend >= 1;

        public void Advance(double dt, bool reduce)
        {
            Ease.Step(dt, reduce);
            // Under reduced motion the tone switches at once rather than over BlendSeconds.
            Blend = reduce ? 1 : Math.Min(1, Blend + dt / BlendSeconds);
        }

        /// <summary>The two ends of the fill's gradient for an outcome.</summary>
        private static (Color, Color) Pair(RunOutcome o) => o switch
        {
            RunOutcome.None => (TokColor("Raldenix.Accent"), TokColor("Raldenix.AccentHover")),
            RunOutcome.Cancelled => (TokColor("Raldenix.TextMuted"), TokColor("Raldenix.TextMuted")),
            _ => (TokColor(RunOutcomeStyle.Tone(o)), TokColor(RunOutcomeStyle.Tone(o))),
        };

        /// <summary>
        /// Linear per-channel mix, alpha included. Example: R 0 to 200 at t 0.25 gives 50.
        /// </summary>
        private static Color Mix(Color a, Color b, double t) => new(
            (byte)Math.Round(a.A + (b.A - a.A) * t),
            (byte)Math.Round(a.R + (b.R - a.R) * t),
            (byte)Math.Round(a.G + (b.G - a.G) * t),
            (byte)Math.Round(a.B + (b.B - a.B) * t));

        public Bar() { Height = 8; HorizontalAlignment = HorizontalAlignment.Stretch; }

        public override void Render(DrawingContext ctx)
        {
            var a = Bounds.Width;
            var b = Bounds.Height;
            // A zero-width bar, before layout, draws nothing.
            if (a <= 0) return;

            // Radius of half the height makes the track a pill.
            var r = new RoundedRect(new Rect(0, 0, a, b), b / 2);
            ctx.DrawRectangle(Tok("Raldenix.BgTertiaryBrush"), null, r);

            // Only a span whose end is above zero is drawn.
            if (Span is { Item2: > 0 } s)
            {
                var sr = new RoundedRect(
                    new Rect(a * Math.Clamp(s.From, 0, 1), 0,
                             Math.Max(b, a * (Math.Clamp(s.To, 0, 1) - Math.Clamp(s.From, 0, 1))), b), b / 2);
                ctx.DrawRectangle(new SolidColorBrush(WithAlpha(TokColor("Raldenix.Accent"), 46)), null, sr);
            }

            // Right after the outcome changed, the tones blend from the old
            // outcome's toward the new one's.
            var (c1, c2) = Pair(Outcome);
            // Tones are mixed only while a blend is under way. At Blend 1 the new outcome's pair
            // is used as is.
            if (Blend < 1)
            {
                var (f1, f2) = Pair(FromOutcome);
                // The eased curve shapes the linear Blend progress before the per-channel mix.
                var k = PoolMotion.Ease(Blend);
                c1 = Mix(f1, c1, k);
                c2 = Mix(f2, c2, k);
            }

            // At least the bar's height wide, so any positive fraction shows as a full round cap
            // instead of a sliver.
            var w = Math.Max(b, a * Fraction);
            // Nothing at all is drawn for a zero or negative fraction, not even the minimum cap.
            if (Fraction <= 0) return;

            var fill = new RoundedRect(new Rect(0, 0, w, b), b / 2);
            var grad = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                GradientStops = { new GradientStop(c1, 0), new GradientStop(c2, 1) },
            };
            ctx.DrawRectangle(grad, null, fill);
            if (!Running) return;

            // A bright wave travels along the fill -- a moving feature of the
            // fill, not a second colour laid over it, so it cannot look like
            // the bar is filling toward some other measurement.
            var waveW = Math.Max(40, w * 0.18);
            // The wave crosses the fill once every 1.6 s. x runs from -waveW, fully left of the
            // fill, to w, fully past its end, so it enters and leaves cleanly.
            var x = Phase / 1.6 % 1 * (w + waveW) - waveW;
            var wave = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(x, 0, RelativeUnit.Absolute),
                EndPoint = new RelativePoint(x + waveW, 0, RelativeUnit.Absolute),
                GradientStops =
                {
                    new GradientStop(WithAlpha(TokColor("Raldenix.TextPrimary"), 0), 0),
                    new GradientStop(WithAlpha(TokColor("Raldenix.TextPrimary"), 70), 0.5),
                    new GradientStop(WithAlpha(TokColor("Raldenix.TextPrimary"), 0), 1),
                },
            };
            // Clipped to the rounded fill so the wave never spills onto the track.
            using (ctx.PushClip(fill))
                ctx.DrawRectangle(wave, null, new Rect(0, 0, w, b));

            // A pulsing glow and a bright core pin at the leading edge: the
            // fill has a POSITION, not just a length.
            var t = 0.55 + 0.45 * Math.Sin(Phase * 4);
            ctx.DrawEllipse(new SolidColorBrush(WithAlpha(c2, (byte)(120 * t))), null, new Point(w - b / 2, b / 2), b * 1.1, b * 1.1);
            ctx.DrawEllipse(new SolidColorBrush(TokColor("Raldenix.TextPrimary"), 0.85), null, new Point(w - b / 2, b / 2), b / 4, b / 4);
        }
    }
}

using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using SelreRa.Core.Audio;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>One note in the zoom lane: its frame, an optional out frame that makes it a span, the resource key of its
/// colour and its label.</summary>
public sealed record ZoomNote(long Frame, long? OutFrame, string TokenKey, string Label);

/// <summary>The full-width notes strip. Ruler, playhead and scrub come from the TimeLane the waveform uses; this adds the
/// mark range, reel cuts, notes, cues, black and silence spans, the waveform and, when there's no wave yet, a hint text.</summary>
public sealed class ZoomLane : TimeLane {
    public double Fps { get; set; } = 24;
    public Func<long, string>? FormatTc { get; set; }
    public string EmptyHint { get; set; } = "";
    protected override double UnitsPerSecond => Fps;
    IReadOnlyList<ZoomNote> _notes = [];
    IReadOnlyList<long> _reels = [];
    SelreRa.Core.Audio.WaveformSeries? _wave;
    long _in = -1, _out = -1;
    string _status = "";
    public string StatusText { get => _status; set { if (_status == value) return; _status = value; InvalidateVisual(); } }
    public string TokenKey { get; set; } = "Raldenix.AccentBrush";

    const double BaseHeight = 64, CueBand = 14;
    const double RulerH = 15, NoteH = 15;
    IReadOnlyList<ZoomCue> _cues = [];

    public event Action<long, bool>? JumpRequested;

    public ZoomLane() {
        Height = BaseHeight;
        Scrubs = true;
        TrackTokenKey = "Raldenix.BgTertiaryBrush";
        TrackRadius = 3;
        PlayheadCap = false;
        PlayheadTokenKey = "Raldenix.AccentBrush";
    }

    public void SetCues(IReadOnlyList<ZoomCue> cues) {
        _cues = cues;
        // Once cues have shown up, the band's height stays reserved — going back to no cues doesn't make the lane shorter.
        if (cues.Count > 0) _bandReserved = true;
        // Height is recomputed from the reserved flag, not the cue count, so an empty list after
        // cues keeps the extra band height.
        Height = BaseHeight + (_bandReserved ? CueBand : 0);
        InvalidateVisual();
    }
    bool _bandReserved;
    /// <summary>What's under a point: a note in the notes row (<c>true</c> — go to it and open it) or a cue in the cue
    /// band below it (go to its start). Returns the start frame and that flag; null when nothing is hit.</summary>
    (long frame, bool editCue)? BlockAt(Point p) {
        double W = Bounds.Width;
        if (p.Y is >= RulerH and < RulerH + NoteH) {
            // Notes row: the nearest note within a small tolerance wins.
            (long frame, double dx)? best = null;
            const double tol = 6;
            foreach (var n in _notes) {
                // A note whose out frame is missing or not after its frame is hit-tested as a
                // point, so x1 equals x0.
                double x0 = XOf(n.Frame, W), x1 = n.OutFrame is long end && end > n.Frame ? XOf(end, W) : x0;
                // Inside a span the distance is zero, so a span always beats a nearby point note
                // that it covers.
                double dx = p.X >= x0 && p.X <= x1 ? 0 : Math.Min(Math.Abs(p.X - x0), Math.Abs(p.X - x1));
                if (dx < tol && (best is null || dx < best.Value.dx)) best = (n.Frame, dx);
            }
            return best is { } bn ? (bn.frame, true) : null;
        }
        // The cue band is only hit-testable while there are cues, matching the draw code, which
        // only gives the band room then; a reserved but empty band falls through to null.
        if (_cues.Count > 0 && p.Y >= RulerH + NoteH && p.Y < RulerH + NoteH + CueBand) {
            foreach (var c in _cues) {
                // Very short cues are widened to at least 2 px, with 1 px of slack each side, so
                // they can still be clicked.
                double a = XOf(c.Start, W), e = Math.Max(XOf(c.End, W), a + 2);
                // The first cue in list order that contains the point wins, even if a later one
                // overlaps it.
                if (p.X >= a - 1 && p.X <= e + 1) return (c.Start, false);
            }
        }
        return null;
    }
    protected override bool OnLanePressed(Point p) {
        if (BlockAt(p) is not { } hit) return false;
        JumpRequested?.Invoke(hit.frame, hit.editCue);
        return true;
    }
    public void SetData(IReadOnlyList<ZoomNote> notes, IReadOnlyList<long> reels, long markIn, long markOut) {
        _notes = notes; _reels = reels; _in = markIn; _out = markOut;
        InvalidateVisual();
    }
    public void SetWaveform(SelreRa.Core.Audio.WaveformSeries s) {
        _wave = s;
        InvalidateVisual();
    }

    protected override void DrawLane(DrawingContext ctx, double W, double H) {
        var dim = Res("Raldenix.TextDimBrush", Brushes.Gray);
        var accent = Res(TokenKey, Brushes.White);
        var (v0, vspan) = Window();
        double fps = Math.Max(1e-6, Fps);
        // Rows from the top: ruler, notes, the cue band (only when there are cues), then the waveform strip around its mid-line.
        const double cueTop = RulerH + NoteH;
        // The strip starts under the cue band only when cues exist, so with the band reserved but
        // no cues the waveform takes that height.
        double stripTop = cueTop + (_cues.Count > 0 ? CueBand : 0);
        // Held to at least 8 px so a lane shorter than its rows still draws a strip.
        double stripH = Math.Max(8, H - stripTop);
        double mid = stripTop + stripH / 2;

        // Mark band (I..O): a soft fill across the whole lane, then its edges.
        if (_in >= 0 && _out > _in)
            ctx.DrawRectangle(Res("Raldenix.MarkRangeBrush", Brushes.Transparent), null,
                new Rect(XOf(_in, W), 0, Math.Max(1, XOf(_out, W) - XOf(_in, W)), H));
        // Each mark edge is drawn even when the other one is unset or the range is empty, so a
        // lone In or Out still shows.
        foreach (long m in new long[] { _in, _out }) {
            if (m < 0) continue;
            double mx = XOf(m, W);
            ctx.DrawRectangle(accent, null, new Rect(mx - 1, 0, 2, H));
        }
        // Reel cuts (dashed), each labelled with the reel that starts there.
        for (int i = 0; i < _reels.Count; i++) {
            double x = XOf(_reels[i], W);
            // One pixel of slack each side keeps a cut sitting on the very edge visible.
            if (x < -1 || x > W + 1) continue;
            ctx.DrawLine(new Pen(Res("Raldenix.Overlay.White24Brush", Brushes.Gray), 1, new DashStyle([3, 3], 0)), new Point(x, 0), new Point(x, H));
            // Index 0 is labelled Reel 2: each entry marks where the next reel starts, so the
            // first reel has no cut.
            ctx.DrawText(LaneText.Make($"Reel {i + 2}", dim), new Point(x + 3, H - CueBand));
        }
        // Black-frame spans: a faint fill over the waveform strip with a solid foot.
        foreach (var (a0, a1) in _black) {
            double x0 = XOf(a0, W), x1 = XOf(a1, W);
            if (x1 < 0 || x0 > W) continue;
            var blue = Res("Raldenix.InfoBrush", Brushes.SteelBlue);
            var box = new Rect(x0, stripTop, Math.Max(2, x1 - x0), H - stripTop);
            using (ctx.PushOpacity(0.18)) ctx.DrawRectangle(blue, null, box);
            ctx.DrawRectangle(blue, null, new Rect(box.X, H - 3, box.Width, 3));
        }
        // Silence spans, marked along the foot of the lane.
        if (_silence is { Count: > 0 }) {
            var blue = Res("Raldenix.InfoBrush", Brushes.SteelBlue);
            foreach (var (s0, s1, _) in _silence) {
                double x0 = XOf(s0, W), x1 = XOf(s1, W);
                if (x1 < 0 || x0 > W) continue;
                SilenceMark.Draw(ctx, blue, Math.Max(0, x0), Math.Min(W, x1), H - 3);
            }
        }
        // Mid-line, then the waveform's peak and RMS bars around it, with clipped bins flagged at both edges.
        ctx.DrawLine(new Pen(Res("Raldenix.Overlay.White10Brush", Brushes.Gray)), new Point(0, mid), new Point(W, mid));
        if (_wave is { PeakDb.Length: > 0 } w) {
            int cols = (int)Math.Max(1, W);
            double half = stripH / 2 - 1.5;
            double binStep = w.StepSeconds;
            for (int x = 0; x < cols; x++) {
                double ta = v0 + x / (double)cols * vspan;
                double tb = v0 + (x + 1) / (double)cols * vspan;
                // Columns wholly before zero or after Duration are left blank instead of repeating
                // the clamped end bins.
                if (tb < 0 || ta > Duration) continue;
                // The column's midpoint is in frames; dividing by fps gives the seconds the
                // waveform bins are indexed by.
                double t = (ta + tb) / 2 / fps;
                float peak = Sample(w.PeakDb, t, binStep), rms = Sample(w.RmsDb, t, binStep);
                double hp = WaveformSeries.Height(peak) * half, hr = WaveformSeries.Height(rms) * half;
                if (hp > 0.2) using (ctx.PushOpacity(0.38)) ctx.DrawRectangle(accent, null, new Rect(x, mid - hp, 1, Math.Max(1, hp * 2)));
                if (hr > 0.2) using (ctx.PushOpacity(0.92)) ctx.DrawRectangle(accent, null, new Rect(x, mid - hr, 1, Math.Max(1, hr * 2)));
                // The clip flag uses the plain containing bin, not the interpolated one, and is
                // clamped so times outside the series still index a real bin.
                int bin = Math.Clamp((int)Math.Floor(t / binStep), 0, w.Clipped.Length - 1);
                if (w.Clipped[bin]) {
                    var warn = Res("Raldenix.WarnBrush", Brushes.Orange);
                    ctx.DrawRectangle(warn, null, new Rect(x, stripTop, 1, 2));
                    ctx.DrawRectangle(warn, null, new Rect(x, H - 2, 1, 2));
                }
            }
        } else if (EmptyHint.Length > 0) {
            var ft = LaneText.Make(EmptyHint, dim);
            ctx.DrawText(ft, new Point(8, stripTop + (stripH - ft.Height) / 2));
        }
        // Notes: a tick at each note in its own colour, a half-transparent bar over its span, and its label trimmed
        // before the next note.
        {
            double tb = RulerH, th = NoteH;
            for (int i = 0; i < _notes.Count; i++) {
                var n = _notes[i];
                double a = XOf(n.Frame, W);
                double b = n.OutFrame is long of && of > n.Frame ? XOf(of, W) : a;
                if (b < -1 || a > W + 1) continue;
                var col = Res(n.TokenKey, Brushes.Gray);
                // The span bar is drawn only when it is more than 2 px wide, so it doesn't vanish
                // under the 3 px tick.
                if (b > a + 2) using (ctx.PushOpacity(0.5)) ctx.DrawRectangle(col, null, new Rect(a, tb + th / 2 - 1, b - a, 2));
                ctx.DrawRectangle(col, null, new Rect(a - 1.5, tb, 3, th));
                // Label room runs to the next note in list order, so labels only stay clear of
                // each other when notes are sorted by frame; the last note's room runs to the
                // lane's right edge.
                double room = (i + 1 < _notes.Count ? XOf(_notes[i + 1].Frame, W) : W) - a - 10;
                // Labels are shown only where more than 40 px are free, and are capped at 220 px.
                if (room > 40 && n.Label.Length > 0) {
                    var ft = LaneText.Make(n.Label, dim);
                    ft.MaxTextWidth = Math.Min(room, 220);
                    ft.MaxTextHeight = th;
                    ft.Trimming = TextTrimming.CharacterEllipsis;
                    ctx.DrawText(ft, new Point(a + 5, tb));
                }
            }
        }
        // Cue band: a rounded chip at 35% per cue, with its text where the chip is wide enough to hold it.
        {
            double bandY = cueTop;
            if (_cues.Count > 0) {
                var chip = Res("Raldenix.TextMutedBrush", Brushes.Gray);
                var label = Res("Raldenix.TextPrimaryBrush", Brushes.White);
                foreach (var c in _cues) {
                    double a = XOf(c.Start, W), b = XOf(c.End, W);
                    if (b < 0 || a > W) continue;
                    double cw = Math.Max(2, b - a);
                    var box = new Rect(a, bandY + 1, cw, CueBand - 3);
                    using (ctx.PushOpacity(0.35)) ctx.DrawRectangle(chip, null, box, 2, 2);
                    // Cue text is drawn only on chips wider than 34 px, leaving 3 px of padding
                    // each side.
                    if (cw > 34 && c.Text.Length > 0) {
                        var ft = LaneText.Make(c.Text, label);
                        ft.MaxTextWidth = cw - 6; ft.MaxTextHeight = CueBand - 2; ft.Trimming = TextTrimming.CharacterEllipsis;
                        ctx.DrawText(ft, new Point(a + 3, bandY));
                    }
                }
            }
        }
        // Ruler: the first step (in seconds) whose ticks land at least 112 px apart; labels are the timecode formatter's
        // when one is set, else a plain clock, drawn right of their tick.
        double unitsPerSecond = Math.Max(1, Math.Round(fps));
        // If even the largest step can't reach 112 px, the largest is used rather than crowding
        // the ruler.
        double step = RulerSteps[^1];
        foreach (double s in RulerSteps) {
            // The visible width in seconds is vspan / unitsPerSecond, so a step of s seconds spans
            // s divided by that, times W, pixels; e.g. 240 frames visible at 24 fps across 1200 px
            // makes 1 s take 120 px, so 1 is chosen over 0.5.
            if (s / (vspan / unitsPerSecond) * W >= 112) { step = s; break; }
        }
        var grid = Res("Raldenix.Overlay.White24Brush", Brushes.Gray);
        // Starts at the first step multiple at or after the window's left edge and runs one step
        // past its right edge, so a label whose tick is just off-screen isn't left out at the end.
        for (double t = Math.Ceiling(v0 / unitsPerSecond / step) * step; t * unitsPerSecond <= v0 + vspan + step * unitsPerSecond; t += step) {
            long frame = (long)Math.Round(t * unitsPerSecond);
            double x = XOf(frame, W);
            ctx.DrawLine(new Pen(grid), new Point(x, RulerH - 5), new Point(x, RulerH));
            var ft = LaneText.Make(FormatTc?.Invoke(frame) ?? LaneText.Clock(t), dim);
            // Labels that would run past the right edge are dropped whole rather than clipped.
            if (x + 3 + ft.Width < W) ctx.DrawText(ft, new Point(x + 3, 0));
        }
        if (_status.Length > 0) {
            var ft = LaneText.Make(_status, Res("Raldenix.TextPrimaryBrush", new SolidColorBrush(0u)));
            // The status badge sits at the top-right with 4 px padding and 4 px from the edge.
            double pad = 4, bx = W - ft.Width - 2 * pad - 4, by = 2;
            ctx.DrawRectangle(Res("Raldenix.BgTertiaryBrush", new SolidColorBrush(0u)), null,
                new Rect(bx, by, ft.Width + 2 * pad, ft.Height + 2), 3, 3);
            ctx.DrawText(ft, new Point(bx + pad, by + 1));
        }
    }
    static float Sample(float[] v, double t, double step) {
        // Bins are treated as centred on their midpoints, so subtract half a step: with step 0.1
        // s, t = 0.25 gives i = 2.0, exactly bin 2, and t = 0.30 gives i = 2.5, halfway between
        // bins 2 and 3.
        double i = t / step - 0.5;
        int a = (int)Math.Floor(i);
        double f = i - a;
        // Both neighbours are clamped into the array, so times before the first bin or past the
        // last hold the end value instead of reading out of range; an empty array would throw
        // here, which the caller's PeakDb length check keeps from happening for that array.
        float x = v[Math.Clamp(a, 0, v.Length - 1)], y = v[Math.Clamp(a + 1, 0, v.Length - 1)];
        return (float)(x + (y - x) * f);
    }
    protected override void OnLaneHover(Point p) {
        var block = BlockAt(p);
        bool overBlock = block is not null;
        Cursor = overBlock ? new Cursor(StandardCursorType.Hand) : null;
        // The hover text is asked for at the frame under the pointer, rounded, whether or not a
        // note or cue is hit; the click hint is only added when there's both a hit and a tip.
        string? tip = HoverText?.Invoke((long)Math.Round(TimeAt(p.X)));
        ToolTip.SetTip(this, overBlock && tip is not null
            ? tip + (block is { editCue: true } ? " · click to go to it and open the note" : " · click to go to its start")
            : tip);
    }
    public Func<long, string>? HoverText { get; set; }

    /// <summary>Black frames in the preview over [a,b), as spans.</summary>
    public void SetBlack(IReadOnlyList<(long a, long b)> spans) {
        _black = spans;
        InvalidateVisual();
    }
    /// <summary>The silence spans drawn along the lane, each with the text shown for it.</summary>
    public void SetSilence(IReadOnlyList<(double a, double b, string text)> spans) {
        _silence = spans;
        InvalidateVisual();
    }
    /// <summary>The silence text at a frame — what the readout shows alongside the timecode; null between spans.</summary>
    public string? SilenceTextAt(double frame) => _silence is null ? null : SilenceMark.TextAt(_silence, frame);

    static readonly double[] RulerSteps = [0.5, 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600];
    IReadOnlyList<(long a, long b)> _black = [];
    IReadOnlyList<(double a, double b, string text)>? _silence;
}

/// <summary>Tokens name app resources (`Raldenix.*`). Tiny one-way converter from a resource key to its brush; anything
/// that isn't a brush gives null.</summary>
public sealed class TokenKeyToBrush : global::Avalonia.Data.Converters.IValueConverter {
    public static readonly TokenKeyToBrush Instance = new();
    public object? Convert(object? value, Type t, object? p, System.Globalization.CultureInfo c)
        => value is string k && !string.IsNullOrEmpty(k) && global::Avalonia.Application.Current is { } app && app.TryGetResource(k, null, out var r) ? r as IBrush : null;
    public object ConvertBack(object? v, Type t, object? p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}

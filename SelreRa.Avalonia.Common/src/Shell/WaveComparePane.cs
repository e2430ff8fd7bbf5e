using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SelreRa.Core.Common;
using System;
using System.Collections.Generic;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// A and B's sound, a zoomable lane for each, with a band between them showing where B's sound matches A's. Both lanes show the same length of stretch,
/// and a seek or a drag in either lane is reported through Scrub.
///
/// [Decision: how the rows line up]
///
/// In a comparison each row is a stretch of its clip around its own viewer's playhead; in a conform B's row is lined up at its anchor, the match's frame for
/// the shot under A's playhead, with B's own playhead on B's row.
/// [/Decision]
/// </summary>
public sealed class WaveComparePane : UserControl
{
    /// <summary>Fires when a stepper arrow changes the span.</summary>
    public event Action<double>? SpanChanged;
    /// <summary>Fires on a lane's own seek (a jog or a drag) and on its scrub ending. side is 0 for A, 1 for B.</summary>
    public event Action<int, long, bool>? Scrub;

    /// <summary>The match band's blocks between two frames of A's lane, or null for none.</summary>
    public Func<long, long, IReadOnlyList<LaneBlock>?>? BandProvider { get; set; }

    /// <summary>What the match band says when it has nothing to show.</summary>
    public string BandHint
    {
        // The hint is stored on the band itself, so a pane and its band can never hold different
        // hints.
        get => _band.EmptyHint;
        set
        {
            // An unchanged hint skips the redraw.
            if (_band.EmptyHint == value) return;
            _band.EmptyHint = value;
            _band.InvalidateVisual();
        }
    }

    /// <summary>The note over the rows saying how they are lined up.</summary>
    public string AlignText { get => _note.Text ?? ""; set => _note.Text = value; }

    private readonly ZoomLane _a, _b;
    private readonly RegionLane _band;
    private readonly TextBlock _spanText, _note;
    private double _span = 10;
    private WaveSide? _sa, _sb;

    public WaveComparePane()
    {
        _a = new ZoomLane(); _b = new ZoomLane();
        _band = new RegionLane { Height = 18 };
        foreach (var l in new[] { _a, _b })
        {
            l.Height = 56;
            l.OffscreenChip = false;
        }
        _band.TrackTokenKey = "Raldenix.BgTertiaryBrush";
        _band.TrackRadius = 3;
        _band.PlayheadTokenKey = "Raldenix.AccentBrush";
        ToolTip.SetTip(_band,
            "Whether B's sound matches A's here, frame by frame, as the two viewers are paired now: solid where the audio fingerprints match, hatched where they differ, a dashed line where both are silent (not judged). Blank where a frame has no partner or there are no fingerprints. In a conform, a render whose soundtrack is a mix (music, a dialogue edit) differs from a camera file's own sound even where the picture match is exact: read the band where the render carries the source's sound.");
        Wire(_a, 0); Wire(_b, 1);
        _spanText = new TextBlock { Text = ScrubZoom.SpanText(_span) };
        _spanText.HorizontalAlignment = HorizontalAlignment.Center;
        _spanText.VerticalAlignment = VerticalAlignment.Center;
        _spanText.FontSize = Tok.Size("Raldenix.FontSizeSmall");
        _spanText.Foreground = Tok.Brush("Raldenix.TextPrimaryBrush");
        // Bound to the resource rather than set once, so a theme change reaches the span readout.
        _spanText.Bind(TextBlock.FontFamilyProperty, this.GetResourceObservable("Raldenix.FontMono"), BindingPriority.LocalValue);
        ToolTip.SetTip(_spanText,
            "How long a stretch each row shows, around its viewer's playhead.");
        var step = new Border { Classes = { "stepper" }, Width = 98, Height = 24 };
        var sp = new DockPanel();
        // Children order matters: both arrows dock to the sides first, and the readout, added
        // last, fills what is left between them.
        sp.Children.Add(Step("M1 5 H9", "Show a longer stretch", "Show a longer stretch.", false));
        sp.Children.Add(Step("M1 5 H9 M5 1 V9", "Show a shorter stretch", "Show a shorter stretch.", true));
        sp.Children.Add(_spanText);
        step.Child = sp;
        _note = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Text = "Aligned at the viewers' playheads" };
        _note.FontSize = Tok.Size("Raldenix.FontSizeSmall");
        _note.Foreground = Tok.Brush("Raldenix.TextDimBrush");
        ToolTip.SetTip(_note,
            "How the rows are lined up. In a comparison each row is a stretch of its clip around its own viewer's playhead, so they line up as the viewers are paired now (SYNC, MATCH or LINK keep them paired as you play). In a conform, B's row is lined up by the match for the shot under A's playhead, and B's own playhead shows where viewer B is.");
        var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        bar.Children.Add(step);
        bar.Children.Add(_note);
        // The stepper docks right, so the note takes the rest of the bar and trims with an
        // ellipsis when it is narrow.
        DockPanel.SetDock(step, Dock.Right);
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto") };
        void Place(Control c, int row, int col)
        {
            Grid.SetRow(c, row);
            Grid.SetColumn(c, col);
            g.Children.Add(c);
        }
        Place(bar, 0, 1); Place(Label("A", "Clip A's sound."), 1, 0); Place(_a, 1, 1);
        Place(Label("Match", "Whether B's sound matches A's, frame by frame."), 2, 0); Place(_band, 2, 1);
        Place(Label("B", "Clip B's sound."), 3, 0); Place(_b, 3, 1);
        _band.Margin = new Thickness(0, 4);
        Content = new Border { Padding = new Thickness(12, 8), Child = g };
    }

    /// <summary>Hooks a lane's hover text and its seeks to its side: 0 for A, 1 for B.</summary>
    private void Wire(ZoomLane lane, int side)
    {
        lane.EmptyHint = "No clip";
        lane.HoverText = f =>
        {
            var s = side == 0 ? _sa : _sb;
            if (s is null) return null;
            var t = s.Timecode(f);
            return t
                + (s.Wave?.TextAt(f / Math.Max(1, s.Fps)) is { } txt ? " · " + txt : "")
                + (lane.SilenceTextAt(f) is { } w ? " · " + w : "");
        };
        // Keeps the latest seek so a scrub's end reports the frame it finished on, with true. An
        // end with no seek before it reports frame 0.
        long last = 0;
        lane.SeekRequested += s => { last = (long)Math.Round(s); Scrub?.Invoke(side, last, false); };
        lane.ScrubEnded += () => Scrub?.Invoke(side, last, true);
    }

    /// <summary>How long the whole comparison is, in seconds: the longer clip's.</summary>
    private double Whole()
    {
        // A side with no clip or a zero rate counts as 0 seconds.
        double sec(WaveSide? s) => s is { Fps: > 0 } ? s.Total / s.Fps : 0;
        return Math.Max(sec(_sa), sec(_sb));
    }

    public void Show(WaveSide? a, WaveSide? b)
    {
        _sa = a; _sb = b;
        Refresh();
    }

    // -- rendering -----------------------------------------------------------------

    private void Refresh()
    {
        // The offset of A's row start from A's playhead, which B reuses so both rows shift alike.
        // For example, with a 10 s span and A at 2 s, a start cut back to 0 gives -2, so B also
        // starts 2 s before its frame, not 5. With no A it is half the span.
        double round = -_span / 2;
        if (_sa is { } sa) round = Place(_a, sa, (sa.Frame / Math.Max(1, sa.Fps)) - _span / 2, out _) - (sa.Frame / Math.Max(1, sa.Fps));
        else Clear(_a);
        if (_sb is { } sb)
        {
            // In a conform B lines up at its anchor, otherwise at its own playhead.
            double start = (sb.Anchor ?? sb.Frame) / Math.Max(1, sb.Fps) + round;
            Place(_b, sb, start, out var clamped);
            // Flagged only when there is an A to line up against and B's start had to move by more
            // than a frame. A negative start means the stretch ran off B's start.
            _b.StatusText = _sa is not null && clamped ? "Not lined up here: B's " + (start < 0 ? "start" : "end") : "";
        }
        else Clear(_b);
        // A's row is the reference, so it never carries this status.
        _a.StatusText = "";

        // The band copies A's geometry, so its blocks scroll and zoom with A's lane.
        _band.Duration = _a.Duration; _band.Zoom = _a.Zoom; _band.Scroll = _a.Scroll; _band.Playhead = _a.Playhead;
        if (_sa is not null && _sb is not null && BandProvider is { } provider)
        {
            // Visible frames and the first one shown. For example, Duration 1000 and Zoom 4 give
            // 250 frames, and Scroll 0.5 gives from 375, so blocks are asked for 375 to 626. The
            // extra frame covers the right edge.
            double vis = _a.Duration / Math.Max(1, _a.Zoom);
            double from = _a.Scroll * Math.Max(0, _a.Duration - vis);
            _band.Blocks = provider((long)Math.Floor(from), (long)Math.Ceiling(from + vis) + 1) ?? Array.Empty<LaneBlock>();
            return;
        }
        _band.Blocks = Array.Empty<LaneBlock>();
    }

    /// <summary>Returns where the row starts: the start this was handed, corrected where a too-long span cut the margins back.</summary>
    private double Place(ZoomLane lane, WaveSide s, double startS, out bool clamped)
    {
        double fps = Math.Max(1, s.Fps);
        // Total - 1 is the last frame's index, floored at 1, and the span is never under a
        // millisecond. For example, 241 frames at 24 fps give 10 s.
        double maxSpan = Math.Max(0.001, Math.Max(1, s.Total - 1) / fps);
        double span = ScrubZoom.ClampSpan(_span, maxSpan);
        double startSClamped = ScrubZoom.ClampStart(startS, span, maxSpan);
        // A shift under one frame is rounding, not a clamp.
        clamped = Math.Abs(startSClamped - startS) * fps > 1;
        double dur = Math.Max(1, s.Total - 1);
        // Zoom is the clip length over the frames shown, and Scroll is the start as a fraction of
        // the scrollable range. For example, 240 frames with a 2 s span at 24 fps give visF 48 and
        // zoom 5, and a 4 s start gives 96/192 = 0.5. A span covering the whole clip leaves
        // nothing to scroll, so Scroll is 0 and there is no division by zero.
        double visF = Math.Max(1, span * fps);
        lane.Fps = fps; lane.FormatTc = s.Timecode; lane.Duration = dur; lane.Zoom = Math.Max(1, dur / visF);
        lane.Scroll = dur - visF > 1e-6 ? (startSClamped * fps) / (dur - visF) : 0; lane.Playhead = s.Frame;
        // Tag holds the waveform last handed over, so the same object is not set again on each
        // refresh.
        if (!ReferenceEquals(lane.Tag, s.Wave)) { lane.SetWaveform(s.Wave); lane.Tag = s.Wave; }
        lane.SetSilence(s.Silence);
        lane.EmptyHint = s.Wave is null ? s.EmptyHint : "";
        return startSClamped;
    }

    private static void Clear(ZoomLane lane)
    {
        lane.SetWaveform(null); lane.Tag = null; lane.SetSilence(null);
        lane.EmptyHint = "No clip";
        lane.Playhead = double.NaN; lane.StatusText = "";
    }

    /// <summary>One of the span stepper's arrows.</summary>
    private Button Step(string glyph, string name, string tip, bool zoomIn)
    {
        // Fires repeatedly while held, every 350 ms.
        var b = new RepeatButton { Interval = 350 };
        b.Classes.Add("stepbtn");
        var p = new global::Avalonia.Controls.Shapes.Path { Data = Geometry.Parse(glyph) };
        p.Classes.Add("stepglyph");
        b.Content = p;
        DockPanel.SetDock(b, zoomIn ? Dock.Right : Dock.Left);
        ToolTip.SetTip(b, tip);
        AutomationProperties.SetName(b, name);
        // The upper limit is the longer clip, but never below the current span, so a span already
        // past it is not forced back.
        b.Click += (_, _) => { Span = ScrubZoom.Step(_span, zoomIn, Math.Max(_span, Whole())); SpanChanged?.Invoke(_span); Refresh(); };
        return b;
    }

    /// <summary>A row's label.</summary>
    internal static TextBlock Label(string t, string tip)
    {
        var l = new TextBlock { Text = t, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        l.FontSize = Tok.Size("Raldenix.FontSizeSmall");
        l.Foreground = Tok.Brush("Raldenix.TextDimBrush");
        ToolTip.SetTip(l, tip);
        return l;
    }

    /// <summary>
    /// Spans are at least 1 s. Setting Span only updates the readout; the rows change on the next
    /// Show.
    /// </summary>
    public double Span { get => _span; set { _span = Math.Max(1, value); _spanText.Text = ScrubZoom.SpanText(_span); } }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using SelreRa.Core.Audio;
using SelreRa.Core.QC;
using SelreRa.Core.QC.Lanes;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>The QC canvas's timeline: a stack of lanes over the clip's own
/// clock (00:00 to the clip's end). <see cref="SetScan"/> lays a scan's results
/// out. The zoom and scroll state is shared across the lanes, and every lane
/// scrubs, zooms and pans.</summary>
public sealed class QcTimeline : UserControl
{
    /// <summary>Seek to an absolute time in seconds, the media clock.</summary>
    public event Action<double>? SeekRequested;

    /// <summary>The displayed clip changed.</summary>
    public event Action<int>? SourceChanged;

    public string[] SourceNames
    {
        get => _srcNames;
        set { _srcNames = value; BuildSources(); }
    }

    public int Source
    {
        get => _source;
        set { _source = value; for (int i = 0; i < _sourceButtons.Length; i++) _sourceButtons[i].IsChecked = i == value; }
    }

    /// <summary>The label the markers row shows.</summary>
    public string? MarksLabel { get; set; }

    /// <summary>What the markers row shows while it is empty.</summary>
    public string MarksEmptyHint { get => _marks.EmptyHint; set => _marks.EmptyHint = value; }

    // Wire scrub, zoom and pan/zoom-view sync on a new timeline lane.
    private void Wire(Row r)
    {
        r.Lane.SeekRequested += t => SeekRequested?.Invoke(t);
        r.Lane.ZoomRequested += OnZoom;
        r.Lane.ScrollRequested += s => { _scroll = s; Push(); };
        // Only the ruler lane draws the playhead cap.
        r.Lane.PlayheadCap = r.Key == "ruler";
    }

    /// <summary>Show the overview rows (black, waveform, loudness, brightness
    /// and picture) as well as the others. The rows exist once, so turning
    /// this off only hides them.</summary>
    public bool ShowOverview
    {
        get => _showOverview;
        set { _showOverview = value; Rebuild(); }
    }

    /// <summary>Lay the results of an extension's measurements out as timelines,
    /// one lane per source, in the rows right below the markers row. The lanes of
    /// an earlier call are replaced. <paramref name="bitDepthMax"/> is the code
    /// value at full scale.</summary>
    public void SetMeasured(IReadOnlyList<ILaneSource> sources, double bitDepthMax = 255)
    {
        // Measured rows carry the "m:" key prefix, so an earlier call's lanes are dropped before
        // the new ones go in.
        _rows.RemoveAll(r => r.Key.StartsWith("m:", StringComparison.Ordinal));
        // If there is no markers row, FindIndex returns -1 and the measured rows are inserted at
        // the top.
        int at = _rows.FindIndex(r => r.Key == "marks") + 1;
        foreach (ILaneSource s in sources)
        {
            var row = new Row(
                "m:" + s.LaneId,
                s.Title,
                LaneHelp.For(s.LaneId, s.Title) + (s.Kind == LaneKind.Numeric ? " Drawn over the full range, 0 to 100 %; the band is the lowest to highest in each frame." : ""),
                MeasuredLane.Build(s, bitDepthMax),
                On: true);
            row.Lane.TrackTokenKey = "Raldenix.BgTertiaryBrush";
            row.Lane.TrackRadius = 4;
            Wire(row);
            // at++ keeps the lanes in the same order as the sources.
            _rows.Insert(at++, row);
        }
        Rebuild();
    }

    /// <summary>The ruler's own label function: hh:mm:ss:ff.</summary>
    private static string LaneTextClock(double t) => LaneText.Clock(t);

    // ---- the rows: which are on, and in what order -------------------
    // The rows the user switched off are kept as preference data.
    private const string PrefKey = "qctimeline.rowsOff";

    private readonly HashSet<string> _off = new();

    private void LoadPrefs()
    {
        // The saved value is a comma-separated list of row keys. A missing or empty value leaves
        // every row on.
        foreach (string k in (UserPrefs.Get<string>(PrefKey, "") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            _off.Add(k);
    }

    /// <summary>
    /// This writes the whole off-set back every time, so the stored value is always the complete
    /// list.
    /// </summary>
    private void SavePrefs() => UserPrefs.Set(PrefKey, string.Join(",", _off));

    private void BuildSources()
    {
        _sources.Children.Clear();
        _sourceButtons = _srcNames.Select((n, i) =>
        {
            var b = new ToggleButton { Content = n };
            b.Classes.Add("viewseg");
            ToolTip.SetTip(b, "Show the timeline of clip " + n + ".");
            b.Click += (_, _) => { Source = i; SourceChanged?.Invoke(i); };
            return b;
        }).ToArray();
        var strip = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (ToggleButton b in _sourceButtons) strip.Children.Add(b);
        var track = new Border
        {
            Child = strip,
            Margin = new Thickness(0, 0, Tok.Double("Raldenix.Space.Related", 8), 0),
            IsVisible = _srcNames.Length > 1,
        };
        track.Classes.Add("segtrack");
        _sources.Children.Add(track);
        // Re-applying the current source index checks the matching new button. An index past the
        // new list leaves none checked.
        Source = _source;
    }

    private void Rebuild()
    {
        _grid.Children.Clear();
        _grid.RowDefinitions.Clear();
        int row = 0;
        double gap = Tok.Double("Raldenix.Space.Related", 8) / 2;
        foreach (Row r in _rows)
        {
            // The ruler ignores the saved off-list, so at least the clock row is always shown.
            if (r.Key != "ruler" && _off.Contains(r.Key)) continue;  // the ruler is always on
            // Overview rows are skipped here, not removed, so switching the overview back on
            // restores them with their state intact.
            if (!_showOverview && OverviewKeys.Contains(r.Key)) continue;
            _grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // A row with an empty label gets no head cell, and its lane still takes column 1.
            if (r.Label.Length > 0)
            {
                var label = new TextBlock
                {
                    Text = r.Key == "marks" ? MarksLabel : r.Label,
                    FontSize = Tok.Size("Raldenix.FontSizeSmall"),
                    Foreground = Tok.Brush("Raldenix.TextDimBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0),
                };
                ToolTip.SetTip(label, r.Tip);
                Control head = label;
                if (r.Key == "wave")
                {
                    var split = new ToggleButton
                    {
                        Content = "SPLIT",
                        IsChecked = _wave.Split,
                        IsEnabled = _scan?.Audio is { Channels: > 1 },
                        Margin = new Thickness(0, 4, 0, 0),
                        HorizontalAlignment = HorizontalAlignment.Left,
                    };
                    split.Classes.Add("viewseg");
                    ToolTip.SetTip(split, "Draw each channel on its own line instead of one envelope of the loudest channel.");
                    split.IsCheckedChanged += (_, _) => { _wave.Split = split.IsChecked == true; UserPrefs.Set("qctimeline.waveSplit", _wave.Split); };
                    var track = new Border { Child = split, HorizontalAlignment = HorizontalAlignment.Left };
                    track.Classes.Add("segtrack");
                    // This keeps a reference to the newest SPLIT button so SetScan can enable or
                    // disable it without a rebuild.
                    _waveSplit = split;
                    var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                    label.VerticalAlignment = VerticalAlignment.Top;
                    stack.Children.Add(label);
                    stack.Children.Add(track);
                    head = stack;
                }
                Grid.SetRow(head, row);
                _grid.Children.Add(head);
            }
            r.Lane.Margin = new Thickness(0, 0, 0, gap);
            Grid.SetRow(r.Lane, row);
            Grid.SetColumn(r.Lane, 1);
            _grid.Children.Add(r.Lane);
            row++;
        }
        // Rebuilt lanes are given the current duration, zoom and scroll.
        Push();
    }

    // ---- sources (which clip's timeline is shown) ---
    private readonly StackPanel _sources;
    private ToggleButton[] _sourceButtons = Array.Empty<ToggleButton>();
    private string[] _srcNames = { "right" };
    private int _source;
    private bool _showOverview;
    private LoudnessStandard _std;

    // ---- lanes ---------------------------------------------------------
    private readonly RulerLane _ruler;
    private readonly RegionLane _black, _marks;
    private readonly CurveLane _loud, _luma;
    private readonly WaveformLane _wave;
    private ToggleButton? _waveSplit;
    private readonly ThumbLane _thumbs;
    private readonly List<Row> _rows;
    private readonly Grid _grid;
    private readonly TextBlock _status;

    /// <summary>The timeline: a bar (the clip buttons, zoom out, zoom in, fit and the status text) over the rows, each
    /// a label and its lane: the ruler, the markers, then the overview's black, waveform, loudness, brightness and
    /// picture. A right-click on the rows switches one on or off; the choice is kept.</summary>
    public QcTimeline()
    {
        Tok.Use(this);
        LoadPrefs();
        _sources = new StackPanel { Orientation = Orientation.Horizontal };
        _status = new TextBlock
        {
            FontSize = Tok.Size("Raldenix.FontSizeSmall"),
            Foreground = Tok.Brush("Raldenix.TextDimBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        var bar = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 4,
            Margin = new Thickness(0, 0, 0, Tok.Double("Raldenix.Space.Related", 8)),
            Children =
            {
                _sources,
                SubnavButton("−", "Zoom out about the middle of the view.", ZoomOut),
                SubnavButton("+", "Zoom in about the middle of the view.", ZoomIn),
                SubnavButton("Fit", "Show the whole clip.", ZoomFit),
                _status,
            },
        };

        // Every lane scrubs; a click on a block of a region lane seeks to where it was clicked.
        _ruler = new RulerLane();
        _marks = new RegionLane { Scrubs = true };
        _black = new RegionLane { Scrubs = true, EmptyHint = "No black found" };
        _wave = new WaveformLane { Split = UserPrefs.Get("qctimeline.waveSplit", false), EmptyHint = "No sound" };
        _loud = new CurveLane { EmptyHint = "No sound" };
        _luma = new CurveLane { HoverText = LumaTip };
        _thumbs = new ThumbLane();
        _marks.BlockClicked += (_, t) => SeekRequested?.Invoke(t);
        _black.BlockClicked += (_, t) => SeekRequested?.Invoke(t);
        MarksLabel = "Markers";
        _rows = new List<Row>
        {
            new("ruler", "", "The clip's clock.", _ruler, true),
            new("marks", "Markers", "The markers on the clip.", _marks, true),
            new("black", "Black", "Where the picture is black.", _black, true),
            new("wave", "Waveform", "The sound's peak and RMS levels.", _wave, true),
            new("loud", "Loudness", "The loudness over time, read against the chosen standard.", _loud, true),
            new("luma", "Brightness", "The picture's average brightness, 0 to 100 %.", _luma, true),
            new("pic", "Picture", "A frame every few seconds; a click seeks.", _thumbs, true),
        };
        foreach (Row r in _rows)
        {
            r.Lane.TrackTokenKey = "Raldenix.BgTertiaryBrush";
            r.Lane.TrackRadius = 4;
            Wire(r);
        }

        _grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var menu = new ContextMenu();
        menu.Opening += (_, _) => menu.ItemsSource = _rows.Where(r => r.Key != "ruler").Select(r =>
        {
            var item = new MenuItem
            {
                Header = r.Key == "marks" ? MarksLabel : r.Label,
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = !_off.Contains(r.Key),
            };
            item.Click += (_, _) => { if (!_off.Remove(r.Key)) _off.Add(r.Key); SavePrefs(); Rebuild(); };
            return item;
        }).ToList();
        _grid.ContextMenu = menu;

        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        root.Children.Add(new ScrollViewer { Content = _grid, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        Content = root;
        BuildSources();
        Rebuild();
    }

    // ---- the shared view state ---------------------------------------
    private double _duration;
    private double _zoom = 1;
    private double _scroll;
    private ClipScan? _scan;

    // The rows only the overview shows.
    private static readonly HashSet<string> OverviewKeys = new() { "black", "wave", "loud", "luma", "pic" };

    // The brightness lane's hover text at a time; null outside the scan.
    private string LumaTip(double t)
    {
        ClipScan? scan = _scan;
        // Returns null when there is no scan or no samples, so no hover text is shown.
        if (scan is null || scan.Samples <= 0) return null!;
        // This converts time to a sample index at the scan's sample rate. Times outside 0 to
        // Samples-1 get no text.
        int m = (int)(t * scan.SampleRate);
        if (m < 0 || m >= scan.Samples) return null!;
        return "Brightness " + (scan.LumaAvg[m] * 100).ToString("0") + " % (lowest " + (scan.LumaMin[m] * 100).ToString("0") + ", highest " + (scan.LumaMax[m] * 100).ToString("0") + ") at " + LaneTextClock(t);
    }

    // ---- the frame strip: a click seeks -
    private void OnThumbClick(int sample, double t) => SeekRequested?.Invoke(t);

    internal static Button SubnavButton(string text, string tip, Action a)
    {
        var b = new Button { Content = text };
        b.Classes.Add("subnav");
        ToolTip.SetTip(b, tip);
        b.Click += (_, _) => a();
        return b;
    }

    // ---- zoom / pan / fit (button handlers) ------------------------------
    private void ZoomOut() => ZoomBy(1 / 1.5);
    private void ZoomIn() => ZoomBy(1.5);
    private void ZoomFit() { _zoom = 1; _scroll = 0; Push(); }

    private void Push()
    {
        foreach (Row r in _rows)
        {
            r.Lane.Duration = _duration;
            r.Lane.Zoom = _zoom;
            r.Lane.Scroll = _scroll;
        }
    }

    // Zoom about the point at frac (0 to 1) of the visible span, keeping it in place.
    private void OnZoom(double newZoom, double frac)
    {
        // Zoom never goes below 1, where the whole clip fits, and never above 64.
        double zoom = Math.Clamp(newZoom, 1, 64);
        double visible = _duration / _zoom;
        // The anchor is the absolute time under the zoom point. With a 100 s clip at zoom 2 (50 s
        // visible), scroll 0.5 and frac 0.5, the anchor is 0.5 * 50 + 0.5 * 50 = 50 s.
        double anchor = _scroll * (_duration - visible) + frac * visible;
        double newVisible = _duration / zoom;
        // Zooming to 4 (25 s visible) about that anchor starts the window at 50 - 12.5 = 37.5 s,
        // which gives a scroll of 37.5 / 75 = 0.5. The anchor stays under the pointer.
        double start = anchor - frac * newVisible;
        _zoom = zoom;
        // Below 1e-9 there is nothing left to scroll, so scroll is pinned to 0 and the division by
        // a near-zero range is skipped. Otherwise scroll is the visible window's start as a
        // fraction of the scrollable range, clamped so the window stays inside the clip.
        _scroll = _duration - newVisible > 1e-9 ? Math.Clamp(start / (_duration - newVisible), 0, 1) : 0;
        Push();
    }

    private void ZoomBy(double f) => OnZoom(_zoom * f, 0.5);

    public double Duration
    {
        get => _duration;
        // A zero or negative duration becomes 1 s, which keeps the zoom divisions and the scroll
        // range finite.
        set { _duration = value > 0 ? value : 1; Push(); }
    }

    public double Playhead { set { foreach (var r in _rows) r.Lane.Playhead = value; } }

    public IReadOnlyList<LaneBlock> Marks { set => _marks.Blocks = value; }

    public string Status { set => _status.Text = value; }

    /// <summary>Which loudness specification the level-history lane is read against.</summary>
    public LoudnessStandard Standard
    {
        get => _std;
        // This redraws the loudness lane against the new standard, using the current scan's audio.
        set { _std = value; _loud.ShowLoudness(LoudnessSeries.For(_scan?.Audio, _std), 1); }
    }

    /// <summary>Feed one decoded pass: the black spans, the loudness, the
    /// waveform, the brightness and a picture thumbnail bank.</summary>
    public void SetScan(ClipScan? scan)
    {
        _scan = scan;
        _black.Blocks = scan is not null
            ? scan.Black.Select((s, i) => new LaneBlock(i, s.Start, s.End, "Raldenix.InfoBrush", null, "black", "Black from " + LaneText.Clock(s.Start) + " to " + LaneText.Clock(s.End) + " (" + (s.End - s.Start).ToString("0.##") + " s)")).ToList()
            : Array.Empty<LaneBlock>();
        _loud.ShowLoudness(LoudnessSeries.For(scan?.Audio, _std), 1);
        _wave.ShowWaveform(WaveformSeries.For(scan?.Audio), 1, WaveformSeries.ForChannels(scan?.Audio));
        if (_waveSplit != null) _waveSplit.IsEnabled = scan?.Audio is { Channels: > 1 };
        // Without a usable sample rate, the brightness line falls back to a 0.25 s step.
        _luma.SetLine(scan?.LumaAvg, scan is not null && scan.SampleRate > 0 ? 1.0 / scan.SampleRate : 0.25);
        _thumbs.SetThumbs(scan?.Thumbs);
        // With no scan, the previous duration is kept.
        if (scan is not null) Duration = scan.Duration;  // every lane spans the same clock
    }

    // One timeline row: its key, label, tooltip, lane and whether it is on.
    private sealed record Row(string Key, string Label, string Tip, TimeLane Lane, bool On);
}

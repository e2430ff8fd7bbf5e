using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SelreRa.Core.Imaging;
using SelreRa.Core.Scopes;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// The shot's scopes: the scope itself above its readings, or with them at
/// the side where they tell clips apart instead of stacking. It does nothing
/// until it is showing, so a tab that is open but not on top costs nothing.
/// </summary>
public sealed class ScopesPanel : UserControl
{
    private readonly ScopeView _view;
    private readonly TelemetryTable _readout;
    private ScrollViewer _side;
    private Grid _body;
    private Button _readingsBtn;
    private string _readings;
    private void ApplyReadings()
    {
        // The readings card spans both columns when below, and the scope column narrows to one
        // only at the side. 230 is the side width, and 190 caps the height when the card sits
        // below.
        double gap = Tok.Double("Raldenix.Space.Related", 8);
        _side.IsVisible = _readings != "hidden";
        _readingsBtn.Content = "Readings: " + (_readings == "below" ? "below" : _readings == "side" ? "side" : "hidden") + "  ▾";
        _readout.GroupsAcross = _readings == "below";
        // The scope area is the only DockPanel in _body, so the first match is it.
        var wide = _body.Children.OfType<DockPanel>().FirstOrDefault();
        if (wide is not null) Grid.SetColumnSpan(wide, _readings == "side" ? 1 : 2);
        if (_readings == "side")
        {
            Grid.SetRow(_side, 0); Grid.SetColumn(_side, 1); Grid.SetColumnSpan(_side, 1);
            _side.Width = 230;
            _side.MaxHeight = double.PositiveInfinity;
            _side.Margin = new Thickness(gap, 0, 0, 0);
        }
        else
        {
            Grid.SetRow(_side, 1); Grid.SetColumn(_side, 0); Grid.SetColumnSpan(_side, 2);
            _side.Width = double.NaN;
            _side.MaxHeight = 190;
            _side.Margin = new Thickness(0, gap, 0, 0);
        }
    }
    private readonly DispatcherTimer _timer;
    private readonly ToggleButton[] _modeButtons;
    private readonly ToggleButton[] _sourceButtons;
    private readonly ToggleButton[] _curveButtons;
    private readonly Slider _gain;
    private ScopeMode _mode = ScopeMode.Waveform;
    private int _source;
    private bool _busy;
    private bool _force;
    private Button _resetView;
    private readonly ScopeView[] _stack;
    private readonly Grid _stackGrid;
    private IEnumerable<ScopeView> AllViews => _stacked ? _stack : [_view];
    private IEnumerable<ScopeView> EveryView => _stack.Append(_view);
    private void Each(System.Action<ScopeView> f) { foreach (var v in EveryView) f(v); }
    private ToggleButton[] _layoutButtons;
    private bool _stacked;

    private readonly HueBar _hueBar;
    private readonly TextBlock _hueText;
    private HueRange _hue = HueRange.All;
    private readonly TextBlock _note;
    private double _cover = double.NaN;

    /// <summary>The 709 picture the scopes were drawn from -- read the moment they show, and on each frame while they stay shown.</summary>
    public System.Func<int, RaldenixImage?> ImageProvider { get; set; }

    public string[] SourceNames { get; set; } = ["A", "B"];

    /// <summary>How a picture that bears no transfer function is read. Set by the shot once it knows what it is looking at.</summary>
    public ScopeInterpretation Interpretation { get; set; } = ScopeInterpretation.Default;

    /// <summary>How each clip is read -- per source now, so a colour-managed shot plots the space it is actually in beside one graded by its log encoding.</summary>
    public System.Func<int, ScopeInterpretation> InterpretationProvider { get; set; }

    /// <summary>What a source's scopes are measuring, said in the panel rather than left for you to remember. Null when there is nothing worth saying.</summary>
    public System.Func<int, string> NoteProvider { get; set; }

    /// <summary>Which picture this is for: 0 is A, and 1 is B when there is one. Setting it names the tabs.</summary>
    public int Source
    {
        get => _source;
        // Index 2 is the A + B pair. With only one source name, every value clamps to 0. The
        // setter does not call Apply, so the scopes pick it up on the next tick.
        set { _source = Math.Clamp(value, 0, SourceNames.Length > 1 ? 2 : 0); SyncButtons(); }
    }

    /// <summary>
    /// The tuning harness's hands on all of it at once: "stack:hue=..." lays
    /// the stack out with that range against it; "mode:0:zoom=5@lo,hi" is mode
    /// then source then a zoom -- which, painted in the reference colours, reads
    /// the fleshtone line against the slope and intercept of U.709 without
    /// clicking. Not wired to anything a person does; the app's clicking paths
    /// are untouched by their absence.
    /// </summary>
    public void DevSet(string spec)
    {
        // The hue= part may sit anywhere in the spec. The first part is the mode or "stack", and
        // the second is the source index.
        var parts = spec.Split(':');
        foreach (var p in parts)
            if (p.StartsWith("hue=") && p[4..].Split(',') is { Length: 2 } hp)
                _hue = new HueRange(double.Parse(hp[0], System.Globalization.CultureInfo.InvariantCulture),
                    double.Parse(hp[1], System.Globalization.CultureInfo.InvariantCulture));
        if (parts[0] == "stack") { _stacked = true; Apply(); return; }
        if (System.Enum.TryParse<ScopeMode>(parts[0], true, out var m)) _mode = m;
        // This bypasses the clamp in Source. SyncButtons, reached through Apply, still resets an A
        // + B request to 0 when the mode cannot show both.
        if (parts.Length > 1 && int.TryParse(parts[1], out var s)) _source = s;
        Apply();
        // The zoom runs after Apply, so it lands on the view in its new mode. The "@lo,hi" part
        // must have two comma-separated numbers, or parsing throws.
        if (parts.Length > 2 && parts[2].StartsWith("zoom=") && parts[2][5..].Split('@') is { Length: 2 } z
            && double.TryParse(z[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double mag))
            _view.ZoomTo(mag, double.Parse(z[1].Split(',')[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(z[1].Split(',')[1], System.Globalization.CultureInfo.InvariantCulture));
    }

    public ScopesPanel()
    {
        Tok.Use(this);
        // The readings placement is restored from preferences. ApplyReadings at the end of the
        // constructor then lays it out, because the side card is built for the side column.
        _readings = UserPrefs.Get("scopes.readings", "below");

        var view = new ScopeView();
        _view = view;
        _stack = new ScopeView[]
        {
            new() { Mode = ScopeMode.Waveform },
            new() { Mode = ScopeMode.Parade },
            new() { Mode = ScopeMode.HueMask },
        };
        // The stack starts hidden and is shown only by Apply when stacked. The single view and the
        // stack share one cell of the scopes grid.
        _stackGrid = new Grid { IsVisible = false, ColumnDefinitions = new ColumnDefinitions("*,*,*") };
        for (int i = 0; i < _stack.Length; i++)
        {
            var v = _stack[i];
            Grid.SetColumn(v, i);
            _stackGrid.Children.Add(v);
        }
        _hueBar = new HueBar();
        _hueBar.RangeChanged = SetHue;
        _hueText = new TextBlock { Classes = { Tok.G + "status" }, FontSize = Tok.FS(TypeRole.Secondary), VerticalAlignment = VerticalAlignment.Center, Width = 130, TextWrapping = TextWrapping.Wrap };
        _note = new TextBlock
        {
            Classes = { Tok.G + "status" }, FontSize = Tok.FS(TypeRole.Secondary),
            Margin = new Thickness(Tok.Double("Raldenix.Space.Related", 8), 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, IsVisible = false,
        };
        _view.DragRange = SetHue;
        // The timer runs only between attach and detach, so a panel that is not showing does no
        // reads.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        _timer.Tick += OnTimerTick;

        this.AttachedToVisualTree += OnAttached;
        this.DetachedFromVisualTree += OnDetached;

        var hueRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { _hueBar, _hueText, _note },
        };
        DockPanel.SetDock(hueRow, Dock.Bottom);
        var scopes = new Grid { Children = { view, _stackGrid } };
        _side = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(Tok.Double("Raldenix.Space.Related", 8), 0, 0, 0),
            Padding = new Thickness(Tok.Double("Raldenix.Space.Related", 8)),
            Classes = { Tok.G + "card" },
            Content = _readout = new TelemetryTable(),
            IsVisible = _readings != "hidden",
        };
        Grid.SetColumn(_side, 1);
        _body = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("*,Auto"),
            Children =
            {
                new DockPanel { Children = { hueRow, scopes } },
                _side,
            },
        };
        Grid.SetRow(_body, 1);
        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children =
            {
                Chrome(out _modeButtons, out _sourceButtons, out _curveButtons, out _gain, out _layoutButtons),
                _body,
            },
        };
        // This must come after _body is built, because it looks up the DockPanel among _body's
        // children to set its column span.
        ApplyReadings();
    }

    private static ToggleButton Segment(string text, string tip, System.Action click)
    {
        var b = new ToggleButton { Content = text };
        b.Classes.Add("viewseg");
        ToolTip.SetTip(b, tip); b.Click += (_, _) => click();
        return b;
    }

    private static Border Track(ToggleButton[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var b in buttons) row.Children.Add(b);
        var track = new Border { Child = row, Margin = new Thickness(0, 0, Tok.Double("Raldenix.Space.Related", 8), 0) };
        track.Classes.Add("segtrack");
        return track;
    }

    private void SetCurve(ScopeCurve c)
    {
        // This is a preset, like the gain and scale: it is set on every view, stacked and single
        // alike, so switching layout keeps the same curve.
        Each(v => v.Options = v.Options with { Curve = c }); Apply();  // every stage above has to read the clips under it alike, before the last of them measures them
    }

    private void SyncButtons()
    {
        // The mode buttons are indexed by ScopeMode's numeric value, so button i checks only while
        // _mode equals the enum member at i.
        for (int i = 0; i < _modeButtons.Length; i++) _modeButtons[i].IsChecked = (int)_mode == i;
        bool two = SourceNames.Length > 1;
        for (int i = 0; i < _sourceButtons.Length; i++)
        {
            _sourceButtons[i].IsVisible = two || i == 0; // one source, one tab -- nothing to choose between
            _sourceButtons[i].IsChecked = _source == i;
            // Named after the clips when there are two (defaults: A, B, A + B).
            if (i < SourceNames.Length) _sourceButtons[i].Content = SourceNames[i];
        }
        // The third tab is always labelled from the first two names, and it reads just "A" when
        // there is only one source.
        _sourceButtons[2].Content = string.Join(" + ", SourceNames.Take(2));
        // Which mode doesn't have tabs to pick between, where nothing sensible would change.
        _sourceButtons[2].IsEnabled = _mode is ScopeMode.Waveform or ScopeMode.Vectorscope;
        // Leaving a mode that can't show both drops back to A, so a hidden pairing never stays
        // selected.
        if (_source == 2 && !_sourceButtons[2].IsEnabled) _source = 0;
        // The curve row follows _view's options, which SetCurve keeps equal to every stacked
        // view's.
        for (int i = 0; i < _curveButtons.Length; i++) _curveButtons[i].IsChecked = (int)_view.Options.Curve == i;  // checked on the whole row, where switching a mode can't forget to
        // Button 1 is STACK and button 0 is PANEL, so exactly one is ever checked.
        for (int i = 0; i < _layoutButtons.Length; i++) _layoutButtons[i].IsChecked = (i == 1) == _stacked;
    }

    private void SetLayout(bool stacked)
    {
        _stacked = stacked;
        Apply();
    }

    private void Apply()
    {
        _view.Mode = _mode;
        _view.IsVisible = !_stacked;
        _stackGrid.IsVisible = _stacked;
        // SyncHue sets _force, so every layout or mode change asks for a fresh read.
        SyncHue();
        SyncButtons();
    }

    /// <summary>
    /// Which scope the qualifier draws itself on -- the one in the canvas when
    /// there is only one, and the whole stack when you are stacking. Leaving it
    /// in both places would draw the identical bounded region twice, because the
    /// scope you are choosing to stack is the same scope it is already shown on.
    /// </summary>
    private void SyncHue()
    {
        // The qualifier bar is shown in the stack and in the two modes that plot hue. Each view
        // still receives the range, so it is current once shown.
        bool on = _stacked || _mode is ScopeMode.Vectorscope or ScopeMode.HueMask;
        _hueBar.IsVisible = _hueText.IsVisible = on;
        foreach (var v in EveryView) v.HueRange = _hue;
        _hueBar.Range = _hue;
        _hueText.Text = _hue.IsAll
            ? "Hue: the whole wheel. Drag on the bar to qualify a range of color."
            : $"Hue {_hue.Low:0}° to {_hue.High:0}° ({_hue.Width:0}° wide)"
              + (double.IsNaN(_cover) ? "" : $" · {_cover * 100:0.#} % of the picture");
        _force = true;  // and the story has to follow
    }

    /// <summary>The picture is read off the UI thread; the interlock keeps them from piling up while the mouse moves.</summary>
    private void Tick()
    {
        _force = false;
        // The flag is cleared before the guards, so a request that arrives while a read is in
        // flight is dropped rather than queued.
        if (_busy || !IsEffectivelyVisible || ImageProvider is not { } provider) return;
        // Only source 1 reads clip B on its own. Sources 0 and 2 both take A as the main picture,
        // and 2 adds B as the second frame.
        int idx = _source == 1 ? 1 : 0;
        var picture = provider(idx);         // marshalled read -- copy it here, hand the worker the copy
        var img2 = _source == 2 ? provider(1) : null;
        // An empty picture clears every view, both stacked and single, so nothing keeps drawing
        // the last clip's frame.
        if (picture is not { IsEmpty: false } img)
        {
            string who = _source == 2 ? "Either clip has" : (SourceNames.Length > idx ? "Clip " + SourceNames[idx] : "This source") + " has";
            _view.EmptyText = who + " no picture yet. Load a clip, and the scopes follow what the viewer shows.";
            foreach (var v in EveryView) { v.EmptyText = _view.EmptyText; v.Frame = null; v.SecondFrame = null; }
            _view.SetPicture(null, 0, 0);
            _hueBar.SetHistogram(null);
            _readout.SetGroups(ScopeReadout.Build(null));
            return;
        }
        // A per-source reading takes precedence over the panel-wide Interpretation, which applies
        // only when no provider is set or it returns null.
        var interp = InterpretationProvider?.Invoke(idx) ?? Interpretation;
        var interp2 = _source == 2 ? InterpretationProvider?.Invoke(1) ?? Interpretation : interp;
        var note = NoteProvider?.Invoke(idx);
        _note.Text = note ?? "";
        _note.IsVisible = !string.IsNullOrEmpty(note);
        var mode = _mode;
        var (pw, ph) = _view.PixelSize;
        var win = _view.WindowFor(mode);
        var ground = Rg("Raldenix.Scope.Ground");
        ScopeRgb Rg(string key) { var c = Tok.Color(key); return new ScopeRgb(c.R, c.G, c.B); }
        var pal = new[] { Rg("Raldenix.Scope.FalseCrush"), Rg("Raldenix.Scope.FalseUnder"), Rg("Raldenix.Scope.FalseMid"), Rg("Raldenix.Scope.FalseSkin"), Rg("Raldenix.Scope.FalseHot"), Rg("Raldenix.Scope.FalseClip") };
        // Everything in the canvas is captured here rather than read off the
        // UI thread the worker was reading it from: HueRange is a record and
        // the other three are values, and the worker has to measure the picture
        // as it is now, not as it is whenever it next looks.
        bool stacked = _stacked;
        var hue = _hue;
        // This is the same condition SyncHue uses to show the bar, so a hue histogram is computed
        // only when something will draw it.
        bool wantHue = stacked || _mode is ScopeMode.Vectorscope or ScopeMode.HueMask;
        // Stacked, there is no canvas -- the three scopes are the whole picture --
        // so the renders only the canvas would have done (the mask among them) are
        // skipped rather than computed and thrown away.
        var ch = stacked
            ? ScopeChannels.Parade | ScopeChannels.Histogram | ScopeChannels.Cie
            : ((mode == ScopeMode.Vectorscope ? ScopeChannels.Cie
                : mode == ScopeMode.Histogram ? ScopeChannels.Parade | ScopeChannels.Overlay | ScopeChannels.Histogram
                : mode is ScopeMode.Overlay or ScopeMode.Parade ? ScopeChannels.Parade | ScopeChannels.Overlay
                : mode == ScopeMode.YCbCrParade ? ScopeChannels.Overlay | ScopeChannels.YCbCrParade
                : mode == ScopeMode.Cie ? ScopeChannels.CieLegacy
                : ScopeChannels.Overlay) | ScopeChannels.Overlay);
        _busy = true;
        System.Threading.Tasks.Task.Run(() =>
        {
            // Pictures wider than 2000 pixels are sampled at every other pixel, so analysing a
            // 4096-wide frame touches about half its columns.
            int stride = img.Width > 2000 ? 2 : 1;
            var frame = ScopeAnalyzer.Analyze(img, interp, ch, stride);
            var frame2 = img2 is { IsEmpty: false } i2 ? ScopeAnalyzer.Analyze(i2, interp2, ch, stride) : null;
            // Only the hue mask, false colour and clip map paint a picture. The other modes draw
            // from the frame alone, and null leaves the canvas picture as it was.
            byte[] pic = stacked ? null : mode == ScopeMode.HueMask
                ? HueQualifier.Mask(img, pw, ph, interp, hue, ground, win)
                : (mode is ScopeMode.FalseColour or ScopeMode.ClipMap)
                    ? ScopeResolver.Picture(img, pw, ph, mode == ScopeMode.ClipMap, pal, interp, ground, win)
                    : null;
            var hh = wantHue
                ? HueQualifier.Histogram(img, interp, hue.MinSat > 0 ? hue.MinSat : 0.04, stride)
                : null;
            // May 2026: an uncountable selection is neither full nor empty, and
            // 100 there was the view's telling you the one thing it never showed
            // -- see HueQualifier.Coverage. NaN when there is nothing to count.
            double cover = wantHue && !hue.IsAll
                ? HueQualifier.Coverage(img, interp, hue, Math.Max(2, stride * 2))
                : double.NaN;
            Dispatcher.UIThread.Post(() =>
            {
                if (pic is not null) _view.SetPicture(pic, pw, ph);
                foreach (var v in AllViews) { v.Frame = frame; v.SecondFrame = frame2; }
                _hueBar.SetHistogram(hh);
                // SyncHue runs only when the coverage changes. Because SyncHue sets _force,
                // calling it on every result would keep forcing fresh work. NaN is compared
                // through Equals, which treats two NaNs as equal, where == would not.
                if (!Equals(_cover, cover)) { _cover = cover; SyncHue(); }
                _readout.SetGroups(ScopeReadout.Build(frame));
                // The interlock is released only on the UI thread, after every result is in place.
                // If the worker throws, this never runs and _busy stays set.
                _busy = false;
            });
        });
    }

    private Border Chrome(out ToggleButton[] modes, out ToggleButton[] sources, out ToggleButton[] curves, out Slider gain, out ToggleButton[] layout)
    {
        string[] names = { "WAVEFORM", "RGB", "PARADE", "YCbCr", "VECTOR", "HISTOGRAM" };
        string[] tips = { "Waveform: code against columns, one canvas.", "Overlay: the three channels, one canvas.",
            "Parade: one per channel, to balance channels.", "YCbCr parade: Y, CB, CR per column, to balance separation.",
            "Vectorscope: hue as angle, weighted.", "Histogram: population by code." };
        var modeBtns = new ToggleButton[names.Length];
        var list = new System.Collections.Generic.List<(string, ScopeMode, string)>();
        // ScopeMode values 0 to 5 are assumed to follow the order of these names and tips, and a
        // button's index is the mode it sets.
        for (int i = 0; i < names.Length; i++) list.Add((names[i], (ScopeMode)i, tips[i]));
        for (int i = 0; i < names.Length; i++) modeBtns[i] = ModeSegment(list[i]);
        var srcBtns = new ToggleButton[3];
        srcBtns[0] = Segment("A", "The main picture -- what the frame shows.", ShowSourceA);
        srcBtns[1] = Segment("B", "The reference loaded beside it.", ShowSourceB);
        srcBtns[2] = Segment("A + B", "The two stacked.", ShowBothSources);
        // Three eases, in the grading surface's order; any other stage of its three has to read
        // the clips under it alike, so the choice is here and not in the surface.
        var curveBtns = new ToggleButton[3];
        curveBtns[0] = Segment("LINEAR", "No shoulder, no toe: every stop does what the exposure dial says.", UseLinearCurve);
        curveBtns[1] = Segment("REINHARD", "A soft shoulder -- the children's book way.", UseReinhardCurve);
        curveBtns[2] = Segment("FILMIC", "ACES: the ends clip like a film stock.", UseFilmicCurve);
        // The gain here starts at 3.5, but the views' Gain option is set only when the slider
        // moves.
        gain = new Slider { Minimum = 0.5, Maximum = 4, Value = 3.5, Width = 120, VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(gain, "Gain. Low-index codecs pack log-graded footage into a fraction of code space; push it up to read what's there.");
        gain.ValueChanged += OnGainChanged;
        var scaleBtns = new ToggleButton[3];
        scaleBtns[0] = Segment("CODE", "Code values on the axis. What you grade against --\nthe same scale in every panel, wherever they sit.", ShowCodes);
        scaleBtns[1] = Segment("%", "Percent of the measured range, 0 to 100 -- IRE,\nwhere the camera published one. For reading shares of the scene.", ShowPercent);
        scaleBtns[2] = Segment("8-BIT", "Eights of the bit depth: 256, 512, 1024, 4096.\nWhen someone worked in eight-bit and hands you the numbers.", ShowBits8);
        // These are radio-like only through these handlers, and none starts checked.
        foreach (var b in scaleBtns) b.Click += (_, _) => { foreach (var c in scaleBtns) c.IsChecked = c == b; };
        var everyPixel = new CheckBox { Content = "Every pixel", Foreground = Tok.Brush("Raldenix.Text.Secondary"), VerticalAlignment = VerticalAlignment.Center,
            IsChecked = false, Margin = new Thickness(12, 0, 0, 0) };
        ToolTip.SetTip(everyPixel, "Count faint pixels too, which picks up grain and codec noise as members of the wrong group.");
        // When checked, the MinVisible floor is 0.1, and when unchecked it is 0.
        everyPixel.IsCheckedChanged += (_, _) => Each(v => { v.Options = v.Options with { MinVisible = everyPixel.IsChecked == true ? 0.1 : 0 }; });
        var envelope = new CheckBox { Content = "Envelope", Foreground = Tok.Brush("Raldenix.Text.Secondary"), VerticalAlignment = VerticalAlignment.Center,
            IsChecked = false, Margin = new Thickness(12, 0, 0, 0) };
        ToolTip.SetTip(envelope, "The whole shape in a centre-out colour -- young columns in the middle, not everything at full weight. "
            + "What the intensity dial is for: drag it down and the middle disappears.");
        envelope.IsCheckedChanged += (_, _) => Each(v => { v.Options = v.Options with { Envelope = envelope.IsChecked == true }; });
        var persistBtns = new ToggleButton[3];
        string[] pTips = { "Current frame only.", "A fading sweep of recent frames.", "Everything, at low intensity." };
        persistBtns[0] = Segment("NOW", pTips[0], PersistNow);
        persistBtns[1] = Segment("SWEEP", pTips[1], PersistSweep);
        persistBtns[2] = Segment("DENSITY", pTips[2], PersistDensity);
        foreach (var b in persistBtns) b.Click += (_, _) => { foreach (var c in persistBtns) c.IsChecked = c == b; };
        _resetView = new Button { Content = "Reset view", Classes = { Tok.G + "chip" }, IsEnabled = false,
            VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(_resetView, "Back to the full scene. Drag to pan, wheel or R to zoom, Command-drag to read out a spot.");
        _resetView.Click += OnResetView;
        var readingsBtn = new Button { Content = "Readings: below" + "  ▾", Classes = { Tok.G + "chip" },
            VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(readingsBtn, "Where the readings go -- under the scopes, or at the side where clips can be told apart.");
        _readingsBtn = readingsBtn;
        readingsBtn.Click += OnReadingsClick;
        var layoutBtns = new ToggleButton[2];
        layoutBtns[0] = Segment("PANEL", "One scope, the size of the panel.", ShowPanel);
        layoutBtns[1] = Segment("STACK", "All three stacked, reading top to bottom.", ShowStack);
        modes = modeBtns;
        sources = srcBtns;
        curves = curveBtns;
        layout = layoutBtns;

        // Anchored, not stretched: the strip stretches to its row, and a
        // button at the strip's right end was its middle.
        return new Border { Padding = new Thickness(12, 8), BorderThickness = new Thickness(0, 0, 0, 1),
            BorderBrush = Tok.Brush("Raldenix.Surface.Border"), Child = new Grid { Children =
                {
                    new WrapPanel { Children =
                        {
                            Track(modeBtns), new Border { Width = 18 }, Track(srcBtns), Track(curveBtns),
                    Track(scaleBtns), Track(layoutBtns), Track(persistBtns),
                        }, Margin = new Thickness(0, 0, 270, 0) },
                    new StackPanel { Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Top,
                        Children = { gain, everyPixel, envelope, _resetView, readingsBtn } },
                } } };
    }

    private ToggleButton ModeSegment((string, ScopeMode, string) m) => Segment(m.Item1, m.Item3,
                        () => { _mode = m.Item2; _stacked = false; if (_mode == ScopeMode.HueMask && _hue.IsAll) _hue = new(123, 36); Apply(); }); // a mask of everything is the picture -- the range it has been left with is what it asks about
    private void ShowSourceA() { _source = 0; Apply(); }
    private void ShowSourceB() { _source = 1; Apply(); }
    private void ShowBothSources() { _source = 2; Apply(); }
    private void UseLinearCurve() => SetCurve(ScopeCurve.Linear);
    private void UseReinhardCurve() => SetCurve(ScopeCurve.Reinhard);
    private void UseFilmicCurve() => SetCurve(ScopeCurve.Filmic);
    private void OnGainChanged(object sender, RangeBaseValueChangedEventArgs e) => Each(v => v.Options = v.Options with { Gain = _gain.Value });
    private void ShowPanel() => SetLayout(false);
    private void ShowStack() => SetLayout(true);
    private void ShowCodes() => Each(v => v.Scale = ScopeScale.Codes);
    private void ShowPercent() => Each(v => v.Scale = ScopeScale.Percent);
    private void ShowBits8() => Each(v => v.Scale = ScopeScale.Bits8);
    private void PersistNow() => Each(v => v.Persistence = 0);
    private void PersistSweep() => Each(v => v.Persistence = 0.6);
    private void PersistDensity() => Each(v => v.Persistence = 0.85);
    private void OnResetView(object sender, RoutedEventArgs e) => Each(v => v.ResetView());
    private void RefreshResetView() { _resetView.IsEnabled = AllViews.Any(x => x.IsZoomed); _force = true; }
    private void OnReadingsClick(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        foreach (var (key, label) in new[] { ("below", "Below the scopes"), ("side", "At the side"), ("hidden", "Hidden") })
        {
            var it = new MenuItem { Header = label, ToggleType = MenuItemToggleType.Radio, IsChecked = _readings == key };
            it.Click += (_, _) => { _readings = key; UserPrefs.Set("scopes.readings", key); ApplyReadings(); };
            menu.Items.Add(it);
        }
        menu.Open(_readingsBtn);
    }
    private void SetHue(HueRange r) { _hue = r; SyncHue(); }
    private void OnTimerTick(object sender, EventArgs e) { RefreshResetView(); Tick(); }
    private void OnAttached(object sender, VisualTreeAttachmentEventArgs e) { _timer.Start(); Apply(); }
    private void OnDetached(object sender, VisualTreeAttachmentEventArgs e) => _timer.Stop();
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SelreRa.Avalonia.Common.Player;
using SelreRa.Core.Audio;
using SelreRa.Core.Telemetry;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// Live loudness meters — driven off <see cref="AudioMixer.LiveSeq"/>
/// (a move-only drag repaints too).
///
/// <para>The mixer owns the truth: it composes the
/// <see cref="LiveLoudness"/> and the phase snapshot this pane shows.
/// This never re-folds the faders itself.</para></summary>
public sealed class MixerMeters : UserControl
{
    /// <summary>The audio.loudnessStandard UserPrefs key — shared with the host's
    /// metrics strip (both pickers drive the same pref).</summary>
    public const string StandardPrefKey = "audio.loudnessStandard";

    private readonly Goniometer _gonio;
    private readonly TelemetryTable _table;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// -1 never equals a LiveSeq value the mixer reports here, so setting it forces a rebuild on
    /// the next Tick; every input change resets it.
    /// </summary>
    private int _seen = -1;
    private readonly ComboBox _standard;
    private string _standardId = "";
    private Func<string>? _hostStandard;     // host header combo → this pane
    private Func<string>? _hostKind;

    /// <summary>Host owns the standard: the pane hides its own picker and
    /// label and judges against the host's standard id and content kind.
    ///
    /// <para><paramref name="packageHost"/>: the host surface declares
    /// the judgement, so the reset button is hidden and the analyze
    /// readout is offered.  The embedded user surface passes
    /// <c>false</c>.</para></summary>
    public void UseHostStandard(Func<string> standardId, Func<string> contentKind,
                                bool packageHost = true)
    {
        _hostStandard = standardId; _hostKind = contentKind; _requirePackage = packageHost;
        _resetBtn.IsVisible = !packageHost;           // host: goniometer reset is the chip
        _standard.IsVisible = false;                  // host: no local standard picker
        _stdLabel.IsVisible = false;                  // host: its loudness header IS the standard picker
        // Forces the next Tick to rebuild even if LiveSeq has not moved, so the table is re-judged
        // against the host standard at once.
        _seen = -1;
    }

    /// <summary>Re-judge against the current host inputs now — callers whose
    /// judgement inputs changed WITHOUT the mixer re-composing (the
    /// Player's standard pref: one pref drives both surfaces, but the
    /// other meter pane may not be visible to tick) call this.</summary>
    public void Refresh() => _seen = -1;

    private readonly TextBlock _stdLabel;
    private readonly TextBlock _scrubNote;           // honesty while the mixer is composing a drag
    private Button? _resetBtn;
    private ScopeZoomChip? _zoomChip;                // goniometer full-scale zoom (chip view)
    private StackPanel? _stack;
    private StackPanel? _pairRow;                    // 5.1-only mapping row (dim when n/a)
    private DockPanel? _header;
    private DockPanel? _root;
    private readonly TextBlock _title;
    private ToggleButton? _pairFront, _pairSurround;

    /// <summary>The pane: a header, the standard picker, the goniometer with its corner glyph and zoom chip, the
    /// 5.1 pair row, the scrub note and the readout table. It ticks only while attached and shown.</summary>
    public MixerMeters()
    {
        Tok.Use(this);
        double gap = Tok.Double("Raldenix.Space.Related", 8);

        // Card mode shows the title; elsewhere the host's chip row names the pane.
        _title = new TextBlock { Text = "METERS", VerticalAlignment = VerticalAlignment.Center, IsVisible = false };
        _title.Classes.Add("eyebrow");

        _resetBtn = new Button { Content = "Reset" };
        _resetBtn.Classes.Add("subnav");
        ToolTip.SetTip(_resetBtn, "Start the live measurement again, and put the phase scope back to its whole scale.");
        _resetBtn.Click += Reset;

        _header = new DockPanel { Margin = new Thickness(0, 0, 0, gap) };
        DockPanel.SetDock(_resetBtn, Dock.Right);
        _header.Children.Add(_resetBtn);
        _header.Children.Add(_title);

        // The standard picker: Custom (no target), then each standard the readings can be judged against.
        _stdLabel = new TextBlock { Text = "Standard", VerticalAlignment = VerticalAlignment.Center };
        _standard = new ComboBox { MinWidth = 160 };
        var items = new System.Collections.Generic.List<ComboBoxItem> { Item("Custom", "No standard: the readings are shown without a target.") };
        foreach (var s in LoudnessStandards.All) items.Add(Item(s.Name, s.Applies + " " + s.Citation));
        _standard.ItemsSource = items;
        // The pref is shared with the host's picker; an id no standard has is Custom.
        string saved = UserPrefs.Get(StandardPrefKey, "");
        int at = 0;
        for (int i = 0; i < LoudnessStandards.All.Count; i++)
            if (string.Equals(LoudnessStandards.All[i].Id, saved, System.StringComparison.OrdinalIgnoreCase)) at = i + 1;
        _standard.SelectedIndex = at;
        ApplyStandard();
        _standard.SelectionChanged += Standard;
        var standardRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { _stdLabel, _standard } };

        // The goniometer, its zoom step glyph in the top right corner and its zoom chip in the top left; the chip
        // resets the view.
        _gonio = new Goniometer();
        _gonio.ViewChanged += SyncChip;
        var glyph = new Button { Content = "⤢", HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
        glyph.Classes.Add("mini");
        ToolTip.SetTip(glyph, "Step the phase scope's zoom: 2x, 4x, fit to the signal, and back to the whole scope.");
        glyph.Click += (_, _) => ToggleZoom();
        _zoomChip = new ScopeZoomChip { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(4) };
        _zoomChip.Tapped += (_, _) => _gonio.ResetView();
        var scope = new Panel { Children = { _gonio, glyph, _zoomChip } };

        // 5.1 only: which pair the phase scope correlates.
        _pairFront = PairButton("L / R", "Correlate the front pair: left and right.", 0, 1);
        _pairSurround = PairButton("Ls / Rs", "Correlate the surround pair: left surround and right surround.", 4, 5);
        _pairRow = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 4, IsVisible = false,
            Children = { new TextBlock { Text = "Phase pair", VerticalAlignment = VerticalAlignment.Center }, _pairFront, _pairSurround },
        };

        _scrubNote = new TextBlock { Text = "Scrubbing: these readings follow the drag, not playback.", TextWrapping = TextWrapping.Wrap, IsVisible = false };
        _scrubNote.Classes.Add("hint");

        // The table's one action row is Analyze.
        _table = new TelemetryTable();
        _table.ActionInvoked += Analyze;

        _stack = new StackPanel { Spacing = gap, Children = { standardRow, scope, _pairRow, _scrubNote, _table } };
        _root = new DockPanel();
        DockPanel.SetDock(_header, Dock.Top);
        _root.Children.Add(_header);
        _root.Children.Add(new ScrollViewer { Content = _stack, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        Content = _root;

        _timer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(100) };
        _timer.Tick += Timer_Tick;
        AttachedToVisualTree += Attached;
        DetachedFromVisualTree += Detached;
        PropertyChanged += Pane_PropChanged;
    }
    /// <summary>Analyzing state (percent) — progress of the reference job.</summary>
    public void SetAnalyze(bool canAnalyze, bool analyzing, int percent,
                           bool waiting = false)
    { _canAnalyze = canAnalyze; _analyzing = analyzing; _analyzePercent = percent;
      _analyzeWaiting = waiting; _seen = -1; }

    /// <summary>The live mixer compose — primary feed.</summary>
    public AudioMixer? Mixer { get; set; }

    /// <summary>The reference analysis the package verdict is judged on.</summary>
    public AudioAnalysis? Reference { get; set; }

    public event Action? AnalyzeRequested;           // host starts the reference job
    private bool _canAnalyze, _analyzing, _analyzeWaiting;
    private int _analyzePercent;

    /// <summary>Target the standard PICKER derives into; when the host
    /// declares its own standard via <see cref="UseHostStandard"/>,
    /// Target/Tolerance/MaxTruePeak come off the host's standard.</summary>
    public double? TargetLufs { get; set; }
    /// <summary>The chosen standard's id ("" = Custom/unset).</summary>
    public string StandardId => _standardId;
    public double ToleranceLu { get; set; } = 1.0;
    public double? MaxTruePeak { get; set; }

    /// <summary>Take the whole card (mini-player mode): goniometer + the same
    /// inspector table the Player shows — nothing hidden.
    /// Optionally widen the goniometer's max side.
    /// Mutates THIS tab's chrome and content — call only when this is the
    /// sole surface in the window.</summary>
    public void UseCard(double goniometerMaxSide = 0)
    {
        // Before the root is built there is nothing to re-wrap, so calling this early does
        // nothing.
        if (_root is null) return;
        _gonio.MaxSide = goniometerMaxSide;
        _title.IsVisible = true;     // card mode: the goniometer has no chip row
        // subnav is "text-only — reserve mini for a chip with a real affordance".
        foreach (var b in new[] { _resetBtn })
            if (b is not null) { b.Classes.Remove("subnav"); b.Classes.Add("mini"); }
        foreach (var t in new[] { _pairFront, _pairSurround })
            if (t is not null) { t.Classes.Remove("viewseg"); t.Classes.Add("mini"); }
        // The root is detached from Content before it is wrapped, because a control can have only
        // one visual parent.
        Content = null;
        // The card NESTS in a framed container so it reads as one with
        // its host pane, not as a titled window.
        var framed = new Border { Child = _root, Padding = Tok.Thickness("Raldenix.Pad.Panel"),
            CornerRadius = Tok.Radius("Raldenix.RadiusSm") };
        framed.Bind(Border.BackgroundProperty, this.GetResourceObservable("Raldenix.BgSecondaryBrush"));
        Content = framed;
    }

    private static ComboBoxItem Item(string text, string tip)
    {
        var i = new ComboBoxItem { Content = text };
        ToolTip.SetTip(i, tip);
        return i;
    }

    private ToggleButton PairButton(string text, string tip, int l, int r)
    {
        var b = new ToggleButton { Content = text };
        b.Classes.Add("viewseg");
        ToolTip.SetTip(b, tip);
        b.Click += (_, _) => { Mixer.PhasePair = (l, r); SyncPair(); };
        return b;
    }

    /// <summary>The mapping row + its two toggles track the mixer's OWN pair
    /// (the row is only meaningful with six or more channels).</summary>
    private void SyncPair()
    {
        var pair = Mixer.PhasePair;
        bool six = Mixer.LiveChannels >= 6;
        if (_pairRow is not null) _pairRow.IsVisible = six;
        // Only the pair's first channel decides which toggle is lit: 0 is front, 4 is surround,
        // and any other pair leaves both unchecked.
        if (_pairFront is not null) _pairFront.IsChecked = pair.Item1 == 0;
        if (_pairSurround is not null) _pairSurround.IsChecked = pair.Item1 == 4;
        // With fewer than six channels the surround pair has no meaning, so the mixer is put back
        // on the first pair (0, 1); this write happens inside a Tick.
        if (!six && pair.Item1 != 0) Mixer.PhasePair = (0, 1);   // back to the common pair
    }

    /// <summary>Goniometer mode drops the Phase group (the goniometer
    /// shows it) — one instrument has one gauge.</summary>
    private static System.Collections.Generic.IReadOnlyList<TelemetryGroup> Filter(
        System.Collections.Generic.IReadOnlyList<TelemetryGroup> g)
    {
        // Peak rows merge into the one Loudness column.
        var l = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(
            g, x => x.Title != "Phase"));
        // Matches by prefix because a loudness group's title may carry a suffix. Only the first
        // match is merged.
        int i = l.FindIndex(x => x.Title.StartsWith("Loudness", System.StringComparison.Ordinal));
        int k = l.FindIndex(x => x.Title == "Peak");
        if (i >= 0 && k >= 0)
        {
            // The peak rows are appended after the loudness rows and the Peak group is removed.
            // Nothing changes if either group is missing.
            l[i] = new TelemetryGroup(l[i].Title,
                System.Linq.Enumerable.ToList(System.Linq.Enumerable.Concat(l[i].Rows, l[k].Rows)));
            l.RemoveAt(k);
        }
        return l;
    }

    /// <summary>The standard id the panel judges against — host-owned when
    /// declared, else the picker (Custom → "").</summary>
    private string CurrentId => _hostStandard?.Invoke() ?? _standardId;
    private bool _requirePackage;

    /// <summary>Take target, tolerance and true-peak ceiling from the host's
    /// declared <see cref="LoudnessStandard"/>.</summary>
    private void ApplyHost()
    {
        // An id that ById cannot resolve gives a null standard: no target, no peak ceiling, and a
        // tolerance of 1.0.
        var s = LoudnessStandards.ById(_hostStandard!());
        TargetLufs = s?.Target;
        ToleranceLu = s?.Tolerance ?? 1.0;
        MaxTruePeak = s?.MaxTruePeak;
    }

    private void ApplyStandard()
    {
        // Item 0 is "Custom"; picks below are real loudness standards.
        int i = _standard.SelectedIndex;
        // Index 0 is Custom, and an index of -1 or one past the list also gives null, so all of
        // these mean no target and a tolerance of 1.0.
        var s = i >= 1 && i <= LoudnessStandards.All.Count ? LoudnessStandards.All[i - 1] : null;
        _standardId = s?.Id ?? "";
        TargetLufs = s?.Target;
        ToleranceLu = s?.Tolerance ?? 1.0;
        MaxTruePeak = s?.MaxTruePeak;
    }

    private string? AnalyzeText() =>
        _requirePackage && _canAnalyze ? (_analyzing
            ? (_analyzeWaiting ? "Pause to measure" : $"Analyzing… {_analyzePercent}%")
            : "▶ Analyze") : null;

    /// <summary>Rebuild only what moved. Reads straight off the mixer's
    /// composed live truth.</summary>
    private void Tick()
    {
        // Returns before _seen is updated, so a hidden pane does not mark a sequence as shown;
        // Pane_PropChanged resets _seen when it comes back.
        if (!IsEffectivelyVisible) return;             // hidden pane costs no ticks
        int seq = Mixer.LiveSeq;
        // Nothing moved since the last rebuild, so the table and goniometer are left as they are.
        if (seq == _seen) return;
        _seen = seq;
        var lv = Mixer.Loudness;
        var ph = Mixer.Phase;
        // Scrub honesty: flag the readout while the mixer composes a drag.
        bool scrubbing = Mixer.Scrubbing;
        if (_scrubNote.IsVisible != scrubbing) _scrubNote.IsVisible = scrubbing;
        _gonio.Snapshot = ph;
        SyncPair();
        // Host values are pulled on every rebuild because the host's standard can change without
        // this pane being told.
        if (_hostStandard is not null) ApplyHost();
        var verdict = AudioMeterReadout.JudgePackage(
            Reference, CurrentId, _hostKind?.Invoke());
        _table.SetGroups(Filter(AudioMeterReadout.Build(
            lv, ph, TargetLufs, ToleranceLu, MaxTruePeak,
            AudioMeterReadout.Judge(lv, System.Math.Max(1, Mixer.LiveChannels),
                CurrentId, Mixer.Roles, _hostKind?.Invoke()),
            Reference, verdict,
            _requirePackage, AnalyzeText(), _analyzing, scrubbing)));
    }

    private void Reset(object? sender, RoutedEventArgs e)
    {
        Mixer.ResetLive();
        _gonio.ResetView();                        // a reset clears the gon zoom too
        // The view was reset without LiveSeq necessarily moving, so a rebuild is forced.
        _seen = -1;
    }

    private void Standard(object? sender, SelectionChangedEventArgs e)
    {
        ApplyStandard();
        // The pref is shared with the host's picker, so choosing here also changes what the other
        // surface shows.
        UserPrefs.Set(StandardPrefKey, _standardId);
        _seen = -1;
        // Calls Tick directly so the new standard shows at once instead of waiting for the next
        // timer tick.
        Tick();
    }

    private void Analyze(string _) => AnalyzeRequested?.Invoke();

    /// <summary>Step the goniometer zoom.</summary>
    private void ToggleZoom() => _gonio.StepZoom();

    /// <summary>Chip label tracks the goniometer's current zoom.</summary>
    private void SyncChip() => _zoomChip!.SetZoom(_gonio.IsZoomed, _gonio.ZoomFactor);

    private void Timer_Tick(object? s, System.EventArgs e) => Tick();

    private void Attached(object? s, VisualTreeAttachmentEventArgs e)
    { _timer.Start(); _seen = -1; Tick(); }

    /// <summary>Repaint the instant a parent switches this pane back in —
    /// a hidden (IsVisible=false) pane's `_seen` went stale while hidden,
    /// and the hide-guard in Tick() would keep stale numbers until the
    /// mixer's LiveSeq moved.</summary>
    private void Pane_PropChanged(object? s, AvaloniaPropertyChangedEventArgs e)
    {
        // A visibility change alone does not move LiveSeq, so it is marked stale here.
        if (e.Property == Visual.IsVisibleProperty) _seen = -1;
    }
    private void Detached(object? s, VisualTreeAttachmentEventArgs e) => _timer.Stop();
}

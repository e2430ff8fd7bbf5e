/*
 * Builds the camera raw decode form for one of up to two viewers, chosen by Source. Refresh reads
 * the selected player's RawInfo and current CameraRaw settings and fills every control, with
 * _syncing set so those writes do not echo back. A user edit calls Changed, which builds settings
 * with Current; Current turns values that still match the clip's look into null so they stay
 * unset. Send then applies the settings to the player, runs Refresh again so the controls show the
 * decoder's actual state, and raises SettingsChanged. Until PlayerProvider returns a player with
 * raw info, only the empty message shows.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using SelreRa.Avalonia.Common.Controls;
using SelreRa.Avalonia.Common.Player;
using SelreRa.Core.CameraRaw;

namespace SelreRa.Avalonia.Common.Shell;

  /// <summary>
  /// Color science and decode options for a viewer whose clip is camera raw.
  /// </summary>
  public sealed class CameraRawPanel : UserControl
  {
    /// <summary>
    /// Its length sets how far Source is clamped and whether the source buttons show.
    /// </summary>
    public string[] SourceNames { get; set; } = ["Viewer"];
    /// <summary>
    /// Maps a source index to its player; a null provider or a null result leaves the panel on the
    /// empty message.
    /// </summary>
    public Func<int, ProxyPlayer?>? PlayerProvider { get; set; }

    /// <summary>A setting changed and the viewer should decode again.</summary>
    public event Action<int, CameraRawSettings>? SettingsChanged;

    public int Source
    {
      get => _source;
      // Clamped to the name range: with one name, or an empty array (Math.Max(0, -1) is 0), any
      // value becomes 0. Setting it always redraws, even when the value is unchanged.
      set { _source = Math.Clamp(value, 0, Math.Max(0, SourceNames.Length - 1)); Refresh(); }
    }

    private readonly TextBlock _readout = new();
    private readonly TextBlock _empty = new();
    private readonly StackPanel _body = new();
    /// <summary>
    /// Exactly two source buttons exist whatever the length of SourceNames.
    /// </summary>
    private readonly ToggleButton[] _sourceButtons = new ToggleButton[2];
    private readonly ComboBox _level = new(), _iso = new(), _pipeline = new(), _space = new(), _gamma = new(), _tone = new(), _roll = new(), _hdrx = new();
    private readonly StepperBox _kelvin = new(), _tint = new(), _exposure = new();
    private readonly ToggleButton _lookRmd = new(), _lookShot = new();
    private readonly CheckBox _lut = new(), _exthl = new();
    private readonly Button _resetClip = new(), _resetAll = new();
    private readonly StackPanel _ipp2Only = new(), _hdrxRow = new(), _exthlRow = new();
    private int _source;
    /// <summary>
    /// True while Refresh writes to controls, so their change handlers skip Changed and the
    /// settings being shown are not sent back to the player.
    /// </summary>
    private bool _syncing;

    public CameraRawPanel()
    {
      var inner = Tok.Double("Raldenix.Space.Related", 8);
      _readout.FontSize = Tok.Size("Raldenix.FontSizeSmall");
      _readout.Foreground = Tok.Brush("Raldenix.TextDimBrush");
      _empty.Foreground = Tok.Brush("Raldenix.TextDimBrush");
      ToolTip.SetTip(_readout, "What this viewer is decoding now: the level and the size it gives, and the look. A reduced level shows fewer pixels than the camera recorded.");
      ToolTip.SetTip(_empty, "This panel sets how a camera raw clip (R3D) is decoded in the selected viewer. Other files are shown as they are.");

      // ---- Source -------------------------------------------------------
      for (var i = 0; i < 2; i++)
      {
        // Copied so each click handler keeps its own index; capturing i would give every handler
        // the value the loop ends on (2).
        var k = i;
        var b = new ToggleButton();
        b.Classes.Add("viewseg");
        ToolTip.SetTip(b, "Set the decoding of this viewer's clip.");
        b.Click += (_, _) => Source = k;
        _sourceButtons[i] = b;
      }
      var srcRow = new StackPanel { Orientation = Orientation.Horizontal };
      foreach (var b in _sourceButtons) srcRow.Children.Add(b);
      var source = new Border { Child = srcRow }; source.Classes.Add("segtrack");

      // ---- Decode: the level and the size it gives ----------------------
      Tip(_level, "How much of the recorded picture is decoded. Auto picks the smallest level that fills the viewer and keeps playback in real time; Full premium decodes every pixel at the best quality and is slowest.");
      _level.SelectionChanged += (_, _) => Changed();

      var lookRow = new StackPanel { Orientation = Orientation.Horizontal };
      foreach (var b in new[] { _lookRmd, _lookShot }) b.Classes.Add("viewseg");
      ToolTip.SetTip(_lookRmd, "Start from the clip's RMD sidecar when it has one (the look set in REDCINE-X or on set), else from the camera's settings. This is what an editing app shows.");
      ToolTip.SetTip(_lookShot, "Start from the camera's settings as recorded, ignoring any RMD sidecar.");
      // The two look buttons act as one segment: each click forces its own check on and the other
      // off, so clicking the checked one again cannot leave both unchecked.
      _lookRmd.Click += (_, _) => { _lookRmd.IsChecked = true; _lookShot.IsChecked = false; Changed(); };
      _lookShot.Click += (_, _) => { _lookShot.IsChecked = true; _lookRmd.IsChecked = false; Changed(); };
      lookRow.Children.Add(_lookRmd);
      lookRow.Children.Add(_lookShot);
      var look = new Border { Child = lookRow }; look.Classes.Add("segtrack");

      // ---- Raw: white balance, ISO, exposure ----------------------------
      Tip(_iso, "ISO: the exposure index the raw image is developed at. The recorded ISO is the look's value.");
      Tip(_kelvin, "White balance color temperature, in kelvin.");
      Tip(_tint, "White balance tint: negative toward green, positive toward magenta.");
      Tip(_exposure, "Exposure adjustment, in stops.");
      ToolTip.SetTip(_lut, "Apply the 3D LUT that travels with the clip (IPP2). Off when the clip has none.");
      _iso.SelectionChanged += (_, _) => Changed();
      // PropertyChanged fires for every property of the stepper, so only a Value change counts as
      // an edit.
      _kelvin.PropertyChanged += (_, e) => { if (e.Property == StepperBox.ValueProperty) Changed(); };
      _tint.PropertyChanged += (_, e) => { if (e.Property == StepperBox.ValueProperty) Changed(); };
      _exposure.PropertyChanged += (_, e) => { if (e.Property == StepperBox.ValueProperty) Changed(); };
      _lut.IsCheckedChanged += (_, _) => Changed();

      // ---- Output: color science ----------------------------------------
      Tip(_pipeline, "The color science: IPP2 (current, with tone map and roll-off) or Legacy (the older REDcolor and REDgamma looks). Some older clips decode in Legacy only.");
      Tip(_space, "The color space the picture is delivered in.");
      Tip(_gamma, "The transfer curve: BT.1886 for an SDR display, Log3G10 for grading, PQ or HLG for HDR.");
      Tip(_tone, "IPP2 output tone map: how strongly the scene's range is compressed for the display.");
      Tip(_roll, "IPP2 highlight roll-off: how gently highlights reach white. No effect on a log curve.");
      foreach (var c in new[] { _pipeline, _space, _gamma, _tone, _roll })
        c.SelectionChanged += (_, _) => Changed();


      Tip(_hdrx, "An HDRx clip has two exposures: the A track (normal), the X track (highlights), or a simple blend of both.");
      ToolTip.SetTip(_exthl, "Extended Highlights (V-RAPTOR [X] clips shot in that mode).");
      _hdrx.SelectionChanged += (_, _) => Changed();
      _exthl.IsCheckedChanged += (_, _) => Changed();

      // Two scopes: reset the clip's own values and keep the viewer's, or reset everything.
      foreach (var b in new[] { _resetClip, _resetAll }) b.Classes.Add("subnav");
      ToolTip.SetTip(_resetClip, "Return ISO, white balance, exposure, the LUT and the clip's options to the look's own values. The level and output stay.");
      ToolTip.SetTip(_resetAll, "Return every setting to the viewer's defaults: Auto level, the sidecar or as-shot look, IPP2 Rec.709 BT.1886.");
      // Starts from what the controls show now, so the level and output picks carry into the
      // reset.
      _resetClip.Click += (_, _) => Send(Current().WithoutClipValues());
      // Viewing is also what Current falls back to when no player exists.
      _resetAll.Click += (_, _) => Send(CameraRawSettings.Viewing);

      // Half the related spacing: with the default token of 8, rows inside these groups sit 4
      // apart.
      _ipp2Only.Spacing = inner / 2;
      _ipp2Only.Children.Add(Row("Tone map", _tone));
      _ipp2Only.Children.Add(Row("Highlight roll-off", _roll));
      _hdrxRow.Children.Add(Row("HDRx", _hdrx));
      _exthlRow.Children.Add(_exthl);

      _body.Spacing = inner;
      _body.Children.Add(Section("Decode", Row("Level", _level)));
      _body.Children.Add(Section("Look", look));
      _body.Children.Add(Section("Raw", Row("ISO", _iso), Row("Color temperature", _kelvin),
        Row("Tint", _tint), Row("Exposure", _exposure), _lut));
      _body.Children.Add(Section("Output", Row("Pipeline", _pipeline), Row("Color space", _space),
        Row("Transfer", _gamma), _ipp2Only));
      _body.Children.Add(Section("Clip", _hdrxRow, _exthlRow));
      var reset = new StackPanel { Orientation = Orientation.Horizontal, Spacing = inner / 2 };
      reset.Children.Add(_resetClip);
      reset.Children.Add(_resetAll);
      _body.Children.Add(reset);

      var stack = new StackPanel { Spacing = inner };
      stack.Children.Add(source);
      stack.Children.Add(_readout);
      stack.Children.Add(_empty);
      stack.Children.Add(_body);
      Content = new ScrollViewer { Content = stack, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
      // PlayerProvider can only be set after construction, so this first pass always shows the
      // empty message; the owner must call Refresh or set Source once a player is available.
      Refresh();
    }

    private static void Tip(Control c, string tip) => ToolTip.SetTip(c, tip);


    /// <summary>
    /// The label copies the control's tooltip when the row is built, so Tip must be called on a
    /// control before it is passed here.
    /// </summary>
    private static Control Row(string label, Control c)
    {
      var l = new TextBlock { Text = label, Width = 140, VerticalAlignment = VerticalAlignment.Center, FontSize = Tok.Size("Raldenix.FontSizeSmall"), Foreground = Tok.Brush("Raldenix.TextDimBrush") };
      ToolTip.SetTip(l, ToolTip.GetTip(c));
      if (c is ComboBox cb) cb.MinWidth = 200;
      c.HorizontalAlignment = HorizontalAlignment.Left;
      var grid = new DockPanel();
      DockPanel.SetDock(l, Dock.Left);
      grid.Children.Add(l);
      grid.Children.Add(c);
      return grid;
    }

    private static Control Section(string title, params Control[] rows)
    {
      var stack = new StackPanel { Spacing = Tok.Double("Raldenix.Space.Related", 8) / 2 };
      var head = new TextBlock { Text = title, FontWeight = FontWeight.SemiBold };
      ToolTip.SetTip(head, title + " settings for the selected viewer's clip.");
      stack.Children.Add(head);
      foreach (var r in rows) stack.Children.Add(r);
      return stack;
    }

    // ==================== filling the controls ====================

    private static void Fill(ComboBox c, IEnumerable<Item> items, string? selected)
    {
      // Picks the item whose Value equals selected, so a null selection matches a prepended null
      // "look's" item; with no match the first item is chosen, and an empty list leaves nothing
      // selected.
      var list = items.ToList();
      c.ItemsSource = list;
      c.SelectedItem = list.FirstOrDefault(i => i.Value == selected) ?? list.FirstOrDefault();
    }

    /// <summary>
    /// Resolved again on every access, so a player change behind the provider is picked up on the
    /// next Refresh or edit.
    /// </summary>
    private ProxyPlayer? Player => PlayerProvider?.Invoke(_source);

    /// <summary>Show the decoder's actual answer, and offer the clip's own capabilities.</summary>
    public void Refresh()
    {
      _syncing = true;
      try
      {
        // A single source needs no switcher, so both buttons hide unless there are at least two
        // names.
        var two = SourceNames.Length > 1;
        for (var i = 0; i < _sourceButtons.Length; i++)
        {
          _sourceButtons[i].IsVisible = two && i < SourceNames.Length;
          if (i < SourceNames.Length) _sourceButtons[i].Content = SourceNames[i];
          _sourceButtons[i].IsChecked = i == _source;
        }

        var p = Player;
        var info = p?.RawInfo;
        _empty.IsVisible = info is null;
        _body.IsVisible = info is not null;
        // Nothing more to fill for a non-raw clip; the finally block still clears _syncing.
        if (info is null || p is null) { _readout.Text = ""; return; }

        var s = p.CameraRaw;
        var raw = info.Raw;

        // What the decoder is actually doing, and what it gives at this level.
        _readout.Text = $"R3D {info.Width}×{info.Height}{(info.Camera.Length > 0 ? " " + info.Camera : "")}: {s.Describe(info.DecodeLevel, info.DecodeWidth, info.DecodeHeight)}";

        // Decode level, by what each one gives.
        var levels = new List<Item> { new("auto", "Auto (" + CameraRawSettings.LevelWords(info.DecodeLevel).Replace(" decode", "") + " now)") };
        // The first entry, "auto", is labelled with the level now in use; each level the clip
        // reports follows with its name and pixel size.
        if (raw is not null)
          levels.AddRange(raw.Levels.Select(l => new Item(l.Name,
            CameraRawSettings.LevelWords(l.Name).Replace(" decode", "") + " (" + l.Width + "×" + l.Height + ")")));
        Fill(_level, levels, s.Level);

        // Any look value other than "as-shot", including null, counts as the sidecar look.
        _lookRmd.IsChecked = s.Look != "as-shot";
        _lookShot.IsChecked = s.Look == "as-shot";
        ToolTip.SetTip(_lookRmd, raw?.HasRmd == true
          ? "Start from the clip's RMD sidecar (this clip has one). This is what an editing app shows."
          : "Start from the clip's RMD sidecar when it has one (this clip has none, so this is as shot).");

        var look = raw?.Look;
        // Values are written in the invariant culture so int.TryParse in Current reads them back;
        // the selection is the override, otherwise the look's ISO. With no raw info the list is
        // empty and nothing is selected.
        Fill(_iso, (raw?.IsoList ?? Array.Empty<int>()).Select(i => new Item(i.ToString(System.Globalization.CultureInfo.InvariantCulture), "ISO " + i + (look?.Iso == i ? " (look)" : ""))), (s.Iso ?? look?.Iso)?.ToString(System.Globalization.CultureInfo.InvariantCulture));

        if (raw is not null)
        {
          // Ranges change only when raw info is present; otherwise the steppers keep their
          // previous limits.
          _kelvin.Minimum = (decimal)raw.KelvinRange.Item1; _kelvin.Maximum = (decimal)raw.KelvinRange.Item2;
          _tint.Minimum = (decimal)raw.TintRange.Item1; _tint.Maximum = (decimal)raw.TintRange.Item2;
          _exposure.Minimum = (decimal)raw.ExposureRange.Item1; _exposure.Maximum = (decimal)raw.ExposureRange.Item2;
        }
        // Each stepper shows the override if there is one, otherwise the look's value, and is
        // empty if neither exists.
        _kelvin.Value = (decimal?)(s.Kelvin ?? look?.Kelvin);
        _tint.Value = (decimal?)(s.Tint ?? look?.Tint);
        _exposure.Value = (decimal?)(s.Exposure ?? look?.Exposure);

        // With no LUT in the look, the box is disabled, and Current then sends null for it.
        _lut.IsEnabled = look?.Lut is not null;
        _lut.IsChecked = s.Lut ?? look?.Lut ?? false;

        var pipeline = s.Pipeline ?? look?.Pipeline ?? "ipp2";
        var pipelines = new List<Item> { new("ipp2", "IPP2") };
        // Legacy is offered unless the clip's minimum is exactly "ipp2"; a null raw also compares
        // unequal, so Legacy is listed then.
        if (raw?.MinPipeline != "ipp2") pipelines.Add(new("legacy", "Legacy"));
        Fill(_pipeline, pipelines, pipeline);

        // The prepended null item stands for the look's own value, and a null override selects it;
        // "?" shows when the look is unknown.
        Fill(_space, CameraRawSettings.Spaces.Select(v => new Item(v, CameraRawSettings.SpaceWords(v))).Prepend(new Item(null, "The look's (" + (look?.Space ?? "?") + ")")), s.Space);
        Fill(_gamma, CameraRawSettings.Gammas.Select(v => new Item(v, CameraRawSettings.GammaWords(v))).Prepend(new Item(null, "The look's (" + (look?.Gamma ?? "?") + ")")), s.Gamma);
        // Labels capitalise the first letter, so "soft" reads "Soft"; roll-off spells "verysoft"
        // as "Very soft".
        Fill(_tone, CameraRawSettings.ToneMaps.Select(v => new Item(v, char.ToUpperInvariant(v[0]) + v[1..])), s.ToneMap ?? look?.ToneMap);
        Fill(_roll, CameraRawSettings.RollOffs.Select(v => new Item(v, v == "verysoft" ? "Very soft" : char.ToUpperInvariant(v[0]) + v[1..])), s.RollOff ?? look?.RollOff);
        // Tone map and roll-off only apply to IPP2, so they hide when the effective pipeline is
        // anything else.
        _ipp2Only.IsVisible = pipeline == "ipp2";

        _hdrxRow.IsVisible = raw?.Hdrx == true;
        Fill(_hdrx, [new("a", "A track (normal)"), new("x", "X track (highlights)"), new("blend", "Blend")], s.Hdrx ?? raw?.HdrxTrack ?? "a");
        // The row also stays visible when an override exists on a clip that does not report the
        // mode, so the override can still be seen.
        _exthlRow.IsVisible = raw?.ExtendedHighlights == true || s.ExtendedHighlights.HasValue;
        _exthl.IsChecked = s.ExtendedHighlights ?? raw?.ExtendedHighlights ?? false;
      }
      finally { _syncing = false; }
    }

    /// <summary>
    /// Once the settings hold an override, it is kept even if it now equals the look. Otherwise a
    /// value that matches the look becomes null. Example: look kelvin 5600, stepper 5600.3, no
    /// override yet: the gap is under 0.5, so Kelvin stays null. At 5601 it is sent as 5601. Tint
    /// and exposure use a 0.005 tolerance, and ISO must match exactly.
    /// </summary>
    private CameraRawSettings Current()
    {
      var p = Player;
      var s = p?.CameraRaw ?? CameraRawSettings.Viewing;
      var look = p?.RawInfo?.Raw?.Look;
      // An empty ISO list gives a null pick, which fails to parse and leaves ISO null.
      int? iso = int.TryParse(Picked(_iso), out var i) ? i : null;
      float? k = _kelvin.Value is { } kv ? (float)kv : null;
      float? t = _tint.Value is { } tv ? (float)tv : null;
      float? e = _exposure.Value is { } ev ? (float)ev : null;
      // Tone map and roll-off are dropped when the picked pipeline is not IPP2, and the HDRx and
      // extended-highlight values are sent only when their rows are visible.
      return s with
      {
        // null is the look's own; anything picked differently is an override of it.
        Level = Picked(_level) ?? "auto",
        Look = _lookShot.IsChecked == true ? "as-shot" : "rmd",
        Iso = iso == look?.Iso && s.Iso is null ? null : iso,
        Kelvin = look is not null && k is not null && Math.Abs(k.Value - look.Kelvin) < 0.5f && s.Kelvin is null ? null : k,
        Tint = look is not null && t is not null && Math.Abs(t.Value - look.Tint) < 0.005f && s.Tint is null ? null : t,
        Exposure = look is not null && e is not null && Math.Abs(e.Value - look.Exposure) < 0.005f && s.Exposure is null ? null : e,
        Lut = !_lut.IsEnabled ? null : (_lut.IsChecked == look?.Lut && s.Lut is null ? null : _lut.IsChecked == true),
        Pipeline = Picked(_pipeline),
        Space = Picked(_space),
        Gamma = Picked(_gamma),
        ToneMap = Picked(_pipeline) == "ipp2" ? (Picked(_tone) == look?.ToneMap && s.ToneMap is null ? null : Picked(_tone)) : null,
        RollOff = Picked(_pipeline) == "ipp2" ? (Picked(_roll) == look?.RollOff && s.RollOff is null ? null : Picked(_roll)) : null,
        Hdrx = _hdrxRow.IsVisible ? Picked(_hdrx) : null,
        ExtendedHighlights = _exthlRow.IsVisible ? _exthl.IsChecked == true : null,
      };
    }

    private void Changed()
    {
      // Skipped while Refresh fills the controls, and when the clip is not raw.
      if (_syncing || Player?.RawInfo is null) return;
      Send(Current());
    }

    /// <summary>
    /// Applies first, then refreshes so the controls show what the player now reports, and only
    /// then tells listeners. The Refresh runs under _syncing, so it cannot start another Send.
    /// </summary>
    private void Send(CameraRawSettings s)
    {
      var p = Player;
      if (p is null) return;
      p.SetCameraRaw(s);
      Refresh();
      SettingsChanged?.Invoke(_source, s);
    }

    /// <summary>
    /// Null when nothing is selected or when the selection is the null "look's" entry.
    /// </summary>
    internal static string? Picked(ComboBox c) => (c.SelectedItem as Item)?.Value;

    /// <summary>
    /// Pairs a settings value with its label; overriding ToString makes the combo box show the
    /// label without an item template.
    /// </summary>
    private sealed record Item(string? Value, string Text)
    {
      public override string ToString() => Text;
    }
  }

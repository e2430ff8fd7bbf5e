using SelreRa.Core.DCP;
using SelreRa.Core.Keys;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SelreRa.Avalonia.Common.Interaction;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using KeyGesture = SelreRa.Core.Keys.KeyGesture;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// The Preferences' Keys page: which keyboard preset is loaded, and the shortcuts it holds.
/// Keys come from a preset, from a key file (Import/Export), or one at a time with Change.
/// <para/>
/// Changing a key records what you press, holds the keyboard-Menu claim while recording (so the
/// press reaches here rather than acting on a menu item), and applies the change at once through
/// the host's save. There is no OK button.
/// </summary>
public sealed class KeyMapEditor : UserControl
{
    private readonly KeyMapEditorHost _host;
    private static KeyMap Map => SuiteKeys.Map;

    private readonly ComboBox _preset = new() { MinWidth = 240 };
    private readonly TextBox _filter = new()
    { Watermark = "Filter, for example: zoom, strip, confirm", [AutomationProperties.NameProperty] = "Filter shortcuts" };
    private readonly CheckBox _showFixed = new() { Content = "Show the keys that can't be changed" };
    private readonly StackPanel _list = new() { Margin = new Thickness(12, 4, 12, 12) };
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap };
    private readonly WrapPanel _offers = new() { Orientation = Orientation.Horizontal, ItemSpacing = 8, LineSpacing = 8 };
    private readonly Border _messageBox = new() { IsVisible = false };
    private readonly TextBlock _where = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button _resetAll = new() { Content = "Reset All" };
    private bool _settingPreset;
    private readonly Button _savePreset = new() { Content = "Save as Preset…" };
    private readonly Button _deletePreset = new() { Content = "Delete Preset" };
    private readonly TextBox _presetName = new() { Watermark = "Name, for example: My review keys", MinWidth = 240, MaxLength = 40 };
    private readonly StackPanel _namePanel = new() { Orientation = Orientation.Horizontal, Spacing = 8, IsVisible = false };
    private string? _recordingId;
    private KeyGesture? _firstStep;
    /// <summary>
    /// 1500 ms is how long a first key waits for a second before it is taken as a one-key shortcut.
    /// </summary>
    private readonly DispatcherTimer _chordTimer = new() { Interval = TimeSpan.FromMilliseconds(1500) };

    /// <summary>The preferences window this sits on; its TopLevel is read when read, since that
    /// is not there until the control is in it.</summary>
    private TopLevel? _top;

    /// <summary>
    /// Builds the page over the given host.
    /// </summary>
    public KeyMapEditor(KeyMapEditorHost host)
    {
        _host = host;
        AutomationProperties.SetName(this, "Keyboard shortcuts");
        // When the chord wait ends with no second key, the single held gesture is committed. If
        // recording was cancelled or committed in the meantime, _recordingId or _firstStep is null
        // and nothing happens.
        _chordTimer.Tick += (_, _) =>
        {
            _chordTimer.Stop();
            var id = _recordingId;
            if (id is not null && _firstStep is KeyGesture g)
                Commit(id, new KeyChord(g));
        };

        static TextBlock Hint(string text) => new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }.With(x => x.Classes.Add("formhint"));

        var grid = new Grid { ColumnDefinitions = new("168,*"), ColumnSpacing = 16, RowSpacing = 16 }.With(x => x.Classes.Add("form"));
        int row = 0;

        void Section(string text)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var heading = new TextBlock { Text = text }.With(x => x.Classes.Add("formgroup"));
            Grid.SetRow(heading, row);
            Grid.SetColumnSpan(heading, 2);
            grid.Children.Add(heading);
            row++;
        }

        void Field(string label, Control control)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var caption = new TextBlock { Text = label }.With(x => x.Classes.Add("formlabel"));
            Grid.SetRow(caption, row);
            Grid.SetRow(control, row);
            Grid.SetColumn(control, 1);
            grid.Children.Add(caption);
            grid.Children.Add(control);
            row++;
        }

        Section("KEYBOARD");

        ToolTip.SetTip(_preset, "Start from SelreRa's own keys, another editor's, or a preset you saved. For another editor, only keys checked against its documentation are set; the rest keep SelreRa's.");
        AutomationProperties.SetName(_preset, "Key preset");
        // The placeholder is bound to the normal foreground, because the placeholder stands for
        // the current preset's name and is not a dim hint.
        _preset[!ComboBox.PlaceholderForegroundProperty] = _preset[!TemplatedControl.ForegroundProperty];
        _preset.SelectionChanged += (_, _) => { if (!_settingPreset) OnPresetChosen(); };
        ToolTip.SetTip(_savePreset, "Keep the keys you have now as a preset with a name, for every reviewer on this Mac. Choose it later to return to these keys.");
        _savePreset.Click += (_, _) =>
        {
            CancelRecording();
            HideMessage();
            // The name box is pre-filled only when the current preset is one the reviewer saved,
            // so saving again under that name replaces it.
            _presetName.Text = Map.Preset is { Mine: true } p ? p.Name : "";
            _namePanel.IsVisible = true;
            _presetName.Focus();
            _presetName.SelectAll();
        };
        ToolTip.SetTip(_deletePreset, "Delete the preset you saved that your keys are built on. Your keys stay as they are.");
        _deletePreset.Click += (_, _) => AskDeletePreset();
        var saveIt = new Button { Content = "Save" };
        ToolTip.SetTip(saveIt, "Save the current keys as a preset with this name. A preset you saved with the same name is replaced.");
        saveIt.Click += (_, _) => SavePresetNamed(_presetName.Text);
        var cancelIt = new Button { Content = "Cancel" };
        ToolTip.SetTip(cancelIt, "Don't save a preset.");
        cancelIt.Click += (_, _) => _namePanel.IsVisible = false;
        // The 40 in this text must match _presetName.MaxLength.
        ToolTip.SetTip(_presetName, $"The preset's name, up to {40} characters. Return saves, Esc cancels.");
        AutomationProperties.SetName(_presetName, "Preset name");
        _presetName.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { SavePresetNamed(_presetName.Text); e.Handled = true; }
            else if (e.Key == Key.Escape) { _namePanel.IsVisible = false; e.Handled = true; }
        };
        _namePanel.Children.Add(_presetName);
        _namePanel.Children.Add(saveIt);
        _namePanel.Children.Add(cancelIt);
        var presetRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { _preset },
        };
        // Save and Delete are offered only when the host can store presets. SavePresetNamed and
        // AskDeletePreset check the same host members again.
        if (host.SavePreset is not null)
        {
            presetRow.Children.Add(_savePreset);
            presetRow.Children.Add(_deletePreset);
        }
        var presetHint = Hint("Choosing a preset replaces your own changes with it.");
        Field("Preset:", new StackPanel
        {
            Spacing = 8,
            Children =
            {
                presetRow,
                _namePanel,
                presetHint,
            },
        });
        
        ToolTip.SetTip(_filter, "Show only the commands whose name, section or key contains these words.");
        _filter.TextChanged += (_, _) => Fill();
        ToolTip.SetTip(_showFixed, "Also list the keys that can't be changed: macOS's standard ones (Open, Close, Settings, the Edit menu, Find, Minimize, full screen), Esc where it leaves something, the manual's and the path box's keys, typed timecode. They are shown so you can see what is taken.");
        _showFixed.IsCheckedChanged += (_, _) => Fill();
        var rows = new Border { Child = new ScrollViewer { Content = _list, MaxHeight = 320, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled } }.With(x => x.Classes.Add("formlist"));
        _messageBox.Child = new StackPanel { Spacing = 8, Children = { _message, _offers } };
        _messageBox.Classes.Add("formlist");
        _messageBox.Padding = new Thickness(12, 8);
        Field("Shortcuts:", new StackPanel { Spacing = 8, Children = { _filter, rows, _messageBox, _showFixed } });

        ToolTip.SetTip(_resetAll, "Put every key back to the preset's (or SelreRa's own).");
        _resetAll.Click += (_, _) =>
        {
            CancelRecording();
            Map.ResetAll();
            Changed($"Every key is back to {PresetName()}.");
        };
        var importIt = new Button { Content = "Import…" };
        ToolTip.SetTip(importIt, "Read keys from a key file exported from SelreRa. Each key is checked as if you had chosen it; any refused is listed.");
        importIt.Click += async (_, _) => await ImportAsync();
        var exportIt = new Button { Content = "Export…" };
        ToolTip.SetTip(exportIt, "Save your keys to a file, to keep or to use on another Mac.");
        exportIt.Click += async (_, _) => await ExportAsync();
        _where.Classes.Add("formhint");
        var where = Hint("Each reviewer has their own keys. Changing the reviewer loads theirs.");
        Field("Key file:", new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { _resetAll, importIt, exportIt },
                },
                _where,
                where,
            },
        });

        Content = grid;
        AttachedToVisualTree += (_, _) =>
        {
            _top = TopLevel.GetTopLevel(this);
            // The handler sits on the TopLevel in tunnel phase, so it sees a press before the
            // focused control or a menu does. The TopLevel exists only once the control is
            // attached, so it is looked up here rather than in the constructor.
            _top?.AddHandler(InputElement.KeyDownEvent, OnRecordKey, RoutingStrategies.Tunnel, handledEventsToo: true);
            // Losing the window's focus ends a recording, so a press meant for another window
            // isn't recorded.
            if (_top is Window w) w.Deactivated += OnWindowDeactivated;
            SuiteKeys.Changed += Refresh;
            Refresh();
            // A key file's refusals are shown on each attach, so they appear when the page is
            // opened.
            ShowLoadRefusals();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            // Cancelling before detaching restores the menu keys. A page closed mid-recording
            // would otherwise leave them suspended.
            CancelRecording();
            _top?.RemoveHandler(InputElement.KeyDownEvent, OnRecordKey);
            if (_top is Window w) w.Deactivated -= OnWindowDeactivated;
            SuiteKeys.Changed -= Refresh;
        };
    }

    /// <summary>The preset list, the shortcut list and the key file's location, as they are now.</summary>
    public void Refresh()
    {
        // While this flag is set, SelectionChanged, fired by clearing and refilling the items or
        // by setting SelectedItem, does not count as the reviewer choosing a preset. Without it,
        // refreshing would apply a preset.
        _settingPreset = true;
        // The preset list only when it differs from the combo's (a window stays open across a
        // save, and the reviewer's own presets change under it; comparing lists of (id, label)
        // leaves the selection alone exactly when there is nothing new to show).
        var offered = _host.Presets().Select(p => (p.Id, Label: p.Mine ? $"{p.Name} (saved)" : p.Name)).ToList();
        var showing = _preset.Items.OfType<ComboBoxItem>().Select(i => (Id: i.Tag as string ?? "", Label: i.Content as string ?? "")).ToList();
        // The items are rebuilt only when the (id, label) list differs. Clearing them every time
        // would drop the selection and briefly fire SelectionChanged.
        if (!offered.SequenceEqual(showing))
        {
            // The selection is dropped before the items are cleared, so the combo never keeps a
            // reference to an item that was removed.
            _preset.SelectedItem = null;
            _preset.Items.Clear();
            foreach (var (id, label) in offered)
                _preset.Items.Add(new ComboBoxItem { Content = label, Tag = id });
        }
        // An unsaved change shows as the preset's name with "(changed)" behind it: the
        // combo can't be left blank (desktop and touch each open without a selection and
        // show no placeholder).
        var pid = Map.Preset?.Id ?? "selrera";
        var changed = Map.HasChanges;
        var noun = Map.Preset?.Name ?? "SelreRa";
        _preset.PlaceholderText = changed ? $"{noun} (changed)" : noun;
        // When the keys have changes, nothing is selected, so the placeholder ("Name (changed)")
        // shows. Otherwise the item with the preset's id is selected. If no item has that id, the
        // selection is null and the placeholder shows the plain name.
        _preset.SelectedItem = changed ? null : _preset.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == pid);
        // With nothing selected, screen readers get the placeholder in the name, since the combo
        // shows no item text of its own.
        AutomationProperties.SetName(_preset, _preset.SelectedItem is null ? "Key preset: " + _preset.PlaceholderText : "Key preset");
        _settingPreset = false;
        _deletePreset.IsVisible = Map.Preset is { Mine: true };
        _where.Text = _host.SavedWhere();
        _resetAll.IsEnabled = changed;
        Fill();
    }

    private string PresetName() => Map.Preset?.Name ?? "SelreRa's own";

    private void Fill()
    {
        _list.Children.Clear();
        var shortcuts = _host.Rows(Map);
        var filter = _filter.Text;
        bool first = true;
        foreach (var section in _host.Sections)
        {
            // Fixed shortcuts, those with no command in the map, are listed only when the box is
            // checked. Sections left empty by the filter are skipped entirely.
            var rows = shortcuts.Where(s => s.Section == section && (_showFixed.IsChecked == true || Map.Command(s.Id) is not null) && Matches(s, filter)).ToList();
            if (rows.Count == 0) continue;
            _list.Children.Add(new TextBlock { Text = section.ToUpperInvariant(), Margin = new Thickness(0, first ? 4 : 16, 0, 4) }
                .With(t => t.Classes.Add("eyebrow")));
            foreach (var s in rows) _list.Children.Add(Row(s));
            first = false;
        }
        // first stays true only when no section had a row. The placeholder then tells an empty
        // list apart from a filter that matched nothing.
        if (first)
            _list.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(filter) ? "No shortcuts." : $"No shortcut matches “{filter.Trim()}”.", Foreground = Tok.Brush("Raldenix.TextDimBrush"), Margin = new Thickness(0, 8) });
    }

    /// <summary>Whether the shortcut's name, section or key text contains every word in the filter.</summary>
    private bool Matches(Shortcut s, string filter)
    {
        if (string.IsNullOrWhiteSpace(filter)) return true;
        var name = Map.Command(s.Id)?.Name ?? "";
        var text = (s.What + " " + name + " " + s.Section + " " + s.Keys).ToLowerInvariant();
        // Every word of the filter must appear, in any order. For example, "zoom in" matches "Zoom
        // In (View, ⌘+)" but "zoom out" does not. Repeated spaces give no empty words.
        return filter.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries).All(text.Contains);
    }

    /// <summary>One shortcut: its name, its current key or a prompt to press one, and for those that can change, a Change button.</summary>
    private Control Row(Shortcut s)
    {
        var cmd = Map.Command(s.Id);
        // The command's own name; a command not in the dispatch model falls back to its manual
        // wording.
        var labelText = cmd?.Name ?? s.What;
        var label = new TextBlock { Text = labelText, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, FontSize = Tok.Size("Raldenix.FontSizeBody") };
        if (cmd is null) label.Foreground = Tok.Brush("Raldenix.TextDimBrush");

        Control keys;
        if (cmd is not null && _recordingId == cmd.Id)
            keys = new TextBlock
            {
                Text = _firstStep is KeyGesture first ? $"{first.Caps} … a second key for a two-key shortcut, or wait" : "Press the new key (Esc to cancel)",
                Foreground = Tok.Brush("Raldenix.AccentBrush"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = Tok.Size("Raldenix.FontSizeSmall"),
            };
        else if (s.Keys == "~No key")
            keys = new TextBlock { Text = "No key", Foreground = Tok.Brush("Raldenix.TextDimBrush"), VerticalAlignment = VerticalAlignment.Center };
        else
            keys = ShortcutSheet.Keys(s);
        keys.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(keys, 1);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(actions, 2);
        if (cmd is not null)
        {
            var recording = _recordingId == cmd.Id;
            var change = new Button { Content = recording ? "Cancel" : "Change…" };
            AutomationProperties.SetName(change, (recording ? "Cancel changing " : "Change the key for ") + cmd.Name);
            ToolTip.SetTip(change, recording ? "Stop without changing the key." : "Record a new key for this: click, then press the key (or two keys in a row).");
            change.Click += (_, _) => { if (recording) CancelRecording(); else StartRecording(cmd.Id); };
            // Reset is shown only for a command changed from its preset or default, and is hidden
            // while that row is recording.
            var reset = new Button { Content = "Reset", IsVisible = Map.IsChanged(cmd.Id) && !recording };
            AutomationProperties.SetName(reset, $"Reset the key for {cmd.Name}");
            ToolTip.SetTip(reset, $"Put this key back to {(Map.Preset?.Bindings.ContainsKey(cmd.Id) == true ? $"the {Map.Preset!.Name} preset's." : "SelreRa's default.")}");
            reset.Click += (_, _) =>
            {
                CancelRecording();
                Map.ResetCommand(cmd.Id);
                Changed($"“{cmd.Name}” is back to {Keys(cmd.Id)}.");
            };
            actions.Children.Add(reset);
            actions.Children.Add(change);
        }
        else
        {
            var why = new TextBlock { Text = "Fixed", Foreground = Tok.Brush("Raldenix.TextDimBrush"), FontSize = Tok.Size("Raldenix.FontSizeSmall"), VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(why, "This key can't be changed (a macOS standard key, or one a text field or the manual needs); no other command can use it.");
            actions.Children.Add(why);
        }

        var grid = new Grid
        {
            ColumnDefinitions = new("*,176,Auto"),
            ColumnSpacing = 12,
            Margin = new Thickness(0, 4),
            Children = { label, keys, actions },
        };
        ToolTip.SetTip(grid, s.What);
        return grid;
    }

    private static string Keys(string id)
    {
        var t = DcpKeyMap.KeysText(Map, id);
        // A command with no key reads "no key" in messages instead of an empty string.
        return t.Length > 0 ? t : "no key";
    }

    private void StartRecording(string id)
    {
        // The menu keys are suspended only on the move from idle to recording. Switching to
        // another row while recording already has them suspended, so Suspend(true) is not called
        // twice for one matching Suspend(false).
        if (_recordingId is null) _host.SuspendMenuKeys?.Invoke(true);
        _recordingId = id;
        _firstStep = null;
        _chordTimer.Stop();
        HideMessage();
        Fill();
    }

    /// <summary>The window losing the front (a reply panel opened, the player stole focus) ends the recording without committing.</summary>
    private void OnWindowDeactivated(object? sender, EventArgs e) => CancelRecording();

    /// <summary>End any recording before the model changes under it (a preset chosen, Import), so a key pressed then is not taken: the command recorded for is no longer the one shown, and the press would land on the wrong one.</summary>
    public void StopRecording() => CancelRecording();

    private void CancelRecording()
    {
        // Returning early when idle keeps SuspendMenuKeys(false) paired with the one true from
        // StartRecording. Many paths call this without checking first (reset, preset, import,
        // deactivation, detach).
        if (_recordingId is null) return;
        _recordingId = null;
        _firstStep = null;
        _chordTimer.Stop();
        _host.SuspendMenuKeys?.Invoke(false);
        Fill();
    }

    /// <summary>The window-wide key watch: while recording, the first press is the candidate, a
    /// second press within the wait makes it a two-key shortcut; Esc cancels; every key is
    /// handled so none of them reaches the menu.</summary>
    private void OnRecordKey(object? sender, KeyEventArgs e)
    {
        var id = _recordingId;
        if (id is null || !IsVisible) return;
        switch (e.Key)
        {
            // Bare modifier presses are swallowed but never recorded, so Shift or Cmd on its own
            // neither commits nor starts the chord timer; the gesture is read once the real key
            // arrives, with the modifiers held.
            case Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin:
                // A modifier alone is waiting for the key, not an answer.
                e.Handled = true;
                return;
        }
        // Every key from here on is marked handled, because the handler watches the whole window
        // (Tunnel, handledEventsToo) and an unhandled press could also act on a menu item or
        // another control while a key is being recorded.
        e.Handled = true;
        // Only a bare Esc cancels. Esc with a modifier is recorded like any other gesture, so a
        // reviewer can still try to bind one.
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None) { CancelRecording(); return; }
        var gesture = SuiteKeys.From(e);
        // The second press ends the chord at once. The timer is stopped first, so its tick can't
        // commit the first step alone after this two-key commit.
        if (_firstStep is { } first) { _chordTimer.Stop(); Commit(id, new KeyChord(first, gesture)); return; }
        // The first press is held, not committed: the timer waits 1500 ms for a second key, then
        // commits the first key as a one-key shortcut.
        _firstStep = gesture;
        _chordTimer.Start();
        Fill();
    }

    private void Commit(string id, KeyChord chord)
    {
        // Recording state is cleared and the menu keys restored before TryBind, so the menus come
        // back whether the bind succeeds or is refused.
        _recordingId = null;
        _firstStep = null;
        _chordTimer.Stop();
        _host.SuspendMenuKeys?.Invoke(false);
        // The id came from a row built from a non-null Map.Command, and any map swap cancels
        // recording first, so the command is taken to exist here.
        var cmd = Map.Command(id)!;
        var result = Map.TryBind(id, chord, replace: true);
        if (result.Ok) Changed($"“{cmd.Name}” is now {chord.Caps}.");
        else
        {
            _host.Log?.Invoke($"[keys] refused {chord} for {id}: {result.Reason}");
            ShowRefusal(cmd, chord, result);
            Fill();
        }
    }

    /// <summary>The refusal and the shorter keys it would take instead.</summary>
    private void ShowRefusal(KeyCommand cmd, KeyChord chord, BindResult r)
    {
        _offers.Children.Clear();
        _message.Text = $"{chord.Caps} can't be used for “{cmd.Name}”. {r.Reason}";
        _message.Foreground = Tok.Brush("Raldenix.WarnBrush");
        // Suggestions may be null, which is the same as none.
        foreach (var sug in r.Suggestions ?? [])
        {
            var b = new Button { Content = $"Use {sug.Gesture.Caps}", Margin = new Thickness(0, 0, 8, 0) };
            AutomationProperties.SetName(b, $"Use {sug.Gesture.Caps} for {cmd.Name}");
            ToolTip.SetTip(b, $"Offered because it is {sug.Why}.");
            b.Click += (_, _) =>
            {
                // A suggestion is bound as a one-key chord. If it is refused too, the new refusal
                // replaces this one, with its own suggestions.
                var r2 = Map.TryBind(cmd.Id, new KeyChord(sug.Gesture), replace: true);
                if (r2.Ok) Changed($"“{cmd.Name}” is now {sug.Gesture.Caps}.");
                else ShowRefusal(cmd, new KeyChord(sug.Gesture), r2);
            };
            _offers.Children.Add(b);
        }
        // The offer row is hidden when there is nothing to offer, so the message box doesn't show
        // an empty line.
        _offers.IsVisible = _offers.Children.Count > 0;
        _messageBox.IsVisible = true;
    }

    private void ShowMessage(string text, bool problem = false)
    {
        _offers.Children.Clear();
        _offers.IsVisible = false;
        _message.Text = text;
        _message.Foreground = Tok.Brush(problem ? "Raldenix.WarnBrush" : "Raldenix.TextPrimaryBrush");
        _messageBox.IsVisible = true;
    }

    private void HideMessage()
    {
        _messageBox.IsVisible = false;
        _offers.Children.Clear();
    }

    /// <summary>A change applied now: the message, and a save if the app keeps one.</summary>
    private void Changed(string what)
    {
        // Saving comes before the notice, so listeners see the state that was saved. A save
        // failure doesn't undo the change: the map is already in use and only the message warns.
        var failure = _host.Save();
        SuiteKeys.NotifyChanged();
        _host.Log?.Invoke($"[keys] {what}");
        if (failure is null) ShowMessage(what);
        else ShowMessage($"{what} It is in use now, but could not be saved: {failure}", problem: true);
        // Refresh rebuilds the combo label, the Reset All state and the list from the new map.
        Refresh();
    }

    private void ShowLoadRefusals()
    {
        var refusals = _host.RefusedAtLoad?.Invoke() ?? [];
        if (refusals.Count == 0) return;
        ShowMessage("Some keys in your key file were not used: "
            + string.Join(" ", refusals.Select(x => Map.Command(x.CommandId) is { } c ? $"“{c.Name}”: {x.Reason}" : x.Reason)), problem: true);
    }

    /// <summary>
    /// Choose a preset: replace the keys with it and save them. The preset's id is the only
    /// authority; the displayed name is a label. Choosing one replaces what you have without
    /// asking.
    /// </summary>
    private void OnPresetChosen()
    {
        if (_preset.SelectedItem is not ComboBoxItem { Tag: string pid }) return;
        // The apply is posted rather than run inside SelectionChanged, so swapping the map and the
        // Refresh it triggers (which clears and selects items) happen after the combo has finished
        // its selection change.
        Dispatcher.UIThread.Post(() => ApplyChosenPreset(pid));
    }

    /// <summary>Replace the keys with the chosen preset and save them, telling how many of your
    /// own changes were replaced.</summary>
    private void ApplyChosenPreset(string pid)
    {
        CancelRecording(); // the recorded command is no longer the one shown, and the press would land on it.
        // Changes are counted on the old map before it is replaced, so the message can say how
        // many of the reviewer's own changes were lost.
        var unfinished = Map.Commands.Count(c => Map.IsChanged(c.Id));
        var map = _host.NewMap(); // the builder keeps the app's per-command defaults; nothing constructs a bare map.
        var preset = _host.Presets().FirstOrDefault(p => p.Id == pid);
        // The preset can vanish between the selection and this posted call (deleted from another
        // window, for instance). Refresh then puts the combo back to what the map really is.
        if (preset is null) { Refresh(); return; }
        map.ApplyPreset(preset);
        // The whole map is swapped rather than edited in place. Changed() then saves it and raises
        // SuiteKeys.Changed.
        SuiteKeys.Map = map;
        var notes = $"Keys set to {(pid == "selrera" ? "SelreRa's own" : $"the {preset.Name} preset")}."
            + (unfinished > 0 ? $" Your {unfinished} own change{(unfinished == 1 ? " was" : "s were")} replaced." : "");
        Changed(notes);
    }

    /// <summary>Save the current keys as a named preset (the suite's, kept on this Mac) and apply
    /// them, so the preset is what they are from now on.</summary>
    private void SavePresetNamed(string name)
    {
        if (_host.SavePreset is null) return;
        if (KeyMapStore.PresetNameProblem(name) is { } problem) { ShowMessage(problem, problem: true); return; }
        // A map with no differences would save a copy of the defaults, so it is refused with a
        // message.
        if (Map.DifferencesFromDefaults().Count == 0) { ShowMessage("Your keys are SelreRa's own, which is already the SelreRa preset. Change a key first.", problem: true); return; }
        try
        {
            // The name is trimmed here, after PresetNameProblem has checked the untrimmed text.
            var (saved, replaced) = _host.SavePreset(name.Trim());
            var map = _host.NewMap(); // the builder keeps the app's per-command defaults; nothing constructs a bare map.
            // The map is rebuilt from the saved preset, so Map.Preset becomes it and HasChanges
            // reads false: the combo then shows the new preset selected, not "(changed)".
            map.ApplyPreset(saved); // same keys, recorded as this preset.
            SuiteKeys.Map = map;
            _namePanel.IsVisible = false;
            Changed($"Saved as the preset “{saved.Name}”{(replaced ? ", replacing the one of that name" : "")}. Choose it from Preset to return to these keys.");
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or ArgumentException)
        {
            ShowMessage($"The preset could not be saved: {ex.Message}", problem: true);
        }
    }

    /// <summary>Delete the chosen preset (the keys stay), after asking; presets another reviewer saved stay there too.</summary>
    private void AskDeletePreset()
    {
        if (Map.Preset is not { Mine: true } preset || _host.DeletePreset is null) return;
        CancelRecording();
        ShowMessage($"Delete the preset “{preset.Name}”? Your keys stay as they are. Other reviewers using it keep its keys as their own.");
        var confirm = new Button { Content = "Delete" };
        ToolTip.SetTip(confirm, $"Delete the preset “{preset.Name}” from this Mac.");
        confirm.Click += (_, _) =>
        {
            try
            {
                var removed = _host.DeletePreset(preset.Id);
                // Only the map's link to the preset is dropped. If the map had moved to another
                // preset meanwhile, that link is left alone.
                if (Map.Preset?.Id == preset.Id) Map.ForgetPreset(); // the keys stay as they are
                Changed(removed ? $"The preset “{preset.Name}” is deleted. Your keys are unchanged." : $"The preset “{preset.Name}” was already gone. Your keys are unchanged.");
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                ShowMessage($"The preset could not be deleted: {ex.Message}", problem: true);
            }
        };
        var cancel = new Button { Content = "Keep" };
        ToolTip.SetTip(cancel, "Keep the preset.");
        cancel.Click += (_, _) => HideMessage();
        // AskDeletePreset runs ShowMessage first, which clears the offers, so Delete and Keep are
        // the only buttons shown. Any later message clears them again.
        _offers.Children.Add(confirm);
        _offers.Children.Add(cancel);
        _offers.IsVisible = true;
    }

    /// <summary>Choose a key file and read it in.</summary>
    private async Task ImportAsync()
    {
        CancelRecording();
        var provider = _top?.StorageProvider;
        if (provider is null) return;
        // The window's light-dismiss is held while the system picker is open, and released in
        // finally whether a file was chosen or not.
        var hold = _top is Window w ? LightDismiss.Hold(w) : null;
        try
        {
            var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import keys",
                AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType("SelreRa key file") { Patterns = ["*.json"] }],
            });
            // A cancelled picker, or a file with no local path, does nothing.
            if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path) return;
            try
            {
                // Loaded into a fresh map and swapped whole, like the defaults and a preset: a
                // half-read file never lands beside your current keys.
                var map = _host.NewMap(); // the builder keeps the app's per-command defaults; nothing constructs a bare map.
                // The file is read into a fresh map. If reading throws, SuiteKeys.Map is never set
                // and the current keys stay. Refused keys are reported but don't stop the rest
                // from loading.
                var refusals = map.ImportUser(File.ReadAllText(path), _host.Presets());
                SuiteKeys.Map = map;
                Changed($"Keys imported from {Path.GetFileName(path)}."
                    + (refusals.Count > 0 ? $" Not used: {string.Join(" ", refusals.Select(x => map.Command(x.Command) is { } c ? $"“{c.Name}”: {x.Reason}" : x.Reason))}" : ""));
            }
            catch (Exception ex) when (ex is System.IO.IOException or System.Text.Json.JsonException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
            {
                ShowMessage($"That file could not be read as a key file: {ex.Message}", problem: true);
            }
        }
        finally { hold?.Dispose(); }
    }

    /// <summary>Write your keys to a file the reviewer names.</summary>
    private async Task ExportAsync()
    {
        CancelRecording();
        var provider = _top?.StorageProvider;
        if (provider is null) return;
        var hold = _top is Window w ? LightDismiss.Hold(w) : null;
        try
        {
            var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export keys",
                SuggestedFileName = _host.ExportName(),
                DefaultExtension = "json",
                FileTypeChoices = [new FilePickerFileType("SelreRa key file") { Patterns = ["*.json"] }],
            });
            if (file?.TryGetLocalPath() is not { } path) return;
            try
            {
                // Through a companion and a rename, so an interrupted save leaves the old copy whole.
                var temp = path + ".tmp";
                // With no preset, an empty id is passed, and the export carries no preset.
                File.WriteAllText(temp, Map.ExportUser(Map.Preset?.Id ?? ""));
                File.Move(temp, path, overwrite: true);
                _host.Log?.Invoke($"[keys] exported to {path}");
                ShowMessage($"Keys exported to {Path.GetFileName(path)}.");
                // Offered as the message's own buttons, which a later change (Reset, an import)
                // clears; a window-scoped bar would linger across them, pointing at a file that
                // has since changed.
                var reveal = new Button { Content = "Reveal in Finder" };
                ToolTip.SetTip(reveal, "Show the exported key file in the Finder.");
                reveal.Click += (_, _) => SelreRa.Core.Common.RevealInStorage.Reveal(path);
                _offers.Children.Add(reveal);
                _offers.IsVisible = true;
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                ShowMessage($"The keys could not be exported: {ex.Message}", problem: true);
            }
        }
        finally { hold?.Dispose(); }
    }
}

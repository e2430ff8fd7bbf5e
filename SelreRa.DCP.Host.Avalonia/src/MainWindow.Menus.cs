using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.Threading;
using SelreRa.Avalonia.Common;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.Core.DCP;
using SelreRa.Core.Keys;
using CoreGesture = SelreRa.Core.Keys.KeyGesture;

namespace SelreRa.DCP.Host.Avalonia;

/// <summary>
/// The menus of the program's list (DcpShortcuts), the keys it fixes, the start card with the recent packages,
/// the package path box's keys and the manual's topic on a right-click.
/// </summary>
public partial class MainWindow
{
    /// <summary>The packages opened, newest first; a gone one stays, so the start card can mark it.</summary>
    private static readonly RecentPaths Recent = new("recent.packages", 10, _ => true);

    private readonly List<(MenuItem Item, string Id)> _menuItems = new();
    private Popup? _recentPopup;
    private ListBox? _recentList;
    private Visual? _topicAt;
    private TextBox? _lastText;
    private (int Start, int End) _lastSelection;

    static MainWindow() => InputElement.KeyDownEvent.AddClassHandler<Window>(OnOwnedWindowKey);

    private void WireMenus()
    {
        var menus = new Dictionary<string, MenuItem>
        {
            [DcpShortcuts.File] = FileMenu, [DcpShortcuts.Edit] = EditMenu, [DcpShortcuts.View] = ViewMenu,
            [DcpShortcuts.Validation] = ValidationMenu, [DcpShortcuts.Window] = WindowMenu, [DcpShortcuts.Help] = HelpMenu,
        };
        var fixedKeys = DcpKeyMap.New();
        int help = 0;
        foreach (var s in DcpShortcuts.All)
        {
            if (s.Id == "app.settings") { _menuItems.Add((SettingsMenuItem, s.Id)); continue; }
            if (!menus.TryGetValue(s.Section, out var menu) || s.MenuGesture == null && FixedGesture(fixedKeys, s) == null) continue;
            var item = new MenuItem { Header = MenuHeader(s.What) };
            ToolTip.SetTip(item, s.What);
            string id = s.Id;
            item.Click += (_, _) => { if (_vm is { } vm) RunCommand(vm, id); };
            // The Help menu's own items (Test Playback, Report a Problem) follow the list's.
            if (menu == HelpMenu) menu.Items.Insert(help++, item);
            else menu.Items.Add(item);
            _menuItems.Add((item, id));
        }
        if (help > 0) HelpMenu.Items.Insert(help, new Separator());
        foreach (var menu in menus.Values.Append(SettingsMenuItem.Parent as MenuItem))
            if (menu != null) menu.SubmenuOpened += (_, _) => ShowMenuKeys();
        ShowMenuKeys();

        AddHandler(ContextRequestedEvent, OnContextTopic);
        AddHandler(GotFocusEvent, (_, e) => { if (e.Source is TextBox box) _lastText = box; }, handledEventsToo: true);
        // A menu opened takes the focus, and a text field drops its selection then: Cut and Copy keep it.
        ((Menu)FileMenu.Parent!).AddHandler(PointerPressedEvent, (_, _) =>
        {
            if (_lastText is { IsFocused: true } box) _lastSelection = (box.SelectionStart, box.SelectionEnd);
        }, RoutingStrategies.Tunnel);
        SourceBox.AddHandler(KeyDownEvent, OnPathKey, RoutingStrategies.Tunnel);
        foreach (var (control, topic) in new (Control, string)[]
                 {
                     (this, "I.1"), (RunButton, "I.3"),
                     (TabMetadata, "II.1"), (PageMetadata, "II.1"), (TabDcnc, "II.2"), (PageDcnc, "II.2"),
                     (TabChecks, "II.3"), (PageChecks, "II.3"), (TabPreview, "II.4"), (PagePreview, "II.4"),
                     (TabResults, "II.5"), (PageResults, "II.5"), (TabPlaylist, "II.7"), (PagePlaylist, "II.7"),
                     (TabTools, "II.8"), (PageTools, "II.8"), (AgentMenu, "II.19"),
                 })
            Help.SetTopic(control, topic);

        StartCard.Title = ProductName;
        StartCard.Hint = "No package open. Type a DCP folder's path in the box above and press Return, "
            + "choose a package you opened before, or open one.";
        StartCard.OpenText = "Open DCP…";
        StartCard.OpenTip = "Choose a DCP folder (" + DcpShortcuts.Get("file.open").Keys + ")";
        StartCard.GoneText = "Not found: the folder has moved, or its drive is not connected.";
        StartCard.GoneTip = "not found";
        StartCard.OpenRequested += () => { if (_vm is { } vm) RunCommand(vm, "file.open"); };
        StartCard.RecentChosen += OpenPackage;
        FillRecent();
    }

    /// <summary>A menu item's words: the list's text up to its explanation.</summary>
    private static string MenuHeader(string what)
    {
        int cut = what.IndexOfAny(['(', ':']);
        return (cut > 0 ? what[..cut] : what).Trim();
    }

    /// <summary>The fixed gesture of the key map whose keys a row of the list names, e.g. ⌘ / for the manual.</summary>
    private static CoreGesture? FixedGesture(KeyMap map, Shortcut s) =>
        map.Fixed.Where(f => f.Gesture.Caps == s.Keys).Select(f => (CoreGesture?)f.Gesture).FirstOrDefault();

    /// <summary>Each item shows its key from the key map in force.</summary>
    private void ShowMenuKeys()
    {
        var map = SuiteKeys.Map;
        var rows = DcpKeyMap.Shortcuts(map).ToDictionary(s => s.Id);
        foreach (var (item, id) in _menuItems)
        {
            var row = rows[id];
            var g = row.MenuGesture is { } text && CoreGesture.TryParse(text, out var parsed) ? parsed : FixedGesture(map, row);
            item.InputGesture = g is { } key && Enum.TryParse<Key>(key.Key, out var k) ? new global::Avalonia.Input.KeyGesture(k, Modifiers(key.Mods)) : null;
        }
    }

    private static KeyModifiers Modifiers(KeyMods mods) =>
        (mods.HasFlag(KeyMods.Shift) ? KeyModifiers.Shift : 0) | (mods.HasFlag(KeyMods.Ctrl) ? KeyModifiers.Control : 0)
        | (mods.HasFlag(KeyMods.Alt) ? KeyModifiers.Alt : 0) | (mods.HasFlag(KeyMods.Meta) ? KeyModifiers.Meta : 0);

    /// <summary>The ids a fixed key of the map in force runs: the rows no command owns whose keys it is, in the list's order.</summary>
    private static IEnumerable<string> FixedIds(KeyEventArgs e)
    {
        var g = SuiteKeys.From(e);
        var map = SuiteKeys.Map;
        if (!map.Fixed.Any(f => f.Gesture == g)) return [];
        return DcpShortcuts.All.Where(s => s.Keys == g.Caps && map.Command(s.Id) == null).Select(s => s.Id);
    }

    /// <summary>A fixed key (a menu's ⌘O, ⌘W, ⌘C, the manual's ⌘/ …), in a text field too.</summary>
    private bool RunFixedKey(MainWindowViewModel vm, KeyEventArgs e)
    {
        foreach (var id in FixedIds(e))
            if (RunCommand(vm, id)) return e.Handled = true;
        return false;
    }

    /// <summary>A menu item's key (with ⌘ or ⌃) in a text field runs as its item does, and is not typed into the field.</summary>
    private void RunMenuKey(MainWindowViewModel vm, KeyEventArgs e)
    {
        if ((e.KeyModifiers & (KeyModifiers.Meta | KeyModifiers.Control)) != 0
            && SuiteKeys.Match(e, KeyContext.Global, -1) is { } id && _menuItems.Any(m => m.Id == id))
            e.Handled = RunCommand(vm, id);
    }

    /// <summary>In a window this one owns, its minimize and close keys act on that window.</summary>
    private static void OnOwnedWindowKey(Window window, KeyEventArgs e)
    {
        if (e.Handled || window.Owner is not MainWindow { _vm: { } vm } main) return;
        foreach (var id in FixedIds(e))
            if (id is "win.minimize" or "win.closeother" && main.RunCommand(vm, id)) { e.Handled = true; return; }
    }

    /// <summary>The window in front: an owned window that is active, else this one.</summary>
    private Window WindowInFront() => OwnedWindows.LastOrDefault(w => w.IsActive) ?? this;

    private bool CloseWindowInFront()
    {
        if ((OwnedWindows.LastOrDefault(w => w.IsActive) ?? OwnedWindows.LastOrDefault(w => w.IsVisible) ?? _monitor) is not Window window) return false;
        window.Close();
        return true;
    }

    /// <summary>Undo, Redo, Cut, Copy, Paste and Select All on the text field in use.</summary>
    private bool EditText(string id)
    {
        var focused = FocusManager?.GetFocusedElement() as TextBox;
        if ((focused ?? _lastText) is not { IsEffectivelyVisible: true } box) return false;
        if (focused == null) (box.SelectionStart, box.SelectionEnd) = _lastSelection;
        switch (id)
        {
            case "edit.undo": box.Undo(); break;
            case "edit.redo": box.Redo(); break;
            case "edit.cut": box.Cut(); break;
            case "edit.copy": box.Copy(); break;
            case "edit.paste": box.Paste(); break;
            default: box.SelectAll(); break;
        }
        box.Focus();
        return true;
    }

    /// <summary>Find: the manual's search while the manual is open, else the Checks tab's filter.</summary>
    private void Find(MainWindowViewModel vm)
    {
        if (_manual?.IsOpen == true)
        {
            _manual.Search();
            return;
        }
        vm.SelectTabCommand.Execute("Checks");
        Dispatcher.UIThread.Post(() =>
        {
            CheckFilterBox.Focus();
            CheckFilterBox.SelectAll();
        });
    }

    private void CloseManual()
    {
        if (_manual?.IsOpen == true) _manual.Toggle();
    }

    private void ToggleWindowFullScreen() =>
        WindowState = WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen;

    /// <summary>A right-click: the manual's topic for the control under it, unless the control has its own menu.</summary>
    private void OnContextTopic(object? sender, ContextRequestedEventArgs e)
    {
        if (e.Handled || _vm is not { } vm) return;
        _topicAt = e.Source as Visual;
        e.Handled = RunCommand(vm, "help.topic");
    }

    private bool OpenTopic()
    {
        var topic = Help.Resolve(_topicAt ?? FocusManager?.GetFocusedElement() as Visual);
        _topicAt = null;
        if (topic == null || _manual == null) return false;
        _manual.Open(topic);
        return true;
    }

    // ---------------------------------------------------------------
    // THE START CARD AND THE PACKAGE PATH BOX
    // ---------------------------------------------------------------

    private void OnMenusPropertyChanged(string? name)
    {
        if (_vm is not { } vm) return;
        if (name == nameof(MainWindowViewModel.HasMetadata) && vm.HasMetadata && !string.IsNullOrWhiteSpace(vm.SourcePath))
        {
            Recent.Add(vm.SourcePath);
            FillRecent();
        }
        if (name == nameof(MainWindowViewModel.ShowEmptyState) && vm.ShowEmptyState) FillRecent();
    }

    private void FillRecent() =>
        StartCard.SetRecent(Recent.Load().Select(p => new RecentPackage(p, Directory.Exists(p))).ToList());

    private void OnPathKey(object? sender, KeyEventArgs e)
    {
        if (_vm is not { } vm || e.KeyModifiers != KeyModifiers.None) return;
        if (e.Key == Key.Up && _recentPopup?.IsOpen == true)
        {
            _recentList!.SelectedIndex = Math.Max(0, _recentList.SelectedIndex - 1);
            e.Handled = true;
            return;
        }
        var id = e.Key switch { Key.Down => "path.recent", Key.Enter => "path.open", Key.Escape => "path.revert", _ => null };
        if (id != null) e.Handled = RunCommand(vm, id);
    }

    /// <summary>↓: the recent packages under the box, or the next of them while they show.</summary>
    private bool ShowRecentPaths()
    {
        if (_recentPopup?.IsOpen == true)
        {
            _recentList!.SelectedIndex = Math.Min(_recentList.ItemCount - 1, _recentList.SelectedIndex + 1);
            return true;
        }
        var paths = Recent.Load().Where(Directory.Exists).ToList();
        if (paths.Count == 0)
        {
            if (_vm != null) _vm.Status = "No recent packages: the ones opened here are listed.";
            return true;
        }
        if (_recentPopup == null)
        {
            // The keys stay in the box: neither the list nor its rows take the focus.
            _recentList = new ListBox { Focusable = false, MaxHeight = 260, MinWidth = 360 };
            _recentList.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {
                Setters = { new Setter(InputElement.FocusableProperty, false) },
            });
            _recentList.Tapped += (_, _) => { if (_vm is { } vm) RunCommand(vm, "path.open"); };
            _recentPopup = new Popup
            {
                PlacementTarget = SourceBox,
                Placement = PlacementMode.BottomEdgeAlignedLeft,
                IsLightDismissEnabled = true,
                Child = _recentList,
            };
            Grid.SetColumn(_recentPopup, 1);
            ((Panel)SourceBox.Parent!).Children.Add(_recentPopup);
        }
        _recentList!.ItemsSource = paths;
        _recentList.SelectedIndex = 0;
        _recentList.Width = SourceBox.Bounds.Width;
        _recentPopup.IsOpen = true;
        return true;
    }

    /// <summary>Return: the package chosen in the list, else the one typed.</summary>
    private bool OpenTypedPath()
    {
        var path = (_recentPopup?.IsOpen == true && _recentList!.SelectedItem is string chosen ? chosen : SourceBox.Text ?? "").Trim();
        if (_recentPopup != null) _recentPopup.IsOpen = false;
        if (path.Length == 0) return false;
        SourceBox.Text = path;
        OpenPackage(path);
        return true;
    }

    /// <summary>Esc: the list closes; else the box shows the open package's path again.</summary>
    private bool RevertPath()
    {
        if (_recentPopup?.IsOpen == true)
        {
            _recentPopup.IsOpen = false;
            return true;
        }
        SourceBox.Text = _vm?.SourcePath ?? "";
        SourceBox.CaretIndex = SourceBox.Text.Length;
        return true;
    }
}

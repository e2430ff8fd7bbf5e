using System;
using Avalonia.Controls;

namespace SelreRa.Avalonia.Common.Manual;

/// <summary>
/// The window-level manual: ONE <see cref="SplitView"/> per window whose pane holds the
/// <see cref="ManualDrawer"/>. The drawer pushes the workspace while the window can afford it beside a
/// minimum content width (<see cref="ContentMin"/>), and overlays it otherwise.
/// </summary>
public sealed class ManualDock
{
    private readonly Window _window;
    private readonly SplitView _split;
    private readonly ManualDrawer _drawer;
    private double _contentMin;
    private readonly string _prefKey;
    private double _wanted;

    /// <param name="prefKey">The preference key the drawer's width is stored under.</param>
    public ManualDock(Window window, SplitView split, ManualDrawer drawer, double contentMin,
        string prefKey = "ManualDrawerWidth")
    {
        _window = window;
        _split = split;
        _drawer = drawer;
        _contentMin = contentMin;
        _prefKey = prefKey;
        _drawer.CloseRequested += (_, _) => _split.IsPaneOpen = false;
        _drawer.ResizeRequested += OnResize;
        // A stored width outside 380..1100 is pulled into range before it is used.
        _wanted = Math.Clamp(UserPrefs.Get<double>(prefKey, 520), 380, 1100);
        _split.OpenPaneLength = ClampPane(_wanted);
        // open/close keeps the wanted width (the divider drag is the only thing that resizes it); the
        // push-vs-overlay decision re-reads availability every time either side changes.
        _split.PropertyChanged += (_, e) =>
        {
            if (e.Property == SplitView.IsPaneOpenProperty) UpdateLayout();
        };
        _window.SizeChanged += (_, _) =>
        {
            UpdateLayout();
        };
    }

    public bool IsOpen => _split.IsPaneOpen;

    /// <summary>The narrowest content width the drawer pushes next to; setting it re-decides push-vs-overlay.</summary>
    public double ContentMin
    {
        get => _contentMin;
        set
        {
            if (Math.Abs(value - _contentMin) < 0.5) return;
            _contentMin = value;
            UpdateLayout();
        }
    }

    /// <summary>Open at the named topic: summon, or — already open — scroll in place.</summary>
    public void Open(string topic)
    {
        _drawer.OpenTopic(topic);
        MakeRoom();
        _split.IsPaneOpen = true;
    }

    /// <summary>The toolstrip Manual button: closed opens at the index; open closes.</summary>
    public void Toggle()
    {
        if (!_split.IsPaneOpen)
        {
            _drawer.OpenTopic(null);
            MakeRoom();
        }
        _split.IsPaneOpen = !_split.IsPaneOpen;
    }

    /// <summary>Search: closed opens the drawer at the index; already open, the search box takes focus.</summary>
    public void Search()
    {
        if (_split.IsPaneOpen) { _drawer.FocusSearch(); return; }
        Toggle();
    }

    /// <summary>
    /// Widens a normal window so the drawer fits beside the minimum content. It never shrinks the window
    /// and never grows it past the screen's working area.
    /// </summary>
    private void MakeRoom()
    {
        try
        {
            // Only a normal window is resized; in a maximized or fullscreen window the layout
            // choice handles space.
            if (_window.WindowState != WindowState.Normal) return;              // maximized/fullscreen: the SplitView pushes what it has
            double wanted = _contentMin + _wanted;
            if (_window.Bounds.Width >= wanted) return;
            var s = _window.Screens?.ScreenFromWindow(_window);
            if (s is null) return;
            // The working area is divided by the screen scaling to bring it into the same units as
            // Bounds, which is clamped to at least 1.
            double target = Math.Min(wanted, s.WorkingArea.Width / Math.Max(1.0, s.Scaling));
            // The one-unit margin avoids resize churn from rounding differences.
            if (target > _window.Bounds.Width + 1) _window.Width = target;  // only ever GROW — never shrink what the operator made
        }
        catch { /* window is gone — nothing to place */ }
    }

    /// <summary>
    /// The push-vs-overlay choice: inline when the drawer leaves at least <see cref="ContentMin"/> of
    /// workspace, otherwise overlay, narrowed so a strip of the workspace stays visible.
    /// </summary>
    private void UpdateLayout()
    {
        try
        {
            double width = _window.Bounds.Width;
            // A closed pane, or a window under 100 wide (too small to measure meaningfully),
            // always uses Inline.
            if (!_split.IsPaneOpen || width < 100)
            {
                _split.DisplayMode = SplitViewDisplayMode.Inline;
                return;
            }
            double strip = ClampPane(_wanted);
            bool push = width - strip >= _contentMin;
            _split.DisplayMode = push ? SplitViewDisplayMode.Inline : SplitViewDisplayMode.Overlay;
            // When overlaying, the pane narrows to leave about 120 of the workspace visible, but
            // never below the 380 floor.
            if (!push) strip = Math.Min(strip, Math.Max(380, width - 120));
            if (Math.Abs(strip - _split.OpenPaneLength) > 0.5) _split.OpenPaneLength = strip;
        }
        catch { /* window gone */ }
    }

    private void OnResize(object? sender, double delta)
    {
        double w = ClampPane(_split.OpenPaneLength + delta);
        // A drag that the clamp absorbs changes nothing, so no width is stored.
        if (Math.Abs(w - _split.OpenPaneLength) < 0.5) return;  // dragged past a cap: nothing gets stashed
        _split.OpenPaneLength = w;
        // Only a divider drag updates the wanted width and its stored preference; layout narrowing
        // never does.
        _wanted = w;
        UserPrefs.Set(_prefKey, w);
    }

    private double ClampPane(double w)
    {
        // Ceiling: whatever the window leaves after the minimum content, never below the 380 floor.
        double ceiling = _window.Bounds.Width > 100 ? _window.Bounds.Width - _contentMin : 1100;
        if (ceiling < 380) ceiling = 380;
        return Math.Clamp(w, 380, ceiling);
    }
}

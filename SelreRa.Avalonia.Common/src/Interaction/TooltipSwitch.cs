using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace SelreRa.Avalonia.Common.Interaction;

/// <summary>
/// Global tooltip enable, kept in user prefs and applied per window through
/// ToolTip.ServiceEnabled. A press (or window activation) suppresses that window's
/// tooltips until the pointer moves a few pixels; any press or button click closes
/// every open tooltip.
/// </summary>
public static class TooltipSwitch
{
    public const string PrefKey = "ui.tooltips";

    /// <summary>
    /// Enabled defaults to true until Install reads the saved preference.
    /// </summary>
    private static bool _enabled = true, _installed;
    /// <summary>
    /// Tracks controls whose tooltip is open, so CloseAll can reach them without walking the visual
    /// tree.
    /// </summary>
    private static readonly HashSet<Control> Open = [];

    // Per window: point of the last press (NaN after activation); presence = suppressed
    // until the pointer moves MoveToRearm or more away from it.
    private static readonly Dictionary<Window, Point> Held = [];
    private const double MoveToRearm = 4;

    public static bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            UserPrefs.Set(PrefKey, value);
            // Turning tooltips off applies to every window. Turning them on applies only to active
            // windows, since inactive ones stay disabled until they are activated.
            if (Application.Current?.ApplicationLifetime is
                global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d)
                foreach (var w in d.Windows.Where(w => w.IsActive || !value))
                    Apply(w);
            Changed?.Invoke(value);
        }
    }

    /// <summary>Fires on every real toggle.</summary>
    public static event Action<bool>? Changed;

    public static void Install()
    {
        // Safe to call more than once; the class handlers are registered only the first time.
        if (_installed) return;
        _installed = true;

        _enabled = UserPrefs.Get(PrefKey, true); // absent → on

        Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) =>
        {
            CloseAll();
            Apply(w);
            // An inactive window never shows tooltips. Activation restores them through Hold and
            // the first move that reaches Release.
            w.Deactivated += (_, _) => { CloseAll(); ToolTip.SetServiceEnabled(w, false); };
            // Activation holds like a press; the NaN point lets the first move re-arm.
            w.Activated += (_, _) => { if (_enabled) Hold(w, new Point(double.NaN, double.NaN)); };
            // Removes the closed window from Held so the dictionary does not keep it alive.
            w.Closed += (_, _) => Held.Remove(w);
        }, RoutingStrategies.Direct);

        ToolTip.IsOpenProperty.Changed.AddClassHandler<Control>((c, e) =>
        {
            if (e.NewValue is true) Open.Add(c); else Open.Remove(c);
        });
        InputElement.PointerPressedEvent.AddClassHandler<Window>((w, e) =>
        {
            CloseAll(); // a click means "the app now, not that"
            if (_enabled) Hold(w, e.GetPosition(w));
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        InputElement.PointerMovedEvent.AddClassHandler<Window>((w, e) =>
        {
            // Only the active window re-arms, once the pointer has left the press point.
            if (!w.IsActive || !Held.TryGetValue(w, out var at)) return;
            var p = e.GetPosition(w);
            // Manhattan distance. With the NaN point set on activation, the first move re-arms.
            if (double.IsNaN(at.X) || Math.Abs(p.X - at.X) + Math.Abs(p.Y - at.Y) >= MoveToRearm) Release(w);
        }, RoutingStrategies.Tunnel, handledEventsToo: true);

        // Tooltips placed above or below a control are edge-aligned toward the
        // window's interior, so they don't run past the window edge.
        ToolTip.ToolTipOpeningEvent.AddClassHandler<Control>(static (c, _) => AlignToWindow(c),
            RoutingStrategies.Direct);

        // A button activation dismisses every open tooltip.
        Button.ClickEvent.AddClassHandler<Button>((_, _) => CloseAll(),
            RoutingStrategies.Bubble, handledEventsToo: true);
    }

    private static void Hold(Window w, Point at)
    {
        Held[w] = at;
        ToolTip.SetServiceEnabled(w, false);
    }

    private static void Release(Window w)
    {
        // Release only re-enables a window that is actually held, so a move cannot undo Apply or
        // the disable set on deactivation.
        if (!Held.Remove(w)) return;
        ToolTip.SetServiceEnabled(w, _enabled);
    }

    private static void AlignToWindow(Control c)
    {
        var placement = ToolTip.GetPlacement(c);
        bool above = placement is PlacementMode.Top or PlacementMode.TopEdgeAlignedLeft or
            PlacementMode.TopEdgeAlignedRight;
        bool below = placement is PlacementMode.Bottom or PlacementMode.BottomEdgeAlignedLeft or
            PlacementMode.BottomEdgeAlignedRight;
        if (!above && !below) return;
        var window = TopLevel.GetTopLevel(c);
        if (window == null || c.TranslatePoint(new Point(c.Bounds.Width / 2, 0), window) is not { } at) return;
        // A control whose centre lies in the right half of the window gets a right-aligned
        // tooltip, so the tip extends leftward, toward the interior.
        bool flip = at.X > window.Bounds.Width / 2;
        ToolTip.SetPlacement(c, above
            ? (flip ? PlacementMode.TopEdgeAlignedRight : PlacementMode.TopEdgeAlignedLeft)
            : (flip ? PlacementMode.BottomEdgeAlignedRight : PlacementMode.BottomEdgeAlignedLeft));
    }

    /// <summary>Close every open tooltip — a clicked control dismisses them.</summary>
    public static void CloseAll()
    {
        // The loop walks a copy because setting IsOpen to false raises the change handler, which
        // removes the control from Open.
        foreach (var c in Open.ToList()) ToolTip.SetIsOpen(c, false);
        Open.Clear();
    }

    private static void Apply(Window w)
    {
        // Clears any hold so the window's service state matches the switch straight away.
        Held.Remove(w);
        ToolTip.SetServiceEnabled(w, _enabled);
    }
}

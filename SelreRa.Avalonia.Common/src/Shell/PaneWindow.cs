using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace SelreRa.Avalonia.Common.Shell;

// ---------------------------------------------------------------- PaneFrame (title band + place)

/// <summary>
/// One pane, framed: a title band with its state and a button that moves it between the docked
/// list and its own window. Every pane on a page uses this one frame, and the panes know nothing
/// about their placement: all the band asks is where the pane should go, and the host decides.
/// </summary>
public sealed class PaneFrame : Border
{
    public string PaneId { get; }

    public Control Content_ { get; }

    readonly Button _place = new() { Content = "Dock" };
    readonly Button _close = new() { Content = "✕" };

    public event Action<PaneFrame>? PlaceRequested;
    public event Action<PaneFrame>? CloseRequested;

    /// <summary>
    /// Lets the host trigger the same request as the band's button, for instance from a floated
    /// window, without reaching into the frame.
    /// </summary>
    public void RequestPlace() => PlaceRequested?.Invoke(this);

    public void RequestClose() => CloseRequested?.Invoke(this);

    public PaneFrame(string id, string title, Control content, bool bare = false)
    {
        PaneId    = id;
        Content_  = content;

        // A bare frame has no _place button in its tree, so SetPlacementLabel on it changes a
        // button nobody sees.
        if (bare)
        {
            // A bare pane takes the whole slot: no title band, no frame of its own.
            Child = content;
            return;
        }

        Bind(BackgroundProperty,   this.GetResourceObservable("Raldenix.BgSecondaryBrush"));
        Bind(BorderBrushProperty,  this.GetResourceObservable("Raldenix.BorderBrush"));
        BorderThickness = new Thickness(1);
        CornerRadius    = Tok.Radius("Raldenix.RadiusSm");

        double g = Tok.Double("Raldenix.Space.Related");

        var ttl = new TextBlock
        {
            Text              = title,
            FontWeight        = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };

        ToolTip.SetTip(ttl, title + ".");   // a title can run past its pane; carry the whole of it on hover

        foreach (Button b in new[] { _place, _close })
            b.Classes.Add("subnav");

        _place.Click += (_, _) => PlaceRequested?.Invoke(this);

        _close.Click += (_, _) => CloseRequested?.Invoke(this);
        AutomationProperties.SetName(_close, "Close " + title);
        ToolTip.SetTip(_close, "Close " + title + ". Open it again from the toolbar.");

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing     = g / 2,
        };
        buttons.Children.Add(_place);
        buttons.Children.Add(_close);

        // The buttons are docked right ahead of the title, so they keep their size and the title
        // takes what is left.
        var head = new DockPanel { Margin = new Thickness(g, g / 2, g / 2, g / 2) };
        // Dock must be set before the title is added: DockPanel gives its last child the remaining
        // space, so the title fills what the buttons leave.
        DockPanel.SetDock(buttons, Dock.Right);
        head.Children.Add(buttons);
        head.Children.Add(ttl);

        // Content gets its own inset so it never runs into the pane's own frame.
        var body = new Border { Child = content, Margin = new Thickness(g, 0, g, g) };

        var grid = new DockPanel();
        // Head goes on top and body, added last, fills the rest of the frame.
        DockPanel.SetDock(head, Dock.Top);
        grid.Children.Add(head);
        grid.Children.Add(body);

        Child = grid;
        // The first label assumes the pane starts docked; the host must call SetPlacementLabel
        // again whenever it moves the pane.
        SetPlacementLabel(PanePlacement.Docked);
    }

    public void SetPlacementLabel(PanePlacement now)
    {
        // The button names the move it will make, not where the pane is: a docked pane offers
        // Float, a floated one offers Dock.
        bool inWindow = now == PanePlacement.Docked;   // currently docked, so clicking moves it out
        _place.Content  = inWindow ? "Float" : "Dock";
        ToolTip.SetTip(_place, inWindow
            ? "Move this pane out into its own window, which you can place anywhere, including another display."
            : "Put this pane back into the main window.");
    }
}

// ---------------------------------------------------------------- PaneDockArea

/// <summary>
/// The docked panes, stacked in resizable bands with splitters between them.
///
/// One grid, rows [frame, splitter, frame, ...], with each splitter sizing only the two bands
/// beside it. Empty until something is docked, so a page that floats everything is unchanged.
/// </summary>
public sealed class PaneDockArea : UserControl
{
    readonly Grid _grid = new();
    readonly List<PaneFrame> _frames = new();

    public string SplitKey { get; set; } = "dock";

    public PaneDockArea()
    {
        Content   = _grid;
        IsVisible = false;   // nothing docked -> nothing takes a column
    }

    public int Count => _frames.Count;

    public void Add(PaneFrame f)
    {
        // Adding the same frame twice is ignored, so a frame never takes two rows.
        if (_frames.Contains(f)) return;
        _frames.Add(f);
        Rebuild();
    }

    public void Remove(PaneFrame f)
    {
        if (_frames.Remove(f)) Rebuild();
    }

    /// <summary>
    /// Rebuilds the whole grid each time so row indices stay dense: frame i sits at row 2i and the
    /// splitter before it at row 2i-1, e.g. three frames use rows 0,2,4 with splitters at 1 and 3.
    /// </summary>
    void Rebuild()
    {
        _grid.Children.Clear();
        _grid.RowDefinitions.Clear();

        for (int i = 0; i < _frames.Count; i++)
        {
            if (i > 0)
            {
                _grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                var split = new PanelSplitter
                {
                    Vertical = false,   // splits HEIGHTS, which is the vertical direction
                    BeforeIndex = 2 * i - 2, AfterIndex = 2 * i,
                    Key = SplitKey + "." + i + "of" + _frames.Count,
                };
                Grid.SetRow(split, 2 * i - 1);
                _grid.Children.Add(split);
            }

            // MinHeight keeps a pane from shrinking until its band and the row underneath it
            // both collapse to a sliver.
            _grid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star) { MinHeight = 160 });
            // Clears any margin the frame carried from another placement so the bands meet the
            // splitters directly.
            _frames[i].Margin = new Thickness(0);
            Grid.SetRow(_frames[i], 2 * i);
            _grid.Children.Add(_frames[i]);
        }
        // Hidden when empty so an undocked page gives this area no space.
        IsVisible = _frames.Count > 0;
    }
}

// ---------------------------------------------------------------- PaneWindow

/// <summary>
/// A pane taken out of the docked stack into its own window, so it can go on another display or
/// under a report. Moving it back docks it again.
/// </summary>
public sealed class PaneWindow : Window
{
    public bool Programmatic { get; set; }
    Window? _keysTo;

    public PaneWindow(string title, Control frame, double width, double height)
    {
        Title = title;
        Width  = width;
        Height = height;
        MinWidth  = 320;
        MinHeight = 240;

        Padding = new Thickness(Tok.Double("Raldenix.Space.Related"));
        Content = frame;
        WindowSnap.Attach(this);

        // This window has no commands of its own, so it sends EVERY key to the window that has
        // them, not just Return and Escape; a key that is not forwarded silently does nothing.
        // Everything except Tab is forwarded, modifiers included, since that is what makes the
        // chords work.
        // Tunnel, not Bubble: a focused keyboard-capable control would otherwise claim the key
        // in its own bubble handler before it ever reaches the window.
        AddHandler(InputElement.KeyDownEvent, ForwardKey, RoutingStrategies.Tunnel, handledEventsToo: false);
        AddHandler(InputElement.KeyUpEvent,   ForwardKey, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    void ForwardKey(object? sender, KeyEventArgs e)
    {
        // Until ShowFor has set an owner there is nowhere to send keys, so they are left alone.
        if (e.Handled || _keysTo is not { } target) return;

        if (e.Key == Key.Tab) return;   // this window's own pump owns pane focus

        // A key from a text entry belongs in that entry. Forwarding it would re-send the SAME
        // physical key to the owner as an ordinary character.
        var focused = FocusManager?.GetFocusedElement();
        // An open drop-down also keeps its keys, so arrows and Return pick an item there instead
        // of driving the owner.
        if (e.Source is TextBox || focused is TextBox
            || focused is ComboBox { IsDropDownOpen: true })
            return;

        // A fresh event whose Source is the owner, so the owner's handlers see it as their own key
        // rather than one routed from this window.
        var forward = new KeyEventArgs
        {
            RoutedEvent   = e.RoutedEvent,
            Source        = target,
            Key           = e.Key,
            KeyModifiers  = e.KeyModifiers,
            PhysicalKey   = e.PhysicalKey,
            KeySymbol     = e.KeySymbol,
            KeyDeviceType = e.KeyDeviceType,
        };

        ((Interactive)target).RaiseEvent(forward);

        // Marked handled here only when the owner used it, so an unclaimed key still reaches this
        // window's own controls.
        if (forward.Handled) e.Handled = true;
    }

    public void ShowFor(Window owner)
    {
        // The window follows the owner's DataContext, so the floated pane keeps binding to the
        // same data as when it was docked.
        Bind(DataContextProperty, owner.GetObservable(DataContextProperty));
        _keysTo = owner;
        // Shown as owned by the main window, which also becomes the target for forwarded keys.
        Show(owner);
    }
}

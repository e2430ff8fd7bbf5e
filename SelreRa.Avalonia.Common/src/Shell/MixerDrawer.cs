using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// The audio mixer and its meters as a unit, with a switch for whether the meters are shown and
/// a button to break the whole thing off into a floating window (§7).
///
/// The mixer column and the meters column are built once and then moved between the docked view
/// and the floating window, so their state survives the move.
/// </summary>
public sealed class MixerDrawer : UserControl
{
    public MixerPanel Panel { get; } = new();
    public MixerMeters Meters { get; } = new();

    public event Action? FloatClicked;
    public event Action<bool>? MetersToggled;

    public bool AllowFloat
    {
        // Whether the float button is shown at all.
        get => _float.IsVisible;
        set => _float.IsVisible = value;
    }

    public bool MetersOn => _meters.IsChecked == true;

    private readonly ToggleButton _meters = new() { Content = "Meters" };
    private readonly Button _float = new() { Content = "Float" };
    /// <summary>
    /// Both columns size to their content while docked, so the drawer stays only as wide as the
    /// mixer plus the meters.
    /// </summary>
    private readonly Grid _body = new() { ColumnDefinitions = new ColumnDefinitions("Auto,Auto") };

    public MixerDrawer()
    {
        Meters.UseCard();
        Meters.Width = 282.0;
        // Hidden until the Meters switch is turned on, matching its unchecked start.
        Meters.IsVisible = false;

        double group = Tok.Double("Raldenix.Space.Related", 8);

        // Eyebrow identifying the drawer.
        var header = new TextBlock { Text = "AUDIO", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
        header.Classes.Add("eyebrow");
        ToolTip.SetTip(header, "The audio drawer: the mixer and its meters.");

        _meters.Classes.Add("mini");
        _float.Classes.Add("mini");
        ToolTip.SetTip(_meters, "Show or hide the audio meters beside the mixer: loudness against a standard, true peak, and the phase scope.");
        ToolTip.SetTip(_float, "Break the audio drawer off into a window of its own, which you can place anywhere, including another display.");

        // Visibility follows the switch's new state, and listeners learn of it afterwards.
        _meters.Click += (_, _) => { Meters.IsVisible = MetersOn; MetersToggled?.Invoke(MetersOn); };
        _float.Click += (_, _) => FloatClicked?.Invoke();
        // Float stays hidden unless the host sets AllowFloat.
        _float.IsVisible = false;

        var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        controls.Children.Add(_meters);
        controls.Children.Add(_float);

        // The header above the columns, the switches to its right (§7.7). Meters and Float are
        // controls for the drawer, not legends above either column.
        var topBar = new DockPanel { Margin = new Thickness(0, 0, 0, group) };
        DockPanel.SetDock(controls, Dock.Right);
        topBar.Children.Add(controls);
        topBar.Children.Add(header);

        Grid.SetColumn(Panel, 0);
        Grid.SetColumn(Meters, 1);
        Meters.Margin = new Thickness(4, 0, 0, 0);
        _body.Children.Add(Panel);
        _body.Children.Add(Meters);

        var outer = new DockPanel();
        DockPanel.SetDock(topBar, Dock.Top);
        outer.Children.Add(topBar);
        outer.Children.Add(_body);
        Content = outer;
    }

    /// <summary>
    /// Sets the switch and visibility without raising MetersToggled, so a host can restore the
    /// state without an echo.
    /// </summary>
    public void SetMetersOn(bool on) { _meters.IsChecked = on; Meters.IsVisible = on; }

    /// <summary>Lays the drawer out for a floating window or for its docked place.</summary>
    public void SetFloating(bool floating)
    {
        // On its own the meters column takes the rest of the window rather than the drawer
        // shrinking around a gap.
        _body.ColumnDefinitions = new ColumnDefinitions(floating ? "Auto,*" : "Auto,Auto");
        if (floating)
        {
            // ??= keeps the first docked alignment, so calling this twice while floating does not
            // record Stretch as the docked value.
            _dockedH ??= HorizontalAlignment;
            _dockedV ??= VerticalAlignment;
            // Fills the floating window; the docked alignment is kept to be handed back.
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;
        }
        else if (_dockedH is { } h && _dockedV is { } v)
        {
            HorizontalAlignment = h;
            VerticalAlignment = v;
            _dockedH = null;
            _dockedV = null;
        }
        // NaN clears the fixed width, so the meters can fill the star column when floating.
        Meters.Width = floating ? double.NaN : 282.0;
        // Stretched across the window it was given, held flush left when docked.
        Meters.HorizontalAlignment = floating ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
        SetFloatingLabel(floating);
    }

    private HorizontalAlignment? _dockedH;
    private VerticalAlignment? _dockedV;

    private void SetFloatingLabel(bool floating)
    {
        // The button reads as what pressing it will do (§7.7).
        _float.Content = floating ? "Dock" : "Float";
        ToolTip.SetTip(_float, floating
            ? "Put the audio drawer back beside the picture."
            : "Break the audio drawer off into a window of its own, which you can place anywhere, including another display.");
    }

    public void RaiseFloatClickedForDev() => FloatClicked?.Invoke();
}

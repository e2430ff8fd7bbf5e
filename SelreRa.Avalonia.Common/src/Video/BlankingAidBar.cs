using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace SelreRa.Avalonia.Common.Video;

/// <summary>
/// The aspect / blanking aid strip under the picker. Two chips, a Framing control, a readout and the selected
/// finding's name. The two toggle chips show or hide an edge set; the Framing control is a button itself, so the
/// host opens its menu anchored to it.
/// Plain Avalonia: no chart component, nothing fetched, nothing bundled.
/// </summary>
public sealed class BlankingAidBar : WrapPanel
{
    private readonly ToggleButton _ar;
    private readonly ToggleButton _fail;
    private readonly Button _framing;
    private readonly TextBlock _state;
    private readonly TextBlock _readout;
    private bool _showReference;
    private bool _showMeasured;
    private bool _measuredAvailable;
    private string _arText;

    public event EventHandler? ShowChanged;

    /// <summary>Raised instead of opening a flyout here. The sender is this bar and the argument is the Framing
    /// button, so the host anchors the menu itself and sets its target once.</summary>
    public event EventHandler<Control>? FramingRequested;

    public BlankingAidBar()
    {
        _ar      = Chip("Ref");
        _fail    = Chip("Measured");
        _framing = new Button { Content = "Framing ▾" };
        _framing.Classes.Add("mini");
        _readout = new TextBlock { FontFamily = new FontFamily("Menlo, Consolas, monospace"),
            VerticalAlignment = VerticalAlignment.Center, FontSize = Tok.Size("Raldenix.FontSizeSmall"), Opacity = 0.85 };
        _state = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = Tok.Size("Raldenix.FontSizeSmall"),
            FontWeight = FontWeight.SemiBold, IsVisible = false };
        // Both edge sets start shown; measured is still drawn unchecked until MeasuredAvailable is
        // set.
        _showReference = true;
        _showMeasured  = true;
        _arText = "none declared";

        Orientation = Orientation.Horizontal;
        ItemSpacing = 6;
        LineSpacing = 4;
        VerticalAlignment = VerticalAlignment.Center;

        ToolTip.SetTip(_ar, "Show or hide the EXPECTED edges drawn on the picture (the aspect-ratio target the Blanking check measures against). Hiding does not stop the measurement.");
        ToolTip.SetTip(_fail, "Show or hide the MEASURED edges for the blanking finding in view (where the engine found the picture to end): solid with a tick = fails, solid = warns, short dashes = within tolerance. Select a blanking finding to see one.");
        ToolTip.SetTip(_framing, "Set the expected framing: a ratio, the file's own shape, or the area read from the frame at the playhead.");
        ToolTip.SetTip(_readout, "Each edge, measured against expected, in pixels. Zero means no bar on that edge.");

        // The user toggle flips state and raises ShowChanged; the property setters below do not
        // raise it, so the host can set state without a feedback loop.
        _ar.Click   += (_, _) => { _showReference = !_showReference; Refresh(); ShowChanged?.Invoke(this, EventArgs.Empty); };
        _fail.Click += (_, _) =>
        {
            if (!_measuredAvailable) return;                       // nothing measured to show; do not let it toggle into a lie
            _showMeasured = !_showMeasured; Refresh(); ShowChanged?.Invoke(this, EventArgs.Empty);
        };
        // The bar opens no flyout; the host anchors its menu to the Framing button passed as the
        // argument.
        _framing.Click += (_, _) => FramingRequested?.Invoke(this, _framing);

        Children.Add(_ar);
        Children.Add(_fail);
        Children.Add(_framing);
        Children.Add(_readout);
        Children.Add(_state);
        Refresh();
    }

    private static ToggleButton Chip(string text)
    {
        var b = new ToggleButton { Content = text, VerticalAlignment = VerticalAlignment.Center,
                                   FontSize = Tok.Size("Raldenix.FontSizeSmall") };
        b.Classes.Add("chiptoggle");
        return b;
    }

    /// <summary>The selected blanking finding's name, shown so the overlay is read as that finding and not as a
    /// property of the whole file. Empty when nothing is selected.</summary>
    public string FindingState
    {
        get => _state.Text ?? "";
        set { _state.Text = value; _state.IsVisible = !string.IsNullOrEmpty(value); }
    }

    /// <summary>The finding's severity, so the name is coloured the way the Findings list colours it.</summary>
    public bool FindingFails
    {
        // Bound as a resource observable, so the colour follows a theme switch; each set replaces
        // the previous binding.
        set => _state.Bind(TextBlock.ForegroundProperty,
            _state.GetResourceObservable(value ? "Raldenix.ErrorBrush" : "Raldenix.WarnBrush"));
    }

    public bool ShowReference
    {
        get => _showReference;
        set { _showReference = value; Refresh(); }
    }

    public bool ShowMeasured
    {
        get => _showMeasured;
        set { _showMeasured = value; Refresh(); }
    }

    public string ArText
    {
        get => _arText;
        set { _arText = value; Refresh(); }
    }

    public bool MeasuredAvailable
    {
        get => _measuredAvailable;
        set { _measuredAvailable = value; Refresh(); }
    }

    public string Readout
    {
        get => _readout.Text ?? "";
        set { _readout.Text = value; _readout.IsVisible = !string.IsNullOrEmpty(value); }
    }

    private void Refresh()
    {
        // The chip label carries the target ratio, e.g. "AR: none declared" before one is set.
        _ar.Content = "AR: " + _arText;
        _ar.IsChecked = _showReference;
        // Shown checked only when there is something measured, while _showMeasured keeps the
        // user's choice for when a measurement arrives.
        _fail.IsChecked = _showMeasured && _measuredAvailable;
        _fail.IsEnabled = _measuredAvailable;
    }
}

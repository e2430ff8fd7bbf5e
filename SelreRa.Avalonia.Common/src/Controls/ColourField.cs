using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace SelreRa.Avalonia.Common.Controls;

/// <summary>
/// The app's way of entering a colour: a hex-code box next to a button that opens a picker,
/// so the code and the colour it stands for are seen and edited as one thing.
///
/// The rules live in <see cref="ColourFieldModel"/> (round trips, nothing lost),
/// <see cref="ColourSpectrum"/> (the pad) and <see cref="ColourMath"/> (the arithmetic).
/// </summary>
public sealed class ColourField : UserControl
{
    /// <summary>
    /// What a screen reader announces for the hex-code box by default, and its tooltip.
    /// </summary>
    public const string DefaultFieldName = "Color (hex)";
    public const string DefaultFieldTip = "The color as #RRGGBB. Type a value, or use the color button beside it. A value that is not #RRGGBB changes nothing, and the box goes back to the last valid value when you leave it.";

    public const string DefaultButtonName = "Choose color";
    public const string DefaultButtonTip = "Choose the color from a picker. It is applied as you choose.";

    public const string HueName = "Hue";
    public const string HueTip = "Drag to set the hue. Arrow keys move it by one degree; Shift moves it by ten.";

    public const string BeforeName = "Previous color";
    public const string BeforeTip = "The color before you opened the picker. Click to go back to it.";
    public const string AfterName = "New color";
    public const string AfterTip = "The color chosen now.";

    /// <summary>The tips on the two buttons.</summary>
    public const string CancelTip = "Close and put the previous color back (Esc).";
    public const string DoneTip = "Keep this color (Return).";

    private const int HuePixels = 360;
    // A hue ribbon is a strip, not anything with a height of its own: it is the width of the
    // spectrum and this tall.
    private const double HueStripHeight = 12;

    private readonly ColourFieldModel _model;
    private readonly TextBox _box;
    private readonly Button _button;
    private readonly ColourSpectrum _square;
    private readonly Slider _hue;
    private readonly Image _hueImage;
    private readonly Button _before;
    private readonly Border _after;
    private readonly Button _cancel;
    private readonly Button _done;
    private readonly Flyout _flyout;
    private bool _syncing;

    /// <summary>The colour changed, by typing, by picking, or by putting the previous one back.</summary>
    public event EventHandler? ColourChanged;

    /// <summary>
    /// The picker changed the colour, by picking on the pad or by dragging the hue.
    /// Raised after <see cref="ColourChanged"/>, and not for anything typed.
    /// </summary>
    public event EventHandler? Picked;
    /// <summary>The picker is open on the colour it was opened on.</summary>
    public event EventHandler? PickerOpened;
    /// <summary>
    /// The picker was put away with Cancel, or by Esc, which is the same: the previous
    /// colour is back.
    /// </summary>
    public event EventHandler? PickerCancelled;

    public ColourField()
    {
        // The field starts on the default Rgb, and the model's Before and Position start on it
        // too. A host sets Text afterwards to choose a different starting colour.
        _model = new ColourFieldModel(default);
        _box = new TextBox { Width = 90, VerticalAlignment = VerticalAlignment.Center };
        _button = new Button();
        _square = new ColourSpectrum();
        _hue = new Slider { Minimum = 0, Maximum = 360, SmallChange = 1, LargeChange = 10 };
        _hueImage = new Image { Stretch = Stretch.Fill, Height = HueStripHeight, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        _before = new Button();
        _after = new Border();
        _cancel = new Button { Content = "Cancel" };
        _done = new Button { Content = "Done" };

        // The code is a value to check by eye, digit against digit, so it takes the app's
        // monospace family rather than the window's.
        _box.Bind(TemplatedControl.FontFamilyProperty, this.GetResourceObservable("Raldenix.FontMono"));
        _button.Classes.Add("iconbtn");
        _button.Content = new PathIcon
        {
            Data = Tok.Icon("Raldenix.Icon.ColourWheel"),
            Width = Tok.Double("Raldenix.Icon.Size", 14),
            Height = Tok.Double("Raldenix.Icon.Size", 14),
        };
        FieldName = DefaultFieldName;
        FieldTip = DefaultFieldTip;
        ButtonName = DefaultButtonName;
        ButtonTip = DefaultButtonTip;
        Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = Tok.Double("Raldenix.Space.Hair", 4),
            Children = { _box, _button },
        };

        // The picker is built once, with the field. Every later open reuses the same controls and
        // handlers, so BuildPicker must never run a second time or its handlers would be attached
        // twice.
        _flyout = new Flyout { Content = BuildPicker(), Placement = PlacementMode.BottomEdgeAlignedLeft };
        _flyout.Opened += (_, _) =>
        {
            EnsureHueImage();
            // Land keyboard focus on the square the moment the picker opens, so its keys
            // work at once. Posted rather than set inline: the Flyout's own open-time focus
            // move is asynchronous, and a synchronous Focus() here was clobbered by it.
            Dispatcher.UIThread.Post(() => _square.Focus(NavigationMethod.Tab));
        };

        // Dismissed by clicking outside counts as Done, and never as a cancel. If the picker
        // was already put away by a cancel, this finds it closed.
        _flyout.Closed += (_, _) =>
        {
            // Focus goes back to the button afterwards.
            if (_model.IsPickerOpen) _model.Done();
            _button.Focus(NavigationMethod.Unspecified);
        };

        _box.Text = _model.Text;
        _box.TextChanged += (_, _) =>
        {
            // The model sets the code when the pad changes the colour; putting the same text
            // back in is not a change, and doing it anyway puts the caret at the end.
            if (!_syncing) _model.SetText(_box.Text);
        };
        // Leaving the box with an invalid or oddly spelled code puts back the canonical #RRGGBB
        // for the current colour. The colour itself never changes here.
        _box.LostFocus += (_, _) => _model.Commit();
        _box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                _model.Commit();
                e.Handled = true;
            }
        };
        _button.Click += (_, _) => OpenPicker();

        _model.TextChanged += () =>
        {
            // Going back to the before colour changes the code and the square, and the
            // writing on the screen must follow it.
            if (_box.Text != _model.Text)
            {
                // This flag makes the box's own TextChanged skip SetText. Without it, the text the
                // model just produced would be fed straight back into the model.
                _syncing = true;
                try { _box.Text = _model.Text; }
                finally { _syncing = false; }
            }
        };
        _model.ColourChanged += () =>
        {
            ShowColour();
            ColourChanged?.Invoke(this, EventArgs.Empty);
        };

        // Only while the picker is open: out of it there is no picker of ours to cancel,
        // and an Escape that did nothing would still eat the key from whatever had focus.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape && _model.IsPickerOpen)
            {
                CancelPicker();
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);

        ShowColour();
    }

    /// <summary>The hex-code text, as the user has it: #RRGGBB, or whatever they are typing that is not yet one.</summary>
    public string Text { get => _model.Text; set => _model.SetText(value); }
    /// <summary>The canonical #RRGGBB the colour resolves to, whether or not <see cref="Text"/> is committed.</summary>
    public string ColourText => _model.ColourText;
    /// <summary>The chosen colour.</summary>
    public Color Colour => Paint(_model.Colour);

    public bool IsPickerOpen => _model.IsPickerOpen;
    /// <summary>The width of the hex-code box.</summary>
    public double FieldWidth { get => _box.Width; set => _box.Width = value; }
    /// <summary>What a screen reader announces for the hex-code box.</summary>
    public string FieldName { get => AutomationProperties.GetName(_box) ?? ""; set => AutomationProperties.SetName(_box, value); }
    /// <summary>
    /// The tip on the hex-code box: what the code is, and where the colour button goes when
    /// there is one.
    /// </summary>
    public string FieldTip { get => ToolTip.GetTip(_box) as string ?? ""; set => ToolTip.SetTip(_box, value); }
    /// <summary>What a screen reader announces for the button that opens the picker.</summary>
    public string ButtonName { get => AutomationProperties.GetName(_button) ?? ""; set => AutomationProperties.SetName(_button, value); }
    /// <summary>The tip on the button that opens the picker.</summary>
    public string ButtonTip { get => ToolTip.GetTip(_button) as string ?? ""; set => ToolTip.SetTip(_button, value); }

    /// <summary>
    /// The picker itself, by automation: an open flyout is drawn in its own top-level
    /// window, which the automation tree does not reach from the window the field is in,
    /// so a host that publishes names by searching its own tree needs the content here.
    /// </summary>
    public Control? PickerContent => _flyout.Content as Control;

    /// <summary>Opens the picker on the current colour, and remembers it as the before one.</summary>
    public void OpenPicker()
    {
        // Opening twice would overwrite Before with a colour already changed in this session, so
        // Cancel would no longer return to the real starting colour.
        if (_model.IsPickerOpen) return;
        // Open has to run before ShowColour. It records Before and commits the text, so the picker
        // opens on the canonical colour.
        _model.Open();
        ShowColour();
        // The before swatch is painted once per open. Revert and Cancel go back to this colour
        // without repainting it.
        _before.Background = new SolidColorBrush(Paint(_model.Before));
        PickerOpened?.Invoke(this, EventArgs.Empty);
        _flyout.ShowAt(_button);
    }

    /// <summary>
    /// Closes the picker and puts the colour it opened on back, by its own buttons: Cancel,
    /// and Esc when the picker has it. Leaving it by clicking away, or by anything else, is
    /// not this.
    /// </summary>
    public void CancelPicker()
    {
        if (!_model.IsPickerOpen) return;
        // The model is cancelled before Hide. When the flyout's Closed handler then runs, it finds
        // the picker already closed and does not call Done on top of the cancel.
        _model.Cancel();
        PickerCancelled?.Invoke(this, EventArgs.Empty);
        _flyout.Hide();
    }

    /// <summary>Closes the picker, keeping whatever colour it ended on.</summary>
    public void ClosePicker()
    {
        if (!_model.IsPickerOpen) return;
        // As with Cancel, the model is closed before Hide, so the Closed handler does not call
        // Done a second time.
        _model.Done();
        _flyout.Hide();
    }

    private Control BuildPicker()
    {
        var space = Tok.Double("Raldenix.Space.Related", 8);
        var hair = Tok.Double("Raldenix.Space.Hair", 4);
        var swatch = Tok.Double("Raldenix.SwatchSize", 18);

        _square.Picked += p =>
        {
            _model.Pick(p);
            Picked?.Invoke(this, EventArgs.Empty);
        };

        _hue.Classes.Add("hue");
        AutomationProperties.SetName(_hue, HueName);
        ToolTip.SetTip(_hue, HueTip);
        _hue.ValueChanged += (_, _) =>
        {
            // ShowColour sets _hue.Value while _syncing is true. Without this check, every redraw
            // would count as a fresh pick and raise Picked.
            if (_syncing) return;
            // Only the hue comes from the slider; the cursor's saturation and value are kept as
            // they were.
            _model.Pick(_model.Position with { H = _hue.Value });
            // The square is set here directly because ColourChanged may not fire. At V = 0, for
            // example, every hue is #000000, so the colour stays the same while the hue still
            // moves.
            _square.Position = _model.Position;
            Picked?.Invoke(this, EventArgs.Empty);
        };

        // A slider takes its own direction keys; here Up and Right step the hue up and Left
        // and Down step it down, by one degree, or by ten with Shift.
        _hue.AddHandler(KeyDownEvent, (_, e) =>
        {
            var step = e.Key switch
            {
                Key.Left or Key.Down => -1,
                Key.Up or Key.Right => 1,
                _ => 0,
            };
            if (step == 0) return;
            // Setting Value here goes through the ValueChanged handler above, so a key step is a
            // pick just like a drag.
            _hue.Value = ColourMath.StepHue(_hue.Value, step, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
            e.Handled = true;
        }, RoutingStrategies.Tunnel);

        // The Panel stacks the image under the slider. The image is not hit-test visible, so drags
        // still reach the slider.
        var ribbon = new Panel { Children = { _hueImage, _hue } };

        _before.Classes.Add("swatch");
        AutomationProperties.SetName(_before, BeforeName);
        ToolTip.SetTip(_before, BeforeTip);
        // Revert leaves the picker open and Before as it was, so the user can keep picking after
        // going back.
        _before.Click += (_, _) => _model.Revert();

        _after.Width = _after.Height = swatch;
        _after.BorderThickness = new Thickness(1);
        _after.CornerRadius = Tok.Radius("Raldenix.RadiusXs");
        if (Tok.Brush("Raldenix.BorderBrush") is { } edge) _after.BorderBrush = edge;
        AutomationProperties.SetName(_after, AfterName);
        ToolTip.SetTip(_after, AfterTip);

        var swatches = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = hair,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                Caption("Previous"),
                _before,
                new Border { Width = space },
                Caption("New"),
                _after,
            },
        };

        ToolTip.SetTip(_cancel, CancelTip);
        ToolTip.SetTip(_done, DoneTip);
        _cancel.Click += (_, _) => CancelPicker();
        _done.Click += (_, _) => ClosePicker();

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = space,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { _cancel, _done },
        };

        var panel = new StackPanel
        {
            Spacing = space,
            Width = _square.Width,
            Children = { _square, ribbon, swatches, buttons },
        };

        // Esc and Return close the picker no matter which of its controls has focus.
        panel.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                // Esc is this picker's cancel, the same as the Cancel button: the colour goes
                // back to what it opened on.
                CancelPicker();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && e.Source is not Button)
            {
                // From anywhere but a button, which closes its own way: Enter says Done.
                ClosePicker();
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        return panel;
    }

    private static TextBlock Caption(string text)
    {
        var caption = new TextBlock
        {
            Text = text,
            FontSize = Tok.Size("Raldenix.FontSizeSmall"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (Tok.Brush("Raldenix.TextDimBrush") is { } dim) caption.Foreground = dim;
        return caption;
    }

    private void ShowColour()
    {
        _syncing = true;
        try
        {
            _square.Position = _model.Position;
            // This write runs while _syncing is set, so the hue handler ignores it and does not
            // report it as a pick.
            _hue.Value = _model.Position.H;
            _after.Background = new SolidColorBrush(Paint(_model.Colour));
        }
        finally { _syncing = false; }
    }

    private void EnsureHueImage()
    {
        // The strip is drawn once, on the first open, and kept after that. If drawing failed,
        // Source stays null and the next open tries again.
        if (_hueImage.Source != null) return;
        try
        {
            // The bitmap is one pixel high and 360 wide. The image's Stretch.Fill widens and
            // heightens it to fill the ribbon.
            var bitmap = new WriteableBitmap(new PixelSize(HuePixels, 1), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
            var row = new int[HuePixels];
            ColourMath.FillHueStrip(row, HuePixels);
            using (var frame = bitmap.Lock())
                System.Runtime.InteropServices.Marshal.Copy(row, 0, frame.Address, HuePixels);
            _hueImage.Source = bitmap;
        }
        catch (Exception)
        {
            // No device to draw into, in a test: the ribbon is still usable without its image.
        }
    }

    /// <summary>
    /// Rgb has no alpha, so every colour shown is fully opaque (alpha 255).
    /// </summary>
    private static Color Paint(Rgb c) => new(255, c.R, c.G, c.B);
}

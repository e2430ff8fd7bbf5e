using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.Globalization;
using System.Linq;
using SelreRa.Avalonia.Common.Controls;
using SelreRa.Core.Compare;
using SelreRa.Core.Imaging;
using System.Threading.Tasks;

namespace SelreRa.Avalonia.Common.Shell
{
    /// <summary>
    /// The overlay (<see cref="WipeComposer"/>).
    /// </summary>
    public sealed class WipePanel : UserControl
    {
        private readonly WipeView _view;
        private readonly DispatcherTimer _timer;
        private readonly ToggleButton[] _modeButtons;
        private readonly (string Name, WipeMode Mode, string Tip)[] _modes;
        private readonly Slider _gain;
        private readonly ToggleButton _swap;
        private readonly ToggleButton _guides;
        private WipeParams _p;
        private bool _busy;
        private Button? _placeBtn;
        private Button? _picker;
        private Grid? _rowGrid;

        /// <summary>The overlay: the picture, and under it a status row with the wipe modes, a gap, the swap,
        /// then the difference gain and the guides. It composes only while attached and shown.</summary>
        public WipePanel()
        {
            Tok.Use(this);
            _p = WipeParams.Default;
            // In the order of the menu's long names: the picker and the menu read them by position.
            _modes = new (string, WipeMode, string)[]
            {
                ("None", WipeMode.None, "No wipe: the first picture alone."),
                ("Horizontal", WipeMode.Horizontal, "A on the left, B on the right; drag across to move the rule."),
                ("Vertical", WipeMode.Vertical, "A above, B below; drag up and down to move the rule."),
                ("Diagonal", WipeMode.Diagonal, "A and B either side of a diagonal; drag to move it."),
                ("Mix", WipeMode.Mix, "A blended into B; drag across to set how much of B."),
                ("Difference", WipeMode.Difference, "What differs between A and B, boosted; drag across to set the gain."),
                ("Box", WipeMode.Box, "B in a box over A; drag to move the box."),
                ("Blinds", WipeMode.VenetianBlind, "A and B in bands; drag across to set how much of each band is B."),
                ("Checker", WipeMode.Checkerboard, "A and B in a checker board; drag across to set how many squares."),
            };
            _modeButtons = _modes.Select(m => Segment(m.Name, m.Tip, () => SetMode(m.Mode))).ToArray();
            _swap = Segment("Swap", "Put B first and A second.", () => Update(_p with { Swap = !_p.Swap }));
            _guides = Segment("Guides", "Show the rule or the box where the wipe splits.", () => _view.Guides = _guides.IsChecked == true);
            _guides.IsChecked = true;
            // The difference gain, over the range a drag on the picture gives it.
            _gain = new Slider { Minimum = 0.5, Maximum = 16, Value = _p.Gain, Width = 120, VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(_gain, "How much the difference is boosted.");
            _gain.ValueChanged += (_, e) => { if (e.NewValue != _p.Gain) Update(_p with { Gain = e.NewValue }); };
            var gainLabel = new TextBlock { Text = "Gain", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };

            // A drag or a double tap on the picture reports the wipe it wants; a right-click opens the wipe menu there.
            _view = new WipeView { Params = _p };
            _view.Dragged += Update;
            _view.ContextRequested2 += _ => ShowMenu();

            // UseViewerRowLayout reads this row by position: the modes and the gap give way to the picker, the swap
            // sits beside it, and the rest go to the transport row.
            var status = new WrapPanel { Margin = new Thickness(Tok.Double("Raldenix.Space.Related", 8), 4) };
            foreach (Control c in new Control[] { Track(_modeButtons), new Border { Width = 18 }, Track(new[] { _swap }),
                                                  gainLabel, _gain, Track(new[] { _guides }) })
                status.Children.Add(c);
            var root = new DockPanel();
            DockPanel.SetDock(status, Dock.Bottom);
            root.Children.Add(status);
            root.Children.Add(_view);
            Content = root;
            Sync();

            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _timer.Tick += (_, _) => Tick();
            AttachedToVisualTree += (_, _) => _timer.Start();
            DetachedFromVisualTree += (_, _) => _timer.Stop();
        }

        public Func<int, RaldenixImage?>? ImageProvider { get; set; }
        public Func<int, string>? LabelProvider { get; set; }
        public string[] SourceNames { get; set; } = { "", "" };

        /// <summary>The frame each viewer is showing, wherever its source came from.</summary>
        public Func<int, FrameStillInfo>? InfoProvider
        {
            get => _infoProvider;
            // Assigning a provider gives the save button a source, and clearing it to null leaves
            // the button with nothing to save.
            set { _infoProvider = value; if (_save != null) _save.Source = value == null ? null : new OverlayFrame(this); }
        }
        private Func<int, FrameStillInfo>? _infoProvider;
        private FrameSaveButton? _save;
        public FrameSaveButton SaveButton => _save!;
        public string FrameAppName { get => _frameApp; set { _frameApp = value; if (_save != null) _save.AppName = value; } }
        private string _frameApp = "";
        public event Action<string, string>? FrameSaved;


        public event Action<WipeParams>? ParamsChanged;

        public WipeParams Params
        {
            get => _p;
            // Clamps the gain to the slider's range so an out-of-range stored gain cannot push the
            // slider outside its limits.
            set { _p = value; _view.Params = _p; _gain.Value = Math.Clamp(_p.Gain, _gain.Minimum, _gain.Maximum); Sync(); }
        }

        public event Action? PlaceRequested;
        public event Action? CloseRequested;

        /// Labels the place button for where the overlay now is, and joins its rows to the
        /// viewers' while docked.
        public void SetPlacement(PanePlacement now)
        {
            ShareRows(now == PanePlacement.Docked);
            if (_placeBtn == null) return;
            _placeBtn.Content = now == PanePlacement.Docked ? "Float" : "Dock";
            ToolTip.SetTip(_placeBtn, now == PanePlacement.Docked
                ? "Move the overlay out into its own window, which you can place anywhere, including another display."
                : "Put the overlay back between the two viewers.");
        }

        /// Names for the grid's size groups, so each row keeps one height no matter what is
        /// showing in it. The picture row is not grouped: it takes what the others leave.
        private static readonly string?[] RowGroups = { "fp_vrow_header", null, "fp_vrow_scrub", "fp_vrow_transport" };

        /// Join this layout's rows to the viewers' size groups, so the overlay's header reads
        /// the same height as the two viewers' and the picture starts on the same line across
        /// the screen; part them again when it is not shared.
        private void ShareRows(bool share)
        {
            if (_rowGrid is not { } rows) return;
            // Groups only rows that have a name; the picture row's null group leaves it free to
            // take the leftover height.
            for (int r = 0; r < rows.RowDefinitions.Count && r < RowGroups.Length; r++)
                rows.RowDefinitions[r].SharedSizeGroup = share ? RowGroups[r] : null;
        }

        /// Replace the panel's layout with the docked viewer's arrangement, keeping the
        /// controls it already holds: a header with the title and the save, place and close
        /// buttons, the picture, a row with the wipe picker, and a row with the remaining
        /// controls.
        public void UseViewerRowLayout(string title)
        {
            // Does nothing unless the first layout is still in place, so a second call leaves the
            // viewer layout as it is.
            if (Content is not DockPanel root) return;
            var status = root.Children.OfType<WrapPanel>().FirstOrDefault();
            if (status == null) return;
            double related = Tok.Double("Raldenix.Space.Related", 8);
            // Keeps the status row's children before clearing it, so the existing controls move
            // into the new rows instead of being rebuilt.
            var seg = status.Children.ToList();
            status.Children.Clear();
            root.Children.Clear();
            // Content is cleared before the controls are placed in new parents, since a control
            // can only have one parent at a time.
            Content = null;
            //which wipe this overlay is, resting at the start of the row
            _picker = new Button { MinWidth = 112 };
            _picker.Classes.Add("subnav");
            ToolTip.SetTip(_picker, "Choose the wipe: none, horizontal, vertical, diagonal, mix, difference, box, blinds or checker. Right-clicking the picture opens the same list.");
            AutomationProperties.SetName(_picker, "Wipe mode");
            _picker.Click += (_, _) => ShowMenu(_picker);
            var toolbar = new WrapPanel { Margin = new Thickness(related, 4, related, 0) };
            toolbar.Children.Add(_picker);
            // The third status element goes beside the picker, and everything after it goes to the
            // transport row; this depends on the order in which the status row was built.
            toolbar.Children.Add(seg[2]);

            var transport = new WrapPanel { Margin = new Thickness(related, 4, related, 4) };
            foreach (var c in seg.Skip(3)) transport.Children.Add(c);
            // Runs once the picker exists, so its label shows the current mode.
            Sync();

            var heading = new TextBlock { Text = title, FontWeight = FontWeight.SemiBold };
            heading.VerticalAlignment = VerticalAlignment.Center;
            var subtitle = new TextBlock { Text = "A and B together",
                                           FontSize = Tok.Size("Raldenix.FontSizeSmall"), Foreground = Tok.Brush("Raldenix.TextMutedBrush") };
            subtitle.VerticalAlignment = VerticalAlignment.Center;
            var title1 = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            title1.VerticalAlignment = VerticalAlignment.Center;
            title1.Children.Add(heading);
            title1.Children.Add(subtitle);

            _placeBtn = new Button();
            _placeBtn.Classes.Add("subnav");
            var close = new Button { Content = "✕" };
            close.Classes.Add("subnav");
            ToolTip.SetTip(close, "Close the overlay. Open it again from the Panes toolbar.");
            AutomationProperties.SetName(close, "Close the overlay");
            _placeBtn.Click += (_, _) => PlaceRequested?.Invoke();
            close.Click += (_, _) => CloseRequested?.Invoke();

            //the overlay's own save button, beside the place and close buttons; it saves the
            //composed still once the owner has frames to read from
            _save = new FrameSaveButton { VerticalAlignment = VerticalAlignment.Center, AppName = _frameApp };
            _save.Saved += (p, t) => FrameSaved?.Invoke(p, t);
            if (_infoProvider != null) _save.Source = new OverlayFrame(this);
            var icons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = related / 2 };
            icons.VerticalAlignment = VerticalAlignment.Center;
            icons.Children.Add(_save);
            icons.Children.Add(_placeBtn);
            icons.Children.Add(close);

            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            header.Margin = new Thickness(related, 4);
            header.Children.Add(title1);
            Grid.SetColumn(icons, 1);
            header.Children.Add(icons);

            //the backing is `PictureBlack`, the fixed picture ground, not a theme surface,
            //so the picture sits on the same black as in the viewers
            var pic = new Border { Background = Tok.Brush("Raldenix.PictureBlackBrush"), Child = _view,
                                   MinHeight = 120 };
            //every row but the picture's joins a size group, so it can read the same height
            //as the viewers' rows
            var rows = new Grid();
            _rowGrid = rows;
            rows.RowDefinitions.Add(new RowDefinition(GridLength.Auto) { SharedSizeGroup = "fp_vrow_header" });
            rows.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
            rows.RowDefinitions.Add(new RowDefinition(GridLength.Auto) { SharedSizeGroup = "fp_vrow_scrub" });
            rows.RowDefinitions.Add(new RowDefinition(GridLength.Auto) { SharedSizeGroup = "fp_vrow_transport" });
            Grid.SetRow(header, 0);
            Grid.SetRow(pic, 1);
            Grid.SetRow(toolbar, 2);
            Grid.SetRow(transport, 3);
            foreach (Control c in new Control[] { header, pic, toolbar, transport })
                rows.Children.Add(c);
            var sheet = new Border { Child = rows, BorderThickness = new Thickness(1),
                                     CornerRadius = Tok.Radius("Raldenix.RadiusXs") };
            sheet.Bind(Border.BackgroundProperty, this.GetResourceObservable("Raldenix.BgSecondaryBrush"));
            sheet.Bind(Border.BorderBrushProperty, this.GetResourceObservable("Raldenix.BorderBrush"));
            Content = sheet;
            // Joins the size groups and labels the place button, since the new layout always
            // starts docked.
            SetPlacement(PanePlacement.Docked);
        }

        /// A button with the viewer's segmented-control styling, used for the wipe
        /// modes and the swap.
        private static ToggleButton Segment(string text, string tip, Action click)
        {
            var b = new ToggleButton { Content = text };
            b.Classes.Add("viewseg");
            ToolTip.SetTip(b, tip);
            b.Click += (_, _) => click();
            return b;
        }

        private static Border Track(ToggleButton[] buttons)
        {
            var segments = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var b in buttons) segments.Children.Add(b);
            var track = new Border { Child = segments, Margin = new Thickness(0, 0, Tok.Double("Raldenix.Space.Related", 8), 0) };
            track.Classes.Add("segtrack");
            return track;
        }

        /// <summary>
        /// Records the new mode by way of the full update path, so the view, buttons and listeners
        /// all see the change.
        /// </summary>
        private void SetMode(WipeMode m) => Update(_p with { Mode = m });

        private void Update(WipeParams p)
        {
            _p = p;
            _view.Params = p;
            Sync();
            ParamsChanged?.Invoke(p);
        }

        private void Sync()
        {
            for (int i = 0; i < _modeButtons.Length; i++)
                _modeButtons[i].IsChecked = _modes[i].Mode == _p.Mode;
            _swap.IsChecked = _p.Swap;
            if (_picker != null)
                _picker.Content = _modes.First(m => m.Mode == _p.Mode).Name + "  ▾";
            _gain.IsEnabled = true;
        }

        /// The wipe menu, with the current mode checked, opening where it was asked from:
        /// under the button, or at the picture for a right-click on the picture.
        private void ShowMenu(Control? at = null)
        {
            // Long names are matched to modes by position, so this list must stay in the same
            // order and be the same length as the mode list.
            string[] longNames = { "No Wipe", "Horizontal Wipe", "Vertical Wipe", "Diagonal Wipe",
                                   "Mix Wipe", "Difference", "Box", "Venetian Blind", "Checker Board" };
            var menu = new ContextMenu();
            for (int i = 0; i < _modes.Length; i++)
            {
                var mode = _modes[i].Mode;
                var item = new MenuItem
                {
                    Header = longNames[i],
                    ToggleType = MenuItemToggleType.CheckBox,
                    IsChecked = mode == _p.Mode,
                };
                item.Click += (_, _) => SetMode(mode);
                menu.Items.Add(item);
            }
            // With no anchor given, the menu opens at the picture, as for a right-click.
            menu.Open(at ?? _view);
        }

        /// Verification-only hook: sets the wipe mode and position from "mode:position".
        public void DevSet(string spec)
        {
            var parts = spec.Split(':');
            // Mode names are read without regard to case; an unreadable mode or position leaves
            // that part as it was.
            if (Enum.TryParse<WipeMode>(parts[0], true, out var mode))
                _p = _p with { Mode = mode };
            if (parts.Length > 1 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var pos))
                _p = _p with { X = pos, Y = pos };
            // Goes through the property setter, which updates the view and controls but does not
            // raise a change event.
            Params = _p;
        }

        private void Tick()
        {
            // Skips a tick while a compose is still running, so at most one background compose is
            // in flight and pictures never land out of order.
            if (_busy || !IsEffectivelyVisible || ImageProvider == null) return;
            var a = ImageProvider(0);
            var b = ImageProvider(1);
            bool useful = a is { IsEmpty: false } && b is { IsEmpty: false };
            // With swap on, the labels trade places, so the first label always names the picture
            // on the first side of the wipe.
            _view.LabelFirst = _p.Swap ? LabelProvider?.Invoke(1) ?? "" : LabelProvider?.Invoke(0) ?? "";
            _view.LabelSecond = _p.Swap ? LabelProvider?.Invoke(0) ?? "" : LabelProvider?.Invoke(1) ?? "";
            if (!useful)
            {
                // One loaded clip gets a prompt for the other; none loaded gets a prompt for both.
                _view.EmptyText = a is { IsEmpty: false } || b is { IsEmpty: false }
                    ? "Load the other clip and the overlay follows what both viewers show."
                    : "Load both clips and the overlay follows what the viewers show.";
                _view.SetPicture(null, 0, 0);
                return;
            }
            var (pw, ph) = _view.PixelSize;
            // Caps the composed width near 1600 pixels and scales height by the same factor: a
            // 3200x1800 view composes at 1600x900, while anything 1600 wide or narrower keeps its
            // size.
            double shrink = Math.Min(1.0, 1600.0 / pw);  //compose at most ~1600 px wide
            // Floors at 1 so a tiny or collapsed view never asks the compositor for a zero-sized
            // picture.
            pw = Math.Max(1, (int)(pw * shrink));
            ph = Math.Max(1, (int)(ph * shrink));
            // Copies the parameters before the background task, so a mode change made meanwhile
            // does not reach into a compose already underway.
            var p = _p;
            _busy = true;
            Task.Run(() =>
            {
                var px = WipeComposer.Compose(a, b, pw, ph, p);
                // The picture is set and the busy flag cleared back on the UI thread, in that
                // order, so the next tick sees the new picture before starting another compose.
                Dispatcher.UIThread.Post(() => { _view.SetPicture(px, pw, ph); _busy = false; });
            });
        }

        /// The overlay screened as one still: the two viewers' current pictures put through
        /// the same compositor the window draws, at the larger of the two pictures' sizes.
        /// Null while either pane has nothing to screen.
        private sealed class OverlayFrame : IFrameSource
        {
            private readonly WipePanel _w;
            public OverlayFrame(WipePanel w) => _w = w;

            /// <summary>
            /// Includes the current mode, so stills saved in different wipe modes are told apart.
            /// </summary>
            public string Kind => "overlay-" + _w._p.Mode.ToString();

            public RaldenixImage? FrameAsShown()
            {
                if (_w.ImageProvider is not { } ip) return null;
                if (ip(0) is not { IsEmpty: false } a || ip(1) is not { IsEmpty: false } b) return null;
                // Saves at the larger of the two pictures' sizes, so a 1920x1080 A against a
                // 3840x2160 B saves at 3840x2160.
                int w = Math.Max(a.Width, b.Width), h = Math.Max(a.Height, b.Height);
                // Composes on the caller's thread, unlike the tick, so the saved still matches the
                // current mode at the moment of saving.
                var px = WipeComposer.Compose(a, b, w, h, _w._p);
                return new RaldenixImage(w, h, px);
            }

            public FrameStillInfo Info()
            {
                static string Stem(string s) => System.IO.Path.GetFileNameWithoutExtension(s);
                var ip = _w._infoProvider?.Invoke(0);
                var bp = _w._infoProvider?.Invoke(1);
                // Falls back to the panel's source names when no frame info is supplied.
                string A = ip?.Source ?? _w.SourceNames[0], B = bp?.Source ?? _w.SourceNames[1];
                long fa = ip?.Frame ?? 0, fb = bp?.Frame ?? 0;
                // Frame rate, timecode and app come from A only; without A's info the rate
                // defaults to 24.
                double fps = ip?.Fps ?? 24;
                return new FrameStillInfo(A + "  vs  " + B, ip?.Timecode ?? "", fa, fps, ip?.App ?? "SelreRa",
                                          Stem(A) + "_vs_" + Stem(B), "A " + (ip?.Timecode ?? "-") + "  f " + fa
                                          + "    B " + (bp?.Timecode ?? "-") + "  f " + fb + "    " + _w._p.Mode);
            }
        }
    }
}

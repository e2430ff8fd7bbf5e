/*
 * Shows video full-screen on one target display in a borderless, topmost window that stacks the
 * video canvas, the subtitle overlay and, optionally, a control strip in one panel. On open it
 * sizes itself to the screen twice: once at once, and once more at Loaded priority. On macOS it
 * also either raises its level above the menu bar or switches the app to an auto-hidden menu bar,
 * restoring the saved options on close. Pointer movement restarts one shared idle timer that fades
 * the strip and hides the cursor. With FollowDisplay set, screen changes either re-match the
 * target or raise DisplayLost and close the window.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace SelreRa.Avalonia.Common.Video;

public sealed class ProducerMonitorWindow : Window
{
    public Screen Target { get; private set; }
    public VideoCanvasOutput Canvas { get; }
    public SubtitleOverlay Subtitles { get; } = new();

    /// <summary>
    /// These init-only flags are read inside handlers that the constructor wires up, so values set
    /// in an object initializer are already in place by the time Opened fires.
    /// </summary>
    public bool ExitOnDoubleClick { get; init; }

    public bool HideIdleCursor { get; init; }

    public bool RevealMenuBar { get; init; }

    public bool FollowDisplay { get; init; }

    /// <summary>
    /// Raised just before Close when FollowDisplay is on and no current screen matches Target under
    /// SameDisplay.
    /// </summary>
    public event EventHandler DisplayLost;

    /// <summary>
    /// KeyDown is forwarded only when it is not yet handled and is not Escape; KeyUp is always
    /// forwarded.
    /// </summary>
    public event EventHandler<KeyEventArgs> ForwardKeyDown;
    public event EventHandler<KeyEventArgs> ForwardKeyUp;

    public ProducerMonitorWindow(Screen target, string title = null)
    {
        Target = target ?? throw new ArgumentNullException(nameof(target));
        Canvas = new VideoCanvasOutput();

        Title = title ?? "SelreRa Producer Monitor";
        SystemDecorations = SystemDecorations.None;
        CanResize = false;
        ShowInTaskbar = false;
        Topmost = true;
        Background = Brushes.Black;
        Content = new Panel { Children = { Canvas, Subtitles } };

        Opened += (_, _) =>
        {
            CoverTarget();
            if (RevealMenuBar)
                AutoHideMenuBar(true);
            else
                RaiseAboveMenuBar();
            // The same sizing and menu-bar raise are queued again at Loaded priority, so they run
            // once more after the current Opened processing.
            Dispatcher.UIThread.Post(() =>
            {
                CoverTarget();
                if (!RevealMenuBar)
                    RaiseAboveMenuBar();
            }, DispatcherPriority.Loaded);
        };
        Closed += (_, _) => { if (RevealMenuBar) AutoHideMenuBar(false); };

        // The handler is attached only with FollowDisplay, but detaching on close is
        // unconditional; removing a handler that was never added has no effect.
        Opened += (_, _) => { if (FollowDisplay && Screens is { } s) s.Changed += OnDisplaysChanged; };
        Closed += (_, _) => { if (Screens is { } s) s.Changed -= OnDisplaysChanged; };

        // Tunnel routing delivers keys to the window before its child controls.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, (_, e) => ForwardKeyUp?.Invoke(this, e),
            RoutingStrategies.Tunnel);
        DoubleTapped += (_, e) =>
        {
            // Double-taps that land inside the strip are ignored, so rapid clicks on its controls
            // do not close the monitor.
            if (!ExitOnDoubleClick || IsInStrip(e.Source)) return;
            e.Handled = true;
            Close();
        };
        // handledEventsToo makes pointer moves over strip controls that mark the event handled
        // still wake the cursor and the strip.
        AddHandler(PointerMovedEvent, (_, _) => WakeCursor(),
            RoutingStrategies.Bubble, handledEventsToo: true);
        Opened += (_, _) => WakeCursor();
        Closed += (_, _) => { _cursorTimer?.Stop(); _cursorTimer = null; };
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Handled) return;
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
            return;
        }
        ForwardKeyDown?.Invoke(this, e);
    }

    /// <summary>
    /// Wraps the strip in a host whose opacity fades over 300 ms, then rebuilds the content panel
    /// with the host on top. A second call replaces the previous host.
    /// </summary>
    public void SetControlStrip(Control strip, double idleSeconds)
    {
        _stripIdleSeconds = idleSeconds;
        _stripHost = new Border
        {
            Child = strip,
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 1400,
            Margin = new Thickness(24, 0, 24, 24),
            Padding = new Thickness(16, 4),
            CornerRadius = Tok.Radius("Raldenix.RadiusSm"),
            Transitions = new Transitions
            {
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(300) },
            },
        };
        // A resource binding rather than a fixed brush, so the background follows resource
        // changes.
        _stripHost.Bind(Border.BackgroundProperty,
            this.GetResourceObservable("Raldenix.BgSecondaryBrush"));
        // OnIdle hides nothing while the pointer is over the strip and does not re-arm itself, so
        // leaving the strip must restart the countdown.
        _stripHost.PointerExited += (_, _) => WakeCursor();

        // The old panel is emptied first so that Canvas and Subtitles lose their parent before
        // being added to the new panel.
        if (Content is Panel p)
            p.Children.Clear();
        Content = null;
        Content = new Panel { Children = { Canvas, Subtitles, _stripHost } };
        ShowStrip(true);
    }

    /// <summary>
    /// Detaches and returns the strip control so the caller can reparent it, leaving the empty host
    /// in place; returns null when no strip is set.
    /// </summary>
    public Control ReleaseControlStrip()
    {
        var child = _stripHost?.Child;
        if (child == null)
            return null;
        _stripHost.Child = null;
        return child;
    }

    private bool IsInStrip(object source)
        => _stripHost != null && source is Visual v
           && (ReferenceEquals(v, _stripHost) || _stripHost.IsVisualAncestorOf(v));

    /// <summary>
    /// Hiding lowers opacity, which the transition animates, and turns off hit testing so an
    /// invisible strip cannot take clicks.
    /// </summary>
    private void ShowStrip(bool show)
    {
        if (_stripHost == null || _stripShown == show)
            return;
        _stripShown = show;
        _stripHost.Opacity = show ? 1 : 0;
        _stripHost.IsHitTestVisible = show;
    }

    private DispatcherTimer _cursorTimer;
    private Border _stripHost;
    private double _stripIdleSeconds = 3;
    /// <summary>
    /// Starts true to match a new host's default opacity of 1.
    /// </summary>
    private bool _stripShown = true;

    private void WakeCursor()
    {
        // Wake for either policy: hide the idle cursor or fade the strip.
        if (!HideIdleCursor && _stripHost == null) return;
        Cursor = Cursor.Default;
        ShowStrip(true);
        // With a strip and idleSeconds 5 the interval is 5 s; with idleSeconds 0 or no strip it is
        // 2 s.
        var idle = _stripHost != null && _stripIdleSeconds > 0 ? _stripIdleSeconds : 2;
        _cursorTimer ??= new DispatcherTimer(DispatcherPriority.Background);
        _cursorTimer.Interval = TimeSpan.FromSeconds(idle);
        // Removing before adding keeps exactly one OnIdle subscription, and Stop before Start
        // restarts the countdown from zero.
        _cursorTimer.Tick -= OnIdle;
        _cursorTimer.Tick += OnIdle;
        _cursorTimer.Stop();
        _cursorTimer.Start();
    }

    /// <summary>
    /// One-shot: the timer stops here and restarts only on the next wake. A non-positive idle
    /// setting keeps a strip visible while still letting the cursor hide.
    /// </summary>
    private void OnIdle(object sender, EventArgs e)
    {
        _cursorTimer?.Stop();
        if (_stripHost != null && _stripHost.IsPointerOver) return;
        if (_stripHost == null || _stripIdleSeconds > 0)
            ShowStrip(false);
        if (HideIdleCursor)
            Cursor = new Cursor(StandardCursorType.None);
    }

    /// <summary>
    /// Screen bounds are in physical pixels while Width and Height are in scaled units. For
    /// example, 3840×2160 at scaling 2 gives 1920×1080; a non-positive scaling is treated as 1.
    /// </summary>
    private void CoverTarget()
    {
        var bounds = Target.Bounds;
        var scaling = Target.Scaling <= 0 ? 1 : Target.Scaling;
        Position = bounds.Position;
        Width = bounds.Width / scaling;
        Height = bounds.Height / scaling;
    }

    private void OnDisplaysChanged(object sender, EventArgs e)
    {
        // Target is replaced by the matching Screen instance so that CoverTarget reads its current
        // bounds and scaling; the later Loaded pass is skipped once the window is hidden.
        Dispatcher.UIThread.Post(() =>
        {
            var screens = Screens;
            if (screens == null)
                return;
            Screen match = null;
            foreach (var s in screens.All)
                if (SameDisplay(s, Target)) { match = s; break; }
            if (match == null)
            {
                DisplayLost?.Invoke(this, EventArgs.Empty);
                Close();
                return;
            }
            Target = match;
            CoverTarget();
            if (!RevealMenuBar)
                RaiseAboveMenuBar();
            Dispatcher.UIThread.Post(() =>
            {
                if (IsVisible) CoverTarget();
            }, DispatcherPriority.Loaded);
        });
    }

    /// <summary>
    /// Compares platform handles with their descriptors when both are present, otherwise display
    /// names when either has one, otherwise only the primary flag. This means two unnamed,
    /// handle-less secondary screens count as the same display.
    /// </summary>
    public static bool SameDisplay(Screen a, Screen b)
    {
        var ah = a.TryGetPlatformHandle();
        var bh = b.TryGetPlatformHandle();
        if (ah != null && bh != null)
            return ah.Handle == bh.Handle && ah.HandleDescriptor == bh.HandleDescriptor;
        if (!string.IsNullOrEmpty(a.DisplayName) || !string.IsNullOrEmpty(b.DisplayName))
            return a.DisplayName == b.DisplayName;
        return a.IsPrimary == b.IsPrimary;
    }

    /// <summary>
    /// On macOS only, activates the shared NSApplication ignoring other apps; any interop exception
    /// is swallowed.
    /// </summary>
    public static void BringAppToFront()
    {
        if (!OperatingSystem.IsMacOS())
            return;
        try
        {
            var cls = objc_getClass("NSApplication");
            var app = objc_msgSend_ptr(cls, sel_registerName("sharedApplication"));
            if (app == IntPtr.Zero)
                return;
            objc_msgSend_bool(app, sel_registerName("activateIgnoringOtherApps:"), 1);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The platform handle may answer setLevel: itself, or may be an object whose window does. Each
    /// respondsToSelector: check returns without change when the answer is no.
    /// </summary>
    private void RaiseAboveMenuBar()
    {
        if (!OperatingSystem.IsMacOS())
            return;
        try
        {
            var h = TryGetPlatformHandle();
            var handle = h?.Handle ?? IntPtr.Zero;
            if (handle == IntPtr.Zero)
                return;

            var respondsSel = sel_registerName("respondsToSelector:");
            var setLevelSel = sel_registerName("setLevel:");
            IntPtr win;
            if (objc_msgSend_bool(handle, respondsSel, setLevelSel) != 0)
                win = handle;
            else
            {
                var windowSel = sel_registerName("window");
                if (objc_msgSend_bool(handle, respondsSel, windowSel) == 0)
                    return;
                win = objc_msgSend_ptr(handle, windowSel);
                if (win == IntPtr.Zero)
                    return;
                if (objc_msgSend_bool(win, respondsSel, setLevelSel) == 0)
                    return;
            }

            // NSShieldingWindowLevel() = CGShieldingWindowLevel().
            var shieldingLevel = CGShieldingWindowLevel();
            // The int level is widened to IntPtr to match the argument's native width.
            objc_msgSend_setLevel(win, setLevelSel, shieldingLevel);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Static, so it is shared by every window: ??= records only the options from before the first
    /// enable, and restoring clears it.
    /// </summary>
    private static nuint? _savedPresentation;

    [DllImport("/usr/lib/libobjc.dylib", CharSet = CharSet.Ansi)]
    private static extern IntPtr objc_getClass(string name);

    [DllImport("/usr/lib/libobjc.dylib", CharSet = CharSet.Ansi, EntryPoint = "sel_registerName")]
    private static extern IntPtr sel_registerName(string name);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr objc_msgSend_ptr(IntPtr receiver, IntPtr selector);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern byte objc_msgSend_bool(IntPtr receiver, IntPtr selector, IntPtr arg);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_setLevel(IntPtr receiver, IntPtr selector, IntPtr level);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGShieldingWindowLevel")]
    private static extern int CGShieldingWindowLevel();

    private const nuint PresentationHideDockAutoHideMenuBar = 6;

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nuint objc_msgSend_nuint(IntPtr receiver, IntPtr selector);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_setNuint(IntPtr receiver, IntPtr selector, nuint value);

    private static void AutoHideMenuBar(bool on)
    {
        if (!OperatingSystem.IsMacOS())
            return;
        try
        {
            var cls = objc_getClass("NSApplication");
            var app = objc_msgSend_ptr(cls, sel_registerName("sharedApplication"));
            if (app == IntPtr.Zero)
                return;
            if (on)
            {
                _savedPresentation ??= objc_msgSend_nuint(app, sel_registerName("presentationOptions"));
                // The constant replaces the whole option mask rather than adding to the current
                // options.
                objc_msgSend_setNuint(app, sel_registerName("setPresentationOptions:"), PresentationHideDockAutoHideMenuBar);
            }
            else if (_savedPresentation is { } saved)
            {
                objc_msgSend_setNuint(app, sel_registerName("setPresentationOptions:"), saved);
                _savedPresentation = null;
            }
        }
        catch
        {
        }
    }
}

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SelreRa.Core.Common;

namespace SelreRa.DCP.Host.Avalonia;

/// <summary>
/// The "keep the active item in view" behaviour, as a small attached-property behaviour
/// rather than per-window code.
///
/// Scrolls the nearest enclosing ScrollViewer just enough to bring the bound item into view —
/// and ONLY when it is not already fully visible, so re-selecting a row that is fully on screen
/// moves nothing.
/// </summary>
public sealed class RowScroll
{
    public static readonly AttachedProperty<bool> TrackActiveProperty =
        AvaloniaProperty.RegisterAttached<RowScroll, Control, bool>("TrackActive");

    /// <summary>
    /// Minimum time between two follow moves, so a held arrow key does not scroll on every step.
    /// Only the scroll trails; selection itself stays instant.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(250);

    /// <summary>The item to bring into view; the latest one wins.</summary>
    private static WeakReference<Control>? _want;
    private static DispatcherTimer? _timer;
    private static bool _posted;
    private static long _lastMove;

    private static ScrollViewer? _sv;
    private static double _to;
    private static double _x;
    private static double _v;
    private static TimeSpan? _lastFrame;

    private RowScroll()
    {
    }

    public static void SetTrackActive(Control c, bool v) => c.SetValue(TrackActiveProperty, v);
    public static bool GetTrackActive(Control c) => c.GetValue(TrackActiveProperty);

    static RowScroll()
    {
        TrackActiveProperty.Changed.AddClassHandler<Control>((control, e) =>
        {
            if (e.NewValue is not true) return;
            // Only the newest request is kept, weakly, so a row removed from the tree is not held
            // alive and is silently ignored.
            _want = new WeakReference<Control>(control);
            // Within the interval of the last move the follow is deferred by the timer; otherwise
            // one background post is queued, and _posted stops repeats from piling up.
            var wait = SelreRa.Avalonia.Common.Interaction.FollowThrottle.WaitBeforeMove(
                Environment.TickCount64, _lastMove, Interval);
            if (wait > TimeSpan.Zero) Arm(wait);
            else if (!_posted)
            {
                _posted = true;
                Dispatcher.UIThread.Post(() => { _posted = false; Follow(); }, DispatcherPriority.Background);
            }
        });
    }

    /// <summary>
    /// ONE timer, never one per move: while it is armed, later requests only replace the wanted
    /// item, which is the one followed when it fires.
    /// </summary>
    private static void Arm(TimeSpan due)
    {
        // An armed timer is left alone; the later request has already replaced _want, which is
        // what fires.
        if (_timer is { IsEnabled: true }) return;
        _timer ??= new DispatcherTimer(DispatcherPriority.Background);
        // Interval is at least 1 ms so a tiny or zero wait still gives the timer a positive
        // period.
        _timer.Interval = due < TimeSpan.FromMilliseconds(1) ? TimeSpan.FromMilliseconds(1) : due;
        _timer.Tick -= OnTick;
        _timer.Tick += OnTick;
        _timer.Start();
    }

    private static void OnTick(object? s, EventArgs e)
    {
        _timer?.Stop();
        Follow();
    }

    private static void Follow()
    {
        try
        {
            if (_want == null || !_want.TryGetTarget(out var c)) return;
            if (!c.IsEffectivelyVisible) return;

            var sv = c.FindAncestorOfType<ScrollViewer>();
            if (sv == null)                       // no scroller to drive → the framework's minimal scroll
            {
                c.BringIntoView();
                _lastMove = Environment.TickCount64;
                return;
            }
            // The item's top in scroller coordinates; no common visual root means nothing to do.
            if (c.TranslatePoint(default, sv) is not { } p) return;
            double top = p.Y, height = c.Bounds.Height, viewport = sv.Viewport.Height;
            if (viewport <= 0) return;
            // Already fully visible → do NOT scroll.
            if (top >= 0 && top + height <= viewport) return;

            double max = Math.Max(0, sv.Extent.Height - viewport);
            // The goal puts the item a third of the way down the viewport, clamped to the
            // scrollable range, e.g. offset 400, top 900, viewport 600 gives 1100.
            double goal = Math.Clamp(sv.Offset.Y + top - viewport / 3.0, 0, max);
            // Recorded before moving so the throttle counts from the moment a move was decided.
            _lastMove = Environment.TickCount64;

            if (SelreRa.Avalonia.Common.Interaction.MotionPreference.ReduceMotion)
            {
                sv.Offset = sv.Offset.WithY(goal);      // reduce motion: jump straight there
                return;
            }
            // Otherwise a spring glides the offset toward the goal, retargeted on every call.
            if (_sv != sv)
            {
                // A new scroller: the spring starts from its current offset, at rest.
                _x = sv.Offset.Y;
                _v = 0;
                _lastFrame = null;
            }
            _sv = sv;
            _to = goal;
            Frame(sv);
        }
        catch { /* scroll follow is cosmetic */ }
    }

    private static bool _framePending;

    private static void Frame(ScrollViewer sv)
    {
        // At most one frame callback is outstanding; retargeting between frames only changes _to.
        if (_framePending) return;
        // One spring step per rendered frame; nothing is requested when nothing moves.
        var top = TopLevel.GetTopLevel(sv);
        // Without a top level there are no frames to animate on, so the offset jumps straight to
        // the goal.
        if (top == null) { sv.Offset = sv.Offset.WithY(_to); return; }
        _framePending = true;
        top.RequestAnimationFrame(now =>
        {
            _framePending = false;
            if (_sv is not ScrollViewer cur) return;
            // The first step assumes one 60 Hz frame, since there is no earlier timestamp to
            // measure from.
            double dt = _lastFrame is { } last ? (now - last).TotalSeconds : 1.0 / 60.0;
            _lastFrame = now;
            var (x, v, arrived) = SelreRa.Avalonia.Common.Interaction.FollowSpring.Step(_x, _v, _to, dt);
            _x = x;
            _v = v;
            try { cur.Offset = cur.Offset.WithY(x); }
            catch { _sv = null; return; }   // surface gone: nothing waits for us
            // On arrival the state resets so the next glide starts with a fresh frame time.
            if (arrived) { _sv = null; _lastFrame = null; return; }
            Frame(cur);
        });
    }
}

using Avalonia;
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// Magnetic edges for the pane windows.
///
/// [Decision: what snaps to what]
///
/// The owner's frame and the other visible pane windows of the same owner are the candidates; a move pulls the whole window to the nearest edge on each
/// axis, a resize pulls only the edges that moved, and never under the window's minimum size.
/// [/Decision]
///
/// [Decision: why a whole drag is replayed from where it started]
///
/// A gesture is buffered from its first step: the window's raw position and size follow the user's own movement, and each snap is computed from that raw
/// geometry, so a snap already applied does not pull against the rest of the gesture.
/// [/Decision]
/// </summary>
public static class WindowSnap
{
    /// <summary>
    /// Distances are in the same units as FrameOf's rectangles: device position divided by scaling.
    /// </summary>
    public const double SnapDistance = 12;
    /// <summary>User steps closer together than this belong to one gesture.</summary>
    public static readonly TimeSpan GestureGap = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// The candidate edges for a move: the other rectangles' edges on each axis, kept only where the rectangles overlap the mover within the distance on
    /// the other axis.
    /// </summary>
    public readonly record struct Edges(IReadOnlyList<double> X, IReadOnlyList<double> Y);

    public static Edges TargetsFor(Rect me, IEnumerable<Rect> others, double dist = SnapDistance)
    {
        var x = new List<double>(); var y = new List<double>();
        foreach (var r in others)
        {
            // A window's left and right edges are candidates only where it overlaps the mover
            // vertically, give or take the distance. The same rule applies on the other axis, so a
            // far window does not pull.
            if (me.Top < r.Bottom + dist && me.Bottom > r.Top - dist) { x.Add(r.Left); x.Add(r.Right); }
            if (me.Left < r.Right + dist && me.Right > r.Left - dist) { y.Add(r.Top); y.Add(r.Bottom); }
        }
        return new Edges(x, y);
    }

    /// <summary>
    /// Changes under half a unit count as no change, which absorbs rounding to device pixels.
    /// </summary>
    private const double jog = 0.5;

    /// <summary>The nearest candidate to <paramref name="v"/> within the distance, or null when none is.</summary>
    public static double? Nearest(double v, IEnumerable<double> targets, double dist = SnapDistance)
    {
        // The epsilon lets a target exactly at the distance count. Using <= means that of two
        // equally near targets, the later one wins.
        double? best = null; var bd = dist + 1e-9;
        foreach (var t in targets) { var d = Math.Abs(t - v); if (d <= bd) { bd = d; best = t; } }
        return best;
    }

    /// <summary>A whole-window move: whichever edge is nearer a target pulls the window whole to it; at most one pull per axis.</summary>
    public static Rect SnapMove(Rect me, IEnumerable<Rect> others, double dist = SnapDistance)
    {
        static double Shift(double p, double q, IReadOnlyList<double> ts, double dist)
        {
            var a = Nearest(p, ts, dist); var b = Nearest(q, ts, dist);
            if (a is null && b is null) return 0;
            // When both edges are equally near, the left or top edge wins.
            if (b is null || (a is not null && Math.Abs(a.Value - p) <= Math.Abs(b.Value - q))) return a!.Value - p;
            return b.Value - q;
        }
        var e = TargetsFor(me, others, dist);
        var dx = Shift(me.Left, me.Right, e.X, dist);
        var dy = Shift(me.Top, me.Bottom, e.Y, dist);
        return new Rect(me.X + dx, me.Y + dy, me.Width, me.Height);
    }

    /// <summary>
    /// A resize: each edge that moved from <paramref name="before"/> and came nearer a target than <paramref name="dist"/> is set flush to it, an edge
    /// that did not move never is, and a pull that would take the size under the given floor is skipped.
    /// </summary>
    public static Rect SnapResize(Rect before, Rect now, IEnumerable<Rect> others, double minW = 0, double minH = 0, double dist = SnapDistance)
    {
        var e = TargetsFor(now, others, dist);
        var left = now.Left; var right = now.Right; var top = now.Top; var bottom = now.Bottom;
        if (Math.Abs(now.Left - before.Left) > jog) { var t = Nearest(left, e.X, dist); if (t is not null && (right - t.Value) >= minW) left = t.Value; }
        // The floor is checked against left after any snap it took, so the two edge snaps cannot
        // together shrink the window under minW.
        if (Math.Abs(now.Right - before.Right) > jog) { var t = Nearest(right, e.X, dist); if (t is not null && (t.Value - left) >= minW) right = t.Value; }
        if (Math.Abs(now.Top - before.Top) > jog) { var t = Nearest(top, e.Y, dist); if (t is not null && (bottom - t.Value) >= minH) top = t.Value; }
        if (Math.Abs(now.Bottom - before.Bottom) > jog) { var t = Nearest(bottom, e.Y, dist); if (t is not null && (t.Value - top) >= minH) bottom = t.Value; }
        return new Rect(left, top, right - left, bottom - top);
    }

    /// <summary>Wires a window's own moves and resizes into the snap; the snap's own moves are ignored while it applies them.</summary>
    public static void Attach(PaneWindow w)
    {
        var applying = false;
        Rect raw = default, applied = default; var lastStep = DateTime.MinValue;

        Rect? FrameOf(Window x)
        {
            var sz = x.FrameSize; if (sz is not { Width: > 0 }) return null;
            // A non-positive scaling is treated as 1. Only the position is converted; the frame
            // size is used as given.
            var s = x.DesktopScaling <= 0 ? 1 : x.DesktopScaling;
            return new Rect(x.Position.X / s, x.Position.Y / s, sz.Value.Width, sz.Value.Height);
        }
        IEnumerable<Rect> Others()
        {
            if (w.Owner is not Window owner) yield break;
            // The owner's frame. An owner that has not been measured yet returns null and is simply not a candidate.
            if (FrameOf(owner) is { } f) yield return f;
            foreach (var sib in owner.OwnedWindows.OfType<PaneWindow>())
                if (!ReferenceEquals(sib, w) && sib.IsVisible && FrameOf(sib) is { } sf) yield return sf;
        }

        void Step(bool user)
        {
            if (applying) return;
            if (FrameOf(w) is not { } me) return;
            var now = DateTime.UtcNow;
            // A programmatic move or resize after a pause resets the buffer to where the window now is, so the next user gesture starts from there.
            var fresh = applied.Width <= 0 || (now - lastStep) > GestureGap;
            // Programmatic steps never touch lastStep, so they neither extend nor start a gesture.
            if (!user) { if ((now - lastStep) > GestureGap) { raw = me; applied = me; } return; }
            lastStep = now;
            // raw follows only the user's own deltas since the last applied rect. For example, raw
            // x 100 snapped to 110, then a drag to 113, gives raw 103, so the earlier snap is not
            // compounded.
            if (fresh) { raw = me; applied = me; }
            else raw = new Rect(raw.X + (me.X - applied.X), raw.Y + (me.Y - applied.Y),
                Math.Max(1, raw.Width + (me.Width - applied.Width)), Math.Max(1, raw.Height + (me.Height - applied.Height)));
            // The height floor is the client minimum plus the title bar, so it is measured in the frame's terms like the rest.
            Rect target;
            // A size change against what was last applied makes this step a resize; otherwise it
            // is a move.
            if (Math.Abs(me.Width - applied.Width) > jog || Math.Abs(me.Height - applied.Height) > jog)
            {
                var titlebar = (w.FrameSize?.Height ?? me.Height) - w.ClientSize.Height;
                // before is raw as it stood before this step, so only edges moved in this step can
                // snap.
                target = SnapResize(new Rect(raw.X - (me.X - applied.X), raw.Y - (me.Y - applied.Y),
                        raw.Width - (me.Width - applied.Width), raw.Height - (me.Height - applied.Height)),
                    raw, Others(), w.MinWidth, w.MinHeight + titlebar, SnapDistance);
            }
            else target = SnapMove(new Rect(raw.X, raw.Y, me.Width, me.Height), Others(), SnapDistance);
            // A move keeps the window's real size and snaps from the raw position.
            Apply(target, me);
        }

        void Apply(Rect to, Rect me)
        {
            // Recorded even when nothing is applied, so the next step's delta is measured from
            // here.
            applied = to;
            if (Math.Abs(to.X - me.X) < jog && Math.Abs(to.Y - me.Y) < jog && Math.Abs(to.Width - me.Width) < jog && Math.Abs(to.Height - me.Height) < jog) return;
            // Makes Step ignore any events raised by the sets below.
            applying = true;
            try
            {
                // Height sets the client size, so the title bar comes off the frame's height.
                var titlebar = (w.FrameSize?.Height ?? me.Height) - w.ClientSize.Height;
                // Position is in device pixels.
                var s = w.DesktopScaling <= 0 ? 1 : w.DesktopScaling;
                if (Math.Abs(to.Width - me.Width) >= jog) w.Width = to.Width;
                if (Math.Abs(to.Height - me.Height) >= jog) w.Height = Math.Max(0, to.Height - titlebar);
                w.Position = new PixelPoint((int)Math.Round(to.X * s), (int)Math.Round(to.Y * s));
            }
            finally { applying = false; }
        }

        w.PositionChanged += (_, _) => Step(true);
        // Only resizes the platform reports as the user's count as gesture steps.
        w.Resized += (_, e) => Step(e.Reason == WindowResizeReason.User);
    }
}

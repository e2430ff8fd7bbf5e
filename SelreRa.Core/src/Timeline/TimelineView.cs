using System;

namespace SelreRa.Core.Timeline;

/// <summary>Pure maths for the waveform strip's zoom window. No UI.</summary>
public static class TimelineView
{
  /// <summary>The page turn's lead on the leading edge, and the keep-in-view's wanted margin: a tenth of the span.</summary>
  public const double PageLead = 0.1;

  /// <summary>The [start, start+span) the strip currently shows, in seconds. span == Duration at zoom 1.</summary>
  public static (double Start, double Span) Window(double duration, double zoom, double scroll)
  {
    // A zoom below 1 is treated as 1, so the span never exceeds the duration.
    double span = duration / Math.Max(1.0, zoom);
    // Scroll is a 0 to 1 fraction of the slack: duration 100, zoom 4 gives span 25, and scroll 0.5
    // gives start 37.5.
    double start = Math.Clamp(scroll, 0, 1) * Math.Max(0, duration - span);
    return (start, span);
  }

  public static PlayheadSide Side(double duration, double zoom, double scroll, double playhead)
  {
    // With no playhead or no duration, the playhead counts as in view, so nothing tries to scroll.
    if (double.IsNaN(playhead) || duration <= 0) return PlayheadSide.InView;
    var (start, span) = Window(duration, zoom, scroll);
    if (playhead < start) return PlayheadSide.Before;
    if (playhead > start + span) return PlayheadSide.After;
    return PlayheadSide.InView;
  }

  /// <summary>How far off-screen the playhead is, in seconds.</summary>
  public static double DistanceOffScreen(double duration, double zoom, double scroll, double playhead)
  {
    var (start, span) = Window(duration, zoom, scroll);
    return Side(duration, zoom, scroll, playhead) switch
    {
      PlayheadSide.Before => start - playhead,
      PlayheadSide.After  => playhead - (start + span),
      _                   => 0,
    };
  }

  private static double ScrollFor(double duration, double zoom, double from)
  {
    double span = duration / Math.Max(1.0, zoom);
    double maxStart = duration - span;
    // Turns a wanted start back into a scroll fraction, clamped so the window never runs past
    // either end.
    return maxStart <= 0 ? 0 : Math.Clamp(from / maxStart, 0, 1);
  }

  /// <summary>The scroll this window length needs to keep <paramref name="playhead"/> onscreen, or null to not move.</summary>
  public static double? Follow(FollowMode mode, double duration, double zoom, double scroll, double playhead)
  {
    if (mode == FollowMode.Off) return null;
    // The 1.0001 allows for rounding errors around fit; at fit there is nothing to scroll.
    if (zoom <= 1.0001 || double.IsNaN(playhead) || duration <= 0) return null;
    var (start, span) = Window(duration, zoom, scroll);
    if (mode == FollowMode.Centre)
      return ScrollFor(duration, zoom, playhead - span * 0.5);
    if (mode == FollowMode.Smooth)
    {
      // Smooth moves only once the playhead passes the middle or falls behind the start, then
      // centres it again.
      if (playhead <= start + span * 0.5 && playhead >= start) return null;
      return ScrollFor(duration, zoom, playhead - span * 0.5);
    }
    // Page mode turns the page only once the playhead leaves the window, putting it a tenth of the
    // span in from the left edge.
    if (playhead <= start + span && playhead >= start) return null;
    return ScrollFor(duration, zoom, playhead - span * PageLead);
  }

  /// <summary>
  /// The scroll that puts the playhead back in view: a tenth of the span in from the left edge when it is
  /// before the window, nine tenths in when it is after. Null to leave the window alone, which it is when
  /// the playhead is in view or there is no zoom to scroll in.
  /// </summary>
  public static double? Reveal(double duration, double zoom, double scroll, double playhead)
  {
    var side = Side(duration, zoom, scroll, playhead);
    if (zoom <= 1.0001 || side == PlayheadSide.InView) return null;
    double span = Window(duration, zoom, scroll).Span;
    double anchor = side == PlayheadSide.Before
      ? playhead - span * PageLead
      : playhead - span * 0.9;
    return ScrollFor(duration, zoom, anchor);
  }

  /// <summary>
  /// The (zoom, scroll) a zoom change should land on, holding the frame at <paramref name="anchorFrac"/>
  /// (0 to 1 across the window) still. Keeps the cursor, or the playhead when it is what asked, under the
  /// finger rather than zooming away to the side.
  /// </summary>
  public static (double Zoom, double Scroll) ZoomAt(double zoom, double scroll, double newZoom,
                                                    double anchorFrac, double maxZoom = 64)
  {
    // Zoom is held between 1 and maxZoom (64 by default) before the anchor maths.
    newZoom = Math.Clamp(newZoom, 1, maxZoom);
    // The frame's anchor is scroll*(1-1/zoom) + frac/zoom of the way through the file, held still across both.
    double anchor = scroll * (1 - 1 / zoom) + anchorFrac / zoom - anchorFrac / newZoom;
    // At fit the scroll is 0; dividing by 1-1/newZoom there would divide by zero.
    double newScroll = newZoom <= 1.0001 ? 0 : Math.Clamp(anchor / (1 - 1 / newZoom), 0, 1);
    return (newZoom, newScroll);
  }

  /// <summary>Where in the window, 0 to 1, the playhead sits, or the middle when it is off-screen.</summary>
  public static double ZoomAnchor(double duration, double zoom, double scroll, double playhead)
  {
    // Off-screen or unknown playheads zoom about the middle.
    if (double.IsNaN(playhead) || Side(duration, zoom, scroll, playhead) != PlayheadSide.InView) return 0.5;
    var (start, span) = Window(duration, zoom, scroll);
    return Math.Clamp((playhead - start) / span, 0, 1);
  }
}

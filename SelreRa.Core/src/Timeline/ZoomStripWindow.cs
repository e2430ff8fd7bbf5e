using System;
using SelreRa.Core.Common;

namespace SelreRa.Core.Timeline;

/// <summary>
/// The scrub strip's zoom window and its follow mode, as one small conductor the Mac strip keeps: the
/// bounds it is held to, the window it shows in seconds, and what following does when it shows more than
/// the strip holds. The drawing stays with the strip; where it is, how long it is, and when it moves are
/// here, free of the controller and the player.
/// </summary>
public sealed class ZoomStripWindow
{
  double _start;
  /// <summary>
  /// 30 seconds until the first Span set or fit.
  /// </summary>
  double _span = 30;
  double _prevSpan;
  /// <summary>
  /// NaN means no frame yet, so the first Update never counts as a seek.
  /// </summary>
  double _lastPlayhead = double.NaN;

  /// <summary>Seconds on screen: the duration at fit, or what off-fit settles to.</summary>
  public double Span { get => _span; set => _span = Math.Max(1, value); }

  /// <summary>Where in the file the window opens, in seconds.</summary>
  public double Start => _start;

  /// <summary>What following is doing, in terms the eye and the menu share.</summary>
  public FollowMode Mode { get; private set; } = FollowMode.Centre;

  /// <summary>True from a scroll-bar drag while following until playing starts, the mode is set, or the playhead is revealed.</summary>
  public bool Held { get; private set; }
  /// <summary>The transport's state last seen, so its edge, and the play that made it, is noticed.</summary>
  public bool Playing { get; private set; }

  /// <summary>A decode timeline's window, frozen outright until the last frame decodes.</summary>
  public bool Locked { get; set; }
  /// <summary>Whether following is on at all, for the keyboard's one bit.</summary>
  public bool Follow => Mode != FollowMode.Off;

  /// <summary>
  /// Smooth cannot be set here; it becomes Centre. Any mode change also clears the hold from a
  /// scroll-bar drag.
  /// </summary>
  public void SetMode(FollowMode mode) { Mode = mode == FollowMode.Smooth ? FollowMode.Centre : mode; Held = false; }

  /// <summary>The key's toggle: off to centring, and back.</summary>
  public void SetFollow(bool on) => SetMode(on ? (Mode == FollowMode.Off ? FollowMode.Centre : Mode) : FollowMode.Off);

  /// <summary>Records what playing is now, returning whether it changed since the last frame.</summary>
  public bool Poll(bool playing)
  {
    // Starting to play clears the hold, so a drag pauses following only until the next play.
    if (playing == Playing) return false;
    if (playing) Held = false;
    Playing = playing;
    return true;
  }

  /// <summary>The strip's whole turn: keep the window on the file, move it as follow says, rule it.</summary>
  /// <returns>The window's start and span, in seconds.</returns>
  public (double Start, double Span) Update(double total, double playhead, bool playing)
  {
    // The span is clamped to the file's length each turn, since the total can change while a file
    // decodes.
    double span = ScrubZoom.ClampSpan(_span, total);
    double start, displaySpan;
    if (!Locked)
      (start, displaySpan) = Now(total, span, playhead, playing);
    else
    {
      // While locked, following is skipped, but the start is still kept on the file.
      start = ScrubZoom.ClampStart(_start, span, total);
      displaySpan = span;
    }
    _start = start;
    return (start, displaySpan);
  }

  (double Start, double Span) Now(double total, double span, double playhead, bool playing)
  {
    // Notices a play edge inside the turn too, for callers that do not call Poll.
    if (playing && !Playing) Held = false;
    Playing = playing;

    double start = ScrubZoom.ClampStart(_start, span, total);
    double maxStart = total - span;
    // Centre follows every frame, playing or not, unless a drag holds it.
    if (Mode == FollowMode.Centre && !Held)
      start = ScrubZoom.ClampStart(playhead - span / 2, span, total);
    else if (maxStart > 1e-9)
    {
      double scrollPos = start / maxStart;
      double zoom = total / span;
      // Moved since the frame before: a seek while paused.
      bool moved = !double.IsNaN(_lastPlayhead) && Math.Abs(playhead - _lastPlayhead) > 1e-9;
      double? next;
      if (Playing && !Held && Mode == FollowMode.Page)
      {
        next = TimelineView.Follow(FollowMode.Page, total, zoom, scrollPos, playhead);
        if (next is { } n) start = ScrubZoom.ClampStart(n * maxStart, span, total);
      }
      else if (!Playing && moved)
      {
        next = TimelineView.Reveal(total, zoom, scrollPos, playhead);
        if (next is { } n) start = ScrubZoom.ClampStart(n * maxStart, span, total);
      }
    }
    // Recorded on every turn so the next one can tell a seek from a still playhead.
    _lastPlayhead = playhead;
    return (start, span);
  }

  /// <summary>Brings the window back on the playhead from wherever it is, the way a click or a keystroke does.</summary>
  public void Reveal(double total, double playhead)
  {
    double span = ScrubZoom.ClampSpan(_span, total);
    Held = false;
    // A window with no slack counts as scroll 0, avoiding a division by zero.
    double cur = total - span > 1e-9 ? _start / (total - span) : 0;
    if (TimelineView.Reveal(total, total / span, cur, playhead) is { } next)
      _start = ScrubZoom.ClampStart(next * (total - span), span, total);
  }

  /// <summary>One zoom step about the middle while centring, else about the playhead's place in the window.</summary>
  public void StepZoom(bool zoomIn, double total, double playhead)
  {
    double span = ScrubZoom.ClampSpan(_span, total);
    double newSpan = ScrubZoom.Step(span, zoomIn, total);
    double cur = total - span > 1e-9 ? _start / (total - span) : 0;
    // While centring, zoom keeps the middle still, which is where the playhead sits.
    double frac = Mode == FollowMode.Centre && !Held
      ? 0.5
      : TimelineView.ZoomAnchor(total, total / span, cur, playhead);
    _start = ScrubZoom.StartAfterZoom(_start, span, newSpan, frac, total);
    _span = newSpan;
  }

  /// <summary>Fit up, and back to where it was before that.</summary>
  public void ToggleFit(double total)
  {
    double span = ScrubZoom.ClampSpan(_span, total);
    // The 0.999 lets a span within rounding of the total count as fit.
    if (span < total * 0.999)
    {
      _prevSpan = span;
      _span = total;
      _start = 0;
    }
    else if (_prevSpan > 0)
    {
      _span = _prevSpan;
      // The earlier span comes back centred on the file, not at its old start.
      _start = ScrubZoom.StartAfterZoom(0, total, _span, 0.5, total);
    }
  }

  /// <summary>One notch of scrolling zoom, holding the point under the cursor still.</summary>
  /// <param name="newZoom">The zoom factor the notch asks for.</param>
  /// <param name="frac">Where across the window the cursor is, 0 to 1.</param>
  /// <param name="length">The length the zoom factor divides into the new span, in seconds.</param>
  public void Wheel(double newZoom, double frac, double total, double length)
  {
    double span = ScrubZoom.ClampSpan(_span, total);
    double newSpan = ScrubZoom.ClampSpan(length / Math.Max(1, newZoom), total);
    _start = ScrubZoom.StartAfterZoom(_start, span, newSpan, Mode == FollowMode.Centre && !Held ? 0.5 : frac, total);
    _span = newSpan;
  }

  /// <summary>The scroll bar's end dragged: the window named directly, span untouched.</summary>
  public void Scroll(double scroll, double total)
  {
    double span = ScrubZoom.ClampSpan(_span, total);
    _start = ScrubZoom.ClampStart(scroll * Math.Max(0, total - span), span, total);
    // Dragging while any follow mode is on holds following, so it does not snap back on the next
    // frame.
    Held = Mode != FollowMode.Off;
  }

  /// <summary>
  /// The strip's status line for the mode: a prompt while held, the name for Page and Off, and nothing
  /// otherwise.
  /// </summary>
  public string StatusText => Held
    ? "Following paused: press play"
    : Mode == FollowMode.Page ? "Page" : Mode == FollowMode.Off ? "Follow off" : "";
}

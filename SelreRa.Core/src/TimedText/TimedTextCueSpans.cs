using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.TimedText;

/// <summary>
/// Pure timecode hit-testing for decoded timed-text cues (no OS calls): the composition resolves the
/// visible cue each frame.
/// </summary>
public static class TimedTextCueSpans
{
    /// <summary>
    /// Resolves cue spans from decoded text events in editorial time. The cue's visible start in this
    /// response's reel range is <paramref name="reelStartFrame"/> plus, rounded to frames, the cue's
    /// offset from <paramref name="trackStart"/>; its end is its own <c>TimeOut</c>, measured the same way.
    /// </summary>
    public static IReadOnlyList<CueSpan> For(
        IEnumerable<(TimeSpan TimeIn, TimeSpan TimeOut, IReadOnlyList<string> Lines, bool IsImageOnly)> events,
        TimeSpan trackStart, long reelStartFrame, double fps)
    {
        var spans = new List<CueSpan>();
        // A non-positive or NaN rate falls back to 24 fps so the frame math below never multiplies
        // by zero or NaN.
        double cueRate = fps > 0d ? fps : 24d;
        foreach (var entry in events)
        {
            // Offsets are taken from trackStart, so a cue before the track start lands before
            // reelStartFrame. Example: TimeIn 10.5 s, trackStart 10 s, 24 fps, reel start 1000
            // gives 1000 + 12 = 1012.
            long start = reelStartFrame + (long)Math.Round((entry.TimeIn - trackStart).TotalSeconds * cueRate);
            long end = reelStartFrame + (long)Math.Round((entry.TimeOut - trackStart).TotalSeconds * cueRate);
            // A cue shorter than one frame still gets a one-frame span, or it could never be hit.
            if (end <= start) end = start + 1;
            // Null lines count as empty, and blank lines are dropped before joining, so two lines
            // "A" and " " give just "A".
            string text = string.Join(" / ", entry.Lines.Select(l => (l ?? "").Trim()).Where(l => l.Length > 0));
            // An image-only cue with no text still gets a non-empty label, so it is never shown as
            // blank.
            if (text.Length == 0 && entry.IsImageOnly) text = "(image)";
            spans.Add(new CueSpan(start, end, text, entry.IsImageOnly));
        }
        // Earliest first.
        spans.Sort((a, b) => a.StartFrame.CompareTo(b.StartFrame));
        return spans;
    }

    /// <summary>
    /// The cue on screen at a given reel frame: a cue is on screen over [StartFrame, EndFrame), and of
    /// several such cues the latest-starting one wins. Null when nothing is on screen.
    /// </summary>
    public static CueSpan? At(IReadOnlyList<CueSpan> spans, long frame)
    {
        // Because the spans are sorted by start, each later hit overwrites an earlier one, leaving
        // the latest-starting cue that covers the frame.
        CueSpan? onScreen = null;
        foreach (var s in spans)
        {
            // This early exit is only correct when the spans are ordered by StartFrame, as For
            // returns them.
            if (s.StartFrame > frame) break;
            if (frame < s.EndFrame) onScreen = s;
        }
        return onScreen;
    }
}

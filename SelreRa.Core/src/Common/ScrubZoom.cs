namespace SelreRa.Core.Common;

/// <summary>
/// Arithmetic of the source player's zoom, in pure form so it can be checked without
/// a window, a clip or a display:
///
///   - a zoom step moves from one preset span to the next along a fixed ladder;
///   - the visible window keeps its span, stays inside the clip, and holds the
///     playhead while following (centred, clamped at both ends).
/// </summary>
public static class ScrubZoom
{
    /// <summary>The shortest window: below this tick marks stop having distinct
    /// legible labels.</summary>
    public const double MinSpan = 1;
    /// <summary>The span a large clip opens to.</summary>
    public const double DefaultSpan = 30;

    /// <summary>The allowed spans in seconds, shortest first. A zoom step is a move
    /// from one entry to the next.</summary>
    public static readonly double[] Spans = { 2, 5, 10, 20, 30, 60, 120, 300, 600, 1800 };

    /// <summary>The span, bounded: a window never shrinks below <see cref="MinSpan"/>
    /// (or the whole clip, when that is shorter), and never exceeds the whole clip.</summary>
    public static double ClampSpan(double span, double total) =>
        Math.Clamp(span, Math.Min(MinSpan, Math.Max(0.001, total)), Math.Max(0.001, total));

    /// <summary>
    /// One wheel tick: the next span along the preset ladder. Zooming in takes the
    /// longest preset still SHORTER than the current span (or the shortest one, if
    /// none is shorter); zooming out takes the shortest preset still longer (or the
    /// whole clip, if none is longer).
    /// </summary>
    public static double Step(double span, bool zoomIn, double total)
    {
        // The 1e-6 tolerance keeps a span already on a preset from being picked again, so each
        // tick always moves. Zooming in from 2 stays at 2; zooming out from 1800 goes to the whole
        // clip.
        double next = zoomIn
            ? Spans.Where(s => s < span - 1e-6).DefaultIfEmpty(Spans[0]).Max()
            : Spans.Where(s => s > span + 1e-6).DefaultIfEmpty(total).Min();
        // Clamping lets a short clip cap zoom-out: with a 45 s clip, out from 30 gives 60, clamped
        // to 45.
        return ClampSpan(next, total);
    }

    /// <summary>The window's left edge, kept inside the clip.</summary>
    public static double ClampStart(double start, double span, double total) =>
        Math.Clamp(start, 0, Math.Max(0, total - span));

    /// <summary>
    /// The window for the current span and view position: following, it is centred
    /// on the playhead; unfollowing, at the remembered start. Either way it lies
    /// wholly inside the clip.
    /// </summary>
    public static (double Start, double Span) Window(double total, double span,
        double playhead, bool follow, double manualStart)
    {
        // The span is clamped first so ClampStart sees the final width; a 10 s clip with span 30
        // shows 0 to 10.
        span = ClampSpan(span, total);
        // Following with playhead 5 and span 20 gives -5, clamped to 0, so the playhead sits left
        // of centre near the clip start.
        double start = ClampStart(follow ? playhead - span / 2 : manualStart, span, total);
        return (start, span);
    }

    /// <summary>
    /// Zooming anchored on a point (the pointer, or the playhead when there is no
    /// pointer): after a step the span is <c>newSpan</c> and the anchor sits at the
    /// same fraction <paramref name="frac"/> of the window as before, so the pointed
    /// position stands still. Pure and clamped, so however the span moves - in,
    /// out, from a keyboard fallback - the whole window always stays inside the
    /// clip.
    /// </summary>
    public static double StartAfterZoom(double start, double oldSpan, double newSpan,
        double frac, double total) =>
        ClampStart(start + frac * oldSpan - frac * newSpan, newSpan, total);

    /// <summary>How wide the window is, as the ruler's header and the status line say
    /// it: seconds under a minute, minutes under an hour, hours above.</summary>
    public static string SpanText(double span) => span switch
    {
        < 60 => $"{Math.Round(span):0} s",
        < 3600 => $"{span / 60.0:0.#} min",
        _ => $"{span / 3600.0:0.#} h",
    };
}

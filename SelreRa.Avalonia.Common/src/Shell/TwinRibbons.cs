using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// The ribbons between two timelines: one band per block, bowed across the gap
/// from its span on the A lane to its span on the B lane. Each lane has its own
/// duration, and optionally its own zoom and scroll.
/// <para/>
/// The longest moved blocks are drawn in the moved colour with an outline; other
/// blocks take the match colour. A highlighted set dims everything outside it.
/// </summary>
public sealed class TwinRibbons : Control
{
    /// <summary>
    /// Each assignment redraws. The list is read-only here and is enumerated more than once per
    /// frame.
    /// </summary>
    private IReadOnlyList<RibbonItem> _items = Array.Empty<RibbonItem>();
    public IReadOnlyList<RibbonItem> Items { get => _items; set { _items = value; InvalidateVisual(); } }

    private IReadOnlySet<int>? _highlight;

    /// <summary>The ribbons to show boldly. Null or empty dims nothing.</summary>
    public IReadOnlySet<int>? Highlight
    {
        get => _highlight;
        set { _highlight = value; InvalidateVisual(); }
    }

    /// <summary>
    /// Both durations are kept above zero, because X and XB divide by the span derived from them.
    /// </summary>
    private double _durA = 1, _durB = 1;

    public double DurationA
    {
        get => _durA;
        // A zero, negative or NaN duration falls back to 1, since none of them passes the > 0
        // test.
        set { _durA = value > 0 ? value : 1; InvalidateVisual(); }
    }

    public double DurationB
    {
        get => _durB;
        set { _durB = value > 0 ? value : 1; InvalidateVisual(); }
    }

    /// <summary>
    /// A zoom below 1 would make the span longer than the duration and push the scroll offset
    /// negative, so it is clamped to 1–100000.
    /// </summary>
    private double _zoom = 1, _zoomB = double.NaN;

    public double Zoom
    {
        get => _zoom;
        set { _zoom = Math.Clamp(value, 1, 100_000); InvalidateVisual(); }
    }

    /// <summary>The B lane's zoom. NaN, the default, keeps it matched to the A lane.</summary>
    public double ZoomB
    {
        get => _zoomB;
        // NaN passes through unclamped because it means "follow the A lane". Any other value gets
        // the same range as Zoom.
        set { _zoomB = double.IsNaN(value) ? value : Math.Clamp(value, 1, 100_000); InvalidateVisual(); }
    }

    private double _scroll;

    public double Scroll
    {
        get => _scroll;
        // Scroll is a fraction of the scrollable range, where 0 shows the start and 1 shows the
        // end.
        set { _scroll = Math.Clamp(value, 0, 1); InvalidateVisual(); }
    }

    private double _scrollB = double.NaN;

    public double ScrollB
    {
        get => _scrollB;
        // NaN follows the A lane's scroll, as ZoomB does for zoom.
        set { _scrollB = double.IsNaN(value) ? value : Math.Clamp(value, 0, 1); InvalidateVisual(); }
    }

    /// <summary>How many of the longest moved blocks are drawn strongly.</summary>
    private const int MaxStrong = 12;

    /// <summary>Under this width, blocks that neither moved nor are highlighted are not drawn.</summary>
    private const double NarrowWidth = 640;

    public TwinRibbons()
    {
        Height = 40;
        // The ribbons only decorate the gap: clicks fall through, and bands that bow past the
        // edges are clipped.
        IsHitTestVisible = false;
        ClipToBounds = true;
    }

    private IBrush Res(string key, IBrush fallback) =>
        this.TryFindResource(key, ActualThemeVariant, out var v) && v is IBrush b ? b : fallback;

    /// <summary>
    /// Maps a time on the A lane to a pixel. Take duration 100, zoom 4 and scroll 0.5: the span is
    /// 25, the offset is 0.5 × 75 = 37.5, and second 50 lands at (12.5 / 25) × width, the centre.
    /// </summary>
    private double X(double sec, double duration, double width)
    {
        var span = duration / _zoom;
        var offset = _scroll * (duration - span);
        return (sec - offset) / span * width;
    }

    /// <summary>
    /// Same mapping as X, but for the B lane, using its own zoom and scroll where they are set.
    /// </summary>
    private double XB(double sec, double duration, double width)
    {
        var zoom = double.IsNaN(_zoomB) ? _zoom : _zoomB;
        var scroll = double.IsNaN(_scrollB) ? _scroll : _scrollB;
        var span = duration / zoom;
        var offset = scroll * (duration - span);
        return (sec - offset) / span * width;
    }

    public override void Render(DrawingContext ctx)
    {
        var width = Bounds.Width;
        var height = Bounds.Height;
        // No items or no width means nothing to draw. It also avoids building shapes against a
        // zero width.
        if (_items.Count == 0 || width <= 0) return;

        // Own keys so the diff can ship its palette without a toolkit theme naming it.
        var fill = Res("Raldenix.Diff.RibbonMatchBrush", new SolidColorBrush(0));
        // Both fall back to a fully transparent colour, so a theme without these keys draws
        // nothing rather than failing.
        var accent = Res("Raldenix.Diff.RibbonMovedBrush", new SolidColorBrush(0));

        // The outline of a strong block and the ink for labels, falling back to the
        // moved colour where the host defines neither.
        var strong = Res("Raldenix.Diff.MovedBrush", accent);
        var ink = Res("Raldenix.TextPrimaryBrush", accent);

        // On a narrow strip only moved or highlighted blocks are drawn.
        bool narrow = width < NarrowWidth;

        // Strength is ranked by length on the A lane only. Ties keep list order, so the first
        // twelve are stable between frames.
        var emphasised = _items.Where(i => i.Moved)
            .OrderByDescending(i => i.AEnd - i.AStart)
            .Take(MaxStrong)
            .Select(i => i.Id)
            .ToHashSet();
        // An empty set counts as no focus, so nothing is dimmed.
        var hasFocus = _highlight is { Count: > 0 };

        // Matches first, moved blocks after, and highlighted blocks last within each,
        // so the blocks that matter are drawn on top.
        foreach (var it in _items.OrderBy(i => i.Moved)
                     .ThenBy(i => _highlight != null && _highlight.Contains(i.Id) ? 1 : 0))
        {
            var hot = hasFocus && _highlight!.Contains(it.Id);
            // Highlighted blocks survive the narrow cut even when unmoved.
            if (narrow && !hot && !it.Moved) continue;

            var shape = TwinRibbonGeometry.Build(X(it.AStart, _durA, width), X(it.AEnd, _durA, width),
                                                 XB(it.BStart, _durB, width), XB(it.BEnd, _durB, width),
                                                 width, height);
            // Build may decline a block, for example one entirely off screen. It is then skipped,
            // label included.
            if (shape is not { } s) continue;

            var geo = new StreamGeometry();
            using (var g = geo.Open())
            {
                foreach (var seg in s.Outline())
                {
                    switch (seg.Kind)
                    {
                        case RibbonSegmentKind.Start: g.BeginFigure(seg.To, isFilled: true); break;
                        case RibbonSegmentKind.Line: g.LineTo(seg.To); break;
                        default: g.CubicBezierTo(seg.Control1, seg.Control2, seg.To); break;
                    }
                }
                // Closed so the fill and outline join back to the start point.
                g.EndFigure(isClosed: true);
            }

            // Only moved blocks get the accent. A highlighted but unmoved block keeps the match
            // fill.
            bool shade = it.Moved && (emphasised.Contains(it.Id) || hot);
            // Dimming applies only while some other block has focus. The outline for hot blocks is
            // drawn after this scope, so it stays at full opacity.
            using (hasFocus && !hot ? ctx.PushOpacity(0.35) : default)
            {
                ctx.DrawGeometry(shade ? accent : fill,
                                 shade ? new Pen(strong, hot ? 2 : 1) :
                                 TwinRibbonGeometry.MatchEdge(height) ? new Pen(fill, 1) : null,
                                 geo);
            }
            if (TwinRibbonGeometry.NumberOffered(s, it.Moved || hot))
            {
                var label = new FormattedText("#" + it.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface("Inter"), Tok.Size("Raldenix.FontSizeCaption"), ink);
                ctx.DrawText(label, new Point(s.Centre.X - label.Width / 2, s.Centre.Y - label.Height / 2));
            }
            // Drawn last so the highlight ring sits over the fill and the label.
            if (hot) ctx.DrawGeometry(null, new Pen(ink, 1.5), geo);
        }
    }
}

/*
 * Draws a rounded horizontal bar split into segments laid left to right in list order, each as
 * wide as its Fraction of the control width. Each segment is filled from a theme brush looked up
 * by key and overlaid with its lane pattern. It is labeled with glyph, percent and word when there
 * is room. Replacing Segments triggers a redraw. Pointer movement maps the horizontal position
 * back onto the same running sum of fractions to choose the tooltip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using SelreRa.Avalonia.Common.Interaction;
using SelreRa.Core.Library.Viz;

namespace SelreRa.Avalonia.Common.Shell;

public sealed record BarSegment(
    string Label,
    string Glyph,       // the never-color-alone cue
    string TokenKey,    // Raldenix brush resource key for the segment fill
    string OnTokenKey,  // brush for text drawn on top of it
    LanePattern Pattern,
    double Fraction,    // 0..1
    string Tip);

/// <summary>Space estimate as a stacked horizontal bar of labeled segments.
/// Every segment carries a glyph + percent + word label and a pattern fill — color is
/// never the only cue.</summary>
public sealed class StackedBar : Control
{
    private IReadOnlyList<BarSegment> _segments = Array.Empty<BarSegment>();
    public IReadOnlyList<BarSegment> Segments
    {
        get => _segments;
        // Redraws on each assignment; an empty list paints EmptyHint instead of segments.
        set { _segments = value; InvalidateVisual(); }
    }

    public string EmptyHint { get; set; } = "—";

    public StackedBar()
    {
        Height = 24;
        ClipToBounds = true;
    }

    /// <summary>
    /// Looks the key up for the current theme variant and falls back when it is missing or not a
    /// brush, so an unknown token key paints with the fallback instead of failing.
    /// </summary>
    private IBrush Res(string key, IBrush fallback)
        => this.TryFindResource(key, ActualThemeVariant, out var v) && v is IBrush b ? b : fallback;

    public override void Render(DrawingContext ctx)
    {
        var w = Bounds.Width;
        var h = Bounds.Height;
        // Color 0 is fully transparent, so a missing theme brush draws nothing visible.
        var track = Res("Raldenix.TextPrimaryBrush", new SolidColorBrush(0u));
        ctx.DrawRectangle(Res("Raldenix.BgSecondaryBrush", new SolidColorBrush(0u)), null, new Rect(0, 0, w, h), 3, 3);
        if (_segments.Count == 0)
        {
            if (EmptyHint.Length > 0)
                ctx.DrawText(new FormattedText(EmptyHint, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface("Inter"), 11, Res("Raldenix.TextMutedBrush", track)), new Point(8, (h - 14) / 2));
            return;
        }
        double x = 0;
        foreach (var s in _segments)
        {
            var sw = s.Fraction * w;
            // Zero or negative fractions take no space and get no label, and x does not advance
            // for them.
            if (sw <= 0) continue;
            // One pixel is trimmed to leave a gap before the next segment, with a 1-pixel minimum;
            // e.g. width 200 and fraction 0.25 give sw 50, a 49-pixel rectangle, and x still
            // advances by the full 50.
            var seg = new Rect(x, 0, Math.Max(1, sw - 1), h);
            var fill = Res(s.TokenKey, track);
            var onFill = Res(s.OnTokenKey, track);
            ctx.DrawRectangle(fill, null, seg, 3, 3);
            // the pattern fill carries the meaning, not the color alone
            LanePatterns.Draw(ctx, seg, s.Pattern, onFill);
            var label = s.Glyph + " " + (s.Fraction * 100).ToString("0.0", CultureInfo.InvariantCulture) + "% " + s.Label;
            // when cramped, drop the word and keep the glyph/percent
            var both = new FormattedText(label, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Inter"), 11, onFill) { MaxTextHeight = h, Trimming = TextTrimming.None };
            // The short glyph-and-percent form is used when the word is empty or the full label
            // plus 10 pixels of padding does not fit.
            if (s.Label.Length == 0 || seg.Width <= both.Width + 10)
                both = new FormattedText(s.Glyph + " " + (s.Fraction * 100).ToString("0.0", CultureInfo.InvariantCulture) + "%",
                    CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Inter"), 11, onFill)
                { MaxTextHeight = h, Trimming = TextTrimming.None };
            // If even the short form does not fit, the segment is left unlabeled.
            if (seg.Width > both.Width + 10)
            {
                // A chip in the segment's own fill sits under the text so the pattern lines don't
                // run through it.
                ctx.DrawRectangle(fill, null, new Rect(seg.X + 3, (h - both.Height) / 2 - 1, both.Width + 6, both.Height + 2), 2, 2);
                ctx.DrawText(both, new Point(seg.X + 6, (h - both.Height) / 2));
            }
            x += sw;
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Pointer x as a fraction of the width; the Max avoids dividing by zero before layout.
        // With fractions 0.3 and 0.5, pos 0.6 passes the first (acc 0.3) and stops on the second
        // (acc 0.8), and past the last sum the tip is cleared.
        var pos = e.GetPosition(this).X / Math.Max(1, Bounds.Width);
        double acc = 0;
        string? tip = null;
        foreach (var s in _segments)
        {
            acc += s.Fraction;
            if (pos <= acc) { tip = s.Tip; break; }
        }
        ToolTip.SetTip(this, tip);
    }
}

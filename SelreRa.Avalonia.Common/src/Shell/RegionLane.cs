/*
 * Paints LaneBlock spans as rounded blocks on a TimeLane and reports clicks and hovers on them.
 * Setting Blocks or Highlight redraws. DrawLane maps each span through XOf, fills it, overlays
 * pattern and outline, rings highlighted blocks and adds a label chip. Hit testing maps pointer x
 * back through UnitAt and keeps the last covering block, which is the one drawn on top. _hoverId
 * makes BlockHovered fire only when the hovered id changes, including null on exit.
 */
using Av = Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>Region lane: coloured blocks with labels + pattern. Click/hover
/// report the block; dim others when highlight set. Argb, when set, wins over
/// TokenKey for the fill.</summary>
public sealed class RegionLane : TimeLane
{
    private IReadOnlyList<LaneBlock> _blocks = [];
    /// <summary>
    /// Null or empty means no highlight; a non-empty set dims every block not in it.
    /// </summary>
    private IReadOnlySet<int>? _highlight;
    /// <summary>
    /// Last id sent through BlockHovered, so repeated ids are not re-sent.
    /// </summary>
    private int? _hoverId;
    public string EmptyHint { get; set; } = "";
    public IReadOnlyList<LaneBlock> Blocks { get => _blocks; set { _blocks = value; InvalidateVisual(); } }
    public IReadOnlySet<int>? Highlight { get => _highlight; set { _highlight = value; InvalidateVisual(); } }
    /// <summary>
    /// Raised with the block Id and the lane unit under the click.
    /// </summary>
    public event Action<int, double>? BlockClicked;
    public event Action<int?>? BlockHovered;
    /// <summary>Opacity of the non-highlighted blocks while a highlight is set, as TwinRibbons dims its own.</summary>
    public const double OtherBlockOpacity = 0.35;
    private void SetHover(int? id)
    {
        if (_hoverId == id)
        {
            return;
        }
        _hoverId = id;
        BlockHovered?.Invoke(id);
    }
    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        SetHover(null);
    }
    public RegionLane() => Height = 36;

    protected override void DrawLane(DrawingContext ctx, double W, double H)
    {
        var textBrush = Res("Raldenix.TextPrimaryBrush", new SolidColorBrush());
        // The hint sits 8px in and is vertically centred; with no blocks the loop below draws
        // nothing.
        if (_blocks.Count == 0 && EmptyHint.Length > 0)
        {
            var ft = new FormattedText(EmptyHint, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, new Typeface("Inter"), Tok.Size("Raldenix.FontSizeCaption"),
                Res("Raldenix.TextDimBrush", textBrush));
            ctx.DrawText(ft, new Av.Point(8, (H - ft.Height) / 2));
        }
        foreach (var b in _blocks)
        {
            double x0 = XOf(b.Start, W), x1 = XOf(b.End, W);
            // Blocks entirely off either side are skipped; partly visible ones are drawn in full.
            if (x1 < 0 || x0 > W)
            {
                continue;
            }
            // At least 2px wide so very short spans stay visible.
            double w = Math.Max(2, x1 - x0);
            IBrush fill = b.Argb is { } c
                ? new SolidColorBrush(Av.Media.Color.FromUInt32(c))
                : Res(b.TokenKey ?? "Raldenix.TextMutedBrush", textBrush);
            var r = new Av.Rect(x0, 3, w, H - 6);
            // With a null or empty highlight both flags are false and every block draws normally.
            bool isHigh = _highlight is { Count: > 0 } && _highlight.Contains(b.Id);
            bool isDim = _highlight is { Count: > 0 } && !isHigh;
            IBrush ink = b.OnTokenKey != null ? Res(b.OnTokenKey, textBrush) : textBrush;
            // Only dimmed blocks get the opacity push. It covers fill, pattern and outlines, while
            // the label drawn later stays at full opacity.
            using (isDim ? ctx.PushOpacity(OtherBlockOpacity) : default)
            {
                ctx.DrawRectangle(fill, null, r, 3, 3);
                LanePatterns.Draw(ctx, r, b.Pattern, ink);
                // Highlighted blocks skip edge and outline, because the 2px ring below is drawn on
                // them instead.
                if (b.EdgeTokenKey != null && !isHigh)
                {
                    ctx.DrawRectangle(null, new Pen(Res(b.EdgeTokenKey, textBrush)), r.Deflate(.5), 3, 3);
                }
                if (!isHigh)
                {
                    var op = LanePatterns.OutlinePen(b.Outline, textBrush);
                    if (op is not null)
                    {
                        ctx.DrawRectangle(null, op, r, 3, 3);
                    }
                }
            }
            if (isHigh)
            {
                ctx.DrawRectangle(null, new Pen(textBrush, 2), r, 3, 3);
                // Inset 1px background ring inside the highlight ring.
                ctx.DrawRectangle(null, new Pen(Res("Raldenix.BgPrimaryBrush", textBrush), 1), r.Deflate(2), 2, 2);
            }
            // Labels only on blocks wider than 44px.
            if (w > 44 && b.Label.Length > 0)
            {
                // The text width leaves 14px of padding plus 11px for chevrons, and longer text is
                // trimmed with an ellipsis; w = 60 with chevrons allows 35px.
                var ft = new FormattedText(b.Label, System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, new Typeface("Inter"), Tok.Size("Raldenix.FontSizeCaption"),
                    b.OnTokenKey is null ? Res("Raldenix.OnSeverityTextBrush", textBrush) : ink)
                {
                    MaxTextWidth = Math.Max(1, w - 14 - (b.Pattern == LanePattern.Chevrons ? 11 : 0)),
                    MaxTextHeight = H - 6,
                    Trimming = TextTrimming.CharacterEllipsis,
                };
                double y = (H - ft.Height) / 2;
                // Uses the same arm length and width test as the chevrons in LanePatterns: a block
                // height of 30 gives a = 7, so the label starts at x0 + 14.
                double x = x0 + 3 + (b.Pattern == LanePattern.Chevrons && w > 16
                    ? Math.Min(7, r.Height / 2 - 2) + 4 : 0);
                // A fill-coloured chip behind the text, clamped to end 3px inside the block's
                // right edge; with x0 0, w 60 and x 14 it is at most 43px wide.
                ctx.DrawRectangle(fill, null, new Av.Rect(
                    x, y - 1, Math.Max(0, Math.Min(ft.Width + 6, x0 + w - 3 - x)), ft.Height + 2), 2, 2);
                ctx.DrawText(ft, new Av.Point(x + 3, y));
            }
        }
    }

    private LaneBlock? At(double x)
    {
        double t = UnitAt(x);
        LaneBlock? hit = null;
        foreach (var b in _blocks)               // last match wins (drawn order)
        {
            // Both ends are inclusive and tested on the raw span, not on the 2px drawn minimum.
            if (t >= b.Start && t <= b.End)
            {
                hit = b;
            }
        }
        return hit;
    }
    protected override bool OnLanePressed(Av.Point p)
    {
        var b = At(p.X);
        // No block under the pointer, so the press is reported as not handled.
        if (b is null)
        {
            return false;
        }
        BlockClicked?.Invoke(b.Id, UnitAt(p.X));
        return true;
    }
    protected override void OnLaneHover(Av.Point p)
    {
        var b = At(p.X);
        // A null tip clears the tooltip when the pointer is off all blocks.
        ToolTip.SetTip(this, b?.Tip);
        SetHover(b?.Id);
    }
}

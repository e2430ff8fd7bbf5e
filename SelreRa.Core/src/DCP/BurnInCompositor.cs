using SkiaSharp;

namespace SelreRa.Core.DCP;

/// <summary>Renders <see cref="BurnIn"/> elements onto RGB frames via Skia. Each call allocates its own SKPaint/SKFont.
/// <para>Coordinates are top-left=(0,0). Plates are drawn in black at 55 % of the element's opacity.</para></summary>
public sealed class BurnInCompositor
{
    private readonly IReadOnlyList<BurnIn> _declared;
    private (int w, int h) _drawnFor;

    /// <summary>Declared elements with <c>Anchor=auto</c> resolved to a concrete corner, one pass per frame size.</summary>
    private readonly Dictionary<(int w, int h), IReadOnlyList<BurnIn>> _resolved = new();

    public BurnInCompositor(IReadOnlyList<BurnIn>? burns, BurnInContext ctx)
    {
        _declared = burns ?? Array.Empty<BurnIn>();
        _ctx = ctx;
        // With bands present, the bars take the band sizes.
        _eff = ctx.BandTop + ctx.BandBottom <= 0
            ? ctx
            : ctx with { BarTop = ctx.BandTop, BarBottom = ctx.BandBottom };
        _mono = ResolveMono();
    }

    /// <summary>The same renderer over an already chosen element list, reusing a resolved typeface.</summary>
    private BurnInCompositor(IReadOnlyList<BurnIn> burns, BurnInContext ctx, SKTypeface mono)
    {
        _declared = burns;
        _ctx = ctx;
        _eff = ctx.BandTop + ctx.BandBottom <= 0
            ? ctx
            : ctx with { BarTop = ctx.BandTop, BarBottom = ctx.BandBottom };
        _mono = mono;
    }

    private IReadOnlyList<BurnIn> Resolved(int w, int h)
    {
        // Without any Auto element the declared list is returned directly, and neither the cache
        // nor Drawn is touched.
        if (!_declared.Any(b => b.Anchor == BurnInAnchor.Auto)) return _declared;
        // The lock covers both the per-size cache and Drawn, so a cached list and the record of
        // what was drawn are always updated together.
        lock (_resolved)
        {
            if (!_resolved.TryGetValue((w, h), out var list)) _resolved[(w, h)] = list = ResolveAuto(w, h);
            // One name per placed element, recorded once per size.
            if (Drawn is null || _drawnFor != (w, h))
            {
                Drawn = list.Select(b => (b.Source, b.Anchor)).ToList();
                _drawnFor = (w, h);
            }
            return list;
        }
    }

    /// <summary>What this compositor renders at the last resolved size — every element after <c>Anchor=auto</c> resolution,
    /// in declaration order.</summary>
    public IReadOnlyList<(BurnInSource Source, BurnInAnchor Anchor)>? Drawn { get; private set; }

    /// <summary>Which corner each element renders in at this size, resolved on demand.</summary>
    public IReadOnlyList<(BurnInSource Source, BurnInAnchor Anchor)> Placements(int w, int h)
        => Resolved(w, h).Select(b => (b.Source, b.Anchor)).ToList();

    private IReadOnlyList<BurnIn> ResolveAuto(int w, int h)
    {
        // Footprints are measured without bars or bands.
        var bare = _ctx with { BarTop = 0, BarBottom = 0, BandTop = 0, BandBottom = 0 };
        // Sources that are declared more than once share the anchor of their first declaration.
        var anchors = _declared.GroupBy(b => b.Source)
                               .ToDictionary(g => g.Key, g => g.First().Anchor);
        // Auto elements are placed one at a time in rank order; until placed they occupy nothing.
        var autos = _declared.Where(b => b.Anchor == BurnInAnchor.Auto).OrderBy(b => ExportOverlayLayout.Rank(b.Source)).ToList();
        foreach (var b in autos)
            anchors.Remove(b.Source);

        foreach (var b in autos)
        {
            var home = ExportOverlayLayout.HomeOf(b.Source);
            var candidates = new[] { home }.Concat(ExportOverlayLayout.Nearest(home)).Where(a => a != BurnInAnchor.Auto).ToList();
            var taken = new HashSet<BurnInAnchor>(anchors.Values);

            // Free corners first, then occupied ones; the first where this element clears every other wins, else its home corner.
            var chosen = home;
            // Occupied corners are still tried after the free ones because stacking can make room
            // for a second element in the same corner.
            foreach (var cand in candidates.Where(a => !taken.Contains(a)).Concat(candidates.Where(taken.Contains)))
            {
                // The trial holds only elements already given a corner plus the candidate, so auto
                // elements not yet placed cannot block it.
                var trial = _declared.Where(x => anchors.ContainsKey(x.Source) || x.Source == b.Source)
                                     .Select(x => x.Source != b.Source ? x with { Anchor = anchors[x.Source] } : x with { Anchor = cand })
                                     .ToList();
                // Each trial is measured with a bare context and a throwaway compositor that
                // shares the resolved typeface, so no font lookup is repeated per candidate.
                var feet = new BurnInCompositor(trial, bare, _mono).Footprints(0, w, h);
                // Two footprints count as overlapping only when they share more than 2 pixels on
                // both axes, so boxes that touch or graze each other still count as clear.
                if (feet.Where(f => f.Source == b.Source).ToList()
                        .All(m => feet.Where(o => o.Source != b.Source)
                                      .All(o => !(Math.Min(m.R, o.R) - Math.Max(m.L, o.L) > 2f)
                                             || !(Math.Min(m.B, o.B) - Math.Max(m.T, o.T) > 2f))))
                { chosen = cand; break; }
            }
            // If no corner clears, the element keeps its home corner even though it overlaps.
            anchors[b.Source] = chosen;
        }
        // Declaration order is kept, and only Auto entries get their resolved corner.
        return _declared.Select(x => x.Anchor != BurnInAnchor.Auto ? x : x with { Anchor = anchors[x.Source] }).ToList();
    }

    /// <summary>Optional running-text cue — <see cref="SubtitleBurner"/> decides what is on screen at a
    /// frame and paints it into the frame buffer.</summary>
    public SubtitleBurner? Subtitles { get; init; }

    private readonly BurnInContext _ctx;
    /// <summary>What actually renders: the bars take the band sizes when bands are present (see constructor).</summary>
    private readonly BurnInContext _eff;
    private readonly SKTypeface _mono;

    /// <summary>Clearance between entries stacked in the same corner.</summary>
    private const float StackGap = 2f;

    /// <summary>How many rows the bands add to the frame; <see cref="ComposeFrame"/> sizes its buffer with it.</summary>
    public int ExtraRows => Math.Max(0, _ctx.BandTop) + Math.Max(0, _ctx.BandBottom);

    /// <summary>
    /// A compositor with no elements and no subtitle cues leaves every frame untouched.
    /// </summary>
    public bool IsEmpty => _declared.Count == 0 && (Subtitles is null || Subtitles.IsEmpty);

    /// <summary>The first installed monospace face from a fixed list, else the default typeface.</summary>
    private static SKTypeface ResolveMono()
    {
        // A family lookup may fall back to some other face; only a match on the requested name counts.
        foreach (var name in new[] { "Menlo", "Monaco", "SF Mono", "Courier New", "DejaVu Sans Mono", "Consolas" })
        {
            // A family lookup can return a substitute face, which is why the returned name is
            // checked against the requested one.
            var f = SKTypeface.FromFamilyName(name, SKFontStyle.Normal);
            if (f is not null && !string.IsNullOrEmpty(f.FamilyName)
                && f.FamilyName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                return f;
        }
        // When none of the listed families is installed, the default typeface is used even if it
        // is proportional.
        return SKTypeface.Default;
    }

    /// <summary>Draw the subtitles and every element into <paramref name="rgb"/> (24bpp or 48bpp RGB, row-major) and return
    /// the buffer drawn into: the same one, or a taller copy when bands are added. A buffer whose length matches neither
    /// layout, or an empty compositor, returns <paramref name="rgb"/> untouched.</summary>
    public byte[] ComposeFrame(byte[] rgb, int frameIndex, int w, int h)
    {
        if (rgb is null || w <= 0 || h <= 0 || IsEmpty) return rgb!;

        // 3 bytes per pixel (8-bit) or 6 (16-bit), told apart by the buffer's length.
        long pixels = (long)w * h;
        // The two layouts never share a length for the same w and h, so a buffer's length decides
        // its depth without ambiguity; a frame of 4 x 2 is 24 bytes at 8 bits and 48 at 16 bits.
        int bytesPerPixel = rgb.Length == pixels * 3 ? 3 : rgb.Length == pixels * 6 ? 6 : 0;
        if (bytesPerPixel == 0) return rgb; // not a layout this compositor knows — leave it alone rather than corrupt it

        // With bands, the picture is copied into a taller buffer below the top band.
        int band = Math.Max(0, _ctx.BandTop);
        int total = h + ExtraRows;
        byte[] buf = rgb;
        if (ExtraRows > 0)
        {
            buf = new byte[(long)w * total * bytesPerPixel];
            // The source picture starts band rows down, and the band rows above and below stay
            // zero, which is black.
            Buffer.BlockCopy(rgb, 0, buf, band * w * bytesPerPixel, rgb.Length);
        }

        Subtitles?.Draw(buf, bytesPerPixel, w, h, frameIndex, band);

        // A single corner map is shared by every element in this frame, so later elements in a
        // corner stack beyond earlier ones.
        var used = new Dictionary<BurnInAnchor, float>();
        // DrawOne gets the grown height for layout but the picture height for font size, so adding
        // bands never changes text size.
        foreach (var b in Resolved(w, h))
            DrawOne(buf, bytesPerPixel, w, total, frameIndex, b, used, h);

        return buf;
    }

    public (int top, int bottom) MeasureBand(int w, int h, int frameIndex = 0)
    {
        // Heights are rounded up to an even row count, for example 13.2 becomes 14 and 14 stays
        // 14.
        int Even(double v) => (int)Math.Ceiling(v / 2) * 2;
        // Stacked height per corner, separately for the top and the bottom edge; elements without text take no room.
        var topH = new Dictionary<BurnInAnchor, float>();
        var botH = new Dictionary<BurnInAnchor, float>();
        float topExtra = 0f, botExtra = 0f;
        foreach (var e in Resolved(w, h))
        {
            if (string.IsNullOrEmpty(BurnInText.For(e, _ctx, frameIndex))) continue;
            float sz = Math.Max(8, (float)(e.HeightFrac * h));
            float stackH = Math.Max(4, sz / 3f);
            using var measure = new SKFont(_mono, sz) { Subpixel = true };
            var m = measure.Metrics;
            float textH = (m.Descent - m.Ascent) + stackH;

            var dict = EntersTop(e.Anchor) ? topH : botH;
            // The stack gap is only added between entries, not before the first one in a corner.
            dict[e.Anchor] = dict.GetValueOrDefault(e.Anchor) + textH + (dict.ContainsKey(e.Anchor) ? StackGap : 0);
            if (EntersTop(e.Anchor)) topExtra = Math.Max(topExtra, stackH);
            else botExtra = Math.Max(botExtra, stackH);
        }
        // The band must fit the tallest corner on each edge, plus the largest padding used by any
        // element on that edge.
        int topNeed = topH.Count == 0 ? 0 : Even(topH.Values.Max() + topExtra);
        int bot = botH.Count == 0 ? 0 : Even(botH.Values.Max() + botExtra);
        return (topNeed, bot);
    }

    /// <summary>Which way a corner's stack grows: top corners and the top bar fill downward, everything else upward.</summary>
    private static bool EntersTop(BurnInAnchor a) => a is BurnInAnchor.TopLeft or BurnInAnchor.TopCenter or BurnInAnchor.TopRight
                                                        or BurnInAnchor.AutoBarTop;

    /// <summary>One element, resolved to where it is drawn, without touching a canvas: the text, its
    /// glyph origin, the plate, the footprint and the stacking box. Null when the element renders no text at this frame.</summary>
    /// <param name="stackEdge">Inner edge of the last element already placed at this corner: this one is moved
    /// until it is <see cref="StackGap"/> beyond that edge. Omitted for the first element in a corner.</param>
    private Placed? Place(BurnIn b, int w, int h, int frameIndex, SKFont font, float pad, float? stackEdge = null)
    {
        string text = BurnInText.For(b, _ctx, frameIndex);
        if (string.IsNullOrEmpty(text)) return null;
        var fm = font.Metrics;
        float tw = font.MeasureText(text);
        float lineH = fm.Descent - fm.Ascent;
        float x = b.Anchor is BurnInAnchor.TopLeft or BurnInAnchor.BottomLeft ? pad :
                b.Anchor is BurnInAnchor.TopRight or BurnInAnchor.BottomRight ? w - tw - pad :
                (w - tw) / 2f;
        // Bar anchors centre the line in their bar when the bar can hold it, else fall back to the frame edge.
        float y =
            b.Anchor == BurnInAnchor.AutoBarTop ? (_eff.BarTop >= lineH + 2f ? (_eff.BarTop - lineH) / 2f - fm.Ascent : pad - fm.Ascent) :
            b.Anchor == BurnInAnchor.AutoBarBottom ? (_eff.BarBottom >= lineH + 2f ? h - _eff.BarBottom + (_eff.BarBottom - lineH) / 2f - fm.Ascent : h - pad - fm.Descent) :
            b.Anchor is BurnInAnchor.TopLeft or BurnInAnchor.TopCenter or BurnInAnchor.TopRight ? pad - fm.Ascent :
            h - pad - fm.Descent;
        float plX = x - pad, plY = y + fm.Ascent - pad * 0.5f;
        var plate = new SKRect(plX, plY, plX + tw + pad * 2f, plY + lineH + pad);

        // Stacking: with a previous element already placed at this corner, move away from it until clear.
        if (stackEdge is { } edge)
        {
            // The clearance is how far the plate intrudes past the previous edge plus the gap; a
            // positive value moves it down for top corners and up for the rest.
            float clearance = EntersTop(b.Anchor) ? (edge + StackGap) - plate.Top : plate.Bottom - (edge - StackGap);
            if (clearance > 0)
            {
                y += EntersTop(b.Anchor) ? clearance : -clearance;
                plY = y + fm.Ascent - pad * 0.5f;
                plate = new SKRect(plX, plY, plX + tw + pad * 2f, plY + lineH + pad);
            }
        }

        // The stacking box is captured before any offset, so a declared offset never pushes later
        // elements in the same corner.
        var stack = plate;

        // A declared offset moves a non-auto element, clamped so its plate stays in the frame.
        if (b.Anchor != BurnInAnchor.Auto && (b.OffsetX != 0d || b.OffsetY != 0d))
        {
            // Offsets are fractions of the picture height without bands, because callers pass the
            // grown height as h.
            float sizeBasisH = Math.Max(1, h - ExtraRows);
            float ox = (float)(b.OffsetX * w);
            float oy = (float)(b.OffsetY * sizeBasisH);
            ox = Math.Clamp(ox, -plate.Left, w - plate.Right);
            oy = Math.Clamp(oy, -plate.Top, h - plate.Bottom);
            x += ox; y += oy;
            plate.Offset(ox, oy);
        }

        var glyph = new SKRect(x, y + fm.Ascent, x + tw, y + fm.Descent);
        // Boxed elements claim their whole plate, and unboxed ones only the glyph box.
        return new Placed(text, x, y, plate, b.Box ? plate : glyph, stack);
    }

    /// <summary>Where every element finally lands, placed exactly as <see cref="ComposeFrame"/> places it:
    /// the plate for boxed elements, the glyph box otherwise.</summary>
    public IReadOnlyList<(BurnInSource Source, float L, float T, float R, float B)> Footprints(int frameIndex, int w, int h)
    {
        var list = new List<(BurnInSource, float, float, float, float)>();
        // Stacking edges per occupied corner, starting empty exactly as ComposeFrame's do.
        var used = new Dictionary<BurnInAnchor, float>();
        int total = h + ExtraRows;
        foreach (var e in Resolved(w, h))
        {
            float sz = Math.Max(8, (float)(e.HeightFrac * h));
            using var font = new SKFont(_mono, sz) { Subpixel = true };
            // Sizing and padding follow exactly what DrawOne does, so the footprints match the
            // drawn pixels.
            var m = Place(e, w, total, frameIndex, font, Math.Max(4, sz / 3)
                , used.TryGetValue(e.Anchor, out float edge) ? edge : null);
            if (m is null) continue;
            var pr = m.Value;
            list.Add((e.Source, pr.Foot.Left, pr.Foot.Top, pr.Foot.Right, pr.Foot.Bottom));
            used[e.Anchor] = EntersTop(e.Anchor) ? pr.StackPlate.Bottom : pr.StackPlate.Top;
        }
        return list;
    }

    private void DrawOne(byte[] frame, int bytesPerPixel, int w, int h, int frameIndex, BurnIn b,
        // Each occupied corner's current inner edge, for stacking.
        Dictionary<BurnInAnchor, float> used,
        int sizeBasisHeight)
    {
        float sz = Math.Max(8, (float)(b.HeightFrac * sizeBasisHeight));
        using var paint = new SKPaint { Color = ColorOf(b.Color, b.Opacity), IsAntialias = true };
        using var font = new SKFont(_mono, sz) { Subpixel = true };

        var r = Place(b, w, h, frameIndex, font, Math.Max(4, sz / 3), used.TryGetValue(b.Anchor, out float edge) ? edge : null);
        if (r is not { } pr) return;
        used[b.Anchor] = EntersTop(b.Anchor) ? pr.StackPlate.Bottom : pr.StackPlate.Top;
        var text = pr.Text; float x = pr.X; float baseline = pr.Baseline;
        var plate = pr.Plate;
        var foot = pr.Foot;

        // The layer covers the element's footprint plus one pixel, clipped to the frame.
        int layerLeft = Math.Max(0, (int)Math.Floor(foot.Left) - 1), layerTop = Math.Max(0, (int)Math.Floor(foot.Top) - 1);
        int layerRight = Math.Min(w, (int)Math.Ceiling(foot.Right) + 1), layerBottom = Math.Min(h, (int)Math.Ceiling(foot.Bottom) + 1);
        int layerW = layerRight - layerLeft, layerH = layerBottom - layerTop;
        if (layerW <= 0 || layerH <= 0) return;

        // Plate and text are drawn into their own RGBA layer in frame coordinates, then blended onto the frame.
        var layerImage = new SKBitmap(new SKImageInfo(layerW, layerH, SKColorType.Rgba8888, SKAlphaType.Premul));
        try
        {
            using (var lc = new SKCanvas(layerImage))
            {
                lc.Clear(SKColors.Transparent);
                // Translating the canvas lets plate and text use frame coordinates unchanged.
                lc.Translate(-layerLeft, -layerTop);
                if (b.Box)
                    using (var plateP = new SKPaint { Color = new SKColor(0, 0, 0, (byte)(255 * Clamp01(0.55 * b.Opacity))), IsAntialias = true })
                        lc.DrawRoundRect(plate, 3, 3, plateP);
                lc.DrawText(text, x, baseline, SKTextAlign.Left, font, paint);
            }

            var layerPixels = new byte[layerW * layerH * 4];
            System.Runtime.InteropServices.Marshal.Copy(layerImage.GetPixels(), layerPixels, 0, layerPixels.Length);
            Blend(frame, bytesPerPixel, w, layerPixels, layerLeft, layerTop, layerW, layerH);
        }
        finally { layerImage?.Dispose(); }
    }

    /// <summary>Source-over one premultiplied RGBA layer onto an RGB frame in place, pixel by pixel.</summary>
    internal static void Blend(byte[] frame, int bytesPerPixel, int frameW, byte[] layer, int x0, int y0, int bw, int bh)
    {
        for (int yy = 0; yy < bh; yy++)
        {
            int src = yy * bw * 4;
            // Rows in the layer are bw * 4 bytes apart, while frame rows are frameW *
            // bytesPerPixel apart, offset to the layer's origin (x0, y0).
            int dst = ((y0 + yy) * frameW + x0) * bytesPerPixel;
            for (int xx = 0; xx < bw; xx++, src += 4, dst += bytesPerPixel)
            {
                // The layer is premultiplied, so each colour channel already carries its alpha and
                // is added as is, while the frame is scaled by the remaining coverage.
                int a = layer[src + 3];
                if (a == 0) continue;
                int inv = 255 - a;
                if (bytesPerPixel == 3)
                {
                    // The "+ 127" rounds the division to nearest: a frame value of 200 under alpha
                    // 128 keeps (200 * 127 + 127) / 255 = 100, and a layer value of 64 brings it
                    // to 164.
                    for (int ch = 0; ch < 3; ch++)
                        frame[dst + ch] = (byte)Math.Min(255, layer[src + ch] + (frame[dst + ch] * inv + 127) / 255);
                }
                else // 16-bit little-endian: the layer's 8-bit value is scaled by 257.
                {
                    // Scaling by 257 maps 255 to 65535 exactly, so a fully opaque white layer
                    // pixel gives full-scale 16-bit white.
                    for (int ch = 0; ch < 3; ch++)
                    {
                        int cur = frame[dst + ch * 2] | (frame[dst + ch * 2 + 1] << 8);
                        int outv = Math.Min(65535, layer[src + ch] * 257 + (cur * inv + 127) / 255);
                        frame[dst + ch * 2] = (byte)(outv & 255);
                        frame[dst + ch * 2 + 1] = (byte)(outv >> 8);
                    }
                }
            }
        }
    }

    private static SKColor ColorOf(string? name, double opacity)
    {
        // Opacity is clamped to 0..1 before scaling, so 1.5 gives alpha 255 and -0.2 gives 0
        // instead of wrapping in the byte cast.
        byte a = (byte)(255 * Clamp01(opacity));
        if (!string.IsNullOrWhiteSpace(name) && SKColor.TryParse(name, out var c)) return c.WithAlpha(a);
        // A missing or unparsable colour name falls back to white at the requested opacity.
        return new SKColor(255, 255, 255, a);
    }

    private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

    private readonly record struct Placed(string Text, float X, float Baseline, SKRect Plate, SKRect Foot, SKRect StackPlate);
}

/*
 * Draws subtitle cues over a video preview. A host calls Show with the lines and the picture
 * rectangle, or Clear, and AddLinesAt can build those lines from a track at a given time, with the
 * fade opacity and any image bytes attached. Render draws images first, then each text line: runs
 * become glyph-geometry pieces laid out along a pen, optionally restyled and wrapped by the
 * Override, placed through TimedTextLayout, and painted in two passes, effects then fills.
 * Vertical lines go through DrawVertical instead. Decoded bitmaps and font families are cached per
 * byte array in weak tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SelreRa.Core.TimedText;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using FontWeight = Avalonia.Media.FontWeight;

namespace SelreRa.Avalonia.Common.Video;

/// <summary>
/// Renders timed-text cues over the preview picture, styled by <see cref="TimedTextStyle"/> and <see
/// cref="TimedTextLayout"/>. Subtitles are displays: not hit-testable, clipped to the frame.
///
/// Each line of a cue is its own entry. Vertical text is drawn one character per cell down a column,
/// and ruby is a second set of glyphs at a fraction of the size beside its base.
/// </summary>
public sealed class SubtitleOverlay : Control
{
    /// <summary>
    /// Chip limits. Caption lines are judged only against CaptionChars, while other lines warn
    /// above RecommendedChars and show the error brush above MaxChars. For example, 60 characters
    /// warns and 80 shows the error brush.
    /// </summary>
    public const int RecommendedChars = 52, MaxChars = 79, CaptionChars = 32;
    /// <summary>
    /// Used when a style names no font, the track has no file for it, or MemoryFonts gives no
    /// family for the bytes.
    /// </summary>
    private static readonly FontFamily Fallback = new("Arial");
    /// <summary>
    /// Handed to FormattedText only so glyph geometry and widths can be measured; every visible
    /// colour comes from DrawGlyphs instead.
    /// </summary>
    private static readonly IBrush GeometryInk = new SolidColorBrush();

    /// <summary>Effect size used when a style gives none, in DCP pixels.</summary>
    public const double BorderDcpPx = 4;
    /// <summary>
    /// Picture rectangle in control coordinates; a zero width or height makes Render draw nothing.
    /// </summary>
    private Rect _frame;
    private IReadOnlyList<SubtitleLine> _lines = Array.Empty<SubtitleLine>();
    /// <summary>
    /// Keyed by the byte array's identity, so an entry lives only as long as its array does.
    /// </summary>
    private readonly ConditionalWeakTable<byte[], Bitmap> _bitmaps = new();
    private readonly ConditionalWeakTable<byte[], FontFamily> _families = new();
    /// <summary>Brush for a box behind each line, or null for none.</summary>
    public IBrush? Bar { get => _bar; set { if (Equals(_bar, value)) return; _bar = value; InvalidateVisual(); } }
    private IBrush? _bar;

    private bool _guides, _lengths;
    private SubtitleOverride? _override;
    /// <summary>
    /// Source picture width in pixels, used to scale bitmaps; 0 makes bitmaps draw at one bitmap
    /// pixel per control unit.
    /// </summary>
    private double _pictureWidth;

    /// <summary>Draw the action-safe and title-safe guide rectangles.</summary>
    public bool ShowGuides { get => _guides; set { if (_guides == value) return; _guides = value; InvalidateVisual(); } }

    /// <summary>Show a character-count chip beside each line.</summary>
    public bool ShowLengths { get => _lengths; set { if (_lengths == value) return; _lengths = value; InvalidateVisual(); } }
    // Guide and chip colours and fonts are set by the host.
    public IBrush? GuideLight { get; set; }
    /// <summary>
    /// Unlike Bar or ShowGuides, these setters do not invalidate, so a change shows on the next
    /// render.
    /// </summary>
    public IBrush? GuideDark { get; set; }
    public IBrush? ChipBackground { get; set; }
    public IBrush? ChipBorder { get; set; }
    public IBrush? ChipText { get; set; }
    public IBrush? ChipWarn { get; set; }
    public IBrush? ChipError { get; set; }
    public FontFamily? ChipFont { get; set; }

    public FontFamily? LabelFont { get; set; }

    /// <summary>The live authoring controls, or null to play the cues back as authored.</summary>
    public SubtitleOverride? Override { get => _override; set { if (Equals(_override, value)) return; _override = value; InvalidateVisual(); } }

    /// <summary>
    /// Counts text elements after trimming, so a base letter with a combining mark counts once and
    /// leading or trailing spaces do not count.
    /// </summary>
    public static int CharacterCount(string text) => new System.Globalization.StringInfo(text.Trim()).LengthInTextElements;

    public SubtitleOverlay()
    {
        IsHitTestVisible = false; // displays, not controls
        // Render also clips to the frame, so nothing drawn spills onto letterboxing inside the
        // control.
        ClipToBounds = true;
    }

    public void Show(IReadOnlyList<SubtitleLine> lines, Rect frame)
    {
        // The list is kept as given and read again on every render.
        _lines = lines;
        _frame = frame;
        InvalidateVisual();
    }

    public void Clear()
    {
        // Already empty, so no redraw is requested.
        if (_lines.Count == 0 && _frame == default) return;
        _lines = Array.Empty<SubtitleLine>();
        _frame = default;
        InvalidateVisual();
    }

    /// <summary>Cues active at a time, for the editor.</summary>
    public static void AddLinesAt(TimedTextTrack track, TimeSpan time, double fps, ICollection<SubtitleLine> into)
    {
        // The break assumes events are ordered by start time: the first cue starting after the
        // time ends the scan.
        foreach (var c in track.Events)
        {
            if (TimedTextLayout.BeforeCue(time, c.TimeIn, fps)) break;
            // Cues that have ended, or are empty fillers, are skipped without stopping the loop,
            // since a later-starting cue may still be live.
            if (TimedTextLayout.AtOrAfterCueEnd(time, c.TimeOut, fps) || c.IsEmptyFiller) continue;
            // Fade gives the cue's opacity at this time; zero or less means it is fully faded and
            // adds nothing.
            double op = TimedTextLayout.Fade(time, c.TimeIn, c.TimeOut, c.FadeIn, c.FadeOut, fps);
            if (op <= 0) continue;
            // Each image whose reference resolves to bytes becomes its own entry with no text;
            // unresolved references are dropped.
            foreach (var img in c.Images)
                if (track.ImageResources.TryGetValue(img.Reference, out byte[]? png))
                    into.Add(new SubtitleLine(SubtitleLine.NoText, c.Style, track.FontFiles, op, track.Standard) { Image = img, ImageBytes = png });
            // Each text line becomes an entry that shares the cue's style, fonts, opacity and
            // standard.
            foreach (var line in c.Lines)
                into.Add(new SubtitleLine(line, c.Style, track.FontFiles, op, track.Standard));
        }
    }

    public override void Render(DrawingContext ctx)
    {
        if (_frame.Width <= 0 || _frame.Height <= 0) return;
        double W = _frame.Width, H = _frame.Height;
        // Everything below, including guides and images, is clipped to the picture.
        using var clip = ctx.PushClip(_frame);
        if (_guides) DrawGuides(ctx);
        // Read once, so the whole frame is drawn with one set of overrides.
        var edit = _override;
        // Pictures first, so text is drawn over them.
        foreach (var line in _lines)
        {
            // Image entries are drawn in a first loop so that any text lands on top of them.
            if (line.Image is { } img && line.ImageBytes is { } png && line.Opacity > 0)
                DrawImage(ctx, img, png, line.Opacity);
        }
        // Wrapping happens only when the override asks for it, and may turn one line into several
        // rows.
        foreach (var line in edit?.Wrap == true ? Wrapped(_lines, W, H) : _lines)
        {
            // Image entries were handled above; faded or empty lines draw nothing.
            if (line.Image is not null || line.Opacity <= 0 || string.IsNullOrEmpty(line.Line.Text)) continue;
            // A line without runs is drawn as one run of its whole text, in the line's style or
            // else the cue's.
            IReadOnlyList<TimedTextRun> runs = line.Line.Runs.IsDefaultOrEmpty
                ? new TimedTextRun[] { new TimedTextRun(line.Line.Text, line.Line.Style ?? line.Style) }
                : line.Line.Runs;
            if (TextDirections.IsVertical(line.Line.Direction)) { DrawVertical(ctx, line, runs, W, H); continue; }
            var pieces = new List<Piece>();
            // penX is the advance from the line's left edge; penAsc and penDesc keep the furthest
            // reach above and below the baseline across every piece, script shifts and ruby
            // included, for sizing the bar and placing the chip.
            double penX = 0, penAsc = 0, penDesc = 0;
            foreach (var run in runs)
            {
                var st = edit is null ? run.Style : edit.Apply(run.Style);
                double px = TimedTextLayout.FontPx(st.SizePt, H);
                // Runs under one pixel are dropped entirely and add no advance.
                if (px < 1) continue;
                // A spacing run only moves the pen by its em amount.
                if (run.SpaceEm != 0) { penX += run.SpaceEm * px; continue; }
                // Super- and subscripts use 60% of the size and move half the base size: down for
                // Sub, up for the other script since y grows downward. At px 40, that gives size
                // 24 and a shift of +20 or -20.
                double size = st.Script == ScriptKind.Normal ? px : 0.6 * px;
                double shift = st.Script == ScriptKind.Normal ? 0 : (st.Script == ScriptKind.Sub ? 1 : -1) * 0.5 * px;
                var face = Face(edit, line.Fonts, st);
                double runLeft = penX;
                // With letter spacing, each text element is its own cell so spacing can go between
                // them; otherwise the whole run is one cell.
                IEnumerable<string> cells = st.SpacingEm != 0 ? Characters(run.Text) : new[] { run.Text };
                foreach (var cell in cells)
                {
                    var ft = Formatted(cell, face, size);
                    var geo = ft.BuildGeometry(default);
                    // The advance includes trailing whitespace, stretched by AspectAdjust.
                    double a = ft.WidthIncludingTrailingWhitespace * st.AspectAdjust;
                    // A cell with no geometry still advances the pen and counts toward the line's
                    // height.
                    if (geo is not null) pieces.Add(new Piece(geo, penX, shift, ft.Baseline, a, st, size));
                    penAsc = Math.Max(penAsc, ft.Baseline - shift);
                    penDesc = Math.Max(penDesc, ft.Height - ft.Baseline + shift);
                    penX += a + st.SpacingEm * px;
                }
                // Removes the spacing added after the last cell, so spacing sits only between
                // cells. For example, 3 cells at 0.1 em and px 40 leave 8 px: two gaps.
                if (st.SpacingEm != 0) penX -= st.SpacingEm * px;
                // Ruby: a run's reading at a fraction of the size above or below the base,
                // centred over whatever width that base comes to.
                if (run.Ruby is { Text.Length: > 0 } ruby)
                {
                    // Ruby keeps the base's colours and effect, but never underlines or takes a
                    // script shift.
                    var rubySt = st with { AspectAdjust = ruby.AspectAdjust, Underline = false, Script = ScriptKind.Normal };
                    double rpx = ruby.SizeEm * px;
                    // The gap between ruby characters is the ruby's own spacing plus the base's,
                    // both in base ems.
                    double rakes = (ruby.SpacingEm + st.SpacingEm) * px;
                    var feet = Characters(ruby.Text).Select(c => (f: Formatted(c, face, rpx), c)).ToList();
                    // Ruby width is every character's stretched advance plus a gap between each
                    // pair.
                    double rw = feet.Sum(c => c.f.WidthIncludingTrailingWhitespace * ruby.AspectAdjust) + rakes * (feet.Count - 1);
                    // Centres the ruby over the base's span. A 100-wide base at runLeft 50 with
                    // 60-wide ruby starts it at 70; wider ruby starts left of the base.
                    double rx = runLeft + (penX - runLeft - rw) / 2;
                    // The ruby baseline offset is in base ems, so it scales with the run.
                    double rubyShift = TimedTextLayout.RubyBaselineEm(ruby) * px;
                    foreach (var (ft, _) in feet)
                    {
                        double aw = ft.WidthIncludingTrailingWhitespace * ruby.AspectAdjust;
                        var geo = ft.BuildGeometry(default);
                        if (geo is not null) pieces.Add(new Piece(geo, rx, rubyShift, ft.Baseline, aw, rubySt, rpx));
                        // Ruby counts toward the line's extent, so the bar grows to cover it.
                        penAsc = Math.Max(penAsc, ft.Baseline - rubyShift);
                        penDesc = Math.Max(penDesc, ft.Height - ft.Baseline + rubyShift);
                        rx += aw + rakes;
                    }
                }
            }
            // Nothing in the line produced geometry.
            if (pieces.Count == 0) continue;
            // Horizontal placement needs the finished advance penX, so it comes after layout.
            // RaisePct lifts the baseline by a share of frame height: 5 on a 1080 frame is 54 px.
            double x = _frame.X + TimedTextLayout.X(line.Line.HAlign, line.Line.HPositionPct / 100, W, penX);
            double baseline = _frame.Y + TimedTextLayout.Top(line.Standard, line.Line.VAlign, line.Line.VPositionPct / 100, H, 0, 0) - (edit?.RaisePct ?? 0) / 100 * H;
            if (Bar is { } bar)
            {
                // Padding is 15% of the line height plus the widest effect reach, so the box
                // doesn't cut the halo. Ascent 30, descent 10 and reach 2 give 8.
                double reach = pieces.Max(pc => EffectReach(pc.St, pc.Px, W));
                double bp = (penAsc + penDesc) * 0.15 + reach;
                using var o = ctx.PushOpacity(line.Opacity);
                ctx.FillRectangle(bar, new Rect(x - bp, baseline - penAsc - reach, penX + 2 * bp, penAsc + penDesc + 2 * reach));
            }
            // The chip sits 8 px past the end of the line.
            if (_lengths) DrawChip(ctx, line.Line.Text, line.IsCaption, x + penX + 8, baseline, penAsc);
            // Effect under the fill so the glyph draws over its own stroke, which is how it reads.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (var (geo0, gx, shift, gb, gw, st, px) in pieces)
                {
                    var geo = geo0;
                    // The underline is a bar a tenth of the size below the baseline, so it scales with the glyph.
                    if (st.Underline)
                    {
                        var both = new GeometryGroup();
                        both.Children.Add(geo0);
                        // The bar is built in unscaled glyph space, so its width is divided by
                        // AspectAdjust, which the placement matrix multiplies back in.
                        both.Children.Add(new RectangleGeometry(new Rect(0, gb + 0.1 * px, gw / st.AspectAdjust, 0.1 * px)));
                        geo = both;
                    }
                    // Matrices apply left to right: move the baseline to y 0, stretch
                    // horizontally, shear if italic, then move to the pen position.
                    var place = Matrix.CreateTranslation(0, -gb) * Matrix.CreateScale(st.AspectAdjust, 1);
                    // The shear factor is tan 12°. With ItalicLeft the factor is positive, so
                    // points above the baseline (negative y) move left; otherwise they move right.
                    if (st.Italic) place *= new Matrix(1, 0, (st.ItalicLeft ? 1 : -1) * Math.Tan(Math.PI / 15), 1, 0, 0);
                    place *= Matrix.CreateTranslation(x + gx, baseline + shift);
                    DrawGlyphs(ctx, geo, place, st, px, line.Opacity, line.Standard, W, pass);
                }
            }
        }
    }

    /// <summary>The style's effect size in pixels, or the default DCP border scaled to the picture.</summary>
    private static double EffectBase(TimedTextStyle st, double px, double W) =>
        st.EffectSizeEm is { } em ? em * px : TimedTextLayout.DcpPx(BorderDcpPx, W);

    /// <summary>
    /// How far an effect reaches past the glyph outline, used to size the box behind a line so it
    /// does not cut the effect off.
    /// </summary>
    private double EffectReach(TimedTextStyle st, double px, double W)
    {
        // No effect, so nothing reaches past the outline.
        if (st.Effect == EffectKind.None) return 0;
        // Thickness defaults to 1 when there is no override.
        double e = EffectBase(st, px, W), t = _override?.Thickness ?? 1;
        // Shadow reach is its offset up to the base size plus any spread beyond it. A border with
        // a default size reaches half the band, and an explicit size reaches the full band. With e
        // 4 and t 1, the default border reaches 2.
        return st.Effect switch
        {
            EffectKind.Shadow => e * Math.Min(t, 1) + e * Math.Max(0, t - 1),
            _ => st.EffectSizeEm is not null ? e * t : e * t / 2,
        };
    }

    /// <summary>
    /// Weight and slant are always normal here, since bold is drawn as a stroke and italic as a
    /// shear.
    /// </summary>
    private Typeface Face(SubtitleOverride? ov, IReadOnlyDictionary<string, byte[]> fonts, TimedTextStyle st) =>
        new(ov?.Family ?? FamilyFor(fonts, st.FontId), FontStyle.Normal, FontWeight.Normal);

    private static FormattedText Formatted(string text, Typeface face, double px) =>
        new(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face, px, GeometryInk);

    private void DrawGlyphs(DrawingContext ctx, Geometry geo, Matrix place, TimedTextStyle st, double px, double opacity, SubtitleStandard standard, double W, int pass)
    {
        // Bold is a stroke of a twentieth of the size around the fill.
        var ov = _override;
        // Only Bold gets the stroke; every other weight draws the plain outline.
        double bw = st.Weight == SelreRa.Core.TimedText.FontWeight.Bold ? 0.05 * px : 0;
        // Pass 1 is the fill, stroked in the same brush when bold.
        if (pass == 1)
        {
            var brush = new SolidColorBrush(ToColor(st.FillColor, opacity));
            using var p = ctx.PushTransform(place);
            ctx.DrawGeometry(brush, bw > 0 ? new Pen(brush, bw, lineJoin: PenLineJoin.Round) : null, geo);
            return;
        }
        // For Png tracks, the effect takes the fill's alpha; otherwise it keeps its own.
        var c = standard == SubtitleStandard.Png ? System.Drawing.Color.FromArgb(st.FillColor.A, st.EffectColor) : st.EffectColor;
        double base0 = EffectBase(st, px, W), th = ov?.Thickness ?? 1;
        // The band is the base effect size scaled by the override thickness.
        double band = base0 * th;
        switch (st.Effect)
        {
            case EffectKind.Border:
            {
                // A pen straddles the outline, so its width is twice the halo; the fill drawn
                // later covers the inner half. A base of 4 at thickness 1 gives halo 2 and a
                // 4-wide pen.
                double halo = st.EffectSizeEm is null ? band / 2 : band;
                using var p = ctx.PushTransform(place);
                if (st.Feather) { Feathered(ctx, geo, c, opacity, bw, halo, fillInside: false); break; }
                var brush = new SolidColorBrush(ToColor(c, opacity));
                ctx.DrawGeometry(null, new Pen(brush, 2 * halo + bw, lineJoin: PenLineJoin.Round), geo);
                break;
            }
            case EffectKind.Shadow:
            {
                // The offset grows with thickness up to the base size, and thickness above 1
                // becomes spread. Base 4 at thickness 1.5 gives offset 4 and spread 2, so the pen
                // is 4 plus the bold width.
                double dx = base0 * Math.Min(th, 1), roll = base0 * Math.Max(0, th - 1);
                using var p = ctx.PushTransform(place * Matrix.CreateTranslation(dx, dx));
                var brush = new SolidColorBrush(ToColor(c, opacity));
                double reach = bw + 2 * roll;
                // The feathered shadow spreads over its offset plus spread and fills the glyph
                // itself.
                if (st.Feather) Feathered(ctx, geo, c, opacity, reach, dx + roll, fillInside: true);
                else ctx.DrawGeometry(brush, reach > 0 ? new Pen(brush, reach, lineJoin: PenLineJoin.Round) : null, geo);
                break;
            }
        }
    }
    /// <summary>
    /// A soft edge: eight rings of the colour, widest and faintest first, each drawn so that the
    /// coverage builds up to the profile's value at its width.
    ///
    /// <paramref name="fillInside"/> also fills the glyph itself at the full alpha, as a shadow needs.
    /// </summary>
    private static void Feathered(DrawingContext ctx, Geometry geo, System.Drawing.Color c, double opacity, double bold, double reach, bool fillInside)
    {
        // A fully transparent colour leaves nothing to draw.
        if (c.A == 0) return;
        // a is the peak alpha, after applying the line opacity.
        double a = c.A / 255.0 * Math.Clamp(opacity, 0, 1);
        const int n = 8;
        double k = 0;
        // Ring widths shrink from 2·reach+bold for i = 8 down to reach/4+bold for i = 1.
        for (int i = n; i >= 1; i--)
        {
            // The widest ring targets a/16 and the narrowest 15a/16.
            double alpha = a * (1 - (i - 0.5) / n); // each ring is the mean of the profile across its width
            // Source-over: a ring drawn at <c>ko</c> over coverage <c>k</c> raises the total
            // coverage to k + ko*(1-k), which is <c>alpha</c>.
            double ko = k >= 1 ? 0 : 1 - (1 - alpha) / (1 - k);
            if (ko > 0) ctx.DrawGeometry(null, new Pen(Translucent(ko), 2 * reach * i / n + bold, lineJoin: PenLineJoin.Round), geo);
            k = alpha;
        }
        // The solid body at full alpha, with the bold width as a mitred stroke.
        if (fillInside) ctx.DrawGeometry(Translucent(a), bold > 0 ? new Pen(Translucent(a), bold, lineJoin: PenLineJoin.Miter) : null, geo);

        // Divides by the colour's own alpha because ToColor multiplies by it again. For A 128 and
        // coverage 0.25, that gives about 64, and ToColor's clamp caps any result at A.
        SolidColorBrush Translucent(double coverage) => new(ToColor(c, Math.Clamp(coverage, 0, 1) / (c.A / 255.0)));
    }

    public double PictureWidth { get => _pictureWidth; set { if (_pictureWidth == value) return; _pictureWidth = value; InvalidateVisual(); } }

    private void DrawImage(DrawingContext ctx, TimedTextImage img, byte[] png, double opacity)
    {
        if (!_bitmaps.TryGetValue(png, out var bmp))
        {
            // Bytes that fail to decode skip the image for this render, and nothing is cached.
            try { bmp = new Bitmap(new System.IO.MemoryStream(png)); } catch { return; }
            _bitmaps.AddOrUpdate(png, bmp);
        }
        // Bitmap pixels are picture pixels, scaled to the frame.
        double s = _frame.Width / (_pictureWidth > 0 ? _pictureWidth : _frame.Width);
        double w = bmp.PixelSize.Width * s, h = bmp.PixelSize.Height * s;
        // TimedTextImages places the already scaled size inside the frame.
        var dest = new Rect(_frame.X + TimedTextImages.Left(img, _frame.Width, w),
                            _frame.Y + TimedTextImages.Top(img, _frame.Height, h), w, h);
        using var o = ctx.PushOpacity(Math.Clamp(opacity, 0, 1));
        // Bitmaps are usually scaled down into the preview, so high-quality interpolation is used.
        using var r = ctx.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.HighQuality });
        ctx.DrawImage(bmp, new Rect(0, 0, bmp.PixelSize.Width, bmp.PixelSize.Height), dest);
    }

    /// <summary>
    /// One cell per character, stacked down a column centred on the line's position. Sideways runs
    /// are turned a quarter, and bottom-to-top lines are reversed.
    /// </summary>
    private void DrawVertical(DrawingContext ctx, SubtitleLine s, IReadOnlyList<TimedTextRun> runs, double W, double H)
    {
        var ov = _override;
        var cells = new List<Cell>();
        // Each ruby is kept with the style, size and face of its base run, and is drawn after the
        // base column is placed.
        var rubies = new List<(TimedTextRuby ruby, TimedTextStyle st, double px, Typeface face)>();
        foreach (var run in runs)
        {
            var st = ov is null ? run.Style : ov.Apply(run.Style);
            double px = TimedTextLayout.FontPx(st.SizePt, H);
            if (px < 1) continue;
            // A spacing run becomes an empty cell that only takes height.
            if (run.SpaceEm != 0) { cells.Add(new Cell { Height = run.SpaceEm * px, St = st }); continue; }
            var face = Face(ov, s.Fonts, st);
            // Cells point back to their ruby by index, so ruby can be centred on the cells it
            // covers.
            int ri = -1; // index of this run's ruby, or -1 for none
            if (run.Ruby is { Text.Length: > 0 } ruby) { ri = rubies.Count; rubies.Add((ruby, st, px, face)); }
            // An HGroup run stays one cell, set horizontally inside the column.
            IEnumerable<string> chars = run.HGroup ? new[] { run.Text } : Characters(run.Text);
            foreach (var ca in chars)
            {
                var ft = Formatted(ca, face, px);
                double adv = ft.WidthIncludingTrailingWhitespace * st.AspectAdjust;
                // Ascent as a share of line height; 0.8 when the text reports no height.
                double asc = ft.Height > 0 ? ft.Baseline / ft.Height : 0.8;
                // An upright cell is always one em tall plus spacing, whatever the glyph's width.
                var c = new Cell { Ft = ft, Geo = ft.BuildGeometry(default), St = st, Px = px, Width = adv, Ruby = ri, Turn = run.Rotate, Height = px + st.SpacingEm * px, BaseFromTop = px * asc };
                // A turned run's cell is as tall as its advance and one em wide.
                if (run.Rotate != RotateKind.None) { c.Height = adv + st.SpacingEm * px; c.Width = px; } // turned sideways
                cells.Add(c);
            }
        }
        // Nothing with geometry, so nothing to draw or anchor.
        if (cells.All(c => c.Geo is null)) return;
        // Reversing before tops are assigned makes the first character end up lowest.
        if (s.Line.Direction == TextDirection.BottomToTopVertical) cells.Reverse();
        double top = 0;
        // After this loop, top holds the column's full height, spacing cells included.
        foreach (var c in cells) { c.Top = top; top += c.Height; }
        var glyphs = cells.Where(c => c.Geo is not null).ToList();
        // TimedTextLayout picks which glyph's baseline sits on the anchor, and the whole column
        // shifts so it lands there.
        var anchor = glyphs[TimedTextLayout.VerticalAnchorIndex(s.Line.VAlign, glyphs.Count)];
        double blockTop = _frame.Y + TimedTextLayout.AnchorBaseline(s.Line.VAlign, s.Line.VPositionPct / 100, H) - (ov?.RaisePct ?? 0) / 100 * H
                          - (anchor.Top + anchor.BaseFromTop);
        foreach (var c in cells) c.Top += blockTop;
        double baseX = _frame.X + TimedTextLayout.VerticalCenterX(s.Line.HAlign, s.Line.HPositionPct / 100, W);
        if (Bar is { } bar)
        {
            // The bar spans the widest cell plus 15% of it and the widest effect reach.
            double cw = glyphs.Max(c => c.Width), bp = cw * 0.15 + glyphs.Max(c => EffectReach(c.St, c.Px, W));
            using var o = ctx.PushOpacity(s.Opacity);
            ctx.FillRectangle(bar, new Rect(baseX - cw / 2 - bp, cells[0].Top - bp, cw + 2 * bp, top + 2 * bp));
        }
        var rubyCells = new List<Cell>(); // ruby is a column of its own beside its base
        for (int ri = 0; ri < rubies.Count; ri++)
        {
            // Base glyphs carrying ruby ri; a ruby whose base drew no glyphs is skipped.
            var group = glyphs.Where(c => c.Ruby == ri).ToList();
            if (group.Count == 0) continue;
            var (ruby, st, px, face) = rubies[ri];
            var rubySt = st with { AspectAdjust = ruby.AspectAdjust, Underline = false, Script = ScriptKind.Normal };
            // rakes is the pitch between ruby characters: one ruby em plus spacing.
            double rpx = ruby.SizeEm * px, rakes = rpx + (ruby.SpacingEm + st.SpacingEm) * px;
            var feet = Characters(ruby.Text).Select(c => Formatted(c, face, rpx)).ToList();
            double colw = feet.Max(f => f.WidthIncludingTrailingWhitespace * ruby.AspectAdjust);
            // The ruby column sits half the widest base glyph away from the centre, plus its
            // offset, on the chosen side.
            double off = group.Max(c => c.Width) / 2 + ruby.OffsetEm * px;
            double x = ruby.Position == RubyPosition.Right ? baseX + off + colw / 2 : baseX - off - colw / 2;
            double ct = group.Min(c => c.Top), cb = group.Max(c => c.Top + c.Height);
            // The last character has no trailing gap. For rpx 20, rakes 24 and 3 characters, that
            // is 72 − 4 = 68.
            double span = rakes * feet.Count - (rakes - rpx);
            // The ruby is centred on its base glyphs' span.
            double t = (ct + cb) / 2 - span / 2;
            foreach (var ft in feet)
            {
                double asc = ft.Height > 0 ? ft.Baseline / ft.Height : 0.8;
                // Setting X moves these cells out of the base column.
                rubyCells.Add(new Cell { Ft = ft, Geo = ft.BuildGeometry(default), St = rubySt, Px = rpx, Top = t, Height = rpx, Width = ft.WidthIncludingTrailingWhitespace * ruby.AspectAdjust, BaseFromTop = rpx * asc, X = x });
                t += rakes;
            }
        }
        // Pass 0 draws every effect over both columns, then pass 1 every fill, so no effect
        // covers a neighbouring glyph's fill.
        for (int pass = 0; pass < 2; pass++)
        {
            foreach (var c in glyphs.Concat(rubyCells))
            {
                if (c.Geo is null || c.Ft is null) continue;
                // NaN X means the cell is in the base column.
                double cell = double.IsNaN(c.X) ? baseX : c.X;
                var place = c.Turn != RotateKind.None
                    // A turned glyph is rotated about the centre of its box.
                    ? Matrix.CreateTranslation(-c.Ft.WidthIncludingTrailingWhitespace / 2, -c.Ft.Height / 2) * Matrix.CreateScale(c.St.AspectAdjust, 1)
                      * Matrix.CreateRotation((c.Turn == RotateKind.Clockwise ? 90 : -90) * Math.PI / 180)
                      * Matrix.CreateTranslation(cell, c.Top + c.Height / 2)
                    : Matrix.CreateTranslation(-c.Ft.WidthIncludingTrailingWhitespace / 2, -c.Ft.Baseline) * Matrix.CreateScale(c.St.AspectAdjust, 1)
                      * (c.St.Italic ? new Matrix(1, Math.Tan(Math.PI / 15) * (c.St.ItalicLeft ? 1 : -1), 0, 1, 0, 0) : Matrix.Identity)
                      * Matrix.CreateTranslation(cell, c.Top + c.BaseFromTop);
                // Both columns share the pass loop, so ruby effects also stay under base fills.
                DrawGlyphs(ctx, c.Geo, place, c.St, c.Px, s.Opacity, s.Standard, W, pass);
            }
        }
    }

    /// <summary>
    /// Splits a line wider than 60% of the picture at spaces into rows one leading apart. Each row
    /// is a plain line in the line's style.
    /// </summary>
    private IEnumerable<SubtitleLine> Wrapped(IReadOnlyList<SubtitleLine> lines, double W, double H)
    {
        // The local Width function reads these, so they are reset for each line before measuring.
        TimedTextStyle st = default!;
        double px = 0;
        Typeface face = default;
        foreach (var s in lines)
        {
            // Only reached when the override asks to wrap, so it is set.
            st = _override!.Apply(s.Line.Style ?? s.Style);
            px = TimedTextLayout.FontPx(st.SizePt, H);
            face = new Typeface(_override.Family ?? FamilyFor(s.Fonts, st.FontId));
            string all = s.Line.Text.Trim();
            // Images, vertical lines, tiny text and lines within 60% of the width pass through
            // unchanged.
            if (s.Image is not null || TextDirections.IsVertical(s.Line.Direction) || px < 1 || Width(all) <= 0.6 * W) { yield return s; continue; }
            var rows = new List<string>();
            string cur = "";
            // Greedy fill: a word wider than the limit on its own still takes a row, and repeated
            // spaces collapse.
            foreach (var word in all.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string t = cur.Length == 0 ? word : cur + " " + word;
                if (cur.Length > 0 && Width(t) > 0.6 * W) { rows.Add(cur); cur = word; }
                else cur = t;
            }
            if (cur.Length > 0) rows.Add(cur);
            // The row step is 1.18 em as a percentage of frame height: px 40 on 1080 gives about
            // 4.37.
            double stepPct = 1.18 * px / H * 100; // leading
            for (int i = 0; i < rows.Count; i++)
            {
                // For bottom alignment the last row keeps the line's own position and earlier rows
                // take larger offsets; otherwise the first row keeps it.
                double off = s.Line.VAlign == VAlign.Bottom ? (rows.Count - 1 - i) * stepPct : i * stepPct;
                // Rows drop runs, so each draws as plain text in one style.
                var l = s.Line with { Text = rows[i], Runs = [], Style = s.Line.Style ?? s.Style, VPositionPct = s.Line.VPositionPct + off };
                yield return s with { Line = l };
            }
        }
        double Width(string t)
        {
            var f = new FormattedText(t, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face, px, null);
            return f.WidthIncludingTrailingWhitespace * st.AspectAdjust;
        }
    }

    private void DrawGuides(DrawingContext ctx)
    {
        if (GuideLight is null || GuideDark is null) return;
        // The dark dash starts 6 units in, filling the light dash's gaps, so the guide shows on
        // light and dark pictures alike.
        var light = new Pen(GuideLight, 1, new DashStyle([6, 6], 0));
        var dark = new Pen(GuideDark, 1, new DashStyle([6, 6], 6));
        var face = new Typeface(LabelFont ?? FontFamily.Default);
        (double inset, string label) Draw((double inset, string label) t)
        {
            // Deflates every side by the fraction of the frame's width and height.
            var g = _frame.Deflate(new Thickness(_frame.Width * t.inset, _frame.Height * t.inset));
            ctx.DrawRectangle(null, dark, g);
            ctx.DrawRectangle(null, light, g);
            var p = new Point(g.X + 4, g.Y + 4);
            // The dark copy one unit down and right shadows the light label.
            ctx.DrawText(new FormattedText(t.label, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face, 11, GuideDark), p + new Point(1, 1));
            ctx.DrawText(new FormattedText(t.label, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face, 11, GuideLight), p);
            return t;
        }
        Draw((0.05, "Action safe 5 % (convention)"));
        Draw((0.10, "Title safe 10 % (convention)"));
    }

    private void DrawChip(DrawingContext ctx, string text, bool caption, double x, double baseline, double above)
    {
        int n = CharacterCount(text);
        // For example, 40 characters on a caption line shows the error brush, and 60 on a normal
        // line shows the warn brush.
        var brush = caption ? n > CaptionChars ? ChipError : ChipText
            : n > MaxChars ? ChipError : n > RecommendedChars ? ChipWarn : ChipText;
        // The label shows the count against the recommended limit, or the caption limit.
        var ft = new FormattedText($"{n} / {(caption ? CaptionChars : RecommendedChars)}",
            System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(ChipFont ?? FontFamily.Default, weight: FontWeight.SemiBold), 11, brush ?? ChipText);
        // The chip's centre sits half the line's ascent above the baseline.
        var box = new Rect(x, baseline - above / 2 - ft.Height / 2 - 1, ft.Width + 8, ft.Height + 2);
        ctx.DrawRectangle(ChipBackground, ChipBorder is null ? null : new Pen(ChipBorder), box, 4, 4);
        ctx.DrawText(ft, new Point(box.X + 4, box.Y + 1));
    }

    private static IEnumerable<string> Characters(string text)
    {
        // Splits into text elements, keeping surrogate pairs and combining marks together.
        var e = System.Globalization.StringInfo.GetTextElementEnumerator(text);
        while (e.MoveNext()) yield return (string)e.Current;
    }

    private FontFamily FamilyFor(IReadOnlyDictionary<string, byte[]> fonts, string? fontId)
    {
        // Missing IDs or files use the fallback without caching.
        if (fontId is null || fonts is null || !fonts.TryGetValue(fontId, out var bytes)) return Fallback;
        if (_families.TryGetValue(bytes, out var fam)) return fam;
        fam = MemoryFonts.FamilyFor(bytes) ?? Fallback;
        // The fallback is cached too, so bytes that give no family are not loaded again.
        _families.AddOrUpdate(bytes, fam);
        return fam;
    }

    /// <summary>The colour with its alpha scaled by <paramref name="opacity"/>.</summary>
    private static Color ToColor(System.Drawing.Color c, double opacity) =>
        Color.FromArgb((byte)Math.Round(c.A * Math.Clamp(opacity, 0, 1)), c.R, c.G, c.B);

    /// <summary>
    /// One glyph geometry with its pen x, script shift, baseline, stretched advance, style and
    /// pixel size.
    /// </summary>
    private readonly record struct Piece(Geometry Geo, double X, double Shift, double Baseline, double Width, TimedTextStyle St, double Px);

    /// <summary>
    /// One step of a vertical column. Top is relative until the column is anchored, then absolute.
    /// </summary>
    private sealed class Cell
    {
        public FormattedText? Ft;
        public Geometry? Geo;
        public double Px;
        public double Width;
        public double Height;
        public double BaseFromTop;
        public RotateKind Turn;
        public double Top;
        public TimedTextStyle St = TimedTextStyle.Default;
        /// <summary>
        /// -1 means no ruby; otherwise an index into the rubies list.
        /// </summary>
        public int Ruby = -1;
        /// <summary>
        /// NaN places the cell on the base column centre.
        /// </summary>
        public double X = double.NaN;
    }
}

using System.Buffers;
using System.Buffers.Binary;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using SelreRa.Core.TimedText;
using SkiaSharp;

namespace SelreRa.Core.DCP;

/// <summary>
/// Burns XML subtitle/caption events into video BGRA buffers, for output formats whose container
/// cannot carry timed text. XML is vector, so text is shaped and antialiased at the raster's own
/// pixel grid. The compositing kernel is <see cref="BurnInCompositor"/>.
/// </summary>
public sealed class SubtitleBurner
{
    private readonly IReadOnlyList<SubtitleSource> _sources;
    private readonly double _fps;
    private readonly Dictionary<(Guid TrackId, string Font), SKTypeface> _faces = new();
    private readonly List<long> _cueStarts = new();
    /// <param name="sources">Subtitle tracks to burn, each with its reel frame range.</param>
    /// <param name="fps">Reel rate; reel-relative frame → timeline time is <c>(frame − ReelStart) / fps + StartTime</c>.</param>
    public SubtitleBurner(IReadOnlyList<SubtitleSource> sources, double fps)
    {
        // A null source list is treated as no tracks, so every lookup below sees an empty set
        // rather than throwing.
        _sources = sources ?? Array.Empty<SubtitleSource>();
        // A zero or negative rate falls back to 24 so the frame/time conversions never divide by
        // zero.
        _fps = fps > 0 ? fps : 24.0;
        foreach (var src in _sources)
        {
            foreach (var ev in src.Track.Events)
            {
                // Empty filler events are neither counted as cues nor as skipped.
                if (ev.IsEmptyFiller) { continue; }
                if (!IsBurnable(ev)) { SkippedCues++; continue; }
                // Cue start in reel frames: at 24 fps, a cue 2.5 s after the track start in a reel
                // starting at frame 100 lands on 100 + 60 = 160.
                _cueStarts.Add(src.ReelStartFrame + (long)Math.Round((ev.TimeIn - src.Track.StartTime).TotalSeconds * _fps));
            }
        }
        // Sorted so CueFrameAtOrAfter can take the first match as the earliest start at or after
        // the frame.
        _cueStarts.Sort();
    }

    /// <summary>Cues the burn cannot draw (image subtitles, vertical text, ruby).</summary>
    public int SkippedCues { get; }

    public int Cues => _cueStarts.Count;
    public bool IsEmpty => _cueStarts.Count == 0;

    /// <summary>Whether the burn renders this cue (horizontal text without ruby; never images).</summary>
    private static bool IsBurnable(TimedTextEvent ev) =>
        ev.IsImage ? false :
        (!ev.Images.IsDefaultOrEmpty ? false :
        (ev.Lines.IsDefaultOrEmpty ? false : !ev.Lines.Any(l => TextDirections.IsVertical(l.Direction) || l.Runs.Any(r => r.Ruby is not null))));

    /// <summary>Reel-relative frame of the first cue starting at or after <paramref name="frame"/>, wrapping to the first cue.</summary>
    public long? CueFrameAtOrAfter(long frame)
    {
        if (_cueStarts.Count == 0) { return null; }
        var i = _cueStarts.FindIndex(c => c >= frame);
        // No cue at or after the frame wraps to the earliest cue instead of returning null.
        return i >= 0 ? _cueStarts[i] : _cueStarts[0];
    }

    /// <summary>
    /// A frame that shows a cue: <paramref name="frame"/> itself when a cue has ink there, else the
    /// next cue start nudged a few frames in, since a frame exactly at a cue boundary may show nothing.
    /// </summary>
    public long FrameWithCue(long frame)
    {
        if (HasCueAt(frame)) { return frame; }
        var cue = CueFrameAtOrAfter(frame);
        if (cue is null) { return frame; }
        // Probes from deep inside the cue back to its start, so a cue whose first frames are still
        // fading in or rounded out still yields a frame with ink.
        foreach (var step in new long[] { 12, 6, 3, 1, 0 })
        {
            if (HasCueAt(cue.Value + step)) { return cue.Value + step; }
        }
        // No probe showed ink (for example a very short cue or one outside every reel range), so
        // the bare start is returned.
        return cue.Value;
    }

    /// <summary>Whether any burnable cue still has ink at <paramref name="frame"/>.</summary>
    public bool HasCueAt(long frame)
    {
        foreach (var s in _sources)
        {
            // The end frame is exclusive; a frame outside a source's reel range never consults
            // that track.
            if (frame < s.ReelStartFrame || frame >= s.ReelEndFrame) { continue; }
            var t = TimeAt(s, frame);
            foreach (var ev in s.Track.Events)
            {
                if (TimedTextLayout.BeforeCue(t, ev.TimeIn, _fps)) { break; } // events are ordered: nothing later can be showing either
                // Filler and unburnable events are skipped here too, so this agrees with what Draw
                // actually paints.
                if (TimedTextLayout.AtOrAfterCueEnd(t, ev.TimeOut, _fps) || ev.IsEmptyFiller || !IsBurnable(ev)) { continue; }
                // A fully faded frame counts as no ink, matching Draw, which skips cues with zero
                // fade.
                if (TimedTextLayout.Fade(t, ev.TimeIn, ev.TimeOut, ev.FadeIn, ev.FadeOut, _fps) > 0) { return true; }
            }
        }
        return false;
    }

    private TimeSpan TimeAt(SubtitleSource s, long frame) =>
        TimeSpan.FromSeconds((frame - s.ReelStartFrame) / _fps) + s.Track.StartTime;

    /// <summary>
    /// Blends the subtitles active at <paramref name="frameIndex"/> into the frame buffer,
    /// each line at its own HPosition/VPosition and VAlign. <paramref name="yOffset"/> shifts
    /// the burn vertically.
    /// </summary>
    public void Draw(byte[] frame, int bytesPerPixel, int w, int h, int frameIndex, int yOffset = 0)
    {
        foreach (var s in _sources)
        {
            if (frameIndex < s.ReelStartFrame || frameIndex >= s.ReelEndFrame) { continue; }
            var t = TimeAt(s, frameIndex);
            foreach (var ev in s.Track.Events)
            {
                if (TimedTextLayout.BeforeCue(t, ev.TimeIn, _fps)) { break; } // events are ordered: nothing later can be showing either
                if (TimedTextLayout.AtOrAfterCueEnd(t, ev.TimeOut, _fps) || ev.IsEmptyFiller || !IsBurnable(ev)) { continue; }
                var fade = TimedTextLayout.Fade(t, ev.TimeIn, ev.TimeOut, ev.FadeIn, ev.FadeOut, _fps);
                if (fade <= 0) { continue; }
                foreach (var line in ev.Lines)
                {
                    DrawLine(frame, bytesPerPixel, w, h, s.Track, ev, line, fade, yOffset);
                }
            }
        }
    }

    private SKTypeface Face(TimedTextTrack track, TimedTextStyle st)
    {
        var font = st.FontId ?? "";
        // Faces are cached per track and font id, since two tracks may embed different data under
        // the same id.
        if (_faces.TryGetValue((track.Id, font), out var face)) { return face; }
        SKTypeface? tf = null;
        if (font.Length > 0 && track.FontFiles.TryGetValue(font, out var data) && data.Length > 0)
        {
            // Unreadable embedded font data falls through to the family hints instead of failing
            // the burn.
            try { tf = SKTypeface.FromData(SKData.CreateCopy(data)); } catch { tf = null; }
        }
        // Family hints in preference order, each verified to resolve rather than silently
        // substituting another face.
        tf ??= new[] { st.FontFamilyHint, "Arial", "Helvetica", "Helvetica Neue", "DejaVu Sans" }
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Select(SKTypeface.FromFamilyName)
            .FirstOrDefault(r => r is not null && !string.IsNullOrEmpty(r.FamilyName))
            ?? SKTypeface.Default;
        // The fallback face is cached as well, so a failed load is not retried on every line.
        return _faces[(track.Id, font)] = tf;
    }

    /// <summary>Effect size: the style's em size scaled to the font, else a 4 px default scaled to the raster width.</summary>
    private static double EffectBase(TimedTextStyle st, double px, double w) =>
        st.EffectSizeEm is { } em ? em * px : TimedTextLayout.DcpPx(4, w);

    /// <summary>
    /// Fade scales only alpha and is clamped to 0..1; at fade 0.5 an alpha of 255 becomes 128.
    /// </summary>
    private static SKColor Color(Color c, double fade) =>
        new SKColor(c.R, c.G, c.B, (byte)Math.Clamp(Math.Round(c.A * Math.Clamp(fade, 0, 1)), 0, 255));

    private readonly record struct Piece(SKPath Path, double X, double Shift, double Width, TimedTextStyle St, double Px);
    /// <summary>Shapes the line's runs into glyph paths (letter spacing, super/subscript, aspect adjust), draws effects then fills into a cropped bitmap, and blends it into the frame.</summary>
    private void DrawLine(byte[] frame, int bpp, int w, int h, TimedTextTrack track, TimedTextEvent ev, TimedTextLine line, double fade, int yOffset)
    {
        if (string.IsNullOrEmpty(line.Text)) { return; }
        var lineRuns = line.Runs;
        // A line without runs is drawn as one run of its text, using the line style or else the
        // event style.
        var runs = !lineRuns.IsDefaultOrEmpty
            ? (IReadOnlyList<TimedTextRun>)line.Runs
            : new[] { new TimedTextRun(line.Text, line.Style ?? ev.Style) };

        var pieces = new List<Piece>();
        double left = 0, ascent = 0, descent = 0, extent = 0;
        foreach (var run in runs)
        {
            var st = run.Style;
            var px = TimedTextLayout.FontPx(st.SizePt, h);
            // Runs whose size rounds below one pixel draw nothing and take no advance.
            if (px < 1) { continue; }
            if (run.SpaceEm != 0) { left += run.SpaceEm * px; continue; } // <Space Extent="…"/>: whole advance, nothing drawn

            // Super- and subscripts draw at 60% size, raised or lowered by half the full run size.
            var fontPx = st.Script == ScriptKind.Normal ? px : 0.6 * px;
            var rise = st.Script switch { ScriptKind.Super => -0.5 * px, ScriptKind.Sub => 0.5 * px, _ => 0.0 };

            using var font = new SKFont(Face(track, st), (float)fontPx) { Subpixel = true };
            var metrics = font.Metrics;
            // With letter spacing, each text element is shaped separately so the spacing falls
            // between graphemes rather than splitting surrogate pairs or combining marks.
            var chars = st.SpacingEm != 0 ? TextElements(run.Text) : new[] { run.Text };
            foreach (var element in chars)
            {
                if (element.Length == 0) { continue; }
                var adv = (double)font.MeasureText(element) * st.AspectAdjust;
                var path = font.GetTextPath(element, new SKPoint(0, 0));
                if (path is not null) { pieces.Add(new Piece(path, left, rise, adv, st, fontPx)); }
                // Ascent and descent include the rise, so a superscript can grow the crop upward
                // and a subscript downward.
                ascent = Math.Max(ascent, -metrics.Ascent - rise);
                descent = Math.Max(descent, metrics.Descent + rise);
                left += adv + st.SpacingEm * px;
            }
            if (st.SpacingEm != 0) { left -= st.SpacingEm * px; } // no advance after the final glyph
            if (st.Effect != EffectKind.None)
            {
                // Extent is the widest effect reach in the line, including bold stroke growth, and
                // widens the crop margin so shadows and borders are not clipped.
                extent = Math.Max(extent, EffectBase(st, fontPx, w)
                    * (st.Effect == EffectKind.Shadow ? 1.0 : 1.0)
                    + (st.Weight == FontWeight.Bold ? 0.05 * fontPx : 0));
            }
        }
        if (pieces.Count == 0) { return; }

        var anchorX = TimedTextLayout.X(line.HAlign, line.HPositionPct / 100.0, w, left);
        // Alignment and position decide the baseline; left is the total line width, used for
        // horizontal alignment.
        var baseline = TimedTextLayout.Top(track.Standard, line.VAlign, line.VPositionPct / 100.0, h, 0, 0);

        // The extra two pixels keep antialiased edges inside the crop.
        var margin = extent + 2.0;
        var x0 = Math.Max(0, (int)Math.Floor(anchorX - margin));
        var y0 = Math.Max(0, (int)Math.Floor(baseline - ascent - margin));
        var x1 = Math.Min(w, (int)Math.Ceiling(anchorX + left + margin));
        var y1 = Math.Min(h, (int)Math.Ceiling(baseline + descent + margin));
        var cw = x1 - x0; var ch = y1 - y0;
        // A line lying wholly off the raster is dropped, and its glyph paths are still disposed.
        if (cw <= 0 || ch <= 0)
        {
            foreach (var pc in pieces) { pc.Path.Dispose(); }
            return;
        }

        var bitmap = new SKBitmap(new SKImageInfo(cw, ch, SKColorType.Rgba8888, SKAlphaType.Premul));
        try
        {
            using (var canvas = new SKCanvas(bitmap))
            {
                // Pass 0 draws every effect before pass 1 draws any fill, so one glyph's border
                // never covers its neighbour's fill.
                canvas.Clear(SKColors.Transparent);
                // Effect glyphs first (under the fills).
                for (var pass = 0; pass < 2; pass++)
                {
                    foreach (var pc in pieces)
                    {
                        var st = pc.St;
                        canvas.Save();
                        canvas.Translate((float)(anchorX + pc.X - x0), (float)(baseline + pc.Shift - y0));
                        if (st.Italic)
                        {
                            // Synthetic italic: ±20° skew.
                            var skew = SKMatrix.CreateSkew(
                                (st.ItalicLeft ? 1f : -1f) * (float)Math.Tan(20.0 * Math.PI / 180.0), 0f);
                            canvas.Concat(ref skew);
                        }
                        // The horizontal scale comes after the skew so the advance computed with
                        // AspectAdjust matches the drawn width.
                        if (st.AspectAdjust != 1.0) { canvas.Scale((float)st.AspectAdjust, 1); } // after skew
                        var bold = st.Weight == FontWeight.Bold ? 0.05 * pc.Px : 0;
                        var glyphs = pc.Path;
                        SKPath? underlined = null;
                        if (st.Underline)
                        {
                            // A copy of the glyph path with the underline rectangle added.
                            underlined = new SKPath(pc.Path);
                            // The underline rectangle sits 0.1 to 0.2 em below the baseline; its
                            // width is divided by AspectAdjust because the canvas scale applies
                            // afterwards.
                            underlined.AddRect(new SKRect(0, (float)(0.1 * pc.Px),
                                (float)(pc.Width / st.AspectAdjust), (float)(0.2 * pc.Px)));
                            glyphs = underlined;
                        }
                        if (pass == 0)
                        {
                            DrawEffect(canvas, glyphs, st, pc.Px, bold, w, fade, track.Standard);
                        }
                        else
                        {
                            using var fill = new SKPaint
                            {
                                Color = Color(st.FillColor, fade),
                                IsAntialias = true,
                                Style = SKPaintStyle.Fill,
                            };
                            canvas.DrawPath(glyphs, fill);
                            if (bold > 0)
                            {
                                using var boldStroke = new SKPaint
                                {
                                    Color = Color(st.FillColor, fade),
                                    IsAntialias = true,
                                    Style = SKPaintStyle.Stroke,
                                    StrokeWidth = (float)bold,
                                    StrokeJoin = SKStrokeJoin.Round,
                                };
                                canvas.DrawPath(glyphs, boldStroke);
                            }
                        }
                        // The underlined copy is made per piece and per pass, so it is freed
                        // before the next piece.
                        underlined?.Dispose();
                        canvas.Restore();
                    }
                }
            }
            foreach (var pc in pieces) { pc.Path.Dispose(); }

            var src = new byte[cw * ch * 4];
            // The pixels are copied as Rgba8888 premultiplied, the layout requested when the
            // bitmap was created.
            Marshal.Copy(bitmap.GetPixels(), src, 0, src.Length);
            // yOffset is applied only at blend time, so the crop bounds stay in unshifted raster
            // coordinates.
            BurnInCompositor.Blend(frame, bpp, w, src, x0, y0 + yOffset, cw, ch);
        }
        finally { bitmap?.Dispose(); }
    }

    /// <summary>
    /// Draws a cue's shadow (an offset fill) or border (a stroke) under the glyphs. The effect size
    /// comes from <see cref="EffectBase"/>; without an explicit size a border uses half of it.
    /// </summary>
    private static void DrawEffect(SKCanvas canvas, SKPath glyphs, TimedTextStyle st, double px, double bold, int w, double fade, SubtitleStandard standard)
    {
        if (st.Effect == EffectKind.None) { return; }
        // Interop: the effect takes the fill's alpha.
        var color = standard == SubtitleStandard.Interop
            ? System.Drawing.Color.FromArgb(st.FillColor.A, st.EffectColor)
            : st.EffectColor;
        var baseSize = EffectBase(st, px, w);
        using var paint = new SKPaint { Color = Color(color, fade), IsAntialias = true };
        if (st.Effect == EffectKind.Shadow)
        {
            canvas.Save();
            // The shadow is offset down and right by the effect size.
            canvas.Translate((float)baseSize, (float)baseSize);
            paint.Style = SKPaintStyle.Fill;
            canvas.DrawPath(glyphs, paint);
            if (bold > 0)
            {
                paint.Style = SKPaintStyle.Stroke;
                paint.StrokeWidth = (float)bold;
                paint.StrokeJoin = SKStrokeJoin.Round;
                canvas.DrawPath(glyphs, paint);
            }
            canvas.Restore();
        }
        else
        {
            // Without an explicit size the border uses half the default; the stroke is centred on
            // the outline, hence twice the size below.
            var size = st.EffectSizeEm.HasValue ? baseSize : baseSize / 2;
            paint.Style = SKPaintStyle.Stroke;
            // The border stroke includes the bold width.
            paint.StrokeWidth = (float)(2 * size + bold);
            paint.StrokeJoin = SKStrokeJoin.Round;
            canvas.DrawPath(glyphs, paint);
        }
    }

    private static IEnumerable<string> TextElements(string s)
    {
        var e = StringInfo.GetTextElementEnumerator(s);
        while (e.MoveNext()) { yield return (string)e.Current; }
    }
}

using System;
using System.Text;

namespace SelreRa.Core.TimedText;

/// <summary>
/// Pure layout and timing geometry for timed-text rendering (no Avalonia/SkiaSharp dependency).
/// The renderer owns fonts, colour parsing and drawing; the PointSize-to-pixels scale, the
/// halign/valign edges, the ruby placement, and the fade/visibility window live here so they are
/// unit-testable without a graphics stack.
/// </summary>
public static class TimedTextLayout
{
    /// <summary>Point size that spans a full frame height.</summary>
    public const double PointsPerFrameHeight = 792.0;

    /// <summary>Placement offsets are pixels on a 2048-wide grid, so a 2K and a 4K DCP shift by the same relative amount.</summary>
    public const double EffectReferenceWidth = 2048.0;

    /// <summary>The drop shadow's offset on the 2048-pixel grid.</summary>
    public const double ShadowOffsetDcpPx = 4.0;

    /// <summary>How far an italic run leans - a plain oblique.</summary>
    public const double ItalicSkewDegrees = 12.0;

    /// <summary>
    /// The synthesized-bold stroke width as a fraction of the em.
    /// </summary>
    public const double BoldThickening = 0.05;

    /// <summary>
    /// The glyph string a renderer draws for a cue line: C0 controls (U+0000-U+001F), DEL (U+007F)
    /// and C1 controls (U+0080-U+009F) removed.
    /// </summary>
    public static string Displayed(string? raw)
    {
        // Null and empty input both give an empty string.
        if (string.IsNullOrEmpty(raw)) return "";
        var sb = new StringBuilder(raw.Length);
        foreach (char c in raw)
        {
            // C0 U+0000..U+001F, DEL U+007F, C1 U+0080..U+009F.
            if (c <= 0x1F || (c >= 0x7F && c <= 0x9F))
                continue; // never visible glyphs
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>Renderer font size in pixels for <paramref name="sizePt"/> against a frame <paramref name="frameHeight"/> pixels tall.</summary>
    public static double FontPx(double sizePt, double frameHeight)
        => sizePt * frameHeight / PointsPerFrameHeight;

    /// <summary>
    /// A DCP-pixel offset (on the 2048-wide grid) in frame pixels.
    /// </summary>
    public static double DcpPx(double dcpPixels, double frameWidth)
        => dcpPixels * frameWidth / EffectReferenceWidth;

    /// <summary>
    /// Left edge of a line under a horizontal alignment convention. <paramref name="position"/> is the
    /// normalized [0,1] value; <paramref name="lineWidth"/> is the line's pixel width. For Left the
    /// position is the left edge ratio; for Right it is the right edge ratio; Center is centered on
    /// (0.5 + position) * <paramref name="frameWidth"/>.
    /// </summary>
    public static double X(HAlign align, double position, double frameWidth, double lineWidth) => align switch
    {
        HAlign.Left => position * frameWidth,
        HAlign.Right => (1.0 - position) * frameWidth - lineWidth,
        _ => (0.5 + position) * frameWidth - lineWidth / 2.0,
    };

    /// <summary>
    /// Anchor Y under a vertical alignment convention, less <paramref name="ascent"/> (the text's own
    /// ascent in pixels). <paramref name="standard"/> and <paramref name="boxHeight"/> do not change the result.
    /// </summary>
    public static double Top(SubtitleStandard standard, VAlign align, double position, double frameHeight, double ascent, double boxHeight)
        => (align switch
        {
            VAlign.Top => position * frameHeight,
            VAlign.Bottom => (1.0 - position) * frameHeight,
            _ => (0.5 + position) * frameHeight,
        }) - ascent;

    /// <summary>
    /// A ruby annotation's baseline, measured in em from the parent line's baseline (negative = up), for
    /// its <see cref="RubyPosition"/>: Before sits one em plus the offset above the parent's baseline;
    /// any other position sits the annotation's size plus the offset below it.
    /// </summary>
    public static double RubyBaselineEm(TimedTextRuby ruby)
        => ruby.Position != RubyPosition.Before
            ? ruby.SizeEm + ruby.OffsetEm
            : -(1.0 + ruby.OffsetEm);

    /// <summary>Center X of a vertically-composed run under a horizontal alignment convention (<paramref name="position"/> normalized [0,1]).</summary>
    public static double VerticalCenterX(HAlign align, double position, double frameWidth) => align switch
    {
        HAlign.Left => position * frameWidth,
        HAlign.Right => (1.0 - position) * frameWidth,
        _ => (0.5 + position) * frameWidth,
    };

    /// <summary>
    /// Index of the anchor element for a vertically-composed run under a vertical alignment
    /// convention: Top anchors the first element, Bottom the last. For Center, an odd-count run
    /// anchors its middle element; an even-count run the first of the two middle elements.
    /// </summary>
    public static int VerticalAnchorIndex(VAlign align, int count) => count <= 0 ? 0 : align switch
    {
        VAlign.Top => 0,
        VAlign.Bottom => count - 1,
        _ => count % 2 == 1 ? (count - 1) / 2 : (count / 2) - 1,
    };

    /// <summary>Baseline Y of a vertically-composed run's anchor element under a vertical alignment convention.</summary>
    public static double AnchorBaseline(VAlign align, double position, double frameHeight) => align switch
    {
        VAlign.Top => position * frameHeight,
        VAlign.Bottom => (1.0 - position) * frameHeight,
        _ => (0.5 + position) * frameHeight,
    };

    /// <summary>Default fade-in/out when a <c>&lt;Subtitle&gt;</c> omits them: 80 ms.</summary>
    public static readonly TimeSpan DefaultFade = TimeSpan.FromMilliseconds(80);

    /// <summary>
    /// True when a cue must not draw at <paramref name="t"/>: before its TimeIn, snapped to whole frames
    /// when <paramref name="fps"/> &gt; 0 (with a small tolerance).
    /// </summary>
    public static bool BeforeCue(TimeSpan t, TimeSpan timeIn, double fps)
        => fps > 0 ? t.TotalSeconds * fps < Math.Round(timeIn.TotalSeconds * fps) - FrameTolerance : t < timeIn;

    /// <summary>
    /// True when a cue's window has closed at <paramref name="t"/>: at or past its TimeOut, snapped to
    /// whole frames when <paramref name="fps"/> &gt; 0 (with a small tolerance).
    /// </summary>
    public static bool AtOrAfterCueEnd(TimeSpan t, TimeSpan timeOut, double fps)
        => fps > 0 ? t.TotalSeconds * fps >= Math.Round(timeOut.TotalSeconds * fps) - FrameTolerance : t >= timeOut;

    /// <summary>
    /// This absorbs floating-point error in TotalSeconds * fps, so a time that lands exactly on a
    /// frame edge is not lost to rounding.
    /// </summary>
    const double FrameTolerance = 0.001;   // in frames

    /// <summary>
    /// Fade opacity in [0,1] for the cue effective at <paramref name="t"/>: ramps up over
    /// <paramref name="fadeIn"/> after TimeIn and down over <paramref name="fadeOut"/> into TimeOut. 0 outside [TimeIn, TimeOut].
    /// <paramref name="fps"/> &gt; 0 snaps the cue edges to whole frames.
    /// </summary>
    public static double Fade(TimeSpan t, TimeSpan timeIn, TimeSpan timeOut, TimeSpan fadeIn, TimeSpan fadeOut, double fps)
    {
        // Snaps a time to its nearest whole frame when fps > 0. The fade ramps are then measured
        // from these snapped edges.
        double Round(TimeSpan x) => fps > 0 ? Math.Round(x.TotalSeconds * fps) / fps : x.TotalSeconds;

        bool beforeCue = BeforeCue(t, timeIn, fps);
        // Unlike AtOrAfterCueEnd, the end frame itself still counts as inside here, so the
        // fade-out can reach 0 exactly at TimeOut.
        bool afterCue = fps > 0
            ? t.TotalSeconds * fps > Math.Round(timeOut.TotalSeconds * fps) + FrameTolerance
            : t > timeOut;
        if (beforeCue || afterCue)
            return 0.0;

        double opacity = 1.0;
        double in0 = Round(timeIn);
        double end = Round(timeOut);
        double up = in0 + fadeIn.TotalSeconds;
        // Example: in0 = 1.0 s with an 80 ms fade gives t = 1.04 s at opacity 0.5.
        if (fadeIn > TimeSpan.Zero && t.TotalSeconds <= up)
            opacity *= (t.TotalSeconds - in0) / (up - in0);    // up>in when fadeIn>0

        double down = end - fadeOut.TotalSeconds;
        // When the fade-in and fade-out overlap on a short cue, the two factors multiply rather
        // than take the minimum.
        if (fadeOut > TimeSpan.Zero && t.TotalSeconds >= down)
            opacity *= 1.0 - (t.TotalSeconds - down) / (end - down);    // end>down when fadeOut>0
        // The clamp catches t values inside the frame tolerance that fall just before in0 or just
        // past end, which would otherwise give a slightly negative ratio.
        return Math.Clamp(opacity, 0.0, 1.0);
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace SelreRa.Core.DCP;

/// <summary>
/// The opening card — the frames that play before picture one.
/// </summary>
/// <remarks>
/// <para>
/// The slate says what is about to play, for whom, and how far into the file
/// the programme starts. It is a card, not a fade: white text on black.
/// </para>
/// <para>
/// Rendering is SkiaSharp onto a transparent RGBA bitmap, which is then
/// blended into a black frame of <c>width × height × bytesPerPixel</c> bytes.
/// </para>
/// </remarks>
public static class SlateCard
{
    /// The default on-screen time for a title card, seconds.
    public const double DefaultSlateSeconds = 3.0;

    /// The default held black in front of the picture, seconds.
    public const double DefaultBlackSeconds = 1.0;

    /// The range of slate durations offered, seconds.
    public const int MinSlateSeconds = 2, MaxSlateSeconds = 10;

    /// How many frames a duration in seconds is at an edit rate.
    public static int FramesFor(double seconds, double fps)
    {
        // A zero or negative duration or rate gives no frames at all rather than an error.
        if (seconds <= 0 || fps <= 0) return 0;
        // Any positive duration gets at least one frame, so 0.01 s at 24 fps still shows; 3 s at
        // 23.976 fps rounds 71.928 to 72.
        return Math.Max(1, (int)Math.Round(seconds * fps));
    }

    /// <summary>
    /// The text on the card, top to bottom.
    /// </summary>
    /// <remarks>
    /// Line one is the title, sized to carry the card. Everything below is a
    /// credit, set smaller. The last two lines are fixed and say how far into
    /// the file the programme starts and that the timecode on the picture is
    /// the programme's own, starting at <c>00:00:00:00</c>.
    /// </remarks>
    public static IReadOnlyList<string> Lines(
        string? title, string? recipient, string? version,
        string? watermarkLine, string? date,
        double preRollSeconds, string? extraLine = null)
    {
        var lines = new List<string>();

        // Null and whitespace-only inputs are treated alike, so every optional line below is
        // dropped when blank.
        string t = (title ?? "").Trim();
        // The title line is always present, so the list is never empty and index 0 is always the
        // title.
        lines.Add(t.Length > 0 ? t : "Review copy");

        string v = (version ?? "").Trim();
        if (v.Length > 0) lines.Add(v);

        string r = (recipient ?? "").Trim();
        if (r.Length > 0) lines.Add("Prepared for " + r);

        string w = (watermarkLine ?? "").Trim();
        if (w.Length > 0) lines.Add(w);

        string d = (date ?? "").Trim();
        if (d.Length > 0) lines.Add(d);

        // An optional extra line, capped at 120 characters.
        string x = (extraLine ?? "").Trim();
        // Only the extra line is capped; the other caller-supplied lines go through at full length
        // and are shrunk to fit when drawn.
        if (x.Length > 0) lines.Add(x.Length > 120 ? x.Substring(0, 120) : x);

        // The empty line is a spacer; it still takes height in the layout but nothing is drawn for
        // it.
        lines.Add("");
        // Invariant culture keeps a dot as the decimal mark whatever the host locale; 2.5 prints
        // as "2.5" and 2 as "2".
        lines.Add("The program starts " + preRollSeconds.ToString("0.###", CultureInfo.InvariantCulture) + " s into this file.");
        lines.Add("The timecode on the picture is the program's own and starts at 00:00:00:00.");
        return lines;
    }

    /// <summary>
    /// Draws the slate as <c>width × height × bytesPerPixel</c>, row-major,
    /// black behind the text.
    /// </summary>
    public static byte[] Render(int w, int h, int bytesPerPixel, IReadOnlyList<string> lines)
    {
        // The frame is allocated before the checks so a bad size, depth or empty list still
        // returns an all-black buffer of the expected length.
        var frame = new byte[(long)w * h * bytesPerPixel];
        // Only 3 and 6 bytes per pixel are drawn; any other depth gets the black frame untouched.
        if (w <= 0 || h <= 0 || (bytesPerPixel != 3 && bytesPerPixel != 6) || lines.Count == 0)
            return frame;

        using var bitmap = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);

            SKTypeface typeface = Face();
            // With three or fewer lines this still leaves line one as the title, so the title is
            // never dimmed.
            int smallFrom = Math.Max(1, lines.Count - 2);

            // Line one is the title. Cap it against the width so a long one
            // comes out smaller rather than off both edges, and give the last
            // two lines — the ones that are instructions — less ink, because
            // they are not the reason anyone is looking at this frame.
            var sized = new List<(string text, float size, byte alpha)>();
            for (int i = 0; i < lines.Count; i++)
            {
                float size = i == 0 ? h * 0.075f
                           : i >= smallFrom ? h * 0.028f
                           : h * 0.04f;
                // Alpha 170 of 255 dims the two fixed instruction lines to about two thirds
                // brightness.
                byte alpha = i >= smallFrom ? (byte)170 : (byte)255;
                sized.Add((lines[i], size, alpha));
            }

            for (int i = 0; i < sized.Count; i++)
            {
                using var f = new SKFont(typeface, sized[i].size) { Subpixel = true };
                float width = f.MeasureText(sized[i].text);
                // Shrinking scales the size by the overflow ratio: a 1200 px line on a 1000 px
                // card with a 900 px limit goes to 0.75 of its size.
                if (width > w * 0.9f && width > 0)
                    sized[i] = (sized[i].text, sized[i].size * w * 0.9f / width, sized[i].alpha);
            }

            // The whole block is centred vertically.
            float gap = h * 0.018f;                        // inter-line gap
            // Each line costs 1.2 times its size plus the gap, and the drawing loop advances by
            // exactly the same amounts, so the block stays centred.
            float total = 0f;
            foreach (var line in sized)
                total += line.size * 1.2f          // one line's leading
                   + gap;                          // gap after
            // If the lines are taller than the card this goes negative and the top and bottom are
            // clipped evenly.
            float y = (h - total) / 2f;

            foreach (var line in sized)
            {
                using var font = new SKFont(typeface, line.size) { Subpixel = true };
                using var paint = new SKPaint { Color = new SKColor(255, 255, 255, line.alpha), IsAntialias = true };
                float width = font.MeasureText(line.text);
                // Advancing by the size first puts the baseline one em below the line's top.
                y += line.size;                    // baseline of this line
                if (line.text.Length > 0)
                    canvas.DrawText(line.text, (w - width) / 2f, y,
                                    SKTextAlign.Left, font, paint);
                y += line.size * 0.2f              // rest of the leading
                   + gap;                          // gap after
            }
        }

        // The bitmap is RGBA8888, four bytes per pixel, so its buffer is copied in full before
        // blending into the frame.
        var bgra = new byte[w * h * 4];
        Marshal.Copy(bitmap.GetPixels(), bgra, 0, bgra.Length);
        BurnInCompositor.Blend(frame, bytesPerPixel, w, bgra, 0, 0, w, h);
        return frame;
    }

    /// <summary>
    /// The first face the host actually has.
    /// </summary>
    /// <remarks>
    /// SkiaSharp hands back a face even for a name it has never heard of, so a
    /// face is only taken when its family name contains the name asked for;
    /// otherwise the default face is used.
    /// </remarks>
    private static SKTypeface Face()
    {
        foreach (string name in new[] { "Helvetica Neue", "Helvetica", "Arial", "DejaVu Sans" })
        {
            var face = SKTypeface.FromFamilyName(name, SKFontStyle.Normal);
            // A face is accepted only if its family name contains the requested name, as the
            // remarks explain.
            if (face != null && !string.IsNullOrEmpty(face.FamilyName)
                && face.FamilyName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                return face;
        }
        return SKTypeface.Default;
    }
}

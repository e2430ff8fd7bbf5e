using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace SelreRa.Core.TimedText;

/// <summary>
/// A bitmap cue placement: an <c>&lt;Image&gt;</c> inside a SMPTE 428-7 / Interop Subtitle carrying
/// its own Halign/Hposition and Valign/Vposition (and Zposition) instead of the Text-level placement.
/// Positions are percentages, as in the XML.
/// </summary>
public sealed record TimedTextImage(
    string Reference,        // the Image element's content (the key into the resource cache)
    HAlign HAlign,
    double HPositionPct,
    VAlign VAlign,
    double VPositionPct)
{
    /// <summary>Zposition, as given in the XML.</summary>
    public double ZPositionPct { get; init; }
}

/// <summary>
/// Bitmap placement parsing and rendering geometry.
/// </summary>
public static class TimedTextImages
{
    /// <summary>
    /// Caps a referenced bitmap so a subtitle XML cannot make the reader hold an arbitrary amount in
    /// memory. Real subtitle bitmaps are PNGs of a few hundred KB.
    /// </summary>
    public const long MaxImageBytes = 64L * 1024L * 1024L;

    /// <summary>
    /// Parses the <c>&lt;Image&gt;</c> elements under a Subtitle element that are not nested in a
    /// <c>&lt;Text&gt;</c>, caching each referenced PNG into <paramref name="resources"/> (keyed by reference).
    /// </summary>
    /// <param name="resolve">Reference to PNG bytes; an unresolved reference is left out with a warning.</param>
    public static ImmutableArray<TimedTextImage> Parse(
        XElement subtitle, Func<string, byte[]?>? resolve, IDictionary<string, byte[]> resources,
        ICollection<string> warnings, int spotNumber)
    {
        var builder = ImmutableArray.CreateBuilder<TimedTextImage>();
        // An Image nested anywhere inside a Text element is excluded here, whatever its depth.
        foreach (var image in subtitle.Descendants().Where(e =>
                     e.Name.LocalName == "Image" && !e.Ancestors().Any(a => a.Name.LocalName == "Text")))
        {
            string reference = (image.Value ?? "").Trim();
            // An empty reference still gets a warning, but no placement is added and nothing is
            // cached.
            if (reference.Length == 0) { warnings.Add($"Subtitle SpotNumber={spotNumber} has an empty <Image> - nothing to draw"); continue; }
            // Both attribute spellings are read, with the first name tried first. A missing or
            // unparsable position becomes 0, and a missing alignment becomes Center.
            var placement = new TimedTextImage(
                reference,
                Halign(Attr(image, "Halign", "HAlign")), Num(Attr(image, "Hposition", "HPosition")),
                Valign(Attr(image, "Valign", "VAlign")), Num(Attr(image, "Vposition", "VPosition")))
            { ZPositionPct = Num(Attr(image, "Zposition", "ZPosition")) };
            // The placement is kept even if its bitmap later fails to resolve; only the cache
            // entry is skipped.
            builder.Add(placement);
            // Each reference is resolved once per cache, so repeated references do not call the
            // resolver again.
            if (resources.ContainsKey(reference)) continue;
            // A resolver failure reads as "not present".
            byte[]? bytes;
            // A null resolver leaves bytes null, so every new reference is reported as not
            // present.
            try { bytes = resolve?.Invoke(reference); }
            catch { bytes = null; }
            // PNG only, and only a sane size.
            if (bytes is { Length: > 0 } && bytes.Length <= MaxImageBytes && IsPng(bytes))
                resources[reference] = bytes;
            else if (!warnings.Any(w => w.Contains(reference, StringComparison.Ordinal)))
                warnings.Add($"Image '{reference}' referenced by Subtitle SpotNumber={spotNumber} "
                    + (bytes is { Length: > 0 } ? "is not a PNG image" : "is not present") + " - not drawn");
        }
        return builder.ToImmutable();
    }

    /// <summary>True when the bytes start with the PNG signature.</summary>
    public static bool IsPng(byte[] b) => b.Length > 8 && b[0] == 0x89 && b[1] == (byte)'P' && b[2] == (byte)'N' && b[3] == (byte)'G'
                                               && b[4] == 0x0D && b[5] == 0x0A && b[6] == 0x1A && b[7] == 0x0A;

    /// <summary>Natural pixel size of a PNG (its IHDR chunk), for preserving the image's own aspect ratio when scaling.</summary>
    public static (int Width, int Height) PngSize(byte[] b)
    {
        // The IHDR width and height are big-endian at offsets 16 and 20, so at least 24 bytes are
        // needed. A file that is too short gives (0, 0).
        if (!IsPng(b) || b.Length < 24) return (0, 0);
        // Values with the top bit set come out negative, since the shift goes into a signed int.
        static int W(byte[] x, int o) => (x[o] << 24) | (x[o + 1] << 16) | (x[o + 2] << 8) | x[o + 3];
        return (W(b, 16), W(b, 20));
    }

    /// <summary>Left edge (px) of an <paramref name="imageWidth"/>-wide image under its own Halign/HPositionPct.</summary>
    public static double Left(TimedTextImage img, double frameWidth, double imageWidth)
        => TimedTextLayout.X(img.HAlign, img.HPositionPct / 100.0, frameWidth, imageWidth);

    /// <summary>Top edge (px) of an <paramref name="imageHeight"/>-tall image under its own Valign/VPositionPct, the mirror
    /// of <see cref="TimedTextLayout.X"/> for a bitmap of known size.
    /// </summary>
    public static double Top(TimedTextImage img, double frameHeight, double imageHeight)
        => img.VAlign switch
        {
            VAlign.Top => img.VPositionPct / 100.0 * frameHeight,
            VAlign.Bottom => (1.0 - img.VPositionPct / 100.0) * frameHeight - imageHeight,
            _ => (0.5 + img.VPositionPct / 100.0) * frameHeight - imageHeight / 2.0,
        };

    static string? Attr(XElement e, string smpte, string interop) => e.Attribute(smpte)?.Value ?? e.Attribute(interop)?.Value;
    static double Num(string? s) => double.TryParse(s?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
    static HAlign Halign(string? s) => (s ?? "").Trim().ToLowerInvariant() switch { "left" => HAlign.Left, "right" => HAlign.Right, _ => HAlign.Center };
    static VAlign Valign(string? s) => (s ?? "").Trim().ToLowerInvariant() switch { "top" => VAlign.Top, "bottom" => VAlign.Bottom, _ => VAlign.Center };
}

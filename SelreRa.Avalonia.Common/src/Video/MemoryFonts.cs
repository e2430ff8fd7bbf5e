using System;
using System.IO;
using System.Security.Cryptography;
using Avalonia.Media;
using Avalonia.Media.Fonts;

namespace SelreRa.Avalonia.Common.Video;

/// <summary>
/// Fonts a subtitle file carries, made usable without installing them: the bytes go to a cache folder under their
/// hash and become a font family from there. Null when the bytes are not a font.
/// </summary>
public static class MemoryFonts
{
    private static readonly string Dir = Path.Combine(Path.GetTempPath(), "selrera-subtitle-fonts");

    public static FontFamily? FamilyFor(byte[] bytes)
    {
        try
        {
            if (bytes is not { Length: > 12 }) return null;
            string name = Convert.ToHexString(SHA256.HashData(bytes))[..16].ToLowerInvariant();
            Directory.CreateDirectory(Dir);
            string path = Path.Combine(Dir, name + ".ttf");
            if (!File.Exists(path)) File.WriteAllBytes(path, bytes);
            var family = new FontFamily(new Uri(path).AbsoluteUri);
            var typeface = new Typeface(family);
            return FontManager.Current.TryGetGlyphTypeface(typeface, out var glyphs)
                ? new FontFamily(new Uri(path).AbsoluteUri + "#" + glyphs.FamilyName)
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}

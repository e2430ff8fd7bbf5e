using PdfSharpCore.Fonts;

namespace SelreRa.Core.Reports;

/// <summary>
/// A font resolver that reads operating-system fonts straight from their known paths on
/// macOS and Linux, so PdfSharp never has to enumerate installed fonts itself.
///
/// Four sans faces (regular, bold, italic, bold-italic) and two mono faces (regular,
/// bold). A sans face with no file of its own resolves to the regular face with bold and
/// italic simulated; a bold mono face without its file resolves to the regular mono face,
/// simulated.
/// </summary>
internal sealed class PortableFontResolver : IFontResolver
{
    private PortableFontResolver(Dictionary<string, string> paths)
    {
        _paths = paths;
    }

    /// <summary>
    /// The resolver over whichever candidates exist on this machine, or null when no
    /// regular sans face does.
    /// </summary>
    internal static PortableFontResolver TryCreate()
    {
        var paths = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (face, options) in Candidates)
        {
            foreach (var path in options)
            {
                try
                {
                    var fi = new FileInfo(path);
                    if (fi.Exists && fi.Length > 4096)
                    {
                        paths[face] = path;
                        break;
                    }
                }
                catch
                {
                    // An unreadable or unmappable path is the same as an absent one.
                }
            }
        }
        return paths.ContainsKey(SansRegular) ? new PortableFontResolver(paths) : null;
    }

    private static bool IsMonoFamily(string familyName)
    {
        return familyName.Contains("courier", StringComparison.OrdinalIgnoreCase)
            || familyName.Contains("mono", StringComparison.OrdinalIgnoreCase)
            || familyName.Contains("consol", StringComparison.OrdinalIgnoreCase)
            || familyName.Contains("menlo", StringComparison.OrdinalIgnoreCase);
    }

    public string DefaultFontName => SansRegular;

    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
    {
        if (IsMonoFamily(familyName ?? ""))
        {
            if (bold && _paths.ContainsKey(MonoBold))
            {
                return new FontResolverInfo(MonoBold, false, italic);
            }
            if (_paths.ContainsKey(MonoRegular))
            {
                return new FontResolverInfo(MonoRegular, bold, italic);
            }
        }
        var face = (bold, italic) switch
        {
            (true, true) => SansBoldItalic,
            (true, false) => SansBold,
            (false, true) => SansItalic,
            _ => SansRegular,
        };
        return _paths.ContainsKey(face) ? new FontResolverInfo(face) : new FontResolverInfo(SansRegular, bold, italic);
    }

    public byte[] GetFont(string faceName)
    {
        lock (_cacheLock)
        {
            if (_cache.TryGetValue(faceName, out var cached))
            {
                return cached;
            }
            var path = _paths.TryGetValue(faceName, out var p)
                ? p
                : _paths[SansRegular]; // A face with no file of its own is the base face's file.
            var data = File.ReadAllBytes(path);
            _cache[faceName] = data;
            return data;
        }
    }

    private const string SansRegular = "raldenix-sans";
    private const string SansBold = "raldenix-sans-b";
    private const string SansItalic = "raldenix-sans-i";
    private const string SansBoldItalic = "raldenix-sans-bi";
    private const string MonoRegular = "raldenix-mono";
    private const string MonoBold = "raldenix-mono-b";

    // Arial / Courier New first, then the metric-compatible Liberation faces, then DejaVu.
    private static readonly Dictionary<string, string[]> Candidates = new()
    {
        [SansRegular] = new[] { "/System/Library/Fonts/Supplemental/Arial.ttf", "/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf" },
        [SansBold] = new[] { "/System/Library/Fonts/Supplemental/Arial Bold.ttf", "/usr/share/fonts/truetype/liberation/LiberationSans-Bold.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf" },
        [SansItalic] = new[] { "/System/Library/Fonts/Supplemental/Arial Italic.ttf", "/usr/share/fonts/truetype/liberation/LiberationSans-Italic.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSans-Oblique.ttf" },
        [SansBoldItalic] = new[] { "/System/Library/Fonts/Supplemental/Arial Bold Italic.ttf", "/usr/share/fonts/truetype/liberation/LiberationSans-BoldItalic.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSans-BoldOblique.ttf" },
        [MonoRegular] = new[] { "/System/Library/Fonts/Supplemental/Courier New.ttf", "/usr/share/fonts/truetype/liberation/LiberationMono-Regular.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSansMono.ttf" },
        [MonoBold] = new[] { "/System/Library/Fonts/Supplemental/Courier New Bold.ttf", "/usr/share/fonts/truetype/liberation/LiberationMono-Bold.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSansMono-Bold.ttf" },
    };

    private readonly Dictionary<string, string> _paths;
    private readonly Dictionary<string, byte[]> _cache = new(StringComparer.Ordinal);
    private readonly object _cacheLock = new();
}

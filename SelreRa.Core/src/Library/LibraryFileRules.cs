using System.Security.Cryptography;
using System.Text;

namespace SelreRa.Core.Library;

/// <summary>Which files are which kind, what counts as the same name,
/// which files speak for the content.</summary>
public static class LibraryFileRules
{
    /// <summary>Smallest file size, in bytes, that counts for content identity.</summary>
    public const long MinIdentityBytes = 1024;

    /// <summary>Unicode NFC: a decomposed "Café.prproj" and the precomposed version give the same string.</summary>
    public static string Nfc(string s) => s.IsNormalized(NormalizationForm.FormC) ? s : s.Normalize(NormalizationForm.FormC);

    /// <summary>Lowercased extension without the dot, "" when there is none. Dot-files (".DS_Store")
    /// and trailing dots are extension-less, not "only an extension".</summary>
    public static string Extension(string name)
    {
        // Only the last dot counts, so "clip.final.mov" has extension "mov".
        var i = name.LastIndexOf('.');
        // Index 0 excludes dot-files and the end check excludes a trailing dot; both give "".
        return i > 0 && i != name.Length - 1 ? name[(i + 1)..].ToLowerInvariant() : "";
    }

    /// <summary>Canonicalised, lowercased name with its extension removed.
    /// Dot-files like ".DS_Store" keep their whole name.</summary>
    public static string NameKey(string name)
    {
        var i = name.LastIndexOf('.');
        // Unlike Extension, a trailing dot is stripped here: "a." gives "a". The name is
        // normalised before lowercasing so differently composed names give the same key.
        return Nfc(i > 0 ? name[..i] : name).ToLowerInvariant();
    }

    private static readonly HashSet<string> Video = new() { "mov","mp4","mxf","m4v","avi","mkv","mpg","mpeg","mts","m2ts","mj2","webm","wmv","dnxhd","ts","r3d","braw","ari","arx" };
    private static readonly HashSet<string> Audio = new() { "wav","mp3","aif","aiff","m4a","flac","bwf" };
    private static readonly HashSet<string> Image = new() { "jpg","jpeg","png","tif","tiff","psd","exr","dpx","heic","gif","bmp" };
    private static readonly HashSet<string> Project = new() { "prproj","aep","drp","fcpxml","fcpxmld","xml","edl","aaf","otio","avp","fcp","drt" };
    private static readonly HashSet<string> SidecarExt = new() { "xmp","prmi","cfa","pek","mxfindex","ale","srt","vtt" };

    /// <summary>Lowercased file class: sidecar, video, audio, image, project or other.</summary>
    public static string Kind(string name)
    {
        var e = Extension(name);
        // Sidecar is tested first, so "._clip.mov" AppleDouble files are sidecars, not video. The
        // ".DS_Store" match is case-sensitive.
        if (SidecarExt.Contains(e) || name == ".DS_Store" || name.StartsWith("._", StringComparison.Ordinal)) return "sidecar";
        if (Video.Contains(e)) return "video";
        if (Audio.Contains(e)) return "audio";
        if (Image.Contains(e)) return "image";
        // "xml" counts as a project, so any XML file is classed here.
        if (Project.Contains(e)) return "project";
        // Unknown and extension-less names, including an empty extension, end up here.
        return "other";
    }

    /// <summary>Only these kinds produce a content identity.</summary>
    public static bool IsIdentityKind(string kind) => kind is "video" or "audio" or "image" or "project";

    /// <summary>OS, sync and editor directories that are never part of a library.</summary>
    public static bool SkipDirectory(string name) => name switch {
        ".Spotlight-V100" or ".TemporaryItems" or ".fseventsd" or ".Trashes" or ".DocumentRevisions-V100"
        or "Adobe Premiere Pro Auto-Save" or "Media Cache Files" or ".git" => true,
        _ => false,
    };
}

/// <summary>Codec/container class with an optional tier.</summary>
public sealed record CodecClass(int? Tier, string Class, bool ConstantRate);

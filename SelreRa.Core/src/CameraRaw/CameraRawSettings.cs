using System.Globalization;

namespace SelreRa.Core.CameraRaw;

/// <summary>
/// How a camera-raw clip is developed: the decode level, the look it starts from, and the values
/// that override that look. A null value keeps the look's own.
/// </summary>
public sealed record CameraRawSettings
{
    /// <summary>Decode level: "auto" or one of full, half, quarter, eighth, sixteenth.</summary>
    public string Level { get; init; } = "auto";

    /// <summary>"rmd" starts from the clip's sidecar look, "as-shot" from the camera's metadata.</summary>
    public string Look { get; init; } = "rmd";

    public int? Iso { get; init; }
    public float? Kelvin { get; init; }
    public float? Tint { get; init; }
    public float? Exposure { get; init; }
    public bool? Lut { get; init; }
    public string? Pipeline { get; init; }
    public string? Space { get; init; }
    public string? Gamma { get; init; }
    public string? ToneMap { get; init; }
    public string? RollOff { get; init; }
    public string? Hdrx { get; init; }
    public bool? ExtendedHighlights { get; init; }

    /// <summary>What frames are decoded with when nothing is shown: a small, fast level.</summary>
    public static CameraRawSettings Analysis { get; } = new() { Level = "quarter" };

    /// <summary>The defaults the viewer starts from.</summary>
    public static CameraRawSettings Viewing { get; } = new();

    public static IReadOnlyList<string> Spaces { get; } = ["rwg", "rec709", "p3", "rec2020"];
    public static IReadOnlyList<string> Gammas { get; } = ["log3g10", "bt1886", "srgb", "pq", "hlg"];
    public static IReadOnlyList<string> ToneMaps { get; } = ["none", "low", "medium", "high"];
    public static IReadOnlyList<string> RollOffs { get; } = ["none", "hard", "default", "medium", "soft", "verysoft"];

    public static string LevelWords(string? level) => (level ?? "").ToLowerInvariant() switch
    {
        "full" => "Full-resolution decode",
        "half" => "Half-resolution decode",
        "quarter" => "Quarter-resolution decode",
        "eighth" => "Eighth-resolution decode",
        "sixteenth" => "Sixteenth-resolution decode",
        "auto" or "" => "Automatic decode",
        var other => other + " decode",
    };

    public static string SpaceWords(string? space) => space switch
    {
        "rwg" => "REDWideGamutRGB",
        "rec709" => "Rec.709",
        "p3" => "P3 D65",
        "rec2020" => "Rec.2020",
        _ => space ?? "",
    };

    public static string GammaWords(string? gamma) => gamma switch
    {
        "log3g10" => "Log3G10",
        "bt1886" => "BT.1886",
        "srgb" => "sRGB",
        "pq" => "PQ (ST 2084)",
        "hlg" => "HLG",
        _ => gamma ?? "",
    };

    /// <summary>The settings as the reader tool's arguments; values left to the look are not passed.</summary>
    public IReadOnlyList<string> ToolArgs()
    {
        var a = new List<string> { "--level", Level, "--look", Look };
        void Add(string name, string? value) { if (value is not null) { a.Add(name); a.Add(value); } }
        Add("--iso", Iso?.ToString(CultureInfo.InvariantCulture));
        Add("--kelvin", Kelvin?.ToString("R", CultureInfo.InvariantCulture));
        Add("--tint", Tint?.ToString("R", CultureInfo.InvariantCulture));
        Add("--exposure", Exposure?.ToString("R", CultureInfo.InvariantCulture));
        Add("--lut", Lut is { } l ? (l ? "on" : "off") : null);
        Add("--pipeline", Pipeline);
        Add("--space", Space);
        Add("--gamma", Gamma);
        Add("--tonemap", ToneMap);
        Add("--rolloff", RollOff);
        Add("--hdrx", Hdrx);
        Add("--exthl", ExtendedHighlights is { } x ? (x ? "on" : "off") : null);
        return a;
    }

    /// <summary>The clip's own values returned to the look's; the level, the look and the output stay.</summary>
    public CameraRawSettings WithoutClipValues() => this with
    {
        Iso = null, Kelvin = null, Tint = null, Exposure = null, Lut = null, Hdrx = null, ExtendedHighlights = null,
    };

    /// <summary>What the decoder does at a level and what it gives, in words.</summary>
    public string Describe(string decodeLevel, int width, int height)
    {
        var s = LevelWords(decodeLevel) + " " + width + "×" + height;
        if (Space is not null || Gamma is not null) s += ", " + string.Join(" ", new[] { SpaceWords(Space), GammaWords(Gamma) }.Where(w => w.Length > 0));
        return s;
    }

    /// <summary>One string per distinct set of settings, for caching what a clip reports under them.</summary>
    public string Key => string.Join(" ", ToolArgs());
}

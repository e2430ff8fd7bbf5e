using System.Globalization;

namespace SelreRa.Core.DCP;

/// <summary>
/// Every video encode in the app used to carry its own hard-coded flags: the Review proxy had
/// "-b:v 6M -realtime 1", the One Shot had "-q:v 2", the QC frame had "-q:v 2", the reel
/// preview had "-q:v 5". A recipe is what those become.
///
/// That is worth doing for one reason beyond tidiness: a proxy that cancels and is then reused
/// as-is is silently wrong if the next request wants a different encoder or quality, because
/// the cache keys on the *request*. Making the recipe a value means it can be put in the key.
///
/// This does not try to be a general media-encoding layer. There are exactly four encoders
/// mapped here.
/// </summary>
public sealed record EncodeRecipe(
    /// <summary>What the result is for. Shows in the manifest and the failure text.</summary>
    string Purpose,
    string Encoder,
    /// <summary>0 (worst) .. 100 (best). Each encoder maps this count to its own scale in
    /// <see cref="ToVideoArgs"/> rather than this file pretending there is one truth.</summary>
    int Quality,
    string Container = "mp4")
{
    /// <summary>ProRes profile 0..5, or -1 to derive one from <see cref="Quality"/>.</summary>
    public int ProResProfile { get; init; } = -1;

    /// <summary>
    /// ffmpeg arguments up to but not including -i.
    /// </summary>
    public string ToVideoArgs()
    {
        // Every branch formats its numbers with the invariant culture so the argument text and the
        // cache token never pick up a locale's digits or separators.
        var inv = CultureInfo.InvariantCulture;
        int q = Clamp(Quality, 0, 100);

        switch (Encoder)
        {
            case "h264_videotoolbox":
                // -q:v 1..100, 100 best.
                return "-c:v h264_videotoolbox -q:v " + Clamp(q, 1, 100).ToString(inv) + " -allow_sw 1";
            case "libx264":
                // CRF is inverted (lower is better). The preset stays ultrafast for
                // responsiveness; CRF moves the operating point.
                int crf = 46 - (int)Math.Round(q * 32.0 / 100.0);
                return "-c:v libx264 -preset ultrafast -crf " + crf.ToString(inv);
            case "mjpeg":
                // -q:v 2..31 is linear in q-scale, so 2 is near-lossless and 31 is junk;
                // that inversion lives here (worse quality, bigger number) and nowhere else.
                int qs = 2 + (int)Math.Round((100 - q) * 29.0 / 100.0);
                return "-c:v mjpeg -q:v " + qs.ToString(inv);
            case "prores_videotoolbox":
                // ProRes has no quality scale at all, only named profiles, so "quality" picks
                // one and the profile is written down rather than the number.
                return "-c:v prores_videotoolbox -profile:v " + EffectiveProResProfile().ToString(inv);
            default:
                // Problem() names the same four encoders, so checking it before encoding gives a
                // readable message instead of this exception.
                throw new NotSupportedException(
                    "EncodeRecipe has no mapping for encoder '" + Encoder + "'.");
        }
    }

    /// <summary>
    /// A short token naming this recipe, for putting in a cache key.
    /// MUST change whenever the encoder or <see cref="ToVideoArgs"/> would produce a
    /// different file, and MUST NOT change for recipes that produce the same one.
    /// </summary>
    public string CacheToken()
    {
        var inv = CultureInfo.InvariantCulture;
        if (Encoder == "prores_videotoolbox")
        {
            // ProRes ignores Quality entirely and varies only by profile, so the token must
            // follow the profile: ProRes 4444 and ProRes Proxy are completely different
            // files and a key built from Quality would hand back one for a request for the
            // other. The 4444 profile produces "pr4".
            return "pr" + EffectiveProResProfile().ToString(inv);
        }
        // Any encoder not mapped here shares the "enc" prefix; ToVideoArgs throws for those, so
        // the token is never used for a real encode.
        string enc = Encoder switch { "h264_videotoolbox" => "vt", "libx264" => "x264", "mjpeg" => "mj", _ => "enc" };
        // Quality is clamped to match ToVideoArgs, so 150 and 100 give the same token, since they
        // produce the same file.
        return enc + Clamp(Quality, 0, 100).ToString(inv);
    }

    /// <summary>Human-readable, for the manifest and for failure messages. Never parsed.</summary>
    public string Describe()
    {
        var inv = CultureInfo.InvariantCulture;
        if (Encoder == "prores_videotoolbox")
            return Purpose + ": " + Encoder + " " + ProResProfileName(EffectiveProResProfile())
                 + " (" + Container + ")";
        return Purpose + ": " + Encoder + " q" + Clamp(Quality, 0, 100).ToString(inv) + " (" + Container + ")";
    }

    /// <summary>The problem with this recipe, or null if there is none. The check exists
    /// because an unknown encoder must fail loudly rather than produce ffmpeg's own error.</summary>
    public string? Problem()
    {
        if (Encoder != "h264_videotoolbox" && Encoder != "libx264" && Encoder != "mjpeg"
            && Encoder != "prores_videotoolbox")
            return "EncodeRecipe has no mapping for encoder '" + Encoder + "'.";
        // ProRes is only accepted in .mov and every other encoder only in .mp4; any other pairing
        // is reported here, not at encode time.
        if (Encoder == "prores_videotoolbox") return Container == "mov"
            ? null : "ProRes needs a QuickTime (.mov) container; this recipe has '" + Container + "'.";
        return Container == "mp4" ? null : "The " + Encoder + " proxy writes .mp4; container '"
            + Container + "' is not supported.";
    }

    /// <summary>The profile actually used: <see cref="ProResProfile"/> if set, otherwise one
    /// derived crudely from quality. Only meaningful on the ProRes encoder.</summary>
    internal int EffectiveProResProfile()
    {
        // An explicit profile outside 0..5 counts as unset, and Quality picks the profile instead.
        if (ProResProfile >= 0 && ProResProfile <= 5) return ProResProfile;
        int q = Clamp(Quality, 0, 100);
        // Derived profiles only reach 0..3 (Proxy to 422 HQ), so 4444 and 4444 XQ have to be set
        // explicitly. Example: q=60 gives 2.
        return q < 25 ? 0 : q < 50 ? 1 : q < 75 ? 2 : 3;
    }

    /// <summary>The short profile names, for the label and the manifest.</summary>
    public static string ProResProfileName(int profile) => profile switch
    {
        0 => "Proxy", 1 => "LT", 2 => "422", 3 => "422 HQ", 4 => "4444", 5 => "4444 XQ",
        _ => "profile " + profile.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// With lo greater than hi this returns lo for every input; every caller passes lo no greater
    /// than hi.
    /// </summary>
    private static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;

    /// <summary>
    /// A lighter hardware proxy for moving through a reel.
    /// </summary>
    public static readonly EncodeRecipe Navigate =
        new("Navigate", "h264_videotoolbox", Quality: 40);

    /// <summary>
    /// The export/review recipe.
    /// </summary>
    public static readonly EncodeRecipe Review =
        new("Review", "h264_videotoolbox", Quality: 55);

    /// <summary>
    /// Fast intra-frame encode for single-frame inspection.
    /// </summary>
    public static readonly EncodeRecipe Critical =
        new("Critical", "mjpeg", Quality: 90);

    /// <summary>
    /// The 1:1 download, deliberately a different container: ProRes 4444 in QuickTime.
    /// </summary>
    public static readonly EncodeRecipe Reference =
        new("Reference", "prores_videotoolbox", Quality: 100, Container: "mov")
        { ProResProfile = 4 };
}

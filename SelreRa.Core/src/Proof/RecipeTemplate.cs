namespace SelreRa.Core.Proof;

using SelreRa.Core.QC;

/// <summary>
/// Defect-recipe verification harness — instance data.
///
/// Each <see cref="RecipeTemplate"/> bundles a single FFmpeg invocation
/// template that injects one synthetic defect (out-of-spec signal level,
/// PSE strobe, silence window, container-level flag lie, etc.)
/// into a known-clean lavfi source or an existing input. The
/// per-recipe <c>VerifiedResult</c> field records the measured evidence.
///
/// <para>
/// Interpolation tokens used by the templates:
/// <list type="bullet">
///   <item><c>{size}</c> → "WxH" (e.g., "1920x1080")</item>
///   <item><c>{size_w}</c> → width</item>
///   <item><c>{size_h}</c> → height</item>
///   <item><c>{rate}</c> → "NUM/DEN" frame rate (e.g., "24000/1001")</item>
///   <item><c>{dur}</c>  → seconds (e.g., "3")</item>
///   <item><c>{pixfmt}</c> → ffmpeg pixel format (e.g., "yuv422p10le")</item>
///   <item><c>{out}</c>  → output path</item>
/// </list>
/// Any other token names a key of <see cref="DefaultParams"/>.
/// </para>
/// </summary>
public sealed record RecipeTemplate
{
    /// <summary>Stable key (`{domain}.{verb}_{modifier}`).</summary>
    public required string RecipeId { get; init; } = "";

    /// <summary>Short display name.</summary>
    public required string Label { get; init; } = "";

    /// <summary>Signal / Gamut / PSE / Blanking / Temporal / Container / Audio.</summary>
    public required string Domain { get; init; } = "";

    /// <summary>QC check id this recipe triggers.</summary>
    public required string CheckId { get; init; } = "";

    /// <summary>
    /// FFmpeg argv template for the synthetic source. Used when
    /// <see cref="PostPassArgs"/> is null.
    /// </summary>
    public string GeneratorArgs { get; init; } = "";

    /// <summary>
    /// Optional FFmpeg argv for a re-encode pass that runs over an
    /// existing input. Tokens: <c>{in}</c>, <c>{codec}</c>,
    /// <c>{out}</c>. Used by the container-* recipes.
    /// </summary>
    public string? PostPassArgs { get; init; }

    /// <summary>
    /// FFmpeg argv to verify output. When it starts with
    /// <c>STDERR </c>, the remainder runs as the verify argv and its
    /// stderr output (silencedetect / astats) is inspected.
    /// When it starts with <c>DECODE_ERRORS</c>, the output
    /// file is decoded and decode errors are inspected. Used
    /// by container.packet_noise.
    /// </summary>
    public string VerifyArgs { get; init; } = "";

    /// <summary>
    /// Expected verify output, with token substitution.
    /// Examples: "YMAX=={y}", "ALTERNATES({lo},{hi},{halfcycle})",
    /// "ZERORUN({frames})", "error while decoding", "silence_start".
    /// </summary>
    public string VerifyExpect { get; init; } = "";

    /// <summary>Measured evidence recorded when the recipe was verified.</summary>
    public string VerifiedResult { get; init; } = "";

    /// <summary>Severity the corresponding QC analyzer must emit.</summary>
    public required QcSeverity ExpectedSeverity { get; init; }

    /// <summary>
    /// Default parameter values. Each is interpolated into all <c>{name}</c> tokens
    /// inside GeneratorArgs, PostPassArgs, VerifyArgs and VerifyExpect.
    /// Common keys: period, halfcycle, frames, amount, bar, pillar, u, v, ylo, yhi.
    /// </summary>
    public Dictionary<string, string> DefaultParams { get; init; } = new();

    /// <summary>
    /// Subset of <see cref="DefaultParams"/> keys whose values are
    /// 8-bit luma/chroma signal levels. For 10-bit pixel formats they
    /// are multiplied by 4 before substitution. Spatial / count-style
    /// keys (period, halfcycle, frames, bar, amount) are never scaled.
    /// </summary>
    public HashSet<string> BitDepthScaledKeys { get; init; } = new();

    /// <summary>Free-form description for documentation/test reports.</summary>
    public required string Description { get; init; }

    /// <summary>Resource key for the recipe's UI color.</summary>
    public required string ColorBrushKey { get; init; }
}

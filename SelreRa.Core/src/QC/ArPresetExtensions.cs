namespace SelreRa.Core.QC;

/// <summary>
/// Centralizes the three mappings an <see cref="ArPreset"/> needs:
/// numeric ratio, human label, and pixel-margin tuple used by the
/// blanking analyzer.
/// </summary>
public static class ArPresetExtensions
{
    /// <summary>
    /// Numeric aspect ratio (width / height) for the preset.
    /// Examples: 2.39:1 -> 2.39, 9:16 -> 0.5625, 1.375:1 -> 1.375,
    /// 2:1 (Univisium) -> 2.0. Returns 0 for "None" so callers can
    /// detect the bypass case without an extra enum compare.
    /// </summary>
    public static double ToRatio(this ArPreset preset) => preset switch
    {
        ArPreset.TwoThirtyNine_1 => 2.39,
        ArPreset.Sixteen_9         => 16.0 / 9.0,
        ArPreset.OneEightyFive_1   => 1.85,
        ArPreset.OneSeventyEight_1 => 1.7777777777777777, // 16/9, BT.709 HD 1080p
        ArPreset.OneThirtyThree_1  => 4.0 / 3.0,
        ArPreset.Five_4            => 1.25,
        ArPreset.One_1             => 1.0,
        ArPreset.Four_5            => 4.0 / 5.0,
        ArPreset.Nine_16           => 9.0 / 16.0,
        ArPreset.Two_1             => 2.0,
        ArPreset.TwoForty_1        => 2.40,
        ArPreset.TwoThirtyFive_1   => 2.35,
        ArPreset.TwoTwenty_1       => 2.20,
        ArPreset.OneNinety_1       => 1.90,
        ArPreset.OneSixtySix_1     => 1.66666666666666666667,
        ArPreset.OneThreeSevenFive_1 => 1.375,
        _ => 0.0,
    };

    /// <summary>
    /// Human-readable label - what the UI shows and what gets written to
    /// session metadata (e.g. "2.39:1 (Scope)", "16:9 (HD widescreen)").
    /// </summary>
    public static string ToLabel(this ArPreset preset) => preset switch
    {
        ArPreset.None              => "None (no blanking check)",
        ArPreset.TwoThirtyNine_1   => "2.39:1 (Scope)",
        ArPreset.Sixteen_9         => "16:9 (HD widescreen)",
        ArPreset.OneEightyFive_1   => "1.85:1 (Flat)",
        ArPreset.OneSeventyEight_1 => "1.78:1 (16:9 exact)",
        ArPreset.OneThirtyThree_1  => "1.33:1 (4:3 SD)",
        ArPreset.Five_4            => "5:4 (1.25:1)",
        ArPreset.One_1             => "1:1 (square)",
        ArPreset.Four_5            => "4:5 (vertical social)",
        ArPreset.Nine_16           => "9:16 (vertical phone)",
        ArPreset.Two_1             => "2.00:1 (Univisium)",
        ArPreset.TwoForty_1        => "2.40:1 (DCI Scope)",
        ArPreset.TwoThirtyFive_1   => "2.35:1 (Scope, older)",
        ArPreset.TwoTwenty_1       => "2.20:1 (70 mm)",
        ArPreset.OneNinety_1       => "1.90:1 (IMAX digital, DCI full)",
        ArPreset.OneSixtySix_1     => "1.66:1 (European widescreen)",
        ArPreset.OneThreeSevenFive_1 => "1.375:1 (Academy)",
        _ => preset.ToString(),
    };

    /// <summary>
    /// Square-pixel overload: the top/bottom/left/right black bar sizes in
    /// pixels a frame of the given size carries for the preset.
    /// </summary>
    public static (int blk_top, int blk_bottom, int blk_left, int blk_right) ToPixelMargins(
        this ArPreset preset,
        int videoW,
        int videoH)
        => preset.ToPixelMargins(videoW, videoH, 1.0);

    /// <summary>
    /// Pixel-aspect-aware overload: compares the preset ratio with the
    /// frame's display aspect (width x PAR / height). Non-positive / unknown
    /// PAR is treated as 1.0, never a divide-by-zero.
    /// </summary>
    /// <remarks>
    /// A wider target letterboxes (horizontal bars); a narrower one
    /// pillarboxes (vertical bars); within 0.01 of the display aspect no
    /// bars are expected.
    /// </remarks>
    public static (int blk_top, int blk_bottom, int blk_left, int blk_right) ToPixelMargins(
        this ArPreset preset,
        int videoW,
        int videoH,
        double pixelAspectRatio)
    {
        // None and degenerate frame sizes expect no bars. This also keeps the divisions below away
        // from zero.
        if (preset == ArPreset.None || videoW <= 0 || videoH <= 0)
            return (0, 0, 0, 0);

        // Display width is stretched by PAR. For example, 720x480 at PAR 0.9 gives 648/480 = 1.35.
        var pixelAspect = pixelAspectRatio > 0.0 ? pixelAspectRatio : 1.0;
        var displayW = (double)videoW * pixelAspect;
        var displayAspectRatio = displayW / (double)videoH;

        var targetAspectRatio = preset.ToRatio();
        // Guards presets whose ToRatio falls to the 0.0 default arm.
        if (targetAspectRatio <= 0.0)
            return (0, 0, 0, 0);

        // Close enough to the target - no bars expected.
        if (Math.Abs(displayAspectRatio - targetAspectRatio) < 0.01)
            return (0, 0, 0, 0);

        // Letterbox example: 1920x1080 (display 1.7778) with target 2.39 gives (1 - 1.7778/2.39)/2
        // x 1080 ≈ 138.3, so 138 px top and 138 px bottom.
        if (targetAspectRatio > displayAspectRatio)
        {
            // Target wider than the picture -> horizontal black bars
            // (letterbox), split evenly between top and bottom.
            var required = (int)Math.Round((1.0 - displayAspectRatio / targetAspectRatio) / 2.0 * videoH);
            // Both bars get the same rounded value. An odd total gap is therefore reported one
            // pixel off rather than split unevenly.
            return (required, required, 0, 0);
        }

        // Target narrower than the picture -> vertical black bars
        // (pillarbox), split evenly between left and right.
        var requiredSide = (int)Math.Round((1.0 - targetAspectRatio / displayAspectRatio) / 2.0 * videoW);
        // Pillarbox example: 1920x1080 with 4:3 gives (1 - 1.3333/1.7778)/2 x 1920 = 240 px per
        // side. The bar sizes are in stored pixels, not display pixels.
        return (0, 0, requiredSide, requiredSide);
    }
}

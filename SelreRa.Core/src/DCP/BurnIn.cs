namespace SelreRa.Core.DCP;

/// <summary>
/// What a <see cref="BurnIn"/> burns in at a given frame. Resolved per frame
/// by <see cref="BurnInText"/>.
/// </summary>
public enum BurnInSource
{
    /// <summary>
    /// These values are handled by a switch in BurnInText.For; any value without a case there falls
    /// back to the Text override or an empty string.
    /// </summary>
    Timecode,     // timecode of start frame + frame index
    FrameNumber,  // frame index, "f N"
    Watermark,    // free text; defaults to "NOT FOR DISTRIBUTION"
    Diagnostic,   // recipe summary
    Identity,     // CPL title + 8-char UUID + reel "Rn/N"
    Package = Identity,
    EssenceTimecode = Timecode,
    Provenance = Diagnostic,
}

/// <summary>
/// One burn-in: what text to draw, where, and how.
/// </summary>
public sealed record BurnIn(
    BurnInSource Source,
    BurnInAnchor Anchor,
    string? Text = "",           // explicit override; empty → derive from Source+context
    double HeightFrac = 0.045,
    double Opacity = 1.0,
    bool Box = true,             // a backing rect under the text so a busy picture stays readable
    string Color = "white",
    double OffsetX = 0,
    double OffsetY = 0
)
{
    /// <summary>The identity burn-in: CPL title/UUID/reel in the top bar.</summary>
    public static BurnIn IdentityTop() => new(BurnInSource.Identity, BurnInAnchor.AutoBarTop,
        HeightFrac: 0.035, Box: true, Color: "white");

    /// <summary>The timecode burn-in in the bottom bar.</summary>
    public static BurnIn TimecodeBar() => new(BurnInSource.Timecode, BurnInAnchor.AutoBarBottom);

    /// <summary>A text watermark in the bottom-right corner.</summary>
    public static BurnIn Watermark(string t) => new(BurnInSource.Watermark, BurnInAnchor.BottomRight,
        t, 0.045, 0.85, true, "white");

    /// <summary>The recipe summary in the bottom-left corner.</summary>
    public static BurnIn Provenance() => new(BurnInSource.Diagnostic, BurnInAnchor.BottomLeft,
        "", 0.028, 0.8, true, "white");
}

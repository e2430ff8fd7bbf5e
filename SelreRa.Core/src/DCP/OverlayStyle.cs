namespace SelreRa.Core.DCP;

/// <summary>
/// Where a burn-in sits, how large it is drawn and how opaque it is, with an optional nudge away
/// from its corner.
/// </summary>
public sealed record OverlayStyle(BurnInAnchor Anchor, int Size, int OpacityPct, int OffsetXPct = 0,
                                  int OffsetYPct = 0)
{
    /// <summary>
    /// How far a burn-in may be nudged along an axis, as a percentage of that axis.
    /// </summary>
    public const int MaxOffset = 100;
    /// <summary>
    /// Size is in lines of a 1080-line frame, so 49 gives a height of about 0.045 of the frame.
    /// </summary>
    public const int MinSize = 12;
    public const int MaxSize = 120;
    public const int MinOpacity = 10;
    public const int MaxOpacity = 100;

    public static readonly string[] PositionNames =
    [
        "Top edge",
        "Bottom edge",
        "Top left",
        "Top center",
        "Top right",
        "Bottom left",
        "Bottom center",
        "Bottom right",
        "Auto",
    ];

    /// <summary>
    /// The anchor's numeric value indexes this list, so the list order must follow the enum's; an
    /// out-of-range value shows the last name rather than throwing.
    /// </summary>
    public string PositionName =>
        PositionNames[Math.Clamp((int)Anchor, 0, PositionNames.Length - 1)] + OffsetWords;

    /// <summary>Whether the burn-in is moved at all — automatic placement has no fixed corner to
    /// move away from, so it never counts as offset.</summary>
    public bool HasOffset => Anchor != BurnInAnchor.Auto && (OffsetXPct != 0 || OffsetYPct != 0);

    private string OffsetWords
    {
        get
        {
            // Auto placement never reports offsets, even if they are set.
            if (!HasOffset) return "";
            // Positive X reads as right and positive Y as down, so 15 and -5 give ", 15% right, 5%
            // up".
            string x = OffsetXPct != 0
                ? (", " + Math.Abs(OffsetXPct) + "% " + (OffsetXPct > 0 ? "right" : "left")) : "";
            string y = OffsetYPct != 0
                ? (", " + Math.Abs(OffsetYPct) + "% " + (OffsetYPct > 0 ? "down" : "up")) : "";
            return x + y;
        }
    }

    /// <summary>The offsets as fractions of the frame, clamped to ±1; zero when the burn-in is not
    /// moved.</summary>
    public double OffsetXFrac => HasOffset ? Math.Clamp(OffsetXPct, -MaxOffset, MaxOffset) / 100.0 : 0;
    /// <summary>
    /// A value beyond the limit is clamped, so 150 becomes 1.0 and -40 becomes -0.4.
    /// </summary>
    public double OffsetYFrac => HasOffset ? Math.Clamp(OffsetYPct, -MaxOffset, MaxOffset) / 100.0 : 0;

    /// <summary>The size, clamped to its allowed range, as a fraction of a reference 1080-line
    /// height.</summary>
    public double HeightFrac => Math.Clamp(Size, MinSize, MaxSize) / 1080.0;

    /// <summary>The opacity percentage, clamped to its allowed range, as a fraction.</summary>
    public double Opacity => Math.Clamp(OpacityPct, MinOpacity, MaxOpacity) / 100.0;
}

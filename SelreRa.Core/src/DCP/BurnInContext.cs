namespace SelreRa.Core.DCP;

/// <summary>The CPL/reel/recipe facts a burn-in's text is derived from when its
/// <see cref="BurnIn.Text"/> override is empty: timecode needs <see cref="StartFrame"/>/<see cref="Fps"/>,
/// the identity needs the CPL title/UUID and reels, the diagnostic needs <see cref="RecipeText"/>.</summary>
public sealed record BurnInContext(
    double Fps,
    int StartFrame,               // absolute start frame; timecode = this + frame index
    string? CplTitle,
    string? CplUuid,
    int Reel,                     // 1-based
    int ReelCount,
    string RecipeText,            // recipe summary (diagnostic text)
    int BarTop = 0, int BarBottom = 0,  // detected letterbox bar heights, the AutoBar* anchor band
    IReadOnlyList<long>? ReelStarts = null,  // start frame of each reel; index i = reel i+1's
                                  // start frame. null/empty falls back to Reel.
    int BandTop = 0, int BandBottom = 0  // absolute frame rows of the content band
)
{
    /// <summary>Where a burn-in of this style sits, in words, for the export manifest.</summary>
    public string OverlayRect(OverlayStyle style, BurnInSource source) => style.PositionName;
}

namespace SelreRa.Core.QC;

/// <summary>What the bar watcher flagged over a stretch: bars that are not black, or coloured noise in them.</summary>
public enum BarStretchKind
{
    NotBlack,
    ColourNoise,
}

namespace SelreRa.Core.QC;

/// <summary>The frame edge a blanking measurement is taken from.</summary>
public enum BlankingAxis
{
    Top,
    Bottom,
    Left,
    Right,
}

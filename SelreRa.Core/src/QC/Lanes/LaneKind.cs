namespace SelreRa.Core.QC.Lanes;

/// <summary>
/// How a lane is drawn: a single line of values, or a band carrying the per-frame
/// min/max envelope around its value.
/// </summary>
public enum LaneKind
{
    Line,
    Band,
    Colour = Band,
    Numeric = Band,
}

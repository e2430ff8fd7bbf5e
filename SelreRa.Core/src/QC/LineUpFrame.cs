namespace SelreRa.Core.QC;

/// <summary>What a frame of the line-up leader shows.</summary>
public enum LineUpFrame
{
    NotSampled,
    Unknown,
    Black,
    Bars100,
    BarsOther,
    Other,
    Picture,
}

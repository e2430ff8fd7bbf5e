namespace SelreRa.Core.QC;

/// <summary>The transfer function a picture's code values are decoded with for PSE luminance.</summary>
public enum PseTransfer
{
    Sdr,
    Pq,
    Hlg,
}

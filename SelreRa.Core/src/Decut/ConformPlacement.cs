using System;

namespace SelreRa.Core.Decut;

/// <summary>
/// Where one source raster sits inside the sequence frame, in sequence pixels:
/// the scale applied to the source, its horizontal and vertical offsets, and
/// the fit factor.
/// </summary>
public sealed record ConformPlacement(double Scale, double Dx, double Dy, double Fit)
{
    /// <summary>
    /// True when the placement is a plain 1:1 pass-through: no scaling, no
    /// offset, and the source raster has the same size as the sequence frame.
    /// </summary>
    public bool IsIdentityFor(int srcW, int srcH, int seqW, int seqH)
        => Math.Abs(Scale - 1.0) < 1e-6 && Math.Abs(Dx) < 0.01 && Math.Abs(Dy) < 0.01
           && srcW == seqW && srcH == seqH;
}

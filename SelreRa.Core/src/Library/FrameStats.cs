using System.Numerics;
using SelreRa.Core.Decut;

namespace SelreRa.Core.Library;

/// <summary>
/// Frame statistics needed by the rule layer, carried per slot.
/// </summary>
/// <remarks>
/// A frame with luma mean of 20 or less and luma standard deviation of 6.0 or less is dark and flat; a standard
/// deviation of 4.0 or less or a distinct-level count of three or less is flat; a low-information hash is the third kind.
/// </remarks>
public readonly record struct FrameStats(int LumaMean, int LumaStdX10, int DistinctLevels, int Degenerate)
{
    /// <summary>
    /// The span is read as exactly 72 grey samples; a shorter span throws.
    /// </summary>
    public static FrameStats Of(ReadOnlySpan<byte> grey72, ulong dhash)
    {
        var n = 72; var sum = 0;
        var lv = new bool[256]; var d = 0;
        for (var i = 0; i < n; i++)
        {
            sum += grey72[i];
            if (!lv[grey72[i]]) { lv[grey72[i]] = true; d++; }
        }
        // This is the population standard deviation (dividing by n), not the sample one.
        var mean = (double)sum / n;
        double v = 0;
        for (var i = 0; i < n; i++) v += (grey72[i] - mean) * (grey72[i] - mean);
        var std = Math.Sqrt(v / n);
        var degeneracy = 0;
        // The checks run in order and the first match wins, so a dark frame is kind 1 even when it
        // is also flat.
        if (mean <= 20 && std <= 6.0) degeneracy = 1;
        else if (std <= 4.0 || d <= 3) degeneracy = 2;
        else if (FrameHasher.IsLowInformation(dhash)) degeneracy = 3;
        // The standard deviation is stored times ten, rounded: 4.37 becomes 44.
        return new((int)Math.Round(mean), (int)Math.Round(std * 10), d, degeneracy);
    }
}

namespace SelreRa.Core.Decut;

/// <summary>
/// The DCT-II cosines for the 32-point pHash transform, cos(pi * k * (2i + 1) / 64), computed once.
/// </summary>
internal static class PHashCosineTable
{
    private static readonly double[] Table = Build();

    private static double[] Build()
    {
        const int n = FrameHasher.PHashSize;
        var t = new double[n * n];
        for (var k = 0; k < n; k++)
            for (var i = 0; i < n; i++)
                t[k * n + i] = Math.Cos(Math.PI * k * (2 * i + 1) / (2.0 * n));
        return t;
    }

    public static double Get(int k, int i) => Table[k * FrameHasher.PHashSize + i];
}

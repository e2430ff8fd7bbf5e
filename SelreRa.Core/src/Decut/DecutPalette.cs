namespace SelreRa.Core.Decut;

/// <summary>Local Decut palette helpers.</summary>
public static class DecutPalette
{
    private const double BandHalfWidth = 14.0;

    /// <summary>Hues kept clear of pair colours.</summary>
    private static readonly double[] ReservedHues = { 6, 37, 145, 187, 204 };

    /// <summary>
    /// Hue distance wraps round the circle: 355 and 6 are 11 apart, inside the 14° band around 6.
    /// </summary>
    private static bool Reserved(double hue) =>
        ReservedHues.Any(r => Math.Min(Math.Abs(hue - r), 360 - Math.Abs(hue - r)) < BandHalfWidth);

    private const double GoldenStep = 137.508;
    private const double HueSeed = 55.0;
    private const double S = 0.70;
    private const double L = 0.62;

    /// <summary>Hue for the pair at <paramref name="index"/>.</summary>
    public static double PairHue(int index)
    {
        // A golden-angle step spreads consecutive pairs apart: index 0 gives 55, index 1 gives
        // 192.508.
        double hue = HueSeed + index * GoldenStep;
        for (int attempt = 0; attempt < 20; attempt++)
        {
            // Normalises to 0..360 even for negative values, since C# % keeps the dividend's sign.
            double h = ((hue % 360) + 360) % 360;
            if (!Reserved(h)) return h;
            hue += 23; // step off a reserved hue and retry
        }
        // After 20 tries the hue is returned even if it is still reserved.
        return ((hue % 360) + 360) % 360;
    }

    /// <summary>Colour for the pair at <paramref name="index"/>.</summary>
    public static uint PairArgb(int index) => HslToArgb(PairHue(index), S, L);

    /// <summary>Paired classes — Match, Move and their sources — take distinct
    /// non-reserved hues; other regions get no entry.</summary>
    public static IReadOnlyDictionary<string, uint> PairColors(IEnumerable<DecutRegion> regions)
    {
        var list = regions.ToList();
        var map = new Dictionary<string, uint>();
        int idx = 0;

        // Indexes advance in region order, so a region's colour depends on how many Match or Move
        // regions come before it.
        foreach (var r in list)
        {
            if (r.Operation == DecutOperation.Match)
            {
                map[r.Id] = PairArgb(idx++);
            }
            else if (r.Operation == DecutOperation.Move)
            {
                uint c = PairArgb(idx++);
                map[r.Id] = c; // destination side
                // The move source shares its destination's colour. If the source is also listed as
                // a region, its entry is overwritten by whichever is written last.
                if (r.MoveSourceId != null) map[r.MoveSourceId] = c; // source side
            }
        }
        return map;
    }

    /// <summary>The Match-only subset of PairColors, keyed by region ID.</summary>
    public static IReadOnlyDictionary<string, uint> MatchColors(IEnumerable<DecutRegion> regions) =>
        PairColors(regions)
            .Where(kv => regions.Any(r => r.Id == kv.Key && r.Operation == DecutOperation.Match))
            .ToDictionary(kv => kv.Key, kv => kv.Value);

    /// <summary>HSL to colour. Returns 0xAARRGGBB.</summary>
    internal static uint HslToArgb(double h, double s, double l)
    {
        // Rounds a 0..1 channel to 0..255, clamping any value outside that range.
        static uint B(double v) => (uint)Math.Clamp((int)Math.Round(v * 255), 0, 255);
        double c = (1 - Math.Abs(2 * l - 1)) * s;
        // Expects h in 0..360; PairHue always returns a value in that range.
        double x = c * (1 - Math.Abs(((h / 60.0) % 2) - 1));
        double m = l - c / 2;
        var (r1, g1, b1) = h < 60 ? (c, x, 0.0) :
            h < 120 ? (x, c, 0.0) :
            h < 180 ? (0.0, c, x) :
            h < 240 ? (0.0, x, c) :
            h < 300 ? (x, 0.0, c) :
            (c, 0.0, x);
        // 0xFF opaque alpha.
        return 0xFF000000u | (B(r1 + m) << 16) | (B(g1 + m) << 8) | B(b1 + m);
    }
}

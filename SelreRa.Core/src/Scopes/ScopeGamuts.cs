namespace SelreRa.Core.Scopes;

/// <summary>A chromaticity target on the CIE 1931 xy plane (the plane
/// graded images live in). Primaries + white are the whole gamut.</summary>
public sealed record ScopeGamut(string Name, (double x, double y) Red, (double x, double y) Green,
                                (double x, double y) Blue, (double x, double y) White);

/// <summary>
/// The gamut targets that matter for finishing, in true CIE 1931
/// coordinates (so the plane in the app is the real CIE diagram, not
/// a generic triangle). Containment is a signed-distance test against the
/// three primaries — no chromaticity-diagram library needed.
/// </summary>
public static class ScopeGamuts
{
    /// <summary>
    /// These bounds must match the chromaticity grid mapping in ScopeAnalyzer, or gamut percentages
    /// will be skewed.
    /// </summary>
    public const double XMax = 0.8;
    public const double YMax = 0.9;

    public static readonly ScopeGamut Rec709 = new("Rec.709",
        (0.640, 0.330), (0.300, 0.600), (0.150, 0.060), (0.3127, 0.3290));
    public static readonly ScopeGamut P3D65 = new("P3-D65",
        (0.680, 0.320), (0.265, 0.690), (0.150, 0.060), (0.3127, 0.3290));
    public static readonly ScopeGamut DciP3 = new("DCI-P3",
        (0.680, 0.320), (0.265, 0.690), (0.150, 0.060), (0.3140, 0.3510));
    public static readonly ScopeGamut Rec2020 = new("Rec.2020",
        (0.708, 0.292), (0.170, 0.797), (0.131, 0.046), (0.3127, 0.3290));
    public static readonly IReadOnlyList<ScopeGamut> All = new[] { Rec709, P3D65, DciP3, Rec2020 };

    /// <summary>Locus wavelengths (nm) → CIE 1931 xy, for drawing the horseshoe.</summary>
    public static readonly (int nm, double x, double y)[] Locus =
    {
        (380,.1741,.0050),(390,.1738,.0049),(400,.1733,.0048),(410,.1726,.0048),(420,.1714,.0051),
        (430,.1689,.0069),(440,.1644,.0109),(450,.1566,.0177),(460,.1440,.0297),(470,.1241,.0578),
        (480,.0913,.1327),(490,.0454,.2950),(500,.0082,.5384),(510,.0139,.7502),(520,.0743,.8338),
        (530,.1547,.8059),(540,.2296,.7543),(550,.3016,.6923),(560,.3731,.6245),(570,.4441,.5547),
        (580,.5125,.4866),(590,.5752,.4242),(600,.6270,.3725),(610,.6658,.3340),(620,.6915,.3083),
        (630,.7079,.2920),(640,.7190,.2809),(650,.7260,.2740),(660,.7300,.2700),(670,.7320,.2680),
        (680,.7334,.2666),(690,.7344,.2656),(700,.7347,.2653)
    };

    /// signed distance: positive when p is left of a→b (CCW gamut)
    internal static double Cross((double X, double Y) a, (double X, double Y) b, double px, double py)
    {
        double len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        // The 2D cross product divided by the edge length gives a perpendicular distance in xy
        // units, so the tolerance is a distance rather than an area.
        return ((b.X - a.X) * (py - a.Y) - (b.Y - a.Y) * (px - a.X)) / len;
    }

    public static bool Contains(ScopeGamut g, double x, double y, double tolerance = 0)
    {
        double s1 = Cross(g.Red, g.Green, x, y);
        double s2 = Cross(g.Green, g.Blue, x, y);
        double s3 = Cross(g.Blue, g.Red, x, y);
        // Either winding is accepted: a point is inside when it lies on the same side of all three
        // edges, whichever direction the primaries run.
        bool left = s1 <= tolerance && s2 <= tolerance && s3 <= tolerance;
        bool right = s1 >= -tolerance && s2 >= -tolerance && s3 >= -tolerance;
        return left || right;
    }

    /// <summary>% of a density grid (u, v from 0..1) that falls outside the gamut.</summary>
    public static double PercentOutside(uint[] grid, int size, ScopeGamut g)
    {
        long total = 0, outside = 0;
        for (int v = 0; v < size; v++)
        {
            // This is the centre of grid row v, with the row flipped to match the top-down y
            // mapping of the analyzer.
            double cy = (1 - (v + .5) / size) * YMax;
            for (int u = 0; u < size; u++)
            {
                uint c = grid[v * size + u];
                if (c == 0) continue;
                total += c;
                double cx = (u + .5) / size * XMax;
                // The 0.004 tolerance means points lying on a primary edge, or within bin size of
                // it, are not counted as outside.
                if (!Contains(g, cx, cy, .004)) outside += c;
            }
        }
        // The result is weighted by pixel count, not by occupied bins. An empty grid reads as 0%.
        return total == 0 ? 0 : 100.0 * outside / total;
    }
}

namespace SelreRa.Core.Imaging;

/// <summary>The test patterns a playlist can show between packages.</summary>
public static class TestPatterns
{
    /// <summary>Playlist files store these by number too, so new kinds are added at the end.</summary>
    public enum Kind { Bars, Pluge, Ramp, Grid }

    public static IReadOnlyList<(Kind, string)> Catalog { get; } =
    [
        (Kind.Bars, "Colour bars"),
        (Kind.Pluge, "PLUGE"),
        (Kind.Ramp, "Grey ramp"),
        (Kind.Grid, "Alignment grid"),
    ];

    public static string DisplayName(Kind kind)
        => Catalog.FirstOrDefault(c => c.Item1 == kind).Item2 ?? kind.ToString();
}

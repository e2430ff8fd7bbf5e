namespace SelreRa.Core.Scopes;

/// <summary>
/// One colour band for the HSV scopes: a point on the wheel, how wide the band is (the whole
/// wheel once it reaches 360), plus the knee width and a saturation floor.
/// </summary>
/// <remarks>
/// Immutable: a scope re-aims a band to a sampled colour with <see cref="At" />, which returns a copy.
/// </remarks>
public sealed record HueRange(
    double Centre,
    double Width,
    double Soft = 8,
    double MinSat = 0.04)
{
    /// <summary>The whole wheel.</summary>
    public static readonly HueRange All = new(0, 360, 0, 0);

    /// <summary>True once the band is too wide to exclude anything.</summary>
    public bool IsAll => Width >= 359.9;

    /// <summary>Where the band begins on the wheel, degrees in [0, 360).</summary>
    public double Low => Norm(Centre - Width / 2);

    /// <summary>Where the band ends, degrees in [0, 360).</summary>
    public double High => Norm(Centre + Width / 2);

    /// <summary>Degrees folded into [0, 360), by adding or subtracting a full turn.</summary>
    public static double Norm(double deg)
    {
        // C# % keeps the sign of the dividend, so -30 gives -30 and needs the extra turn to become
        // 330.
        deg %= 360;
        return deg < 0 ? deg + 360 : deg;
    }

    /// <summary>Copy with a new centre, normalized: the sampler re-aims a band this way.</summary>
    public HueRange At(double centre) => this with { Centre = Norm(centre) };
}

namespace SelreRa.Core.Compare;

/// <summary>What the comparison player is doing, per frame.</summary>
public sealed record WipeParams(
    WipeMode Mode = WipeMode.Horizontal,
    double X = 0.5,        // wipe pointer 0-1, the handle's travel; rule / center / box center; Mix blend
    double Y = 0.5,        // wipe pointer 0-1
    double Ratio = 0.5,    // band fraction
    double Gain = 4.0,     // Difference boost
    double BoxSize = 0.35, // Box size, fraction of the frame
    int Bands = 12,        // band count
    bool Swap = false)     // second under first
{
    /// <summary>
    /// Shared rest state; as a record it can be reused freely, since every change goes through a
    /// with-copy.
    /// </summary>
    public static readonly WipeParams Default = new();

    /// <summary>The Reset line: geometry and bands back to rest, mode, gain and swap kept.</summary>
    public WipeParams Reset() => this with { X = 0.5, Y = 0.5, Ratio = 0.5, BoxSize = 0.35, Bands = 12 };
}

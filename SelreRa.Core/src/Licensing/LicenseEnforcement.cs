namespace SelreRa.Core.Licensing;

/// <summary>Decides whether the app must be blocked for the given license snapshot.</summary>
public static class LicenseEnforcement
{
    /// <summary>
    /// Every state other than an entitled one blocks; any grace period has to be reflected in
    /// IsEntitled.
    /// </summary>
    public static bool ShouldBlock(LicenseSnapshot snap) => !snap.IsEntitled;
}

namespace SelreRa.Core.Licensing;


/// <summary>
/// Entitlements read from the license's metadata ("sku" and "sdiOut").
/// </summary>
public sealed record LicenseEntitlements(string Sku = "", bool SdiOut = false)
{
    /// <summary>
    /// Shared "no entitlements" value used whenever the metadata object is absent or is not an
    /// object.
    /// </summary>
    public static readonly LicenseEntitlements None = new("", false);
}

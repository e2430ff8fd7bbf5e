namespace SelreRa.Core.Audio;

/// <summary>
/// A delivery bus's role.
/// </summary>
public enum BusRole
{
    /// <summary>
    /// Role of a delivery bus; Custom covers buses matching no named role.
    /// </summary>
    Programme,
    Accessibility,
    Stem,
    Custom,
}

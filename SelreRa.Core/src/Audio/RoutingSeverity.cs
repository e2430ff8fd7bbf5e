namespace SelreRa.Core.Audio;

/// <summary>
/// How much a routing issue is worth noticing, worst last.
/// </summary>
public enum RoutingSeverity
{
    /// <summary>
    /// Ordered by weight, so comparing values ranks issues.
    /// </summary>
    Info,
    Warning,
    Conflict,
}

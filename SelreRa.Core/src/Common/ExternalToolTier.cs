namespace SelreRa.Core.Common;

/// <summary>Where the current tool was resolved from, in priority order.</summary>
public enum ExternalToolTier
{
    /// <summary>
    /// Earlier members win: an override beats a bundled tool, and so on down to the bare name.
    /// </summary>
    Override,
    Bundled,
    Conventional,
    PathScan,
    BareName,
}

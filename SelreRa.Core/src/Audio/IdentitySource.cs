namespace SelreRa.Core.Audio;

/// <summary>
/// Where an element's channel labels came from.
/// </summary>
public enum IdentitySource
{
    /// <summary>
    /// Sources in this list run from most to least specific.
    /// </summary>
    McaLabel,
    As11Layout,
    ContainerLayout,
    StreamStructure,
    TrackName,
    /// <summary>No source spoke: the channels stay unknown.</summary>
    None,
}

namespace SelreRa.Core.Audio;

/// <summary>
/// A convention that can establish a channel's kind where the stream's own
/// word does not.
/// </summary>
public enum ChannelConvention
{
    /// <summary>
    /// None means only the stream's own labels can establish a channel's kind.
    /// </summary>
    None,
    StereoAndFiveOne,
    IsdcfDcp,
}

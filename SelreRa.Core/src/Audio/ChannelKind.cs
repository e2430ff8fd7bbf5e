namespace SelreRa.Core.Audio;

/// <summary>
/// What a channel is.
/// </summary>
public enum ChannelKind
{
    /// <summary>
    /// Explicit values keep stored or serialised kinds stable if members are reordered.
    /// </summary>
    Programme = 0,
    Lfe = 1,
    Accessibility = 2,
    Data = 3,
    Unused = 4,
    Unknown = 5,
}

namespace SelreRa.Avalonia.Common.Player;

/// <summary>
/// What solo does. Only: the pressed channel alone (the others mute). Add: solo adds the channel to the ones heard,
/// console style. The host names the same two OnlyThisChannel and Also.
/// </summary>
public enum SoloMode
{
    Only,
    Add,
    OnlyThisChannel = Only,
    Also = Add,
}

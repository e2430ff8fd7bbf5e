using SelreRa.Avalonia.Common.Player;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>The mixer's limits.</summary>
public static class MixerController
{
    /// <summary>The most tracks a mix carries: one strip each.</summary>
    public const int MaxTracks = AudioMixer.Channels;
}

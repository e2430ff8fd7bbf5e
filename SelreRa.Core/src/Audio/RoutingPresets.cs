namespace SelreRa.Core.Audio;

/// <summary>
/// A routing preset is a called-up layout: a named <see cref="BusLayout"/> for
/// a given channel count, with a label per channel.
/// </summary>
public sealed record RoutingPreset(string Name, int Channels, IReadOnlyList<string> Labels,
    BusLayout Layout, bool Offer = true);

/// <summary>A file acted on instead of informed about.</summary>
public sealed record FileRouting(string Key, BusLayout Layout, string FromPreset);

/// <summary>
/// A preset offered for a file, noting whether it matched by channel count only.
/// </summary>
public sealed record PresetOffer(RoutingPreset Preset, bool ByCountOnly);

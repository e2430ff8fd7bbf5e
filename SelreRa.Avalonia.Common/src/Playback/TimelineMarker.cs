namespace SelreRa.Avalonia.Common.Playback;

/// <summary>
/// One mark on the player's timeline. <see cref="Position01"/> is the 0..1 fraction the host has
/// already computed; <see cref="SeverityTokenKey"/> is the resource key of the mark's severity token,
/// whose vocabulary is the host's.
/// </summary>
public readonly record struct TimelineMarker(double Position01, string SeverityTokenKey);

namespace SelreRa.Core.Library.Viz;

/// <summary>
/// One row of the progress rails: a constant label, a sized track, and a needle
/// whose position is done/total. Title is the mode the queued operation commits,
/// constant on every tab so the labels never move. Indeterminate is a queued walk
/// with no honest total yet.
/// </summary>
public sealed record RailView(string Key, string Title, RailState State, long Done, long Total,
    bool Indeterminate, EtaView Eta);

/// <summary>
/// ETA for a rail as a band of seconds: LowSeconds is the band floor, HighSeconds
/// the band ceiling, and Wide flags a wide band.
/// </summary>
public sealed record EtaView(double LowSeconds, double HighSeconds, bool Wide);

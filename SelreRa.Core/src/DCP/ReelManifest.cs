namespace SelreRa.Core.DCP;

/// <summary>
/// One source file feeding a proxy, and its hash at export time.
/// </summary>
public sealed record ManifestFile(string Role, string Name, long Bytes, string Sha256);

/// <summary>
/// One overlay's worth of QC marks for a reel.
/// </summary>
public sealed record ManifestOverlay(string Overlay, string Position, int SizePx, int OpacityPct, string Text = "");

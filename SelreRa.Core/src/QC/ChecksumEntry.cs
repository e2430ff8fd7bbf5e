using SelreRa.Core.Reports;

namespace SelreRa.Core.QC;

/// <summary>
/// Algorithm name is checked against the hasher, so an unsupported entry can still be recorded but
/// not verified.
/// </summary>
public record ChecksumEntry(string Algorithm, string Hex, string SidecarPath)
{
    /// False when the engine cannot verify this algorithm.
    public bool IsSupported => FileHasher.Supports(Algorithm);
}

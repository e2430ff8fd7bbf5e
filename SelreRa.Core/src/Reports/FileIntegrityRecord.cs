namespace SelreRa.Core.Reports;

/// <summary>
/// A file's size and computed hashes, and how they compare with the manifest found beside it:
/// <c>match</c>, <c>mismatch</c>, <c>unsupported</c> or <c>none</c>.
/// </summary>
public sealed record FileIntegrityRecord(
    long SizeBytes,
    IReadOnlyDictionary<string, string> Hashes,
    string Verdict,
    string? SidecarPath);

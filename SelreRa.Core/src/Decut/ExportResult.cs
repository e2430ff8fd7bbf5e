namespace SelreRa.Core.Decut;

/// <summary>
/// Result of exporting a decut video (saving cut edits to a new file).
/// </summary>
/// <param name="Ok">Whether the export completed successfully.</param>
/// <param name="Path">Output file path on success.</param>
/// <param name="Error">Error message on failure.</param>
public sealed record ExportResult(bool Ok, string? Path = null, string? Error = null);

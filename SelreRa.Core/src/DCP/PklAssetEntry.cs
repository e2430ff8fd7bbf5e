namespace SelreRa.Core.DCP;

/// <summary>
/// One asset inside a decoded PKL: the picture MXF, the sound MXF, or the subtitles file.
/// </summary>
public sealed record PklAssetEntry(
    string PklFile,        // the .pkl.xml that listed it
    string Id,             // Id element
    string? Type,          // Type element verbatim
    long? Size,            // <Size> bytes, null when absent
    string? Hash,          // <Hash> text verbatim
    string? OriginalFileName,
    string? AssetMapPath,  // asset map path relative to the package root
    string? FullPath,      // package root + AssetMapPath
    bool Exists);          // File.Exists(FullPath) at scan time

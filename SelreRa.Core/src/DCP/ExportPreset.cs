namespace SelreRa.Core.DCP;

/// <summary>
/// A named, one-click set of export choices, with a tip describing it.
/// </summary>
public sealed record ExportPreset(string Name, string Tip, EncodeRecipe Recipe, int Lowres,
    bool Identity, bool Timecode, bool Watermark, bool Provenance);

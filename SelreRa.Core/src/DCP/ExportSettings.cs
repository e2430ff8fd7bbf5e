namespace SelreRa.Core.DCP;

/// <summary>
/// The export choices: encode recipe, low-resolution level, which burn-ins are on, and optionally
/// the style each burn-in is drawn with.
/// </summary>
public sealed record ExportSettings(EncodeRecipe Recipe, int Lowres, bool Identity, bool Timecode,
    bool Watermark, bool Provenance, OverlayStyles? Styles = null);

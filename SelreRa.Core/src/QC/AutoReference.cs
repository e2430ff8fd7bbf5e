using SelreRa.Core.Decode;

namespace SelreRa.Core.QC;

/// <summary>
/// The outcome of automatic picture-format detection.
/// </summary>
/// <param name="Found">True when a reference frame was selected.</param>
/// <param name="Reliable">True when the inferred margins are considered trustworthy.</param>
/// <param name="Margins">Inferred active-picture margins.</param>
/// <param name="Note">Human-readable reasoning, surfaced to the user as a caveat.</param>
public sealed record AutoReference(bool Found, bool Reliable, EdgeMargins Margins, string Note);

namespace SelreRa.Core.DCP.Decode;

/// <summary>
/// Neutral XYZ float frame produced by a J2K decoder.
/// Pixels stored as interleaved float32 triplets (X, Y, Z) in [0f, 1f],
/// where 4095 = 1.0, normalized from the raw 12-bit DCI codeword.
/// </summary>
public record XyzFrame(int Width, int Height, float[] Pixels);

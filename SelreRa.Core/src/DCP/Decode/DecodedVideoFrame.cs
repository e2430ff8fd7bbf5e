using System;

namespace SelreRa.Core.DCP.Decode;

/// <summary>
/// A decoded frame: its index, its presentation time, and its CIE-xyz plane.
/// </summary>
/// <param name="FrameIndex">0-based presentation index.</param>
/// <param name="Pts">Presentation timestamp.</param>
/// <param name="Xyz">The decoded CIE-xyz picture.</param>
public record DecodedVideoFrame(int FrameIndex, TimeSpan Pts, XyzFrame Xyz);

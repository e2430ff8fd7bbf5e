using SelreRa.Core.DCP;

namespace SelreRa.Core.Audio;

/// <summary>
/// The one source every monitoring consumer reads: the DCP's <b>own</b> PCM, with the bit depth and
/// sample rate of each stream.
/// </summary>
public sealed record SourcePcm(IPcmFrameReader Reader, IReadOnlyList<(int Bits, int Rate)> Streams);

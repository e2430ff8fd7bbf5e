namespace SelreRa.Core.Decode;

/// <summary>
/// One block of decoded audio: interleaved float32 little-endian samples, <paramref name="SampleCount"/>
/// per channel, starting at <paramref name="StartSample"/>.
/// </summary>
public sealed record AudioFrame(byte[] Data, int SampleCount, long StartSample);

using SelreRa.Core.Audio;

namespace SelreRa.Core.QC;

/// <summary>A black span found by the clip-player scan, in SECONDS.</summary>
public readonly record struct ClipSpan(double Start, double End);

/// <summary>
/// One low-res thumbnail from the clip-player filmstrip, in BGRA32 at
/// <see cref="ClipScan.ThumbWidth"/>×<see cref="ClipScan.ThumbHeight"/>.
/// <see cref="Time"/> is seconds on the file's own axis.
/// </summary>
public sealed record ClipThumb(double Time, byte[] Bgra);

/// <summary>
/// Everything the clip player's timeline needs from one scan pass: a luminance
/// envelope (min/avg/max), the black spans, a filmstrip of thumbnails and the audio
/// analysis.
/// </summary>
public sealed record ClipScan(
    double Duration,
    double SampleRate,
    float[] LumaMin,
    float[] LumaAvg,
    float[] LumaMax,
    IReadOnlyList<ClipSpan> Black,
    IReadOnlyList<ClipThumb> Thumbs,
    AudioAnalysis Audio)
{
    /// <summary>
    /// Each thumbnail buffer is expected to hold 160 × 90 × 4 = 57,600 bytes of BGRA32.
    /// </summary>
    public const int ThumbWidth = 160, ThumbHeight = 90;
    /// <summary>
    /// The sample count is read from the average envelope; the min and max arrays are taken to have
    /// the same length.
    /// </summary>
    public int Samples => LumaAvg.Length;
}

/// <summary>
/// A single frame's luminance reading (min/avg/max) and whether it counts as black.
/// </summary>
public readonly record struct FrameReading(float Min, float Avg, float Max, bool IsBlack);

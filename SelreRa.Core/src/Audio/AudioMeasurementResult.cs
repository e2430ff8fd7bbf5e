
namespace SelreRa.Core.Audio;

/// <summary>Result of one bounded analysis window.
/// Step the next window by <see cref="ReadSeconds"/> to keep windows contiguous.</summary>
public sealed record AudioMeasurementResult(
    AudioAnalysis Analysis,
    long StartSample,
    long SamplesRequested,
    long SamplesRead,
    int SampleRate)
{
    /// <summary>True when fewer samples were read than requested (e.g. a window that reaches past the
    /// end of the source). The analysis then refers to a shorter span than the requested window.</summary>
    public bool IsPartial => SamplesRead < SamplesRequested;

    /// <summary>Start offset in seconds (0 when the sample rate is unknown).</summary>
    public double StartSeconds => SampleRate > 0 ? (double)StartSample / SampleRate : 0;

    /// <summary>Seconds actually read in this window (0 when the sample rate is unknown).</summary>
    public double ReadSeconds => SampleRate > 0 ? (double)SamplesRead / SampleRate : 0;
}

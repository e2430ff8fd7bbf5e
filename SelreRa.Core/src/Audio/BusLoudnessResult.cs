namespace SelreRa.Core.Audio;

/// <summary>One whole-program loudness measurement for a bus: the bus it ran for, the source tracks
/// it feeds, the measurement, and whether it was judged.</summary>
public sealed record BusLoudnessResult(
    AudioBus Bus,
    IReadOnlyList<int> Sources,
    AudioMeasurementResult? Result,
    bool Judged,
    string? Note)
{
    /// <summary>
    /// True when the bus has a result, even one that was not judged.
    /// </summary>
    public bool Measured => Result is not null;
}

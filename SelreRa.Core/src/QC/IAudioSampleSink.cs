namespace SelreRa.Core.QC;

/// <summary>
/// Receives the decoded audio samples while an audio reader walks a file: one interleaved frame
/// (one sample per channel) at a time, between <see cref="Begin"/> and <see cref="End"/>.
/// </summary>
public interface IAudioSampleSink
{
    void Begin(int sampleRate, int channels);
    void AddFrame(ReadOnlySpan<float> frame);
    void End();
}

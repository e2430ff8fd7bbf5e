namespace SelreRa.Core.QC;

/// <summary>Turns a file's spoken audio into timed text, with the model size named.</summary>
public interface ISpeechTranscriber
{
    Task<SpeechTranscript> TranscribeAsync(string mediaPath, string modelSize, IProgress<double>? progress, CancellationToken ct);
}

namespace SelreRa.Core.QC;

/// <summary>Identifies the spoken language of a file's audio, window by window.</summary>
public interface IAudioLanguageDetector
{
    IReadOnlyList<LanguageWindow> DetectLanguages(string mediaPath, int windowMs, CancellationToken ct);
}

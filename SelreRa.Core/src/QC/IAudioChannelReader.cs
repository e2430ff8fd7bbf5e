namespace SelreRa.Core.QC;

/// <summary>
/// An audio reader that can also give per-channel window statistics over a stretch of a file.
/// </summary>
public interface IAudioChannelReader
{
    /// <summary>
    /// Per-channel windows of <paramref name="windowMs"/> from <paramref name="startMs"/> for
    /// <paramref name="durationMs"/> (0 = to the end), or null when the audio cannot be read.
    /// </summary>
    AudioChannelWindows? Read(string mediaPath, long startMs, long durationMs, int windowMs, CancellationToken ct);
}

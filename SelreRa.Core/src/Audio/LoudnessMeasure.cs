namespace SelreRa.Core.Audio;

/// <summary>
/// The loudness measurements a reading may be taken by.
/// </summary>
public enum LoudnessMeasure
{
    /// <summary>
    /// Each measure is a separate loudness method; readings from different measures do not compare
    /// directly.
    /// </summary>
    LeqM,
    Programme,
    DialogueGated,
}

namespace SelreRa.Core.Audio;

/// <summary>What a layout string means for the calibration listen — distinct cases the UI words differently.</summary>
public sealed record LoudnessLayout(
    string Name, bool Labelled, bool Beyond51, bool VerdictReliable)
{
    /// <summary>Layout cannot be determined.</summary>
    public static readonly LoudnessLayout Unknown = new("unknown", Labelled: false, Beyond51: false, VerdictReliable: true);
}

namespace SelreRa.Core.QC;

/// <summary>One window's channel-pair co-energy sums: LL/RR/LR are Σ(a·a)/Σ(b·b)/Σ(a·b)
/// for channels A and B over N samples.</summary>
public readonly record struct ChannelPairSums(int A, int B, double LL, double RR, double LR, long N);

/// <summary>One window's level summary: peak and RMS of the window, plus optional
/// per-pair and per-channel detail.</summary>
public readonly record struct AudioWindowStat(long StartMs, long EndMs, double PeakAbs, double Rms)
{
    /// <summary>Per channel-pair co-energy sums; null when not collected.</summary>
    public IReadOnlyList<ChannelPairSums>? Pairs { get; init; }
    /// <summary>Per-channel RMS; null when not collected.</summary>
    public float[]? ChannelRms { get; init; }
}

/// <summary>Audio level thresholds: silence RMS floor and minimum silence length, clip peak
/// threshold and minimum clip length.</summary>
public sealed record AudioLevelThresholds(
    double SilenceRmsDbfs = -50.0,
    long MinSilenceMs = 2000,
    double ClipPeakThreshold = 0.999,
    long MinClipMs = 1)
{
    /// <summary>
    /// Each access builds a new instance; record equality still compares by value, so two Defaults
    /// are equal.
    /// </summary>
    public static AudioLevelThresholds Default => new();
}

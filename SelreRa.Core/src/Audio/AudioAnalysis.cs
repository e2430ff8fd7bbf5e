namespace SelreRa.Core.Audio;

/// <summary>A frame analysis of a stream's channels, plus the loudness
/// measures taken on one declared layout.</summary>
public sealed class AudioAnalysis
{
    /// <summary>
    /// This is the lowest level reported, used in place of negative infinity for silence.
    /// </summary>
    public const float FloorDbfs = -120.0f;

    public int Channels { get; init; }
    public string[] ChannelNames { get; init; } = Array.Empty<string>();
    public int SampleRate { get; init; }
    public double DurationSeconds { get; init; }
    public double HopSeconds { get; init; }
    public float[] TimesSec { get; init; } = Array.Empty<float>();
    /// <summary>
    /// Each array is indexed by channel first and hop second, and each inner array lines up with
    /// TimesSec.
    /// </summary>
    public float[][] ChannelRmsDbfs { get; init; } = Array.Empty<float[]>();
    public float[][] ChannelPeakDbfsHop { get; init; } = Array.Empty<float[]>();

    /// <summary>
    /// These are per-channel masks in the same order as ChannelNames, marking which channels
    /// counted toward each measure.
    /// </summary>
    public bool[] IncludedInLoudness { get; init; } = Array.Empty<bool>();
    public bool[] IncludedInLeqM { get; init; } = Array.Empty<bool>();
    public IReadOnlyList<DcpChannel> ChannelRoles { get; init; }

    /// <summary>The layout the computed values are about.</summary>
    public LoudnessLayout Layout { get; init; } = LoudnessLayout.Unknown;

    public float[] ShortTermLufs { get; init; } = Array.Empty<float>();
    public double MaxShortTermLufs { get; init; } = double.NaN;
    public double MaxMomentaryLufs { get; init; } = double.NaN;

    public float[] ChannelPeakDbfs { get; init; } = Array.Empty<float>();
    public float[] ChannelRmsDbfsOverall { get; init; } = Array.Empty<float>();

    public double LeqM { get; init; } = double.NaN;
    public float[] LeqMPerSecond { get; init; } = Array.Empty<float>();

    public float[] ChannelTruePeakDbtp { get; init; } = Array.Empty<float>();
    public double TruePeakDbtp { get; init; } = double.NaN;
    public double LeqM10Max { get; init; } = double.NaN;

    /// <summary>
    /// A non-finite or NaN value means nothing was measured; HasLoudness checks for this, and
    /// the default here is NaN, not 0.
    /// </summary>
    public double IntegratedLufs { get; init; } = double.NaN;
    public double LoudnessRangeLu { get; init; }

    /// <summary>
    /// The hop count is taken from the timeline, so the per-hop arrays are expected to have the
    /// same length.
    /// </summary>
    public int HopCount => TimesSec.Length;
    public bool HasLoudness => !double.IsNegativeInfinity(IntegratedLufs) && !double.IsNaN(IntegratedLufs);
    public bool HasLeqM => !double.IsNaN(LeqM) && !double.IsInfinity(LeqM);
    public bool HasTruePeak => ChannelTruePeakDbtp.Length > 0 && !double.IsNaN(TruePeakDbtp);
    public bool HasLeqM10 => !double.IsNaN(LeqM10Max) && !double.IsInfinity(LeqM10Max);
}

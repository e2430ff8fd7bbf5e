using System;

namespace SelreRa.Core.QC;

/// <summary>Per-window, per-channel peak and RMS for one analysed audio track.</summary>
public sealed class AudioChannelWindows
{
    public int Channels { get; init; }
    public int SampleRate { get; init; }
    public int WindowMs { get; init; }
    public int Count { get; init; }

    /// <summary>Length <c>Count*Channels</c>, <c>[window*Channels + channel]</c>.</summary>
    public float[] Peak { get; init; } = Array.Empty<float>();
    /// <summary>
    /// Same length and [window*Channels + channel] layout as Peak; Samples counts each window's
    /// samples and is the divisor in FrequencyAt.
    /// </summary>
    public float[] Rms { get; init; } = Array.Empty<float>();
    public int[] ZeroCrossings { get; init; } = Array.Empty<int>();
    public int[] Samples { get; init; } = Array.Empty<int>();

    public float PeakAt(int w, int c) => Peak[w * Channels + c];
    public float RmsAt(int w, int c) => Rms[w * Channels + c];

    /// <summary>A sine crosses zero twice per cycle. A window without samples returns 0.</summary>
    public double FrequencyAt(int w, int c)
    {
        int n = Samples[w * Channels + c];
        // Zero crossings over two gives cycles, scaled to per second: 100 crossings in 4800
        // samples at 48000 Hz is 50 cycles over 0.1 s, so 500 Hz.
        return n <= 0 ? 0.0 : ZeroCrossings[w * Channels + c] / 2.0 * SampleRate / n;
    }
}

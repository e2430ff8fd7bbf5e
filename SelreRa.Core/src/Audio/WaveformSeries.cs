namespace SelreRa.Core.Audio;

/// <summary>
/// The per-hop levels of one channel, or of the loudest of all channels, copied out
/// of an <see cref="AudioAnalysis"/> so a chart or a report can be drawn from them
/// without holding the analysis itself.
/// </summary>
public sealed record WaveformSeries(
    /// <summary> Per-hop peak level, dBFS. </summary>
    float[] PeakDb,
    /// <summary> Per-hop RMS level, dBFS. </summary>
    float[] RmsDb,
    /// <summary> Hops whose peak reached <see cref="ClipDb"/>, i.e. at full scale. </summary>
    bool[] Clipped,
    /// <summary> Hop length in seconds — 0.1 when the analysis gives none. </summary>
    double StepSeconds,
    /// <summary> The channel's presentation name, or "Mono" / "Loudest channel" for a summary. </summary>
    string Name,
    /// <summary> How many channels the analysis has. </summary>
    int Channels)
{
    /// <summary>
    /// A hop whose peak is at −0.1 dBFS or more is flagged as clipped.
    /// </summary>
    public const float ClipDb = -0.1f;

    /// <summary>
    /// The series of one channel, or the loudest-of-all-channels summary when no channel
    /// is given. Null when there is nothing to draw or the channel is out of range.
    /// </summary>
    public static WaveformSeries? For(AudioAnalysis a, int? channel = null)
    {
        if (a is null || a.ChannelPeakDbfsHop.Length == 0 || a.ChannelRmsDbfs.Length == 0)
            return null;
        // The per-channel arrays can disagree in length by a hop; the first channel's
        // length stands, the rest are read up to where they fill.
        int ch = Math.Min(a.ChannelPeakDbfsHop.Length, a.ChannelRmsDbfs.Length);
        int hops = a.ChannelPeakDbfsHop[0].Length;
        if (hops == 0)
            return null;
        // A channel past the shorter of the two arrays counts as out of range, so both arrays can
        // always be indexed for it.
        if (channel is { } only && (only < 0 || only >= ch))
            return null;

        var peak = new float[hops];
        var rms = new float[hops];
        var clipped = new bool[hops];
        for (int i = 0; i < hops; i++)
        {
            // The louder-of-all-channels summary — a clip on ANY channel is the news; the
            // RMS alongside is the loudest RMS of any channel, taken on its own.
            float p = -120f, r = -120f;
            // With a channel given, the loop runs over that channel alone; without one, over every
            // channel, taking the maximum of each.
            for (int c = channel ?? 0; c < (channel is int one ? one + 1 : ch); c++)
            {
                // A shorter channel contributes nothing past its end, leaving −120 when no channel
                // has a reading for that hop.
                if (i < a.ChannelPeakDbfsHop[c].Length && a.ChannelPeakDbfsHop[c][i] > p) p = a.ChannelPeakDbfsHop[c][i];
                if (i < a.ChannelRmsDbfs[c].Length && a.ChannelRmsDbfs[c][i] > r) r = a.ChannelRmsDbfs[c][i];
            }
            peak[i] = p;
            // Clamping to the peak keeps the RMS bar from drawing above the peak bar.
            rms[i] = Math.Min(r, p); // RMS can't exceed peak within a hop — float rounding aside
            clipped[i] = p >= ClipDb;
        }
        string name = channel is { } named
            ? (named < a.ChannelNames.Length ? a.ChannelNames[named] : $"Ch {named + 1}")
            : (ch == 1 ? "Mono" : "Loudest channel");
        return new WaveformSeries(peak, rms, clipped,
            StepSeconds: a.HopSeconds > 0 ? a.HopSeconds : 0.1,
            Name: name, Channels: ch);
    }

    /// <summary>
    /// One series per channel, so the chart can be drawn per channel and a
    /// disagreement between channels is visible — or null for mono, to which
    /// the summary series is the whole story.
    /// </summary>
    public static IReadOnlyList<WaveformSeries>? ForChannels(AudioAnalysis? a)
    {
        if (a is null || a.ChannelPeakDbfsHop.Length < 2)
            return null;
        var all = new List<WaveformSeries>();
        for (int c = 0; c < a.ChannelPeakDbfsHop.Length; c++)
            if (For(a, c) is { } s)
                all.Add(s);
        // Fewer than two usable channels gives null, since a single series adds nothing to the
        // summary.
        return all.Count > 1 ? all : null;
    }

    /// <summary>
    /// Where to put a level, from 0 to 1. In dBFS, the span from <paramref name="floorDb"/>
    /// to 0 dBFS is spread evenly; in linear amplitude, the level is converted from
    /// decibels. −120 (the arrays' "no signal") is nothing under either ruler.
    /// </summary>
    public static double Height(float db, bool linear = true, double floorDb = -60.0)
    {
        // Anything within 1 dB of the −120 "no signal" value draws at zero height, so silence
        // never shows as a sliver.
        if (db <= -120 + 1) return 0;
        // As an example, −6 dBFS gives 10^(−0.3), about 0.5 of full height.
        if (linear) return Math.Clamp(Math.Pow(10, db / 20.0), 0, 1);
        // With the default floor of −60, −30 dBFS maps to (−30 + 60) / 60 = 0.5, and anything
        // under the floor clamps to 0.
        return Math.Clamp((db - floorDb) / -floorDb, 0, 1);
    }

    /// <summary>
    /// The reading at a moment, in words — the tooltip text over a chart. Null
    /// past the track; a clipped hop appends "(at full scale)".
    /// </summary>
    public string? TextAt(double seconds)
    {
        // Flooring puts each moment in the hop that starts at or before it: at 0.1 s hops, 0.25 s
        // reads hop 2.
        int i = (int)Math.Floor(seconds / StepSeconds);
        if (i < 0 || i >= PeakDb.Length)
            return null;
        // Invariant culture keeps the decimal point a dot whatever the user's locale.
        string line = $"{Name}: peak {PeakDb[i].ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} "
                    + $"dBFS, RMS {RmsDb[i].ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} dBFS";
        return Clipped[i] ? line + " (at full scale)" : line;
    }
}
